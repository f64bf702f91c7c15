using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Licensing.Models;

namespace Licensing.Services;

/// <summary>
/// Handles secure storage and retrieval of license information using AES-256 encryption.
/// </summary>
public class LicenseStorage
{
    private readonly string _licenseFilePath;
    private readonly string _deviceId;
    private readonly string _encryptionSalt;
    private readonly byte[] _derivedKey;

    /// <summary>
    /// Initializes a new instance of the LicenseStorage class using configuration.
    /// </summary>
    /// <param name="appDataDirectory">The application data directory.</param>
    /// <param name="deviceId">The device ID used for key derivation.</param>
    /// <param name="config">License configuration.</param>
    public LicenseStorage(string appDataDirectory, string deviceId, LicenseConfiguration config)
    {
        // One fixed file per application data directory, so only one licence is kept at a time.
        _licenseFilePath = Path.Combine(appDataDirectory, config.LicenseFileName);
        _deviceId = deviceId;
        _encryptionSalt = config.EncryptionSalt;
        
        // Derive encryption key from device ID
        using var deriveBytes = new Rfc2898DeriveBytes(
            _deviceId, 
            Encoding.UTF8.GetBytes(_encryptionSalt), 
            10000, 
            HashAlgorithmName.SHA256);
        // The key depends only on the device ID and the configured salt (PBKDF2, SHA-256, 10,000
        // rounds), so a file copied to another device, or read with a different salt, fails to
        // decrypt.
        _derivedKey = deriveBytes.GetBytes(32); // 256-bit key
    }

    /// <summary>
    /// Saves license information to secure storage.
    /// </summary>
    /// <param name="licenseInfo">The license information to save.</param>
    public async Task SaveLicenseAsync(LicenseInfo licenseInfo)
    {
        try
        {
            // Includes the raw licence key, which the service re-validates after loading.
            var json = JsonSerializer.Serialize(licenseInfo);
            var encryptedData = EncryptString(json);
            
            // Write to file atomically using a temp file
            var tempPath = _licenseFilePath + ".tmp";
            await File.WriteAllBytesAsync(tempPath, encryptedData);
            // Overwrites the existing file in a single move, so an interrupted write leaves the
            // previous file intact.
            File.Move(tempPath, _licenseFilePath, true);
        }
        catch (Exception ex)
        {
            // Every failure, including IO and serialization errors, is rethrown as
            // InvalidOperationException with the original as the inner exception.
            throw new InvalidOperationException("Failed to save license: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Loads license information from secure storage.
    /// </summary>
    /// <returns>The loaded license information, or null if not found or invalid.</returns>
    public async Task<LicenseInfo?> LoadLicenseAsync()
    {
        try
        {
            if (!File.Exists(_licenseFilePath))
                return null;

            var encryptedData = await File.ReadAllBytesAsync(_licenseFilePath);
            var decryptedJson = DecryptString(encryptedData);
            // Every failure, such as a wrong key, corrupt data or bad JSON, is mapped to null
            // rather than thrown.
            return JsonSerializer.Deserialize<LicenseInfo>(decryptedJson);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Deletes the stored license file.
    /// </summary>
    public async Task DeleteLicenseAsync()
    {
        if (File.Exists(_licenseFilePath))
        {
            // A missing file is not an error.
            await Task.Run(() => File.Delete(_licenseFilePath));
        }
    }

    /// <summary>
    /// Encrypts a string using AES-256.
    /// </summary>
    /// <param name="plainText">The string to encrypt.</param>
    /// <returns>The encrypted data (IV + ciphertext).</returns>
    private byte[] EncryptString(string plainText)
    {
        // Generate cryptographically secure IV
        var iv = RandomNumberGenerator.GetBytes(16);
        
        // Each save uses a fresh random IV, so saving the same licence twice gives different
        // bytes.
        using var aes = Aes.Create();
        aes.Key = _derivedKey;
        aes.IV = iv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;

        using var encryptor = aes.CreateEncryptor();
        using var msEncrypt = new MemoryStream();
        
        // Write IV first
        msEncrypt.Write(iv, 0, iv.Length);
        
        // The writer must be disposed before ToArray so the final padded block is flushed into the
        // stream.
        using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
        using (var swEncrypt = new StreamWriter(csEncrypt))
        {
            swEncrypt.Write(plainText);
        }

        return msEncrypt.ToArray();
    }

    /// <summary>
    /// Decrypts data using AES-256.
    /// </summary>
    /// <param name="cipherTextWithIv">The encrypted data (IV + ciphertext).</param>
    /// <returns>The decrypted string.</returns>
    private string DecryptString(byte[] cipherTextWithIv)
    {
        // The 16 bytes are the IV that EncryptString writes first.
        if (cipherTextWithIv.Length < 16)
            throw new CryptographicException("Invalid encrypted data: too short");

        // Extract IV
        var iv = new byte[16];
        Buffer.BlockCopy(cipherTextWithIv, 0, iv, 0, 16);
        
        // Extract ciphertext
        var cipherText = new byte[cipherTextWithIv.Length - 16];
        Buffer.BlockCopy(cipherTextWithIv, 16, cipherText, 0, cipherText.Length);

        using var aes = Aes.Create();
        aes.Key = _derivedKey;
        aes.IV = iv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;

        // A wrong key or damaged data usually shows up as a padding error on read, which
        // LoadLicenseAsync turns into null.
        using var decryptor = aes.CreateDecryptor();
        using var msDecrypt = new MemoryStream(cipherText);
        using var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read);
        using var srDecrypt = new StreamReader(csDecrypt);
        
        return srDecrypt.ReadToEnd();
    }
}
