using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Licensing.Interfaces;
using Licensing.Models;

namespace Licensing.Services
{
    /// <summary>
    /// Manages CalbeRo.fr account subscription authentication and license delivery.
    ///
    /// Login flow:
    ///   1. Call LoginAsync(email, password) → authenticates against CalbeRo.fr
    ///   2. Then call EnsureLicenseValidAsync() to check license + auto-renew via API
    ///   3. If subscription is active, license is automatically renewed and activated locally
    ///
    /// Offline tolerance:
    ///   - LicenseService still validates cached licenses offline (7-day grace period)
    ///   - SubscriptionManager uses the delivered license for offline validation
    /// </summary>
    public class SubscriptionManager : IDisposable
    {
        private readonly string _apiBaseUrl;
        private readonly string _productId;
        private readonly string _appDataDirectory;
        private readonly string _deviceId;
        private readonly LicenseConfiguration _config;
        private readonly LicenseService _licenseService;
        private readonly HttpClient _httpClient;
        private readonly string _credentialsFilePath;
        private readonly SemaphoreSlim _credentialLock = new SemaphoreSlim(1, 1);

        private SubscriptionCredentials _credentials;
        private SubscriptionStatus _lastStatus;
        private byte[] _cachedDerivedKey;
        private byte[] _cachedSalt;

        /// <summary>Days before license expiry at which to trigger auto-renewal.</summary>
        private const int RenewalThresholdDays = 7;

        private const string CredentialsFileName = ".subscription.dat";
        private const string SaltFileName = ".subscription.salt";
        private const int SaltLength = 16; // 128-bit salt for PBKDF2
        private const int GcmNonceSize = 12; // AES-GCM standard nonce
        private const int GcmTagSize = 16; // AES-GCM tag

        /// <summary>
        /// Creates a new SubscriptionManager instance.
        /// </summary>
        /// <param name="productId">Product identifier (e.g., "IFCArct")</param>
        /// <param name="appDataDirectory">App data directory for credentials and license storage</param>
        /// <param name="deviceIdentifier">Device identifier implementation</param>
        /// <param name="config">License configuration</param>
        /// <param name="apiBaseUrl">CalbeRo.fr API base URL</param>
        private SubscriptionManager(
            string apiBaseUrl,
            string productId,
            string appDataDirectory,
            IDeviceIdentifier deviceIdentifier,
            LicenseConfiguration config)
        {
            _apiBaseUrl = apiBaseUrl.TrimEnd('/');
            _productId = productId;
            _appDataDirectory = appDataDirectory;
            _deviceId = deviceIdentifier.GetDeviceId();
            _config = config;
            _licenseService = new LicenseService(appDataDirectory, deviceIdentifier, config);
            _credentialsFilePath = Path.Combine(appDataDirectory, CredentialsFileName);

            var handler = new SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(15)
            };

            _httpClient = new HttpClient(handler)
            {
                BaseAddress = new Uri(_apiBaseUrl),
                Timeout = TimeSpan.FromSeconds(15)
            };
        }

        /// <summary>
        /// Creates a SubscriptionManager instance.
        /// </summary>
        public static SubscriptionManager Create(
            string productId,
            string appDataDirectory,
            IDeviceIdentifier deviceIdentifier,
            LicenseConfiguration config,
            string apiBaseUrl = "https://calbero.example")
        {
            return new SubscriptionManager(apiBaseUrl, productId, appDataDirectory, deviceIdentifier, config);
        }

        /// <summary>True if user is logged in with a valid (non-expired) account token.</summary>
        public bool IsLoggedIn => _credentials?.IsTokenValid == true;

        /// <summary>Last subscription status from API. Null if never checked.</summary>
        public SubscriptionStatus CurrentStatus => _lastStatus;

        /// <summary>Underlying LicenseService for direct license operations (activate, deactivate).</summary>
        public LicenseService LicenseService => _licenseService;

        /// <summary>Logged-in user email, or null if not logged in.</summary>
        public string UserEmail => _credentials?.Email;

        /// <summary>Logged-in username, or null if not logged in.</summary>
        public string Username => _credentials?.Username;

