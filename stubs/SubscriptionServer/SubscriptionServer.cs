// Stand-in for the subscription server, which can't be had here: it refuses every request.
// It issues no token, licence key or JWT; it only answers each route the library calls with the
// refusal that route gives.
using System.Net;
using System.Text.Json;

namespace Stubs;

public static class SubscriptionServer
{
    public static void Main(string[] args)
    {
        using var listener = Start(args.Length > 0 ? args[0] : "http://127.0.0.1:5080/");
        Console.WriteLine($"Subscription server stand-in listening on {string.Join(", ", listener.Prefixes)}");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>
    /// Starts listening on the URL prefix and answers requests until the listener is stopped.
    /// </summary>
    public static HttpListener Start(string prefix)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }   // stopped
                context.Response.StatusCode = StatusFor(context.Request);
                context.Response.Close();
            }
        });
        return listener;
    }

    private static int StatusFor(HttpListenerRequest request) => (request.HttpMethod, request.Url!.AbsolutePath) switch
    {
        ("POST", "/api/subscription/authenticate") => 401,
        ("POST", "/api/subscription/authenticate-key") => Guid.TryParse(ReadSecretKey(request), out _) ? 401 : 400,
        ("GET", "/api/subscription/check") => 401,
        ("POST", "/api/subscription/license") => 401,
        ("POST", "/api/v2/license/trial/check-or-start") => 403,
        ("POST", "/api/v2/license/trial/heartbeat") => 403,
        _ => 404,
    };

    private static string? ReadSecretKey(HttpListenerRequest request)
    {
        try
        {
            using var body = JsonDocument.Parse(request.InputStream);
            return body.RootElement.GetProperty("secretKey").GetString();
        }
        catch (Exception)
        {
            return null;   // not JSON, or no string secretKey
        }
    }
}
