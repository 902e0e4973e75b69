/*
 * Holds one ledger's fine gold, fine silver and cash balances and formats each as an absolute
 * amount followed by a side marker.
 */
namespace LanleRen.Core.Models;

public class CustomerLedgerSummary
{
    public int LedgerId { get; set; }
    public string LedgerName { get; set; } = string.Empty;
    public string Mobile { get; set; } = string.Empty;
    public decimal FineGoldBalance { get; set; }
    public decimal FineSilverBalance { get; set; }
    public decimal CashBalance { get; set; }
    /// <summary>
    /// Zero and positive values read as Cr and negative values as Dr; for example, -1.5 shows as
    /// 1.500 g Dr.
    /// </summary>
    public string FineGoldBalanceText => $"{Math.Abs(FineGoldBalance):N3} g {(FineGoldBalance >= 0 ? "Cr" : "Dr")}";
    public string FineSilverBalanceText => $"{Math.Abs(FineSilverBalance):N3} g {(FineSilverBalance >= 0 ? "Cr" : "Dr")}";
    public string CashBalanceText => $"₹{Math.Abs(CashBalance):N2} {(CashBalance >= 0 ? "Cr" : "Dr")}";
}
