using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Licensing.Models;
using Licensing.Models.V2;

namespace Licensing.Services.V2;

/// <summary>
/// V2 license manager — 在 V1 LicenseService 之上增加 server 时间锚.
///
/// 与 V1 LicenseService 并存:
/// - V2 持有 V1 实例做委托（读取 license / 缓存失效复用）
/// - V2 增量：
///   1) JWT 验证（签名 + device / product 绑定）
///   2) 信任 server 时间（覆盖本地 trial 起止时间，防 rollback）
///   3) .anchor sidecar（AES-GCM 加密）
///   4) 多处 anchor 文件（见 TrialAnchorMultiStorage）
///   5) maxSeenServerNowUtc 防 server 时间回退
/// </summary>
public sealed class LicenseServiceV2
{
    private readonly LicenseService _v1;
    private readonly LicenseStorageHelper _sidecar;
    private readonly TrialAnchorMultiStorage _multiStorage;
    private readonly LicenseConfiguration _config;
    private readonly string _appDataDirectory;

    /// <summary>
    /// The sidecar key is derived from the device id once, so a sidecar copied from another device
    /// fails GCM decryption and loads as null.
    /// </summary>
    public LicenseServiceV2(LicenseService v1, string appDataDirectory, Interfaces.IDeviceIdentifier deviceIdentifier, LicenseConfiguration config)
    {
        _v1 = v1;
        _config = config;
        _appDataDirectory = appDataDirectory;
        _sidecar = new LicenseStorageHelper(appDataDirectory, deviceIdentifier.GetDeviceId(), config);
        _multiStorage = new TrialAnchorMultiStorage(config.ProductId);
    }

    // 暴露 V1 给需要兼容路径的调用方
    public LicenseService V1 => _v1;

    // V1 委托

    public string DeviceId => _v1.DeviceId;

    /// <summary>
    /// V2 读取：优先验证 sidecar 中的 server JWT；验证失败时清空 sidecar 中的 JWT 并只返回 V1 信息.
    /// </summary>
    public async Task<LicenseInfoV2> GetCurrentLicenseV2Async()
    {
        // V1 info is read first so every return path, including the fallback ones, carries it as
        // Inner.
        var v1Info = await _v1.GetCurrentLicenseAsync();

        // V2 路径：尝试 sidecar + JWT
        var sidecar = await _sidecar.LoadAsync();
        // No sidecar, or one that failed to decrypt, counts as not anchored and falls back to
        // V1-only info.
        if (sidecar is null || string.IsNullOrEmpty(sidecar.ServerJwt))
        {
            return new LicenseInfoV2 { Inner = v1Info };
        }

        // A zero MaxSeenServerNowUtc means "never seen", so null is passed instead of
        // DateTime.MinValue.
        var jwt = JwtValidator.Validate(
            sidecar.ServerJwt,
            _config.PublicKey,
            _v1.DeviceId,
            _config.ProductId,
            sidecar.MaxSeenServerNowUtc == default ? null : sidecar.MaxSeenServerNowUtc);

        if (jwt is null)
        {
            // JWT 验证失败 → stale sidecar（device/product/签名不匹配）
            // 清空 sidecar 中的 JWT（下次 server 交互重建），保留 MaxSeenServerNowUtc 防 server 回退
            await _sidecar.UpdateAsync(current =>
            {
                // The re-check runs inside the sidecar lock because a heartbeat may have stored a
                // fresh valid JWT since the first load.
                if (current is not null && !string.IsNullOrEmpty(current.ServerJwt))
                {
                    // 二次确认：再次验证（可能已被并发刷新）— 失败才清
                    var recheck = JwtValidator.Validate(
                        current.ServerJwt,
                        _config.PublicKey,
                        _v1.DeviceId,
                        _config.ProductId,
                        current.MaxSeenServerNowUtc == default ? null : current.MaxSeenServerNowUtc);
                    if (recheck is not null)
                    {
                        return current;   // 已被 server 交互刷新，不再清
                    }
                }
                // Only the JWT is cleared; both timestamps are kept, preferring the on-disk values
                // over the earlier snapshot.
                return new AnchorSidecar
                {
                    ServerJwt = "",
                    ServerLastVerifiedUtc = current?.ServerLastVerifiedUtc ?? sidecar.ServerLastVerifiedUtc,
                    MaxSeenServerNowUtc = current?.MaxSeenServerNowUtc ?? sidecar.MaxSeenServerNowUtc,
                };
            });

            return new LicenseInfoV2 { Inner = v1Info };
        }

        // ServerLastVerifiedUtc comes from the sidecar, not the JWT, so it records when this
        // device last stored a valid token.
        return new LicenseInfoV2
        {
            Inner = v1Info,
            ServerJwt = sidecar.ServerJwt,
            ServerLastVerifiedUtc = sidecar.ServerLastVerifiedUtc,
        };
    }

