/*
 * Holds one customer purchase card: card number, customer name and mobile, purchase date, item
 * details, net weight, HUID code, purity grade and guarantee text.
 */
namespace LanleRen.Core.Models;

public class CustomerCard
{
    public int Id { get; set; }
    public string CardNumber { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string CustomerMobile { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the local time at construction, so a card that is created but never given a date
    /// carries its creation moment.
    /// </summary>
    public DateTime PurchaseDate { get; set; } = DateTime.Now;
    public string ItemDetails { get; set; } = string.Empty;
    public decimal NetWeight { get; set; }
    public string HUIDCode { get; set; } = string.Empty;
    public string PurityGrade { get; set; } = "22K (91.6%)";
    public string GuaranteeYears { get; set; } = "Lifetime Purity Guarantee";
}
