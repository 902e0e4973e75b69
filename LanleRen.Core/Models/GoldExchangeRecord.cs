/*
 * Holds one ledger transaction for gold or silver and derives register views from its stored
 * numbers: the sale or purchase split, the Dr/Cr side, the customer name without a trailing
 * number, and formatted date, time and extra-fine text. Most derived members branch on the
 * TransactionType string and compare FinePaid with FineGold, so both values must be set for these
 * members to agree.
 */
using System;
using System.Text.RegularExpressions;

namespace LanleRen.Core.Models
{
    public class GoldExchangeRecord
    {
        public int Id { get; set; }
        public int LedgerId { get; set; }
        public string TokenNo { get; set; } = string.Empty;
        public string CustomerName { get; set; } = string.Empty;
        public string HandledBy { get; set; } = string.Empty;
        public DateTime EntryDate { get; set; } = DateTime.Today;
        public DateTime EntryTime { get; set; } = DateTime.Now;
        
        // Transaction Type: "Exchange", "Cash Jama (Credit)", "Cash Udhar (Debit)", "Metal Jama (Credit)", "Metal Udhar (Debit)", "Sale", "Purchase", "Refinery Dispatch"
        public string TransactionType { get; set; } = "Exchange";

        public decimal RawWeight { get; set; }
        public decimal TunchPercent { get; set; }
        public decimal FineGold { get; set; }
        public decimal FinePaid { get; set; }
        public decimal GoldRate { get; set; }
        public decimal Amount { get; set; }
        public decimal Charges { get; set; }
        public decimal TotalPaidCash { get; set; }

        public string BookingReference { get; set; } = string.Empty;
        public string PaymentMode { get; set; } = "Cash";
        public decimal BankAmount { get; set; }
        public decimal AdvanceAdjusted { get; set; }

        // Multi-commodity support: Gold or Silver
        public bool IsSilver { get; set; }
        // Track refinery dispatch status
        public bool IsDispatchedToRefinery { get; set; }

        // Running balances after this entry (for Register)
        public decimal RunningCashBalance { get; set; }
        public decimal RunningMetalStock { get; set; }

        /// <summary>
        /// Drops a final parenthesised run of six or more digits and the spaces around it, so
        /// "Guest (1234567)" shows as "Guest". Shorter numbers are kept, and a null name gives an
        /// empty string.
        /// </summary>
        public string CustomerDisplay => Regex.Replace(CustomerName ?? string.Empty, @"\s*\(\d{6,}\)\s*$", string.Empty).Trim();
        public decimal SalePurchaseFineWeight => SaleFineWeight > 0 ? SaleFineWeight : PurchaseFineWeight;
        /// <summary>
        /// For an Exchange, whichever side holds more fine decides between sale and purchase. When
        /// FinePaid equals FineGold, neither this member nor PurchaseAmount returns Amount.
        /// </summary>
        public decimal SaleAmount => (TransactionType == "Sale" || (TransactionType == "Exchange" && FinePaid > FineGold)) ? Amount : 0;
        public decimal PurchaseAmount => (TransactionType == "Purchase" || (TransactionType == "Exchange" && FineGold > FinePaid)) ? Amount : 0;
        /// <summary>
        /// Exchange uses a strict comparison, so equal fine on both sides falls to "Dr". Any
        /// transaction type not listed here shows "-".
        /// </summary>
        public string RegisterDrCr => TransactionType switch
        {
            "Sale" => "Cr",
            "Purchase" => "Dr",
            "Exchange" => FinePaid > FineGold ? "Cr" : "Dr",
            "Cash Jama (Credit)" => "Cr",
            "Cash Udhar (Debit)" => "Dr",
            "Metal Jama (Credit)" => "Cr",
            "Metal Udhar (Debit)" => "Dr",
            "Refinery Dispatch" => "Dr",
            _ => "-"
        };

        public string CommodityDisplay => IsSilver ? "\u26AA Silver" : "\U0001F7E1 Gold";
        public string EntryDateDisplay => EntryDate.ToString("dd-MM-yyyy");
        public string EntryTimeDisplay => EntryTime.ToString("hh:mm:ss tt");
        public decimal ExtraFineWeight => FinePaid - FineGold;
        /// <summary>
        /// Worked case: an Exchange with FineGold 10 and FinePaid 12.5 gives 2.5 here, 0 from
        /// PurchaseFineWeight, and "2.500 g (Sale)" from ExtraFineDisplay. A Sale uses the absolute
        /// FinePaid whatever FineGold is.
        /// </summary>
        public decimal SaleFineWeight => (TransactionType == "Sale") ? Math.Abs(FinePaid) : ((FinePaid > FineGold) ? (FinePaid - FineGold) : 0);
        public decimal PurchaseFineWeight => (TransactionType == "Purchase") ? Math.Abs(FineGold) : ((FineGold > FinePaid) ? (FineGold - FinePaid) : 0);
        public string ExtraFineDisplay
        {
            get
            {
                decimal ef = ExtraFineWeight;
                if (ef > 0) return $"{ef:F3} g (Sale)";
                if (ef < 0) return $"{Math.Abs(ef):F3} g (Pur)";
                return "0.000 g";
            }
        }
    }
}
