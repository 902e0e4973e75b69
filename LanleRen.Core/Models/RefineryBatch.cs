/*
 * Holds one batch of raw metal sent to a refinery, with expected and received fine weight, loss,
 * fee and a text Status. DispatchDate is stored as formatted text stamped at construction, and
 * MeltingLossWeight is stored as given rather than computed here from the other weights.
 */
using System;

namespace LanleRen.Core.Models
{
    public class RefineryBatch
    {
        public int Id { get; set; }
        public string BatchNo { get; set; } = string.Empty;
        public string RefineryName { get; set; } = string.Empty;
        public string DispatchDate { get; set; } = DateTime.Now.ToString("dd-MMM-yyyy hh:mm tt");
        public decimal DispatchedRawWeight { get; set; }
        public decimal ExpectedFineWeight { get; set; }
        public decimal ReceivedFineWeight { get; set; }
        public decimal MeltingLossWeight { get; set; }
        public decimal MeltingFee { get; set; }
        public bool IsSilver { get; set; }
        public string Status { get; set; } = "IN REFINERY"; // "IN REFINERY", "RECEIVED / SETTLED"
    }
}
