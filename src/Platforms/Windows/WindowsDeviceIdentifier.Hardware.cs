/*
 * Reads the processor id, the board serial number and the address of an IP-enabled network adapter
 * through WMI queries that share one helper.
 */
using System.Management;

namespace Licensing.Platforms.Windows;

public partial class WindowsDeviceIdentifier
{
    // WMI queries; an exception lets GenerateDeviceId fall back to its simpler identifier.
    private static string GetProcessorId() => QueryFirst("SELECT ProcessorId FROM Win32_Processor", "ProcessorId");

    private static string GetMotherboardSerial() => QueryFirst("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber");

    private static string GetMacAddress() => QueryFirst("SELECT MACAddress FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = TRUE", "MACAddress");

    /// <summary>
    /// Returns the first non-empty value of the property across the rows the query returns.
    /// </summary>
    private static string QueryFirst(string query, string property)
    {
        using var searcher = new ManagementObjectSearcher(query);
        foreach (var item in searcher.Get())
        {
            var value = item[property]?.ToString();
            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }
        }
        // Reached when there are no rows or every row has the property null or empty, for example
        // when no adapter has IP enabled.
        return string.Empty;
    }
}