    /// <summary>
    /// 应用 server 时间锚 — trial 起止时间与 server 偏差超过 5 分钟时以 server 为准改写 license 文件，并更新 sidecar 与 anchor 文件.
    /// 返回 isHack（非首次启动且本地起始时间与 server 偏差超过 5 分钟）。
    /// </summary>
    public async Task<bool> ApplyServerAnchorAsync(TrialCheckResult result)
    {
        // 读 current sidecar 取 maxSeenServerNowUtc — 防 server 时间回退
        var current = await _sidecar.LoadAsync();
        // MaxSeenServerNowUtc is passed as the lower bound for the token's server time, so a
        // replayed older token is rejected.
        var expectedMax = current?.MaxSeenServerNowUtc == default ? null : current!.MaxSeenServerNowUtc as DateTime?;

        var validated = JwtValidator.Validate(result.JwtToken, _config.PublicKey, _v1.DeviceId, _config.ProductId, expectedMax);
        if (validated is null)
        {
            return false;   // JWT 验证失败（伪造/篡改）— 不写 sidecar
        }

        // Both timestamps must parse before anything is written, or the license file could get a
        // default date.
        if (!TryParseUtc(validated.startedUtc, out var serverStart) || !TryParseUtc(validated.expiresUtc, out var serverExp))
        {
            return false;   // 时间戳解析失败 — 不污染 license 文件
        }

        var info = await _v1.GetCurrentLicenseAsync();
        // Non-trial licenses are never rewritten, but the anchor is still stored so a later switch
        // back to trial has a baseline.
        if (info.LicenseType != LicenseType.Trial)
        {
            // 仍写 sidecar（保留 anchor 用于未来切回 trial 时防回退）
            await PersistAnchorAsync(result.JwtToken, validated, serverStart);
            return false;
        }

        // 偏差检测
        var drift = TimeSpan.FromTicks(Math.Abs(ToUtc(info.IssuedDate).Ticks - serverStart.Ticks));
        var hasBadDriftValue = Math.Abs(drift.TotalMinutes);
        // A trial with no expiration date always counts as drifted, so it receives the server
        // expiry.
        var expDrift = info.ExpirationDate is null ? double.MaxValue : Math.Abs(TimeSpan.FromTicks(Math.Abs(ToUtc(info.ExpirationDate.Value).Ticks - serverExp.Ticks)).TotalMinutes);
        // The threshold is 5 minutes on either date; for example, a local start 3 minutes off with
        // expiry 10 minutes off still triggers a rewrite.
        var timeWarp = hasBadDriftValue > 5 || expDrift > 5;
        // On first launch the local start date was just created, so a start mismatch is expected
        // and not flagged.
        var isHack = !result.IsFirstTime && hasBadDriftValue > 5;

        if (timeWarp)
        {
            // The server values replace the local ones on any drift, including drift toward a
            // later local date.
            info.IssuedDate = serverStart;
            info.ExpirationDate = serverExp;
            await WriteLicenseDirectAsync(info);
        }

        // The anchor is persisted after the license rewrite, so a failure while rewriting leaves
        // the old sidecar and MaxSeen untouched.
        await PersistAnchorAsync(result.JwtToken, validated, serverStart);
        return isHack;
    }

    /// <summary>
    /// Unspecified kind is taken as UTC, never converted from local time.
    /// </summary>
    private static DateTime ToUtc(DateTime dt) => dt.Kind switch
    {
        DateTimeKind.Utc => dt,
        DateTimeKind.Local => dt.ToUniversalTime(),
        _ => DateTime.SpecifyKind(dt, DateTimeKind.Utc),
    };

    /// <summary>
    /// 解析 UTC 时间戳 — 无时区信息时按 UTC 处理，不回退到本地时间.
    /// </summary>
    private static bool TryParseUtc(string? s, out DateTime utc)
    {
        // AssumeUniversal together with AdjustToUniversal makes a string without an offset parse
        // as UTC and converts an offset string to UTC.
        if (DateTime.TryParse(
            s,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal
                | System.Globalization.DateTimeStyles.AssumeUniversal,
            out var dt))
        {
            // This is a guard so the returned value always has Kind Utc.
            utc = dt.Kind == DateTimeKind.Utc ? dt : DateTime.SpecifyKind(dt, DateTimeKind.Utc);
            return true;
        }
        utc = default;
        return false;
    }

    private async Task WriteLicenseDirectAsync(LicenseInfo info)
    {
        // The license file is replaced by an encrypted overwrite, bypassing V1's writer, so V1's
        // cached copy must be invalidated afterwards.
        var licenseFile = Path.Combine(_appDataDirectory, _config.LicenseFileName);
        var plainJson = JsonSerializer.Serialize(info);
        await _sidecar.WriteRawEncryptedAsync(licenseFile, plainJson);
        _v1.InvalidateCache();
    }

    /// <summary>
    /// 持久化 anchor — server 时间戳不可解析时不写入，保留旧 sidecar.
    /// </summary>
    private async Task PersistAnchorAsync(string jwtToken, JwtPayload payload, DateTime serverStartUtc)
    {
        // An unparseable server time returns before any write, so neither the sidecar nor the
        // anchor files change.
        if (!TryParseUtc(payload.serverNowUtc, out var serverNowUtc))
        {
            return;
        }

        // sidecar 更新（UpdateAsync 在 _sidecarLock 内完成 load+save，防并发覆盖）
        await _sidecar.UpdateAsync(current =>
        {
            var prevMax = current?.MaxSeenServerNowUtc ?? DateTime.MinValue;
            // MaxSeen only moves forward; an older serverNowUtc keeps the previous maximum while
            // ServerLastVerifiedUtc still takes the new value.
            var newMax = serverNowUtc > prevMax ? serverNowUtc : prevMax;
            return new AnchorSidecar
            {
                ServerJwt = jwtToken,
                ServerLastVerifiedUtc = serverNowUtc,
                MaxSeenServerNowUtc = newMax,
            };
        });

        // 多处 anchor 文件（见 TrialAnchorMultiStorage）
        var anchor = TrialAnchorMultiStorage.ComputeAnchor(_v1.DeviceId, _config.ProductId, serverStartUtc);
        // Anchor files are written after the sidecar, and failures in them are swallowed per
        // location.
        _multiStorage.WriteAll(anchor);
    }
}
