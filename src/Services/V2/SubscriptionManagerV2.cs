/*
 * Wraps a V1 subscription manager, forwarding login, logout, status and renewal calls to it, and
 * adds a background loop that asks the server to check or start a trial and hands each answer to
 * LicenseServiceV2.ApplyServerAnchorAsync. Each tick becomes a HeartbeatStatus: Offline when the
 * request yields nothing, AnchorMismatchDetected when the apply returns true, Online otherwise,
 * and StatusChanged fires only when that value changes. Start and stop are serialized by a lock, a
 * new start replaces any running loop, and once disposed the loop cannot be started again.
 */
using System.Net.Http.Json;
using System.Net.Sockets;
using Licensing.Models;
using Licensing.Models.V2;

namespace Licensing.Services.V2;

/// <summary>
/// V2 SubscriptionManager 编排层 — 组合 V1 SubscriptionManager + V2 LicenseServiceV2 + V2 网络调用
/// + 心跳循环（向 server 取时间锚并应用到本地）。
///
/// 生命周期：
/// - 实现 IDisposable，disposed 后 StartHeartbeatLoop 是 no-op
/// - 持有 _heartbeatCts，Dispose 时 cancel
/// - StopHeartbeatLoop 在 LogoutAsync 触发，幂等
/// </summary>
public sealed class SubscriptionManagerV2 : IDisposable
{
    private readonly SubscriptionManager _v1;
    private readonly LicenseServiceV2 _licenseV2;
    private readonly HttpClient _httpClient;
    private readonly string _productId;
    private readonly string _deviceId;

    private CancellationTokenSource? _heartbeatCts;
    private Task? _heartbeatTask;
    // _lifecycleLock 保护 StartHeartbeat/Stop 互斥
    private readonly object _lifecycleLock = new();
    private int _lastStatusInt; // HeartbeatStatus 用 int 存储
    private int _disposed;

    public event EventHandler<HeartbeatStatus>? StatusChanged;

