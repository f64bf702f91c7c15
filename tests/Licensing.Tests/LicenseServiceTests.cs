/*
 * xUnit tests of the version 1 licence service and the version 2 wrapper, each run against its own
 * temporary folder. They check the device id format and configuration validation. They also check
 * that a trial is issued, stored in a form that is not plain text, and reloaded unchanged.
 * Disabled trials, unreadable licence files and refused activation keys are covered, along with
 * the V2 anchor sidecar and a refused server JWT. The RSA private half is thrown away, so every
 * signature test checks refusal only.
 */
using System.Security.Cryptography;
using System.Text;
using Licensing.Models;
using Licensing.Models.V2;
using Licensing.Platforms.Windows;
using Licensing.Services;
using Licensing.Services.V2;

namespace Licensing.Tests;

public sealed class LicenseServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh folder, and Dispose
    /// deletes it recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("licensing-").FullName;
    private readonly LicenseConfiguration _config = NewConfig();

    /// <summary>
    /// Internal and static so SubscriptionManagerTests builds the same configuration. Each call
    /// makes a new RSA key and keeps only its public half, so nothing in the tests can produce a
    /// valid signature.
    /// </summary>
    internal static LicenseConfiguration NewConfig() => new()
    {
        ProductId = "TestProduct",
        ProductName = "Test Product",
        TrialDays = 30,
        PurchaseUrl = "https://shop.test/buy",
        PublicKey = RSA.Create().ToXmlString(false),
    };

    private LicenseService NewService() => new(_dir, new WindowsDeviceIdentifier(), _config);

    private LicenseServiceV2 NewServiceV2()
    {
        var identifier = new WindowsDeviceIdentifier();
        // The V2 service wraps a V1 service built on the same folder, identifier and
        // configuration, so both use one licence file.
        return new LicenseServiceV2(new LicenseService(_dir, identifier, _config), _dir, identifier, _config);
    }

    private string LicenseFile => Path.Combine(_dir, _config.LicenseFileName);

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void DeviceId_IsA44CharacterBase64HashAndStaysTheSame()
    {
        var id = new WindowsDeviceIdentifier().GetDeviceId();

        // 32 bytes make ten full 3-byte groups plus 2 bytes, which base64 pads to a final 4
        // characters: 11 × 4 = 44.
        Assert.Equal(44, id.Length);
        Assert.Equal(32, Convert.FromBase64String(id).Length);
        Assert.Equal(id, new WindowsDeviceIdentifier().GetDeviceId());
    }

    [Fact]
    public void Configuration_IsCheckedBeforeTheServiceRuns()
    {
        // This changes the shared configuration before NewService runs, so the constructor itself
        // must throw.
        _config.PublicKey = "";
        var ex = Assert.Throws<InvalidOperationException>(NewService);
        Assert.Contains("PublicKey is required", ex.Message);

        // GetValidationErrors returns the messages as a collection instead of throwing.
        var negative = new LicenseConfiguration { TrialDays = -1 };
        Assert.Contains("TrialDays cannot be negative", negative.GetValidationErrors());
    }

    [Fact]
    public async Task Trial_IsIssuedStoredEncryptedAndLoadedAgain()
    {
        var service = NewService();

        var license = await service.GetCurrentLicenseAsync();

        Assert.Equal(LicenseType.Trial, license.LicenseType);
        // The one-minute window allows for the time between issuing the trial and this assertion.
        Assert.InRange(license.ExpirationDate!.Value, DateTime.UtcNow.AddDays(30).AddMinutes(-1), DateTime.UtcNow.AddDays(30));
        var stored = await File.ReadAllBytesAsync(LicenseFile);
        // The product id does not appear anywhere in the file's bytes read as UTF-8, so the
        // licence is not written as plain text.
        Assert.DoesNotContain(_config.ProductId, Encoding.UTF8.GetString(stored));
        Assert.True(await service.IsLicenseValidAsync());
        Assert.False(await service.HasProLicenseAsync());
        Assert.Equal(30, await service.GetTrialDaysRemainingAsync());
        // A second service reads the same IssuedDate, so the stored trial is reloaded, not issued
        // again.
        Assert.Equal(license.IssuedDate, (await NewService().GetCurrentLicenseAsync()).IssuedDate);
    }

    [Fact]
    public async Task Trial_DisabledWithNothingStored_PointsToThePurchaseUrl()
    {
        _config.AllowTrial = false;

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(NewService().GetCurrentLicenseAsync);

        Assert.Contains(_config.PurchaseUrl, ex.Message);
    }

    [Fact]
    public async Task Trial_ReplacesAFileThatDoesNotDecrypt()
    {
        // 64 random bytes stand for a licence file that cannot be decrypted.
        await File.WriteAllBytesAsync(LicenseFile, RandomNumberGenerator.GetBytes(64));

        var license = await NewService().GetCurrentLicenseAsync();

        Assert.Equal(LicenseType.Trial, license.LicenseType);
        // The replacement trial was written to disk, because a new service reloads its IssuedDate.
        Assert.Equal(license.IssuedDate, (await NewService().GetCurrentLicenseAsync()).IssuedDate);
    }

    [Fact]
    public async Task Activation_RefusesMalformedAndUnsignedKeys_AndKeepsTheTrial()
    {
        var service = NewService();
        var trial = await service.GetCurrentLicenseAsync();
        // Base64 JSON payload, a "|" separator, then 256 random bytes as the signature, which
        // cannot verify against the configured key.
        var unsigned = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"ProductId\":\"TestProduct\",\"LicenseType\":1}"))
            + "|" + Convert.ToBase64String(RandomNumberGenerator.GetBytes(256));

        // A key with no "|" fails on structure before any signature check.
        Assert.Equal("Invalid license key structure", (await service.ActivateLicenseAsync("no-separator")).ErrorMessage);
        Assert.Equal("Invalid license signature", (await service.ActivateLicenseAsync(unsigned)).ErrorMessage);

        // A fresh service reads the file back, showing that neither failed activation overwrote
        // the trial.
        var reloaded = await NewService().GetCurrentLicenseAsync();
        Assert.Equal(LicenseType.Trial, reloaded.LicenseType);
        Assert.Equal(trial.IssuedDate, reloaded.IssuedDate);
    }

    [Fact]
    public async Task LicenseV2_WithoutAReadableSidecar_IsTheTrialUnanchored()
    {
        var v2 = NewServiceV2();

        var info = await v2.GetCurrentLicenseV2Async();
        Assert.Equal(LicenseType.Trial, info.Inner!.LicenseType);
        Assert.False(info.IsAnchored);

        // The sidecar sits next to the licence file with ".anchor" appended. Random bytes in it
        // must leave the licence unanchored rather than raise an error.
        await File.WriteAllBytesAsync(LicenseFile + ".anchor", RandomNumberGenerator.GetBytes(64));
        info = await v2.GetCurrentLicenseV2Async();
        Assert.Equal(LicenseType.Trial, info.Inner!.LicenseType);
        Assert.False(info.IsAnchored);
    }

    [Fact]
    public async Task ServerAnchor_WithAJwtThatIsNotValidlySigned_IsRefused()
    {
        var v2 = NewServiceV2();
        var now = DateTime.UtcNow;
        // Base64url as JWTs use it: padding stripped, '+' becomes '-' and '/' becomes '_'.
        string Segment(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var jwt = Segment("{\"alg\":\"RS256\",\"typ\":\"JWT\"}") + "."
            + Segment($"{{\"sub\":\"{v2.DeviceId}\",\"productId\":\"TestProduct\",\"startedUtc\":\"{now:O}\",\"expiresUtc\":\"{now.AddDays(30):O}\",\"serverNowUtc\":\"{now:O}\"}}") + "."
            + Segment(Convert.ToBase64String(RandomNumberGenerator.GetBytes(256)));

        var applied = await v2.ApplyServerAnchorAsync(new TrialCheckResult(now, now.AddDays(30), 30, false, jwt, now));

        Assert.False(applied);
        // A refused anchor leaves no sidecar file behind.
        Assert.False(File.Exists(LicenseFile + ".anchor"));
    }
}
