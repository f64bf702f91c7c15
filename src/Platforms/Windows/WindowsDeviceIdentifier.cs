/*
 * Returns a device identifier, first from a cache file under the user's application data folder,
 * otherwise by hashing machine identifiers with SHA-256 and saving the Base64 result to that file.
 * Cache read and write failures are logged and never stop the call.
 */
using Microsoft.Extensions.Logging;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Licensing.Interfaces;

namespace Licensing.Platforms.Windows;

public partial class WindowsDeviceIdentifier : IDeviceIdentifier
{
    private readonly ILogger<WindowsDeviceIdentifier>? _logger;
    private readonly string _deviceIdCacheFile;

    public WindowsDeviceIdentifier(ILogger<WindowsDeviceIdentifier>? logger = null)
    {
        _logger = logger;
        _deviceIdCacheFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "AutoMouseMove",
            ".deviceid.cache"
        );
    }

    public string GetDeviceId()
    {
        // Load cached Device ID if available
        if (File.Exists(_deviceIdCacheFile))
        {
            try
            {
                var cachedId = File.ReadAllText(_deviceIdCacheFile).Trim();
                // Empty or whitespace-only cache content is ignored, so a new ID is generated and
                // written over it.
                if (!string.IsNullOrWhiteSpace(cachedId))
                {
                    _logger?.LogDebug("Device ID loaded from cache");
                    return cachedId;
                }
            }
            catch (Exception ex)
            {
                // A failed read falls through to regeneration, which then overwrites the cache
                // file.
                _logger?.LogWarning(ex, "Failed to load cached Device ID, regenerating...");
            }
        }

        // Generate new Device ID
        var deviceId = GenerateDeviceId();

        // Cache for future use
        try
        {
            var directory = Path.GetDirectoryName(_deviceIdCacheFile);
            if (!string.IsNullOrEmpty(directory))
            {
                // Creates the folder on first run so the write does not fail; an existing folder
                // is left as is.
                Directory.CreateDirectory(directory);
            }
            
            File.WriteAllText(_deviceIdCacheFile, deviceId);
            _logger?.LogDebug("Device ID cached successfully");
        }
        catch (Exception ex)
        {
            // The new ID is still returned, but with no cache it is regenerated on every call.
            _logger?.LogWarning(ex, "Failed to cache Device ID");
        }

        return deviceId;
    }

    private string GenerateDeviceId()
    {
        try
        {
            var identifiers = new List<string>
            {
                GetProcessorId(),
                GetMotherboardSerial(),
                GetMacAddress(),
                Environment.MachineName
            };

            _logger?.LogDebug("Hardware identifiers collected: {Count} components", identifiers.Count(s => !string.IsNullOrEmpty(s)));

            // Null or empty components are dropped before joining, so components "A", "", "C", "D"
            // hash as "A|C|D"; a component appearing or vanishing changes the ID.
            var combined = string.Join("|", identifiers.Where(s => !string.IsNullOrEmpty(s)));
            using var sha256 = SHA256.Create();
            // SHA-256 yields 32 bytes, which encode to a 44-character Base64 string.
            var deviceId = Convert.ToBase64String(sha256.ComputeHash(Encoding.UTF8.GetBytes(combined)));
            
            _logger?.LogDebug("Device ID generated successfully");
            return deviceId;
        }
        catch (Exception ex)
        {
            // The fallback hashes different input, including the user name, so it gives a
            // different ID from the main path.
            _logger?.LogWarning(ex, "WMI query failed, using fallback Device ID generation");
            // Fallback to simpler ID if WMI fails
            var fallback = Environment.MachineName + "|" + Environment.UserName;
            using var sha256 = SHA256.Create();
            var deviceId = Convert.ToBase64String(sha256.ComputeHash(Encoding.UTF8.GetBytes(fallback)));
            
            _logger?.LogDebug("Fallback Device ID generated");
            return deviceId;
        }
    }
}
