/*
 * Holds the business's own details: name, owner, hallmark license, address and contact, tax
 * number, state, financial year, currency symbol, bank account and logo path. Every text field
 * defaults to empty except the owner, state, state code, financial year and currency symbol.
 */
namespace LanleRen.Core.Models;

public class CompanyProfile
{
    public int Id { get; set; }
    public string CompanyName { get; set; } = string.Empty;
    public string OwnerName { get; set; } = "Center Owner";
    public string HallmarkLicenseNo { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string Mobile { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string GSTIN { get; set; } = string.Empty;
    public string StateName { get; set; } = "Gujarat";
    /// <summary>
    /// Defaults to 24, alongside the default state name Gujarat; both are plain strings, and
    /// nothing here keeps them in step when one changes.
    /// </summary>
    public string HomeStateCode { get; set; } = "24";
    public string FinancialYear { get; set; } = "2025-2026";
    public string CurrencySymbol { get; set; } = "₹";
    public string BankName { get; set; } = string.Empty;
    public string BankBranch { get; set; } = string.Empty;
    public string BankAccountNo { get; set; } = string.Empty;
    public string BankIFSCCode { get; set; } = string.Empty;
    public string LogoPath { get; set; } = string.Empty;
}
