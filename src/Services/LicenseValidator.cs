using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Licensing.Models;

namespace Licensing.Services;

/// <summary>
/// Validates license keys using RSA cryptographic signatures.
/// </summary>
public class LicenseValidator
{
    private readonly LicenseConfiguration _config;

    /// <summary>
    /// Initializes a new instance of the LicenseValidator class.
    /// </summary>
    /// <param name="config">License configuration.</param>
    public LicenseValidator(LicenseConfiguration config)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        // Fails at construction, so an invalid configuration never reaches ValidateLicense.
        if (!_config.IsValid())
        {
            var errors = string.Join(", ", _config.GetValidationErrors());
            throw new InvalidOperationException($"Invalid license configuration: {errors}");
        }
    }

    /// <summary>
    /// Validates a license key for a specific device.
    /// </summary>
    /// <param name="licenseKey">The license key to validate.</param>
    /// <param name="currentDeviceId">The current device identifier.</param>
    /// <returns>A validation result indicating whether the license is valid.</returns>
    public LicenseValidationResult ValidateLicense(string licenseKey, string currentDeviceId)
    {
        try
        {
            // Parse license key format: Base64(LicenseData)|Base64(Signature)
            var parts = licenseKey.Replace("-", "").Replace("\r", "").Replace("\n", "").Split('|');
            // Dashes and line breaks are removed before splitting, so keys pasted with grouping or
            // wrapping still parse; the data and signature parts must be separated by exactly one
            // '|'.
            if (parts.Length != 2)
            {
                return new LicenseValidationResult
                {
                    IsValid = false,
                    ErrorMessage = "Invalid license key structure"
                };
            }

            // Malformed Base64 throws and is reported through the catch below.
            var licenseDataBytes = Convert.FromBase64String(parts[0]);
            var signatureBytes = Convert.FromBase64String(parts[1]);

            // Verify signature using RSA
            using var rsa = RSA.Create();
            rsa.FromXmlString(_config.PublicKey);
            
            // The signature covers the exact data bytes, so it is checked before those bytes are
            // parsed or trusted.
            if (!rsa.VerifyData(licenseDataBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                return new LicenseValidationResult
                {
                    IsValid = false,
                    ErrorMessage = "Invalid license signature"
                };
            }

            // Deserialize license info
            var licenseInfo = JsonSerializer.Deserialize<LicenseInfo>(Encoding.UTF8.GetString(licenseDataBytes));
            // A JSON null literal deserializes to null rather than throwing.
            if (licenseInfo == null)
            {
                return new LicenseValidationResult
                {
                    IsValid = false,
                    ErrorMessage = "Failed to parse license data"
                };
            }

            // Validate product identifier to prevent cross-product license reuse
            if (!FixedTimeEquals(licenseInfo.ProductId, _config.ProductId))
            {
                // The signed product ID must match the configured one exactly, byte for byte.
                return new LicenseValidationResult
                {
                    IsValid = false,
                    ErrorMessage = "License is not valid for this product"
                };
            }

            // Validate device ID
            if (!FixedTimeEquals(licenseInfo.DeviceId, currentDeviceId))
            {
                // Binds the key to the device it was issued for.
                return new LicenseValidationResult
                {
                    IsValid = false,
                    ErrorMessage = "License is not valid for this device"
                };
            }

            // Check if license has expired
            if (licenseInfo.ExpirationDate.HasValue && licenseInfo.ExpirationDate.Value < DateTime.UtcNow)
            {
                // An expired licence still returns its info, but ActivateLicenseAsync stores only
                // valid results.
                return new LicenseValidationResult
                {
                    IsValid = false,
                    ErrorMessage = "License has expired",
                    LicenseInfo = licenseInfo
                };
            }

            return new LicenseValidationResult
            {
                IsValid = true,
                LicenseInfo = licenseInfo
            };
        }
        catch (Exception ex)
        {
            // Any exception, including a malformed public key, becomes an invalid result, so this
            // method does not throw.
            return new LicenseValidationResult
            {
                IsValid = false,
                ErrorMessage = $"License validation error: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Compares two strings using a fixed-time comparison to prevent timing attacks.
    /// </summary>
    /// <param name="a">First string to compare.</param>
    /// <param name="b">Second string to compare.</param>
    /// <returns>True if equal; otherwise, false.</returns>
    private static bool FixedTimeEquals(string a, string b)
    {
        // Null is treated as an empty string, so a null value matches only an empty one. Inputs of
        // different lengths compare unequal right away, so only the comparison of equal-length
        // inputs takes fixed time.
        var bytesA = Encoding.UTF8.GetBytes(a ?? string.Empty);
        var bytesB = Encoding.UTF8.GetBytes(b ?? string.Empty);
        return CryptographicOperations.FixedTimeEquals(bytesA, bytesB);
    }

    /// <summary>
    /// Creates a trial license for the current device.
    /// </summary>
    /// <param name="deviceId">The device identifier.</param>
    /// <returns>A trial license, or null if trials are not allowed.</returns>
    public LicenseInfo? CreateTrialLicense(string deviceId)
    {
        // With trials disabled, GetCurrentLicenseAsync throws instead of issuing a trial.
        if (!_config.AllowTrial)
            return null;

        // The "TRIAL" key is a marker and not a signed key; the service never passes trial keys to
        // ValidateLicense.
        return new LicenseInfo
        {
            ProductId = _config.ProductId,
            DeviceId = deviceId,
            LicenseType = LicenseType.Trial,
            MaxDevices = 1,
            IssuedDate = DateTime.UtcNow,
            ExpirationDate = DateTime.UtcNow.AddDays(_config.TrialDays),
            LicenseKey = "TRIAL"
        };
    }
}

/// <summary>
/// Represents the result of license validation.
/// </summary>
public class LicenseValidationResult
{
    /// <summary>
    /// Gets or sets a value indicating whether the license is valid.
    /// </summary>
    public bool IsValid { get; set; }

    /// <summary>
    /// Gets or sets the error message if validation failed.
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Gets the license information if validation succeeded.
    /// </summary>
    public LicenseInfo? LicenseInfo { get; set; }
}
