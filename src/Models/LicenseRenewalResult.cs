/*
 * Holds the outcome of a license renewal attempt, with optional device counts, error details and
 * HTTP status.
 */
namespace Licensing.Models;

public enum LicenseRenewalOutcome
{
    Renewed,
    NotLoggedIn,
    TokenExpired,
    NoSubscription,
    DeviceLimitReached,
    ServerError,
    Offline,
    ActivationFailed,
}

public sealed class LicenseRenewalResult
{
    public LicenseRenewalOutcome Outcome { get; init; }
    /// <summary>
    /// Only Renewed counts as success, so all seven other outcomes report failure.
    /// </summary>
    public bool Success => Outcome == LicenseRenewalOutcome.Renewed;
    public int? MaxDevices { get; init; }
    public int? ActiveDevices { get; init; }
    public string? ErrorCode { get; init; }
    public string? ErrorMessage { get; init; }
    public int? HttpStatus { get; init; }
}
