/*
 * Holds one set of gold and silver buy and sell rates, and UpdatedDate is text stamped with the
 * local time at construction.
 */
using System;

namespace LanleRen.Core.Models
{
    public class MasterRate
    {
        public int Id { get; set; }
        public decimal GoldPurchaseRate { get; set; }
        public decimal GoldSaleRate { get; set; }
        public decimal SilverPurchaseRate { get; set; }
        public decimal SilverSaleRate { get; set; }
        public string UpdatedDate { get; set; } = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
    }
}