    private SubscriptionManagerV2(SubscriptionManager v1, LicenseServiceV2 licenseV2, string apiBaseUrl, string productId, string deviceId)
    {
        _v1 = v1;
        _licenseV2 = licenseV2;
        _productId = productId;
        _deviceId = deviceId;

        // 独立的 HttpClient，Dispose 时释放
        var pooledHandler = new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(15),
        };
        // The client owns its handler, whose pooled connections are replaced after 15 minutes, and
        // every request times out after 15 seconds. Request paths begin with "/", so they resolve
        // from the host root and any path segment in apiBaseUrl is dropped.
        _httpClient = new HttpClient(pooledHandler)
        {
            BaseAddress = new Uri(apiBaseUrl.TrimEnd('/')),
            Timeout = TimeSpan.FromSeconds(15),
        };
    }

    /// <summary>
    /// 通过 V1 SubscriptionManager + V2 LicenseServiceV2 组合创建
    /// </summary>
    public static SubscriptionManagerV2 Create(
        string productId,
        string appDataDirectory,
        Interfaces.IDeviceIdentifier deviceIdentifier,
        LicenseConfiguration config,
        string apiBaseUrl = "https://calbero.com")
    {
        // The V2 service wraps the same LicenseService instance V1 uses, so its InvalidateCache
        // call after rewriting the license file reaches the cache V1 reads.
        var v1 = SubscriptionManager.Create(productId, appDataDirectory, deviceIdentifier, config, apiBaseUrl);
        var licenseV2 = new LicenseServiceV2(v1.LicenseService, appDataDirectory, deviceIdentifier, config);
        return new SubscriptionManagerV2(v1, licenseV2, apiBaseUrl, productId, deviceIdentifier.GetDeviceId());
    }

    public SubscriptionManager V1 => _v1;
    public LicenseServiceV2 LicenseServiceV2Instance => _licenseV2;

    public bool IsLoggedIn => _v1.IsLoggedIn;
    public SubscriptionStatus CurrentStatus => _v1.CurrentStatus;
    public string? UserEmail => _v1.UserEmail;
    public string? Username => _v1.Username;

    public HeartbeatStatus LastHeartbeatStatus => (HeartbeatStatus)Volatile.Read(ref _lastStatusInt);

    public Task<bool> EnsureLicenseValidAsync() => _v1.EnsureLicenseValidAsync();
    public Task<SubscriptionStatus> LoginAsync(string email, string password) => _v1.LoginAsync(email, password);
    public Task<SubscriptionStatus> LoginWithSecretKeyAsync(string secretKey) => _v1.LoginWithSecretKeyAsync(secretKey);
    public Task LogoutAsync()
    {
        // The loop is stopped before V1 logs out; this can block the caller for up to 2 seconds
        // while the loop task exits.
        StopHeartbeatLoop();
        return _v1.LogoutAsync();
    }
    public Task<SubscriptionStatus> CheckSubscriptionAsync() => _v1.CheckSubscriptionAsync();
    public Task<bool> RenewLicenseAsync() => _v1.RenewLicenseAsync();

    /// <summary>
    /// 单次校验 — 调用 V2 server endpoint /api/v2/license/trial/check-or-start
    /// 成功返回 TrialCheckResult；请求失败返回 null（调用方走离线宽限）.
    /// </summary>
    public async Task<TrialCheckResult?> CheckOrStartTrialAsync(CancellationToken ct = default)
    {
        var req = new
        {
            productId = _productId,
            deviceId = _deviceId,
            clientTimeUtc = DateTime.UtcNow,
        };

        try
        {
            using var resp = await _httpClient.PostAsJsonAsync("/api/v2/license/trial/check-or-start", req, ct);
            if (!resp.IsSuccessStatusCode)
            {
                return null;
            }

            var result = await resp.Content.ReadFromJsonAsync<TrialCheckResult>(ct);
            return result;
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or SocketException) && !ct.IsCancellationRequested)
        {
            // Cancellation of ct is excluded by the filter and propagates; the
            // TaskCanceledException raised by the 15-second client timeout lands here and returns
            // null. Exceptions outside the filter, such as invalid JSON in the reply, propagate
            // too.
            return null;  // 网络或连接不可用
        }
    }

    /// <summary>
    /// 发送心跳 — 返回 server 是否成功响应.
    /// </summary>
    public async Task<bool> SendHeartbeatAsync(CancellationToken ct = default)
    {
        var req = new
        {
            productId = _productId,
            deviceId = _deviceId,
        };
        try
        {
            using var resp = await _httpClient.PostAsJsonAsync("/api/v2/license/trial/heartbeat", req, ct);
            return resp.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 启动后台心跳循环 — 用于 V2 时间锚持续更新。独立于 SubscriptionManager.StartHeartbeatLoop.
    ///
    /// 实现要点：
    /// - 首 tick 立即执行
    /// - 后续 tick 用 PeriodicTimer（interval 间隔）
    /// - 状态未变化时不触发 StatusChanged
    ///
    /// CancellationTokenSource + Task 在 _lifecycleLock 内原子读写 (StartHeartbeatLoop/StopHeartbeatLoop)
    /// </summary>
    public void StartHeartbeatLoop(TimeSpan interval, CancellationToken ct)
    {
        CancellationTokenSource cts;
        // The disposed check, stop of the old loop and start of the new one happen under one lock,
        // so concurrent starts cannot leave two loops running.
        lock (_lifecycleLock)
        {
            if (Volatile.Read(ref _disposed) != 0)
            {
                return;
            }
            StopHeartbeatLoopUnlocked();   // 锁内调 Unlocked 版本避免重复加锁
            // The linked source lets either the caller's token or StopHeartbeatLoop end the loop;
            // the lambda captures the local cts, so clearing the field later does not change the
            // token this loop watches.
            cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _heartbeatCts = cts;
            _heartbeatTask = Task.Run(() => HeartbeatLoopAsync(interval, cts.Token), cts.Token);
        }
    }

    public void StopHeartbeatLoop()
    {
        Task? task;
        lock (_lifecycleLock)
        {
            // The task is captured before the fields are cleared so it can be waited on after the
            // lock is released; waiting outside the lock keeps a concurrent start from being held
            // up by that wait.
            task = _heartbeatTask;
            StopHeartbeatLoopUnlocked();
        }

        // Lock 外最多等待 2 秒让 task 退出
        if (task is not null)
        {
            try { task.Wait(TimeSpan.FromSeconds(2)); } catch { }
        }
    }

    // 锁已持有的内部 Stop — 不重复 lock
    private void StopHeartbeatLoopUnlocked()
    {
        var cts = _heartbeatCts;
        _heartbeatCts = null;
        _heartbeatTask = null;
        if (cts is null)
        {
            return;
        }
        try { cts.Cancel(); } catch { }
        try { cts.Dispose(); } catch { }
    }

    private async Task HeartbeatLoopAsync(TimeSpan interval, CancellationToken ct)
    {
        // 首 tick 立即执行
        try { await DoHeartbeatTickAsync(ct); }
        catch (OperationCanceledException) { return; }
        catch { }

        try
        {
            // The timer wait is awaited only after a tick finishes, so a slow tick delays the next
            // one rather than letting ticks overlap.
            using var timer = new PeriodicTimer(interval);
            while (await timer.WaitForNextTickAsync(ct))
            {
                // Tick 异常必须 inner catch，否则会终止循环
                try { await DoHeartbeatTickAsync(ct); }
                catch (OperationCanceledException) { return; }
                catch
                {
                    // ignore — 跳过失败 tick，下次重试
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task DoHeartbeatTickAsync(CancellationToken ct)
    {
        var check = await CheckOrStartTrialAsync(ct);
        if (check is null)
        {
            RaiseStatus(HeartbeatStatus.Offline);
            return;
        }

        // An anchor that fails validation returns false, so Online is reported even when nothing
        // was applied.
        var isHack = await _licenseV2.ApplyServerAnchorAsync(check);
        RaiseStatus(isHack ? HeartbeatStatus.AnchorMismatchDetected : HeartbeatStatus.Online);
    }

    /// <summary>
    /// Exchange stores the new value and returns the old one in one step, so two threads reporting
    /// the same status raise one event, not two. Handlers are invoked from the background loop, and
    /// their exceptions are swallowed so a failing subscriber cannot stop it.
    /// </summary>
    private void RaiseStatus(HeartbeatStatus s)
    {
        // 只在状态真变化时 raise，避免冗余通知
        if (Interlocked.Exchange(ref _lastStatusInt, (int)s) == (int)s)
        {
            return; // 状态未变化，跳过 event
        }
        try { StatusChanged?.Invoke(this, s); } catch { }
    }

    public void Dispose()
    {
        // Exchange makes Dispose run once: only the first caller stops the loop and disposes the
        // HttpClient, and later StartHeartbeatLoop calls see the flag and return.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        StopHeartbeatLoop();
        _httpClient.Dispose();
    }
}