        /// <summary>
        /// Checks if the current license is valid, and auto-renews via CalbeRo.fr if the subscription is active.
        ///
        /// Returns true if:
        ///   - License is valid for more than RenewalThresholdDays: no API call needed (offline OK)
        ///   - Subscription is active on server: auto-renews license, returns true
        ///   - Trial license: accepted as-is (no subscription needed)
        /// </summary>
        public async Task<bool> EnsureLicenseValidAsync()
        {
            var license = await _licenseService.GetCurrentLicenseAsync();

            if (license != null && license.LicenseType != LicenseType.Trial)
            {
                // A missing expiration date counts as zero days left, so such a license never
                // takes the early return and always goes through renewal.
                double daysRemaining = license.ExpirationDate?.Subtract(DateTime.UtcNow).TotalDays ?? 0;

                // With a 7-day threshold, a license expiring in 10 days returns true without any
                // network call, while one expiring in 5 days triggers a renewal attempt first.
                if (daysRemaining > RenewalThresholdDays)
                    return true;

                // Renewal is tried before the grace check so a nearly expired license is refreshed
                // whenever the server is reachable and the subscription is active.
                if (await TryAutoRenewAsync()) return true;

                // Grace period: accept nearly-expired license rather than blocking
                if (daysRemaining > 0)
                    return true;
            }
            else
            {
                // Reached when there is no license or the license is a trial, so an active
                // subscription takes precedence over a trial.
                if (await TryAutoRenewAsync()) return true;

                // Accept valid trial license
                bool isTrial = license?.LicenseType == LicenseType.Trial && await _licenseService.IsLicenseValidAsync();
                if (isTrial)
                    return true;
            }

            // Reached for an expired non-trial license whose renewal failed, or when there is no
            // license and renewal failed.
            return false;
        }

        // ─────────────────────────── AUTH ────────────────────────────

        /// <summary>
        /// Authenticates with CalbeRo.fr and retrieves subscription status.
        /// Call this at startup before EnsureLicenseValidAsync().
        /// </summary>
        public async Task<SubscriptionStatus> LoginAsync(string email, string password)
        {
            try
            {
                // The password travels only in this request body and is never written to the
                // credentials file.
                var response = await _httpClient.PostAsJsonAsync(
                    "/api/subscription/authenticate",
                    new { email, password });

                if (!response.IsSuccessStatusCode)
                {
                    // The body is read but not used in the returned message. Only 401 gets a
                    // dedicated text and every other status reports its numeric code.
                    var error = await response.Content.ReadAsStringAsync();
                    return new SubscriptionStatus
                    {
                        IsActive = false,
                        Status = "error",
                        ErrorMessage = response.StatusCode == HttpStatusCode.Unauthorized
                            ? "Email ou mot de passe incorrect"
                            : $"Erreur serveur ({(int)response.StatusCode})",
                        IsOnlineResult = true
                    };
                }

                // Only a 2xx response gets here. A body that deserializes to null leaves the
                // existing credentials and status untouched.
                var result = await response.Content.ReadFromJsonAsync<AuthenticateApiResponse>();
                if (result == null)
                    return new SubscriptionStatus { Status = "error", ErrorMessage = "Invalid server response" };

                // Replaces any previous session in memory. The email typed by the user is kept,
                // and it also stands in for the username when the server omits the user object.
                _credentials = new SubscriptionCredentials
                {
                    Email = email,
                    Token = result.Token,
                    TokenExpiresAt = result.ExpiresAt,
                    Username = result.User?.Username ?? email
                };

                // Persisted before renewal, because RenewLicenseAsync loads credentials and needs
                // the token that was just issued.
                await SaveCredentialsAsync();

                // A missing subscription object is treated as inactive with status "none", which
                // skips license renewal below.
                _lastStatus = new SubscriptionStatus
                {
                    IsActive = result.Subscription?.IsActive ?? false,
                    Status = result.Subscription?.Status ?? "none",
                    CurrentPeriodEnd = result.Subscription?.CurrentPeriodEnd,
                    CancelAtPeriodEnd = result.Subscription?.CancelAtPeriodEnd ?? false,
                    IsOnlineResult = true
                };

                // A failed renewal does not change the returned status. The caller still sees an
                // active subscription even when no license was activated.
                if (_lastStatus.IsActive)
                    await RenewLicenseAsync();

                return _lastStatus;
            }
            catch (HttpRequestException ex)
            {
                // The server's exception text is appended after a French prefix, matching the
                // other user-facing messages.
                return new SubscriptionStatus
                {
                    Status = "error",
                    ErrorMessage = "Impossible de contacter le serveur : " + ex.Message
                };
            }
            catch (TaskCanceledException)
            {
                // HttpClient reports its 15-second timeout as TaskCanceledException, so this
                // branch covers a slow or unreachable server.
                return new SubscriptionStatus
                {
                    Status = "error",
                    ErrorMessage = "Délai de connexion dépassé"
                };
            }
        }

