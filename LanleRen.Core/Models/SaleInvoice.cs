/*
 * Holds a sale invoice header with customer, tax and total fields, plus its list of SaleItem
 * lines, each linked back through SaleInvoiceId. The invoice totals are stored values and nothing
 * here sums them from Items, so they change only when they are set.
 */
using System;
using System.Collections.Generic;

namespace LanleRen.Core.Models
{
    public class SaleInvoice
    {
        public int Id { get; set; }
        public string InvoiceNumber { get; set; } = string.Empty;
        public string RequestNumber { get; set; } = string.Empty;
        public DateTime InvoiceDate { get; set; } = DateTime.Now;
        public string CustomerName { get; set; } = string.Empty;
        public string CustomerMobile { get; set; } = string.Empty;
        public string CustomerGstin { get; set; } = string.Empty;
        public string InvoiceType { get; set; } = "TAX_INVOICE"; // TAX_INVOICE, ESTIMATE
        public string PaymentStatus { get; set; } = "UNPAID"; // PAID, UNPAID
        
        public int TotalPcs { get; set; }
        public int TotalFailedPcs { get; set; }
        public decimal TotalGrossWeight { get; set; }
        public decimal TotalLessWeight { get; set; }
        public decimal TotalNetWeight { get; set; }
        public decimal TotalFineWeight { get; set; }
        
        public decimal TaxableAmount { get; set; }
        public decimal CGSTAmount { get; set; }
        public decimal SGSTAmount { get; set; }
        public decimal IGSTAmount { get; set; }
        public decimal GrandTotal { get; set; }

        /// <summary>
        /// Starts as an empty list, so a new invoice can add lines without a null check.
        /// </summary>
        public List<SaleItem> Items { get; set; } = new List<SaleItem>();
    }

    public class SaleItem
    {
        public int Id { get; set; }
        public int SaleInvoiceId { get; set; }
        public string ItemName { get; set; } = string.Empty;
        public string HUIDCode { get; set; } = string.Empty;
        /// <summary>
        /// Purity and StampMark are display text with 22K defaults, while the numeric purity lives
        /// in PurityPercentage.
        /// </summary>
        public string Purity { get; set; } = "91.6 (22K)";
        public string StampMark { get; set; } = "22K916 BIS";
        public int Pcs { get; set; } = 1;
        public int FailedPcs { get; set; }
        /// <summary>
        /// Clamped at zero, so 3 pieces with 5 failed give 0, not -2.
        /// </summary>
        public int PassedPcs => Math.Max(0, Pcs - FailedPcs);
        public decimal GrossWeight { get; set; }
        public decimal LessWeight { get; set; }
        public decimal NetWeight { get; set; }
        public decimal PurityPercentage { get; set; }
        public decimal FineWeight { get; set; }
        public decimal RatePerGram { get; set; }
        /// <summary>
        /// Each new line starts with a per-piece rate of 4500 unless another rate is set.
        /// </summary>
        public decimal RatePerPc { get; set; } = 4500.00m;
        public decimal MakingCharges { get; set; }
        public decimal TotalAmount { get; set; }
    }
}
