using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace Licensing.Services.V2;

/// <summary>
/// Pure cryptographic validation of V2 license JWTs — no network, no device interaction.
/// </summary>
internal static class JwtValidator
{
    /// <summary>
    /// Cache parsed RSA instances per public key XML string to avoid re-parsing on every validation call.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<RSA>> _rsaCache = new ConcurrentDictionary<string, Lazy<RSA>>();

    /// <summary>
    /// Gets or creates a cached RSA instance from the given public key XML.
    /// </summary>
    /// <param name="xmlPublicKey">RSA public key in XML format</param>
    /// <returns>Cached RSA instance (do NOT dispose — owned by the cache)</returns>
    private static RSA GetRsa(string xmlPublicKey)
    {
        // Lazy with ExecutionAndPublication makes concurrent first calls for the same key parse
        // the XML only once, even if GetOrAdd runs the factory more than once.
        return _rsaCache.GetOrAdd(xmlPublicKey, key =>
            new Lazy<RSA>(() =>
            {
                // Cached instances live for the whole process and are shared, so callers must
                // never dispose them.
                var rsa = RSA.Create();
                rsa.FromXmlString(key);
                return rsa;
            }, LazyThreadSafetyMode.ExecutionAndPublication)).Value;
    }
    /// <summary>
    /// Allows 60 seconds of drift between this machine and the issuing server in all time checks.
    /// </summary>
    private const int ClockSkewSeconds = 60;

    /// <summary>
    /// Validates a V2 license JWT.
    /// Returns the decoded payload on success, or null on any failure.
    /// </summary>
    /// <param name="jwt">Header.Payload.Signature</param>
    /// <param name="xmlPublicKey">RSA public key XML</param>
    /// <param name="expectedDeviceFingerprint">This machine's hardware fingerprint</param>
    /// <param name="expectedProductId">Must match jwt payload productId</param>
    /// <param name="minRequiredServerNowUtc">If provided, jwt.serverNowUtc must be >= this value</param>
    public static JwtPayload? Validate(
        string jwt,
        string xmlPublicKey,
        string expectedDeviceFingerprint,
        string expectedProductId,
        DateTime? minRequiredServerNowUtc = null)
    {
        try
        {
            // A compact JWS must have exactly three segments, so anything else is rejected before
            // any decoding.
            var parts = jwt.Split('.');
            if (parts.Length != 3) return null;

            // Decode header
            var headerJson = Decode(parts[0]);
            var header = JsonSerializer.Deserialize<JwtHeader>(headerJson);
            // Only RS256 is accepted, so a token whose header names another algorithm is rejected
            // before verification.
            if (header == null || header.alg != "RS256") return null;

            // Decode payload and signature
            var payloadJson = Decode(parts[1]);
            // Despite the variable name, this segment holds the signature bytes.
            var payloadBytes = Base64UrlDecode(parts[2]);

            if (payloadBytes.Length == 0) return null;

            // Verify RSA-SHA256 signature over "header.payload"
            var signingInput = Encoding.UTF8.GetBytes($"{parts[0]}.{parts[1]}");
            var rsa = GetRsa(xmlPublicKey);
            bool signatureOk = rsa.VerifyData(signingInput, payloadBytes,
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // The payload is only deserialized after the signature passes, so its fields are never
            // used unverified.
            if (!signatureOk) return null;

            // Parse payload
            var payload = JsonSerializer.Deserialize<JwtPayload>(payloadJson);
            if (payload == null) return null;

            // Expiry check (60s clock skew tolerance)
            var nowUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // A token is rejected once exp plus 60 seconds has passed. A value of 0 or less skips
            // this check.
            if (payload.exp > 0 && payload.exp + ClockSkewSeconds < nowUnix) return null;
            // A token issued more than 60 seconds in the future, by the local clock, is rejected.
            if (payload.iat > 0 && payload.iat - ClockSkewSeconds > nowUnix) return null;

            // Device fingerprint
            if (!string.Equals(payload.sub, expectedDeviceFingerprint, StringComparison.Ordinal))
                return null;

            // Product ID
            if (!string.Equals(payload.productId, expectedProductId, StringComparison.Ordinal))
                return null;

            // Anti-clock-rollback
            if (minRequiredServerNowUtc.HasValue)
            {
                // Without a parseable serverNowUtc the token is rejected whenever a minimum is
                // required.
                if (!DateTime.TryParse(payload.serverNowUtc,
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AdjustToUniversal |
                        System.Globalization.DateTimeStyles.AssumeUniversal |
                        System.Globalization.DateTimeStyles.RoundtripKind,
                        out var jwtServerNow))
                    return null;
                // A value parsed with another kind is relabeled as UTC without shifting the time.
                var jwtUtcNow = jwtServerNow.Kind == DateTimeKind.Utc
                    ? jwtServerNow
                    : DateTime.SpecifyKind(jwtServerNow, DateTimeKind.Utc);
                // The token's server time may trail the required minimum by up to 60 seconds, so a
                // local clock set back cannot reuse an older token.
                if (jwtUtcNow + TimeSpan.FromSeconds(ClockSkewSeconds) < minRequiredServerNowUtc.Value)
                    return null;
            }

            return payload;
        }
        catch
        {
            // Any parsing, decoding or crypto exception means the token is invalid, so callers
            // only ever see null.
            return null;
        }
    }

    // ── Base64url helpers ────────────────────────────────────────────────────

    private static string Decode(string base64Url)
    {
        var bytes = Base64UrlDecode(base64Url);
        return Encoding.UTF8.GetString(bytes);
    }

    private static byte[] Base64UrlDecode(string base64Url)
    {
        var b64 = base64Url.Replace('-', '+').Replace('_', '/');
        // Base64url drops padding. Length mod 4 of 2 needs "==" and 3 needs "=". A remainder of 1
        // is never valid, so FromBase64String throws.
        switch (b64.Length % 4)
        {
            case 2: b64 += "==";  break;
            case 3: b64 += "=";   break;
        }
        return Convert.FromBase64String(b64);
    }
}

/// <summary>
/// Lowercase property names match the JSON keys exactly, because System.Text.Json matches
/// case-sensitively by default.
/// </summary>
internal sealed class JwtHeader
{
    public string alg { get; set; } = "";
    public string typ { get; set; } = "";
}

internal sealed class JwtPayload
{
    public string sub { get; set; } = "";
    public string productId { get; set; } = "";
    public long iat { get; set; }
    public long exp { get; set; }
    public string startedUtc { get; set; } = "";
    public string expiresUtc { get; set; } = "";
    public string serverNowUtc { get; set; } = "";
}
