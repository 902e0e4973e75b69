/*
 * Defines the stored license record and reads and writes it under a GUID-named key in the current
 * user's Software\Classes\CLSID branch. The JSON text is XORed byte by byte with the UTF-8
 * hardware id and stored as hex in the value SystemInit, so only the same hardware id gives back
 * the original text. Write errors are printed to the console and swallowed; read errors return
 * empty text, which TryLoadActiveLicense reports as not activated.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace LanleRen.Core.Security
{
    /// <summary>
    /// Stored as JSON under its property names; both UTC stamps hold DateTime's default until first
    /// set, which TryLoadActiveLicense treats as never verified.
    /// </summary>
    public class LicensePayload
    {
        public string HardwareId { get; set; } = string.Empty;
        public string CustomerName { get; set; } = string.Empty;
        public string LicenseKey { get; set; } = string.Empty;
        public DateTime ExpiryDate { get; set; }
        public bool IsActive { get; set; }
        public DateTime IssuedOn { get; set; }
        public string Edition { get; set; } = "Pro";
        public string DataMode { get; set; } = "Offline";
        public string TenantId { get; set; } = string.Empty;
        public DateTime LastServerVerificationUtc { get; set; }
        public DateTime LastSeenUtc { get; set; }
    }

    public static class RegistryLicenseManager
    {
        /// <summary>
        /// Fixed byte used only by the two path helpers.
        /// </summary>
        private const byte XOR_KEY = 0x58; // 88

        // 1. Obfuscate/Deobfuscate Registry Key Path
        public static string ObfuscatePath(string rawPath)
        {
            // Each UTF-8 byte is XORed with the fixed byte and hex-encoded; for example, byte 0x41
            // becomes 0x19 and is written as "19".
            byte[] data = Encoding.UTF8.GetBytes(rawPath);
            for (int i = 0; i < data.Length; i++)
            {
                data[i] ^= XOR_KEY;
            }
            return Convert.ToHexString(data);
        }

        public static string DeobfuscatePath(string hexPath)
        {
            // FromHexString throws on odd-length or non-hex input; the XOR then restores each
            // byte, because applying it twice cancels out.
            byte[] data = Convert.FromHexString(hexPath);
            for (int i = 0; i < data.Length; i++)
            {
                data[i] ^= XOR_KEY;
            }
            return Encoding.UTF8.GetString(data);
        }

        // 2. Save encrypted license payload in Registry (HKEY_CURRENT_USER)
        public static void SaveLicenseToRegistry(string dynamicGuidHex, string payloadJson)
        {
            // CreateSubKey opens or creates the key and SetValue replaces any earlier SystemInit,
            // so each save overwrites the previous license without telling the caller about
            // failures.
            try
            {
                string baseRegistryPath = @"Software\Classes\CLSID\" + dynamicGuidHex;
                using (RegistryKey? key = Registry.CurrentUser.CreateSubKey(baseRegistryPath))
                {
                    byte[] encryptedPayload = EncryptPayload(payloadJson);
                    key?.SetValue("SystemInit", Convert.ToHexString(encryptedPayload));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Registry write error: " + ex.Message);
            }
        }

        // 3. Read and decrypt license payload from Registry with Hardware ID matching
        public static string ReadLicenseFromRegistry(string dynamicGuidHex)
        {
            // A missing key or value returns empty, and malformed hex throws inside the try, which
            // also returns empty.
            try
            {
                string baseRegistryPath = @"Software\Classes\CLSID\" + dynamicGuidHex;
                using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(baseRegistryPath))
                {
                    string? hexData = key?.GetValue("SystemInit")?.ToString();
                    if (string.IsNullOrEmpty(hexData)) return string.Empty;

                    byte[] encryptedBytes = Convert.FromHexString(hexData);
                    string decrypted = DecryptPayload(encryptedBytes);
                    return decrypted;
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// XORs the bytes with the hardware id bytes in a repeating cycle; with the 19-character
        /// id, byte 19 reuses key byte 0.
        /// </summary>
        private static byte[] EncryptPayload(string payload)
        {
            byte[] data = Encoding.UTF8.GetBytes(payload);
            string hardwareId = HardwareIdProvider.GetHardwareId();
            byte[] keyBytes = Encoding.UTF8.GetBytes(hardwareId);

            for (int i = 0; i < data.Length; i++)
            {
                data[i] ^= keyBytes[i % keyBytes.Length];
            }
            return data;
        }

        /// <summary>
        /// Changes the passed array in place using the same XOR as EncryptPayload; under a
        /// different hardware id it will not give back the stored JSON.
        /// </summary>
        private static string DecryptPayload(byte[] encryptedBytes)
        {
            string hardwareId = HardwareIdProvider.GetHardwareId();
            byte[] keyBytes = Encoding.UTF8.GetBytes(hardwareId);
            for (int i = 0; i < encryptedBytes.Length; i++)
            {
                encryptedBytes[i] ^= keyBytes[i % keyBytes.Length];
            }
            return Encoding.UTF8.GetString(encryptedBytes);
        }
    }
}
