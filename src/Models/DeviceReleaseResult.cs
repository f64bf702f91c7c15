/*
 * Holds the outcome of a device release request, with optional release-limit, timing and error
 * details alongside it.
 */
namespace Licensing.Models;

public enum DeviceReleaseOutcome
{
    Released,
    NotSeated,
    ReleaseLimitReached,
    NotLoggedIn,
    TokenExpired,
    NotSupported,
    ServerError,
    Offline,
}

public sealed class DeviceReleaseResult
{
    public DeviceReleaseOutcome Outcome { get; init; }
    /// <summary>
    /// Both Released and NotSeated count as success; every other outcome is a failure.
    /// </summary>
    public bool Success => Outcome is DeviceReleaseOutcome.Released or DeviceReleaseOutcome.NotSeated;
    public int? MaxReleases { get; init; }
    public int? ReleasesUsed { get; init; }
    public int? WindowDays { get; init; }
    public DateTime? NextReleaseAt { get; init; }
    public string? ErrorCode { get; init; }
    public string? ErrorMessage { get; init; }
}
