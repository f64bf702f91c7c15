using Licensing.Interfaces;
using Licensing.Models;

namespace Licensing.Services;

/// <summary>
/// Main license service that orchestrates license storage and validation.
/// </summary>
public class LicenseService
{
    private readonly LicenseStorage _storage;
    private readonly LicenseValidator _validator;
    private readonly LicenseConfiguration _config;
    private readonly string _deviceId;
    private LicenseInfo? _currentLicense;

    /// <summary>
    /// Initializes a new instance of the LicenseService class.
    /// </summary>
    /// <param name="appDataDirectory">The application data directory for license storage.</param>
    /// <param name="deviceIdentifier">The device identifier provider.</param>
    /// <param name="config">License configuration.</param>
    public LicenseService(string appDataDirectory, IDeviceIdentifier deviceIdentifier, LicenseConfiguration config)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _deviceId = deviceIdentifier.GetDeviceId();
        _storage = new LicenseStorage(appDataDirectory, _deviceId, config);
        _validator = new LicenseValidator(config);
    }

    /// <summary>
    /// Gets the current device ID.
    /// </summary>
    public string DeviceId => _deviceId;

    /// <summary>
    /// Gets the license configuration.
    /// </summary>
    public LicenseConfiguration Config => _config;

    /// <summary>
    /// Gets the current license status.
    /// </summary>
    /// <returns>The current license information.</returns>
    public async Task<LicenseInfo> GetCurrentLicenseAsync()
    {
        // Return cached license if available
        if (_currentLicense != null)
        {
            // Returns the cached object without re-checking expiry, so a trial that runs out after
            // the first load is still returned here; IsLicenseValidAsync applies the date check
            // itself.
            return _currentLicense;
        }

        // Try to load from storage
        _currentLicense = await _storage.LoadLicenseAsync();
        // LoadLicenseAsync returns null for a missing, undecryptable or unparsable file, so any
        // such file falls through to issuing a fresh trial below.
        if (_currentLicense != null)
        {
            // For trial licenses, check if trial is still valid
            if (_currentLicense.LicenseType == LicenseType.Trial)
            {
                // Trial is always stored with an expiration date, so if we have it stored and it hasn't expired, use it
                if (!_currentLicense.ExpirationDate.HasValue || _currentLicense.ExpirationDate.Value > DateTime.UtcNow)
                {
                    // A stored trial carries no signed key, so it is accepted on its expiry date
                    // alone; a missing expiry date counts as unexpired.
                    return _currentLicense;
                }
            }
            // For non-trial licenses, validate the stored license
            else if (_validator.ValidateLicense(_currentLicense.LicenseKey!, _deviceId).IsValid)
            {
                // Non-trial licences are re-checked against the signature, product and device each
                // time they are loaded from disk.
                return _currentLicense;
            }

            // If validation failed, clear the invalid license
            await _storage.DeleteLicenseAsync();
            // The file is deleted before a trial is created, so an expired trial or a rejected key
            // is replaced on disk rather than left behind.
            _currentLicense = null;
        }

        // Create new trial license
        _currentLicense = _validator.CreateTrialLicense(_deviceId);
        if (_currentLicense != null)
        {
            // A trial is persisted with its expiry fixed at creation; if the file is later deleted
            // or unreadable, the next load issues a new trial with a fresh full period.
            await _storage.SaveLicenseAsync(_currentLicense);
            return _currentLicense;
        }

        // If trial not allowed, throw exception
        throw new InvalidOperationException(
            $"No valid license for {_config.ProductId} and trial mode is disabled. " +
            $"Purchase a license at {_config.PurchaseUrl}");
    }

    /// <summary>
    /// Activates a license with the provided license key.
    /// </summary>
    /// <param name="licenseKey">The license key to activate.</param>
    /// <returns>The activation result.</returns>
    public async Task<LicenseValidationResult> ActivateLicenseAsync(string licenseKey)
    {
        // The key is checked against this device's ID, so a key signed for another device is
        // rejected here.
        var validationResult = _validator.ValidateLicense(licenseKey, _deviceId);
        if (validationResult.IsValid && validationResult.LicenseInfo != null)
        {
            // Store the license key in the license info
            validationResult.LicenseInfo.LicenseKey = licenseKey;
            // The raw key is stored alongside the parsed info so later loads can re-validate it;
            // the cache is updated only after the save succeeds.
            await _storage.SaveLicenseAsync(validationResult.LicenseInfo);
            _currentLicense = validationResult.LicenseInfo;
        }
        // On failure the stored licence and the cache are left unchanged.
        return validationResult;
    }

    /// <summary>
    /// Checks if the current license is valid.
    /// </summary>
    /// <returns>True if the license is valid; otherwise, false.</returns>
    public async Task<bool> IsLicenseValidAsync()
    {
        var license = await GetCurrentLicenseAsync();

        // Check if license has expired
        if (license.ExpirationDate.HasValue && license.ExpirationDate.Value < DateTime.UtcNow)
        {
            // Uses strict less-than, so a licence expiring exactly now still counts as valid here.
            return false;
        }

        // For trial licenses, check expiration
        if (license.LicenseType == LicenseType.Trial)
        {
            // Trials are accepted without a signature check.
            return true; // Already checked expiration above
        }
        
        // For non-trial licenses, validate the license key
        var validationResult = _validator.ValidateLicense(license.LicenseKey!, _deviceId);
        // Runs the full signature check again on every call, not only at load time.
        return validationResult.IsValid;
    }

    /// <summary>
    /// Gets the number of days remaining in the trial period.
    /// </summary>
    /// <returns>The number of days remaining, or null if not applicable.</returns>
    public async Task<int?> GetTrialDaysRemainingAsync()
    {
        var license = await GetCurrentLicenseAsync();
        if (license.LicenseType != LicenseType.Trial || !license.ExpirationDate.HasValue)
        {
            return null;
        }

        // Rounds up, so any fraction of a day counts as a whole one: 2.1 days left gives 3, and
        // 0.01 days gives 1.
        var remaining = (int)Math.Ceiling((license.ExpirationDate.Value - DateTime.UtcNow).TotalDays);
        // An expired trial reports 0, never a negative number.
        return Math.Max(0, remaining);
    }

    /// <summary>
    /// Checks if the user has a Pro license.
    /// </summary>
    /// <returns>True if the user has a valid Pro license; otherwise, false.</returns>
    public async Task<bool> HasProLicenseAsync()
    {
        var license = await GetCurrentLicenseAsync();
        // Any non-trial type counts as Pro; the validity check below then also covers expiry and
        // the signature.
        var isProLicense = license.LicenseType != LicenseType.Trial;
        if (isProLicense)
        {
            isProLicense = await IsLicenseValidAsync();
        }
        return isProLicense;
    }
    
    /// <summary>
    /// Resets the license to trial mode.
    /// </summary>
    public async Task ResetToTrialAsync()
    {
        // Deletes the stored licence so that GetCurrentLicenseAsync issues and saves a fresh
        // trial, or throws if trials are disabled.
        await _storage.DeleteLicenseAsync();
        _currentLicense = null;
        await GetCurrentLicenseAsync();
    }

    /// <summary>
    /// Invalidates the cached license.
    /// </summary>
    public void InvalidateCache()
    {
        // The next read reloads from disk and re-validates the licence.
        _currentLicense = null;
    }
}
