/*
 * Builds a short machine fingerprint by hashing the machine name, OS major version, architecture,
 * processor name and one MAC address. The result is returned as four hyphen-separated groups of
 * four hex digits.
 */
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace LanleRen.Core.Security;

public static class HardwareIdProvider
{
    public static string GetHardwareId()
    {
        // Any change in these parts, such as renaming the machine or a different adapter sorting
        // first, gives a new id and therefore a different registry slot for the stored license.
        var seed = string.Join("|", new[]
        {
            Environment.MachineName ?? string.Empty,
            "Windows",
            Environment.OSVersion.Version.Major.ToString(),
            RuntimeInformation.OSArchitecture.ToString(),
            GetProcessorIdentity(),
            GetMacAddress()
        });

        using var sha256 = SHA256.Create();
        var digest = Convert.ToHexString(sha256.ComputeHash(Encoding.UTF8.GetBytes(seed)));
        // Keeps only the first 16 of the 64 uppercase hex digits, giving a 19-character id with
        // three hyphens.
        return string.Join("-", Enumerable.Range(0, 4).Select(i => digest.Substring(i * 4, 4)));
    }

    private static string GetProcessorIdentity()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_Processor");
            return searcher.Get()
                .Cast<ManagementObject>()
                .Select(x => x["Name"]?.ToString())
                .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x))?.Trim()
                ?? string.Empty;
        }
        catch
        {
            // If the WMI query throws, the processor count stands in; if it succeeds but no name
            // is found, this part is empty.
            return Environment.ProcessorCount.ToString();
        }
    }

    private static string GetMacAddress()
    {
        // Takes the lowest hex string among adapters that are up and have an address, so the
        // choice does not depend on enumeration order; empty when no adapter qualifies.
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(x => x.OperationalStatus == OperationalStatus.Up && x.GetPhysicalAddress().GetAddressBytes().Length > 0)
            .Select(x => BitConverter.ToString(x.GetPhysicalAddress().GetAddressBytes()).Replace("-", string.Empty))
            .OrderBy(x => x)
            .FirstOrDefault() ?? string.Empty;
    }
}
