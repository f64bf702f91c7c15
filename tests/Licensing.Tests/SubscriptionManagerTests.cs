/*
 * Integration tests of the subscription manager against the local HTTP server in Stubs, which
 * answers 401, 403, 400 or 404 and never grants access. Each test instance starts that server on a
 * free loopback port and a manager over its own temporary folder. The tests check the messages for
 * refused and unreachable logins, behaviour with no session, and handling of unreadable stored
 * credentials. The trial check and heartbeat, both of which the server answers with 403, must
 * report offline.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Licensing.Models.V2;
using Licensing.Platforms.Windows;
using Licensing.Services.V2;

namespace Licensing.Tests;

public sealed class SubscriptionManagerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("licensing-").FullName;
    /// <summary>
    /// The port comes from FreePort, which releases it before the server binds it, so another
    /// process could take it in between.
    /// </summary>
    private readonly string _serverUrl = $"http://127.0.0.1:{FreePort()}/";
    private readonly HttpListener _server;
    private readonly SubscriptionManagerV2 _manager;

    public SubscriptionManagerTests()
    {
        _server = Stubs.SubscriptionServer.Start(_serverUrl);
        _manager = NewManager(_serverUrl);
    }

    private SubscriptionManagerV2 NewManager(string apiBaseUrl)
    {
        var config = LicenseServiceTests.NewConfig();
        return SubscriptionManagerV2.Create(config.ProductId, _dir, new WindowsDeviceIdentifier(), config, apiBaseUrl);
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// The manager is disposed first, then the server is closed, then the folder and everything in
    /// it is deleted.
    /// </summary>
    public void Dispose()
    {
        _manager.Dispose();
        _server.Close();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task Login_IsRefusedByTheServer_OrReportsItUnreachable()
    {
        var status = await _manager.LoginAsync("user@example.com", "wrong");

        Assert.Equal("error", status.Status);
        Assert.Equal("Email ou mot de passe incorrect", status.ErrorMessage);
        Assert.False(_manager.IsLoggedIn);

        // A second free port has nothing listening on it, so the connection fails instead of
        // getting a 401.
        using var offline = NewManager($"http://127.0.0.1:{FreePort()}/");
        Assert.StartsWith("Impossible de contacter le serveur", (await offline.LoginAsync("user@example.com", "wrong")).ErrorMessage);
    }

    [Fact]
    public async Task SecretKeyLogin_TellsAMalformedKeyFromARefusedOne()
    {
        // The two cases must give different messages: a malformed key versus a well-formed GUID
        // that the server answers with 401.
        Assert.Equal("Format de clé secrète invalide (GUID attendu)", (await _manager.LoginWithSecretKeyAsync("not-a-guid")).ErrorMessage);
        Assert.Equal("Clé secrète invalide", (await _manager.LoginWithSecretKeyAsync(Guid.NewGuid().ToString())).ErrorMessage);
        Assert.False(_manager.IsLoggedIn);
    }

    [Fact]
    public async Task WithoutASession_NothingIsRenewedAndTheTrialStillCounts()
    {
        Assert.Equal("not_logged_in", (await _manager.CheckSubscriptionAsync()).Status);
        Assert.False(await _manager.RenewLicenseAsync());
        // There is no session, but the local trial still makes the licence valid.
        Assert.True(await _manager.EnsureLicenseValidAsync());

        await _manager.LogoutAsync();
        Assert.False(_manager.IsLoggedIn);
        Assert.Null(_manager.CurrentStatus);
    }

    [Fact]
    public async Task StoredCredentialsThatDoNotDecrypt_ReadAsLoggedOutAndAreDeleted()
    {
        var credentials = Path.Combine(_dir, ".subscription.dat");
        // 64 random bytes cannot be decrypted as stored credentials.
        await File.WriteAllBytesAsync(credentials, RandomNumberGenerator.GetBytes(64));

        Assert.Equal("not_logged_in", (await _manager.CheckSubscriptionAsync()).Status);
        Assert.False(File.Exists(credentials));
    }

    [Fact]
    public async Task TrialCheckAndHeartbeat_RefusedByTheServer_ReportOffline()
    {
        // The server answers both trial routes with 403. The manager turns that into a null result
        // and a false heartbeat.
        Assert.Null(await _manager.CheckOrStartTrialAsync());
        Assert.False(await _manager.SendHeartbeatAsync());

        var first = new TaskCompletionSource<HeartbeatStatus>();
        _manager.StatusChanged += (_, status) => first.TrySetResult(status);
        _manager.StartHeartbeatLoop(TimeSpan.FromMinutes(5), CancellationToken.None);

        // WaitAsync limits the wait for the first status to 30 seconds, so the test fails instead
        // of hanging if no event arrives.
        Assert.Equal(HeartbeatStatus.Offline, await first.Task.WaitAsync(TimeSpan.FromSeconds(30)));
    }
}
