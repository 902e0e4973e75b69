/*
 * Holds one customer ledger account with contact, tax, license and state details and a closing
 * balance, and builds the text shown for the account and its balance.
 */
namespace LanleRen.Core.Models;

public class CustomerLedger
{
    public int Id { get; set; }
    public string LedgerName { get; set; } = string.Empty;
    public string Mobile { get; set; } = string.Empty;
    public string GSTIN { get; set; } = string.Empty;
    public string HallmarkLicenseNo { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string StateName { get; set; } = "Gujarat";
    public string StateCode { get; set; } = "24";
    public decimal ClosingBalance { get; set; } = 0.00M;
    public string BalanceType { get; set; } = "Dr";

    public string DisplayText
    {
        get
        {
            // Example: name A with license L shows "A - L"; with a blank license and the default
            // state it shows "A (24-Gujarat)".
            return !string.IsNullOrWhiteSpace(HallmarkLicenseNo) 
                ? LedgerName + " - " + HallmarkLicenseNo 
                : $"{LedgerName} ({StateCode}-{StateName})";
        }
    }

    /// <summary>
    /// Shows the absolute balance to two decimals and takes the Dr/Cr side only from BalanceType,
    /// so the sign of ClosingBalance never shows.
    /// </summary>
    public string ClosingBalanceText => $"₹{Math.Abs(ClosingBalance):N2} {BalanceType}";

    public override string ToString() => DisplayText;
}
