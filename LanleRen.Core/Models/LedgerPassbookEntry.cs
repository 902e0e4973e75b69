/*
 * Holds one passbook line for a ledger, with its movement split into debit and credit columns for
 * fine gold, cash and bank, plus the running balances after that line. The Text members turn these
 * numbers into display strings; the running balances are set from outside and only formatted here.
 */
using System;

namespace LanleRen.Core.Models
{
    public class LedgerPassbookEntry
    {
        public DateTime DateTime { get; set; }
        public string TokenNo { get; set; } = string.Empty;
        public string Particulars { get; set; } = string.Empty;
        public string Metal { get; set; } = "Gold"; // Gold, Silver
        public string Status { get; set; } = "Settled"; // Hallmarked, Self, Melted, Exchanged, Returned, Settled
        public decimal FineWeight { get; set; }
        public decimal Rate { get; set; }
        
        // Dr / Cr blocks
        public decimal FineGoldDr { get; set; }
        public decimal FineGoldCr { get; set; }
        public decimal CashDr { get; set; }
        public decimal CashCr { get; set; }
        public decimal BankDr { get; set; }
        public decimal BankCr { get; set; }

        /// <summary>
        /// A zero amount shows as "-" instead of a number, and the same rule holds for every Dr and
        /// Cr column below.
        /// </summary>
        public string FineWeightText => FineWeight == 0 ? "-" : $"{FineWeight:N3}";
        public string RateText => Rate == 0 ? "-" : $"₹{Rate:N2}";
        public string DateText => DateTime.ToString("dd-MM-yyyy hh:mm tt");
        public string FineGoldDrText => FineGoldDr == 0 ? "-" : $"{FineGoldDr:N3}";
        public string FineGoldCrText => FineGoldCr == 0 ? "-" : $"{FineGoldCr:N3}";
        public string CashDrText => CashDr == 0 ? "-" : $"₹{CashDr:N2}";
        public string CashCrText => CashCr == 0 ? "-" : $"₹{CashCr:N2}";
        public string BankDrText => BankDr == 0 ? "-" : $"₹{BankDr:N2}";
        public string BankCrText => BankCr == 0 ? "-" : $"₹{BankCr:N2}";

        // Dynamic Running Balances
        public decimal RunningFineGold { get; set; }
        public decimal RunningFineSilver { get; set; }
        public decimal RunningCash { get; set; }

        /// <summary>
        /// The sign picks the side and the magnitude is shown, so -2.5 gives "2.500 g Dr". Zero and
        /// positive values read Cr.
        /// </summary>
        public string FineBalanceText => $"{Math.Abs(RunningFineGold):N3} g {(RunningFineGold >= 0 ? "Cr" : "Dr")}";
        public string SilverBalanceText => $"{Math.Abs(RunningFineSilver):N3} g {(RunningFineSilver >= 0 ? "Cr" : "Dr")}";
        public string CashBalanceText => $"₹{Math.Abs(RunningCash):N2} {(RunningCash >= 0 ? "Cr" : "Dr")}";
    }
}
