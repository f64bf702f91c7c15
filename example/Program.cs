// The host application's part: run with [apiBaseUrl] [dataFolder] [email password | secretKey].
using System.Security.Cryptography;
using Licensing.Models;
using Licensing.Models.V2;
using Licensing.Platforms.Windows;
using Licensing.Services.V2;

// Reads the server URL and data folder from the command line, or uses a local URL and a folder
// under the user's application data. It builds the product configuration and a subscription
// manager over that folder, then prints the device id, the licence and its validity. With a third
// argument it logs in: by email and password when a fourth is given, otherwise by secret key. Last
// it starts the heartbeat loop, prints the first status the manager raises, and stops the loop.
var apiBaseUrl = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
var dataFolder = args.Length > 1
    ? args[1]
    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LicensingExample");
// CreateDirectory does nothing when the folder already exists, so the manager always gets a folder
// that exists.
Directory.CreateDirectory(dataFolder);

var deviceIdentifier = new WindowsDeviceIdentifier();
var config = new LicenseConfiguration
{
    ProductId = "ExampleProduct",
    ProductName = "Licensing Example",
    TrialDays = 30,
    PurchaseUrl = "https://shop.example/buy",
    // The product's RSA public key goes here; this example has none, so it makes one and keeps
    // only its public half.
    PublicKey = RSA.Create().ToXmlString(false),
};

// With `using var`, the manager is disposed when the program ends.
using var manager = SubscriptionManagerV2.Create(config.ProductId, dataFolder, deviceIdentifier, config, apiBaseUrl);
var licenses = manager.V1.LicenseService;

Console.WriteLine($"Device id: {licenses.DeviceId}");
var license = await licenses.GetCurrentLicenseAsync();
Console.WriteLine($"Licence: {license.LicenseType}, expires {license.ExpirationDate:u}, trial days left {await licenses.GetTrialDaysRemainingAsync()}");
Console.WriteLine($"Licence valid: {await manager.EnsureLicenseValidAsync()}");
Console.WriteLine($"Anchored to server time: {(await manager.LicenseServiceV2Instance.GetCurrentLicenseV2Async()).IsAnchored}");

if (args.Length > 2)
{
    // Exactly three arguments means args[2] is a secret key; four or more means an email and a
    // password.
    var login = args.Length > 3
        ? await manager.LoginAsync(args[2], args[3])
        : await manager.LoginWithSecretKeyAsync(args[2]);
    Console.WriteLine($"Login: {login.Status}, {login.ErrorMessage}");
}
Console.WriteLine($"Subscription: {(await manager.CheckSubscriptionAsync()).Status}");

// TrySetResult keeps only the first status; later StatusChanged events return false rather than
// throwing.
var firstStatus = new TaskCompletionSource<HeartbeatStatus>();
manager.StatusChanged += (_, status) => firstStatus.TrySetResult(status);
// CancellationToken.None means only the StopHeartbeatLoop call below ends the loop.
manager.StartHeartbeatLoop(TimeSpan.FromMinutes(5), CancellationToken.None);
Console.WriteLine($"Heartbeat: {await firstStatus.Task}");
manager.StopHeartbeatLoop();