        /// <summary>
        /// Authenticates with a secret license key (GUID) and retrieves subscription status.
        /// No username/password required — the GUID identifies the user directly.
        /// </summary>
        /// <param name="secretKey">The user's secret license key (GUID format)</param>
        /// <returns>Subscription status</returns>
        public async Task<SubscriptionStatus> LoginWithSecretKeyAsync(string secretKey)
        {
            try
            {
                // The key is sent as-is. Format checking is left to the server, which answers 400
                // for a malformed GUID.
                var response = await _httpClient.PostAsJsonAsync(
                    "/api/subscription/authenticate-key",
                    new { secretKey });

                if (!response.IsSuccessStatusCode)
                {
                    return new SubscriptionStatus
                    {
                        IsActive = false,
                        Status = "error",
                        ErrorMessage = response.StatusCode == HttpStatusCode.Unauthorized
                            ? "Clé secrète invalide"
                            : response.StatusCode == HttpStatusCode.BadRequest
                                ? "Format de clé secrète invalide (GUID attendu)"
                                : $"Erreur serveur ({(int)response.StatusCode})",
                        IsOnlineResult = true
                    };
                }

                var result = await response.Content.ReadFromJsonAsync<AuthenticateApiResponse>();
                if (result == null)
                    return new SubscriptionStatus { Status = "error", ErrorMessage = "Invalid server response" };

                // Unlike password login, there is no typed email to fall back on, so missing user
                // fields become empty strings rather than null.
                _credentials = new SubscriptionCredentials
                {
                    Email = result.User?.Email ?? string.Empty,
                    Token = result.Token,
                    TokenExpiresAt = result.ExpiresAt,
                    Username = result.User?.Username ?? string.Empty
                };

                // Saved before renewal for the same reason as in LoginAsync: RenewLicenseAsync
                // reads the stored credentials.
                await SaveCredentialsAsync();

                _lastStatus = new SubscriptionStatus
                {
                    IsActive = result.Subscription?.IsActive ?? false,
                    Status = result.Subscription?.Status ?? "none",
                    CurrentPeriodEnd = result.Subscription?.CurrentPeriodEnd,
                    CancelAtPeriodEnd = result.Subscription?.CancelAtPeriodEnd ?? false,
                    IsOnlineResult = true
                };

                if (_lastStatus.IsActive)
                    await RenewLicenseAsync();

                return _lastStatus;
            }
            catch (HttpRequestException ex)
            {
                return new SubscriptionStatus
                {
                    Status = "error",
                    ErrorMessage = "Impossible de contacter le serveur : " + ex.Message
                };
            }
            catch (TaskCanceledException)
            {
                return new SubscriptionStatus
                {
                    Status = "error",
                    ErrorMessage = "Délai de connexion dépassé"
                };
            }
        }

        /// <summary>Logs out and removes stored account credentials.</summary>
        public async Task LogoutAsync()
        {
            // Memory is cleared before the file is deleted, so IsLoggedIn turns false even if the
            // deletion throws. The salt file and the cached key are kept, so a later login reuses
            // the same key.
            _credentials = null;
            _lastStatus = null;
            if (File.Exists(_credentialsFilePath))
                await Task.Run(() => File.Delete(_credentialsFilePath));
        }

        // ─────────────────────────── SUBSCRIPTION ────────────────────

