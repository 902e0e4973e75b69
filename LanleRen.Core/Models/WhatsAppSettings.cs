/*
 * Holds the single settings row for the messaging connector, which starts with Id 1, not
 * connected, and set to send messages by default.
 */
namespace LanleRen.Core.Models
{
    public class WhatsAppSettings
    {
        public int Id { get; set; } = 1;
        public bool IsConnected { get; set; } = false;
        public bool SendMessageByDefault { get; set; } = true;
        public string LinkedNumber { get; set; } = string.Empty;
        public string LastStatus { get; set; } = "WhatsApp Web connector is not connected.";
    }
}
