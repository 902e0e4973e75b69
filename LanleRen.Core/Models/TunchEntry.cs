/*
 * Holds one purity test slip: the customer, the item, the sample weight and its measured purity,
 * the fine metal weight, the testing fee, and text fields for karat, remarks and status.
 * FineMetalWeight is stored as given rather than computed here from SampleWeight and
 * PurityPercentage, and Status starts as "TESTED".
 */
using System;

namespace LanleRen.Core.Models
{
    public class TunchEntry
    {
        public int Id { get; set; }
        public string TunchSlipNo { get; set; } = string.Empty;
        public DateTime TestDate { get; set; } = DateTime.Now;
        public string CustomerName { get; set; } = string.Empty;
        public string CustomerMobile { get; set; } = string.Empty;
        public string ItemDescription { get; set; } = string.Empty;
        public decimal SampleWeight { get; set; }
        public decimal PurityPercentage { get; set; }
        public decimal FineMetalWeight { get; set; }
        public decimal TestingFee { get; set; }
        public string KaratPurity { get; set; } = "22K / 91.6";
        public string Remarks { get; set; } = string.Empty;
        public string Status { get; set; } = "TESTED";
    }
}