        /// <summary>
        /// Checks the account subscription status directly (without forcing license renewal).
        /// Returns the subscription status object from CalbeRo.fr.
        /// </summary>
        public async Task<SubscriptionStatus> CheckSubscriptionAsync()
        {
            // Returns at once when credentials are already in memory. Otherwise it tries the
            // encrypted file, so a session survives an application restart.
            await LoadCredentialsAsync();

            // The token expiry is checked locally first, so an expired session never reaches the
            // server.
            if (_credentials == null || !_credentials.IsTokenValid)
            {
                return new SubscriptionStatus
                {
                    Status = "not_logged_in",
                    ErrorMessage = "Non connecté. Veuillez vous connecter."
                };
            }

            try
            {
                // A new request message is built on every call, because an HttpRequestMessage
                // cannot be sent twice.
                var request = new HttpRequestMessage(HttpMethod.Get, "/api/subscription/check");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _credentials.Token);

                var response = await _httpClient.SendAsync(request);

                // A 401 means the server rejected the token, so the stored session is discarded
                // and the user must log in again.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    await LogoutAsync();
                    return new SubscriptionStatus
                    {
                        Status = "token_expired",
                        ErrorMessage = "Session expirée. Veuillez vous reconnecter."
                    };
                }

                if (!response.IsSuccessStatusCode)
                    return new SubscriptionStatus
                    {
                        Status = "error",
                        ErrorMessage = $"Erreur serveur ({(int)response.StatusCode})"
                    };

                // A null body is reported as inactive with status "unknown", rather than as an
                // error.
                var result = await response.Content.ReadFromJsonAsync<CheckApiResponse>();

                _lastStatus = new SubscriptionStatus
                {
                    IsActive = result?.IsActive ?? false,
                    Status = result?.Status ?? "unknown",
                    CurrentPeriodEnd = result?.CurrentPeriodEnd,
                    DaysRemaining = result?.DaysRemaining,
                    CancelAtPeriodEnd = result?.CancelAtPeriodEnd ?? false,
                    IsOnlineResult = true
                };

