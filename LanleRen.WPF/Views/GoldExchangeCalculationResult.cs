/*
 * Plain settable data holder for one gold or silver exchange calculation, keeping weight, tunch
 * percent, fine metal, rates, amount, charges and cash together with the sale and silver mode
 * flags.
 */
namespace LanleRen.WPF.Views
{
    public class GoldExchangeCalculationResult
    {
        public decimal RawWeight { get; set; }
        public decimal TunchPercent { get; set; }
        public decimal FineGold { get; set; }
        public decimal FinePaid { get; set; }
        public decimal PurchaseRateMaster { get; set; }
        public decimal SaleRateMaster { get; set; }
        public decimal ActiveRateMaster { get; set; }
        public decimal Amount { get; set; }
        public decimal Charges { get; set; }
        public decimal TotalPaidCash { get; set; }
        public bool IsSaleMode { get; set; }
        public bool IsSilverMode { get; set; }
    }
}
