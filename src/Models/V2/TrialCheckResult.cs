/*
 * Immutable record holding a trial's start, expiry, remaining days, first-use flag, token and
 * server time.
 */
namespace Licensing.Models.V2;

public sealed record TrialCheckResult(
    DateTime StartedUtc,
    DateTime ExpiresUtc,
    int      DaysRemaining,
    bool     IsFirstTime,
    string   JwtToken,
    DateTime ServerNowUtc);