                return _lastStatus;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // Network failures and timeouts leave _lastStatus unchanged and report "offline"
                // with IsActive false.
                return new SubscriptionStatus
                {
                    Status = "offline",
                    ErrorMessage = "Vérification impossible (mode hors-ligne)"
                };
            }
        }

        // ─────────────────────────── LICENSE ─────────────────────────

        /// <summary>
        /// Downloads a fresh license from CalbeRo.fr and activates it locally.
        /// Called automatically by EnsureLicenseValidAsync() when subscription is active.
        /// Returns true if a valid license was downloaded and activated.
        /// </summary>
        public async Task<bool> RenewLicenseAsync()
        {
            // Can be called directly by the host, so it loads the stored session itself instead of
            // relying on a prior login in this process.
            await LoadCredentialsAsync();

            if (_credentials == null || !_credentials.IsTokenValid)
                return false;

            try
            {
                // The license is requested for this product and device, so the server can bind the
                // issued key to both.
                var request = new HttpRequestMessage(HttpMethod.Post, "/api/subscription/license")
                {
                    Content = JsonContent.Create(new { productId = _productId, deviceId = _deviceId })
                };
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _credentials.Token);

                var response = await _httpClient.SendAsync(request);

                // 401 ends the session. 403 and other failures keep the session and only report
                // that no license was delivered.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    await LogoutAsync();
                    return false;
                }

                if (response.StatusCode == HttpStatusCode.Forbidden)
                    return false;

                if (!response.IsSuccessStatusCode)
                    return false;

                var result = await response.Content.ReadFromJsonAsync<LicenseApiResponse>();
                if (result?.LicenseKey == null)
                    return false;

                // The license only counts as renewed when local activation accepts the key, not
                // just when the server returns one.
                var activationResult = await _licenseService.ActivateLicenseAsync(result.LicenseKey);
                return activationResult.IsValid;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                return false;
            }
        }

        // ─────────────────────────── INTERNALS ───────────────────────

        private async Task<bool> TryAutoRenewAsync()
        {
            // Duplicates the guard in CheckSubscriptionAsync so the no-session case skips both
            // network calls.
            await LoadCredentialsAsync();

            if (_credentials == null || !_credentials.IsTokenValid)
                return false;

            // An offline, error or expired result is inactive, so renewal is attempted only after
            // the server confirms an active subscription.
            var status = await CheckSubscriptionAsync();
            if (!status.IsActive)
                return false;

            return await RenewLicenseAsync();
        }

        private async Task LoadCredentialsAsync()
        {
            // Fast path without the lock. Once credentials are in memory, the file is never read
            // again until logout clears them.
            if (_credentials != null) return;

            await _credentialLock.WaitAsync();
            try
            {
                // Checked again under the lock, because another caller may have loaded the file
                // while this one was waiting.
                if (_credentials != null) return;
                if (!File.Exists(_credentialsFilePath)) return;

                // The key comes from the device ID and the per-installation salt. A file copied to
                // a machine with a different ID or salt fails to decrypt and is deleted below.
                var key = await GetOrCreateDerivedKeyAsync();
                var encrypted = await File.ReadAllBytesAsync(_credentialsFilePath);
                var json = DecryptString(encrypted, key);
                // A file that decrypts to the JSON literal null yields null credentials, which
                // reads as logged out.
                _credentials = JsonSerializer.Deserialize<SubscriptionCredentials>(json);
            }
            catch (Exception ex) when (ex is CryptographicException or JsonException)
            {
                // Credentials file is corrupted or from a different version — delete and mark as logged out
                try { File.Delete(_credentialsFilePath); } catch { }
                // Other errors, such as an unreadable file, also count as logged out, but the file
                // is left in place for a later attempt.
                _credentials = null;
            }
            catch (Exception) { _credentials = null; }
            finally { _credentialLock.Release(); }
        }

        private async Task SaveCredentialsAsync()
        {
            // Nothing is written when nobody is logged in, so an existing file is never
            // overwritten with empty content.
            if (_credentials == null) return;

            try
            {
                // Ensure directory exists
                var dir = Path.GetDirectoryName(_credentialsFilePath);
                if (dir != null && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                var key = await GetOrCreateDerivedKeyAsync();
                var json = JsonSerializer.Serialize(_credentials);
                var encrypted = EncryptString(json, key);

                // Atomic write-to-temp-then-rename pattern to prevent corrupted file on crash
                var tempPath = _credentialsFilePath + ".tmp";
                // A crash while writing leaves only the .tmp file damaged. The previous
                // credentials file stays intact until the move replaces it.
                await File.WriteAllBytesAsync(tempPath, encrypted);
                File.Move(tempPath, _credentialsFilePath, overwrite: true);
            }
            catch (Exception) { /* Silent fail — worst case, user must re-login next session */ }
        }

        /// <summary>
        /// Derives an AES-256 key from the device ID using PBKDF2 with a unique per-installation salt.
        /// Both salt and derived key are cached in memory for the lifetime of this instance.
        /// Salt is stored in a hidden file (best-effort protection against casual file copying to another machine).
        /// NOTE: This is defense-in-depth only. A determined attacker who obtains both credentials and salt
        /// files can derive the same key. True server-side credential validation is recommended.
        /// </summary>
        private async Task<byte[]> GetOrCreateDerivedKeyAsync()
        {
            // Deriving once per instance avoids running 10,000 PBKDF2 iterations on every load and
            // save.
            if (_cachedDerivedKey != null)
                return _cachedDerivedKey;

            var salt = await GetOrCreateSaltAsync();
            // The password input is the device ID, so the same salt on another machine gives a
            // different key. The key is 32 bytes, which selects AES-256 in both AesGcm and Aes.
            using var pbkdf2 = new Rfc2898DeriveBytes(_deviceId, salt, 10000, HashAlgorithmName.SHA256);
            _cachedDerivedKey = pbkdf2.GetBytes(32);
            return _cachedDerivedKey;
        }

        /// <summary>
        /// Gets or creates the per-installation PBKDF2 salt.
        /// Stored in a hidden file colocated with credentials.
        /// </summary>
        private async Task<byte[]> GetOrCreateSaltAsync()
        {
            if (_cachedSalt != null)
                return _cachedSalt;

            var saltPath = Path.Combine(_appDataDirectory, SaltFileName);

            if (File.Exists(saltPath))
            {
                var existing = await File.ReadAllBytesAsync(saltPath);
                // Only an exact 16-byte file is accepted. Any other length is treated as damaged
                // and replaced, which makes previously saved credentials undecryptable.
                if (existing.Length == SaltLength)
                {
                    _cachedSalt = existing;
                    return _cachedSalt;
                }
                // Salt file corrupted — will regenerate below
                try { File.Delete(saltPath); } catch (IOException) { }
            }

            // A new salt produces a new key, so credentials encrypted under an earlier salt stop
            // decrypting and are discarded on their next load.
            var salt = RandomNumberGenerator.GetBytes(SaltLength);
            var dir = Path.GetDirectoryName(saltPath);
            if (dir != null && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            try
            {
                // Atomic create — fails if file already exists (TOCTOU prevention across concurrent instances)
                await using var fs = new FileStream(saltPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                // The salt is cached only after the write completes, so a failed write is never
                // used as the key input.
                await fs.WriteAsync(salt);
                _cachedSalt = salt;
            }
            catch (IOException)
            {
                // Another instance created it simultaneously — read their value to stay consistent
                var existing = await File.ReadAllBytesAsync(saltPath);
                _cachedSalt = existing;
            }
            return _cachedSalt;
        }

        /// <summary>
        /// Encrypts a string using AES-256-GCM (authenticated encryption).
        /// Format: [12-byte nonce][ciphertext][16-byte GCM tag]
        /// </summary>
        /// <remarks>
        /// AES-GCM provides both confidentiality and integrity.
        /// </remarks>
        private byte[] EncryptString(string plainText, byte[] key)
        {
            var plainBytes = Encoding.UTF8.GetBytes(plainText);
            // A fresh random nonce on every call means the same credentials saved twice under one
            // key never reuse a nonce.
            var nonce = RandomNumberGenerator.GetBytes(GcmNonceSize);
            var cipherText = new byte[plainBytes.Length];
            var tag = new byte[GcmTagSize];

            // The 16-byte tag is fixed here and in DecryptGcm, and the stored layout depends on
            // it.
            using var aesGcm = new AesGcm(key, GcmTagSize);
            aesGcm.Encrypt(nonce, plainBytes, cipherText, tag);

            // Layout: [nonce][ciphertext][tag]
            var result = new byte[GcmNonceSize + cipherText.Length + GcmTagSize];
            Buffer.BlockCopy(nonce, 0, result, 0, GcmNonceSize);
            Buffer.BlockCopy(cipherText, 0, result, GcmNonceSize, cipherText.Length);
            Buffer.BlockCopy(tag, 0, result, GcmNonceSize + cipherText.Length, GcmTagSize);

            // Zero out sensitive plaintext bytes (best-effort; GC will also collect them)
            CryptographicOperations.ZeroMemory(plainBytes);

            return result;
        }

        /// <summary>
        /// Decrypts AES-256-GCM encrypted data. Falls back to AES-CBC for older stored data.
        /// </summary>
        private string DecryptString(byte[] encryptedData, byte[] key)
        {
            // Try AES-GCM first (new format: nonce + ciphertext + tag)
            // Minimum size: 12 nonce + 16 tag = 28
            if (encryptedData.Length >= GcmNonceSize + GcmTagSize)
            {
                try
                {
                    // A wrong key or altered data fails the tag check and throws
                    // CryptographicException, which leads to the CBC attempt.
                    return DecryptGcm(encryptedData, key);
                }
                catch (CryptographicException)
                {
                    // Fall through to try old CBC format for migration
                }
            }

            // Fall back to old AES-CBC format
            return DecryptCbc(encryptedData, key);
        }

        private static string DecryptGcm(byte[] encryptedData, byte[] key)
        {
            if (encryptedData.Length < GcmNonceSize + GcmTagSize)
                throw new CryptographicException("Invalid encrypted data: too short for AES-GCM");

            var nonce = new byte[GcmNonceSize];
            // Everything between the leading 12-byte nonce and the trailing 16-byte tag is
            // ciphertext. For example, a 228-byte file holds 200 bytes.
            var cipherLength = encryptedData.Length - GcmNonceSize - GcmTagSize;
            var cipherText = new byte[cipherLength];
            var tag = new byte[GcmTagSize];

            Buffer.BlockCopy(encryptedData, 0, nonce, 0, GcmNonceSize);
            Buffer.BlockCopy(encryptedData, GcmNonceSize, cipherText, 0, cipherLength);
            Buffer.BlockCopy(encryptedData, GcmNonceSize + cipherLength, tag, 0, GcmTagSize);

            var decrypted = new byte[cipherLength];
            using var aesGcm = new AesGcm(key, GcmTagSize);
            aesGcm.Decrypt(nonce, cipherText, tag, decrypted);
            var result = Encoding.UTF8.GetString(decrypted);
            CryptographicOperations.ZeroMemory(decrypted);
            return result;
        }

        private static string DecryptCbc(byte[] cipherTextWithIv, byte[] key)
        {
            // Needs at least a 16-byte IV plus one 16-byte block.
            if (cipherTextWithIv.Length < 32)
                throw new CryptographicException("Invalid encrypted data: too short for AES-CBC");

            // The CBC layout is a 16-byte IV followed by the ciphertext, with no tag, so only the
            // padding check can reject a wrong key.
            var iv = new byte[16];
            Buffer.BlockCopy(cipherTextWithIv, 0, iv, 0, 16);
            var cipherText = new byte[cipherTextWithIv.Length - 16];
            Buffer.BlockCopy(cipherTextWithIv, 16, cipherText, 0, cipherText.Length);

            using var aes = Aes.Create();
            aes.Key = key;
            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            using var decryptor = aes.CreateDecryptor();
            using var ms = new MemoryStream(cipherText);
            using var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read);
            using var reader = new StreamReader(cs);
            return reader.ReadToEnd();
        }

        /// <summary>
        /// The cached arrays are zeroed in place, so this instance must not be used after Dispose.
        /// </summary>
        public void Dispose()
        {
            // Zero out sensitive key material from memory
            if (_cachedDerivedKey != null)
                CryptographicOperations.ZeroMemory(_cachedDerivedKey);
            if (_cachedSalt != null)
                CryptographicOperations.ZeroMemory(_cachedSalt);

            // This instance created the handler and client, so disposing the client here releases
            // its pooled connections.
            _httpClient.Dispose();
            _credentialLock.Dispose();
            GC.SuppressFinalize(this);
        }

        // ─────────────────────────── HTTP RESPONSE MODELS ────────────

        private class AuthenticateApiResponse
        {
            /// <summary>
            /// Defaults protect against missing JSON properties. A missing expiry stays at
            /// DateTime.MinValue.
            /// </summary>
            public string Token { get; set; } = string.Empty;
            public DateTime ExpiresAt { get; set; }
            public AuthUserInfo? User { get; set; }
            public AuthSubscriptionInfo? Subscription { get; set; }
        }

        private class AuthUserInfo
        {
            public int Id { get; set; }
            public string Email { get; set; } = string.Empty;
            public string Username { get; set; } = string.Empty;
        }

        private class AuthSubscriptionInfo
        {
            public bool IsActive { get; set; }
            public string Status { get; set; } = "none";
            public DateTime? CurrentPeriodEnd { get; set; }
            public bool CancelAtPeriodEnd { get; set; }
        }

        private class CheckApiResponse
        {
            public bool IsActive { get; set; }
            public string Status { get; set; } = "none";
            public DateTime? CurrentPeriodEnd { get; set; }
            public int? DaysRemaining { get; set; }
            public bool CancelAtPeriodEnd { get; set; }
        }

        private class LicenseApiResponse
        {
            /// <summary>
            /// Nullable so that a response without a key can be told apart and rejected before
            /// activation.
            /// </summary>
            public string? LicenseKey { get; set; }
            public string ProductId { get; set; } = string.Empty;
            public DateTime ExpirationDate { get; set; }
            public string LicenseType { get; set; } = string.Empty;
        }
    }
}
