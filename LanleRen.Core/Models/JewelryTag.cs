/*
 * Holds one tagged jewelry piece with its weights, hallmark code, purity and the text to print as
 * barcode and QR code. NetWeight is stored as given, and nothing here computes it from
 * GrossWeight, LessWeight or StoneWeight.
 */
using System;

namespace LanleRen.Core.Models
{
    public class JewelryTag
    {
        public int Id { get; set; }
        public string ItemCode { get; set; } = string.Empty;
        public string ItemName { get; set; } = string.Empty;
        public decimal GrossWeight { get; set; }
        public decimal LessWeight { get; set; }
        public decimal NetWeight { get; set; }
        public decimal StoneWeight { get; set; }
        public string HUIDCode { get; set; } = string.Empty;
        public string Purity { get; set; } = "916";
        public string BarcodeValue { get; set; } = string.Empty;
        public string QRCodeValue { get; set; } = string.Empty;
        public DateTime CreatedDate { get; set; } = DateTime.Now;
    }
}
