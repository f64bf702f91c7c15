using Licensing.Models;

namespace Licensing.Models.V2;

/// <summary>
/// V2 license 信息 — 包裹 LicenseInfo + server 时间锚（init-only 属性）.
///
/// 由 LicenseServiceV2.GetCurrentLicenseV2Async() 构造.
/// </summary>
public sealed class LicenseInfoV2
{
    public LicenseInfo? Inner { get; init; }
    public string? ServerJwt { get; init; }
    public DateTime ServerLastVerifiedUtc { get; init; }

    /// <summary>
    /// This is true only when the JWT passed validation in GetCurrentLicenseV2Async, because
    /// invalid tokens are never copied here.
    /// </summary>
    public bool IsAnchored => !string.IsNullOrEmpty(ServerJwt);
}
