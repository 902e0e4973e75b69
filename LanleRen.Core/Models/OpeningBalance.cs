/*
 * Holds the starting cash, fine stock and raw stock amounts for gold and silver on one date.
 * BalanceDate is text in year-month-day form and defaults to the day the object is created.
 */
using System;

namespace LanleRen.Core.Models
{
    public class OpeningBalance
    {
        public int Id { get; set; }
        public string BalanceDate { get; set; } = DateTime.Now.ToString("yyyy-MM-dd");
        
        // Ready / Fine Stock balances
        public decimal CashBalance { get; set; }
        public decimal FineGoldStock { get; set; }
        public decimal FineSilverStock { get; set; }

        // Raw / Unpurified Bullion Stocks coming for processing/melting
        public decimal RawGoldStock { get; set; }
        public decimal RawGoldFine { get; set; }
        public decimal RawSilverStock { get; set; }
        public decimal RawSilverFine { get; set; }
    }
}
