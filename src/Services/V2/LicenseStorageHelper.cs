/*
 * Encrypts and stores two kinds of data with keys bound to the device: the anchor sidecar as
 * AES-GCM, so an edited file fails to decrypt, and the main license file as AES-CBC. Both keys
 * come from one PBKDF2 derivation over the device ID and the configured salt, so another device ID
 * or salt yields different keys. Writes go to a temp file that is then moved over the target. One
 * semaphore serializes sidecar access: LoadAsync, SaveAsync and UpdateAsync take it and call
 * private Unlocked variants, which must only run while it is held.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Licensing.Models.V2;

namespace Licensing.Services.V2;

/// <summary>
/// 密文存储辅助类（V2）。
///
/// 设计要点：
/// - 主 license 文件用 AES-CBC 256-bit（IV 前缀）
/// - .anchor sidecar 用 AES-GCM 128-bit（nonce 前缀 + auth tag），user 编辑后 GCM 解密直接报错
/// - key 由 PBKDF2(deviceId, EncryptionSalt, 10000 iter, SHA256) 派生
/// </summary>
internal sealed class LicenseStorageHelper
{
    /// <summary>
    /// Sidecar bytes are laid out as nonce (12), tag (16), then ciphertext, so the shortest
    /// readable file is 28 bytes.
    /// </summary>
    private const int GcmNonceSize = 12; // AES-GCM 推荐
    private const int GcmTagSize = 16;   // 128-bit auth tag
    private const int CbcIvSize = 16;

    private readonly byte[] _gcmKey;
    private readonly byte[] _cbcKey;
    private readonly string _sidecarPath;
    // sidecar 读写互斥（心跳与 LicenseServiceV2 可能并发写）
    private readonly SemaphoreSlim _sidecarLock = new(1, 1);

    public LicenseStorageHelper(string appDataDirectory, string deviceId, Licensing.Models.LicenseConfiguration config)
    {
        _sidecarPath = Path.Combine(appDataDirectory, config.LicenseFileName + ".anchor");

        // PBKDF2 派生 48 字节 master key，前 32 字节 AES-CBC key，后 16 字节 AES-GCM key
        // salt 直接用 EncryptionSalt
        using var kdf = new Rfc2898DeriveBytes(
            password: deviceId,
            salt: Encoding.UTF8.GetBytes(config.EncryptionSalt),
            iterations: 10000,
            hashAlgorithm: HashAlgorithmName.SHA256);

        // The 48 derived bytes are split without overlap: bytes 0–31 become the CBC key and bytes
        // 32–47 the GCM key. Changing the device ID, salt, iteration count or this split makes
        // files written earlier unreadable.
        var master = kdf.GetBytes(48);
        _cbcKey = new byte[32];
        _gcmKey = new byte[16];   // 128-bit GCM key
        Buffer.BlockCopy(master, 0, _cbcKey, 0, 32);
        Buffer.BlockCopy(master, 32, _gcmKey, 0, 16);
    }

    public string SidecarPath => _sidecarPath;

    /// <summary>
    /// 保存 sidecar（GCM 密文），在 _sidecarLock 内执行.
    /// </summary>
    public async Task SaveAsync(AnchorSidecar payload)
    {
        await _sidecarLock.WaitAsync();
        try
        {
            await SaveUnlockedAsync(payload);
        }
        finally
        {
            _sidecarLock.Release();
        }
    }

    private async Task SaveUnlockedAsync(AnchorSidecar payload)
    {
        var json = JsonSerializer.Serialize(payload);
        var encrypted = EncryptGcm(json);

        // write-to-temp + atomic rename — 防半写腐蚀
        var tempPath = _sidecarPath + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
        await File.WriteAllBytesAsync(tempPath, encrypted);
        try
        {
            File.Move(tempPath, _sidecarPath, overwrite: true);
        }
        catch
        {
            // If the move fails, the temp file is removed on a best-effort basis and the original
            // exception is rethrown, so SaveAsync and UpdateAsync fail instead of returning
            // normally.
            try { File.Delete(tempPath); } catch { }
            throw;
        }
    }

    /// <summary>
    /// 加载 sidecar（GCM 解密）. 捕获所有异常让调用方用 null 兜底。
    /// </summary>
    public async Task<AnchorSidecar?> LoadAsync()
    {
        await _sidecarLock.WaitAsync();
        try
        {
            return await LoadUnlockedAsync();
        }
        finally
        {
            _sidecarLock.Release();
        }
    }

    private async Task<AnchorSidecar?> LoadUnlockedAsync()
    {
        try
        {
            // A missing file and any read, decrypt or JSON failure all become null, so callers
            // cannot tell a never-written sidecar from a damaged one.
            if (!File.Exists(_sidecarPath))
            {
                return null;
            }
            var buf = await File.ReadAllBytesAsync(_sidecarPath);
            var json = DecryptGcm(buf);
            return JsonSerializer.Deserialize<AnchorSidecar>(json);
        }
        catch
        {
            // GCM 解密失败 = sidecar 被编辑 → 返回 null，调用方走 V1 fallback
            return null;
        }
    }

    /// <summary>
    /// 原子 "load-mutate-save"：在 _sidecarLock 内完成 load + mutate + save，防并发覆盖 MaxSeen。
    /// 返回保存后的 AnchorSidecar。
    /// </summary>
    public async Task<AnchorSidecar?> UpdateAsync(Func<AnchorSidecar?, AnchorSidecar?> mutate)
    {
        await _sidecarLock.WaitAsync();
        try
        {
            // Load, mutate and save run under one lock acquisition, so no other sidecar call can
            // slip between the read and the write. The callback runs with the lock held and must
            // not call LoadAsync, SaveAsync or UpdateAsync, since SemaphoreSlim is not reentrant.
            // The result is saved even when the callback returns the current instance unchanged.
            var current = await LoadUnlockedAsync();
            var next = mutate(current);
            await SaveUnlockedAsync(next!);
            return next;
        }
        finally
        {
            _sidecarLock.Release();
        }
    }

    /// <summary>
    /// 删除 sidecar
    /// </summary>
    public void Delete()
    {
        if (File.Exists(_sidecarPath))
        {
            try { File.Delete(_sidecarPath); } catch { }
        }
    }

    /// <summary>
    /// 强制覆盖主 license 文件（AES-CBC 密文）— 仅 V2 内部使用。
    /// 同样 write-to-temp + atomic rename 防半写。
    /// </summary>
    public async Task WriteRawEncryptedAsync(string targetPath, string plainText)
    {
        // Takes no lock and writes whatever path it is given; the file holds a 16-byte IV in clear
        // followed by the CBC ciphertext.
        var encrypted = EncryptCbc(plainText);
        var tempPath = targetPath + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
        await File.WriteAllBytesAsync(tempPath, encrypted);
        try
        {
            File.Move(tempPath, targetPath, overwrite: true);
        }
        catch
        {
            try { File.Delete(tempPath); } catch { }
            throw;
        }
    }

    private byte[] EncryptGcm(string plainText)
    {
        // A fresh random nonce per call means identical JSON encrypts to different bytes each
        // time. GCM ciphertext is as long as the plaintext, so 100 bytes of JSON give a 128-byte
        // file.
        var nonce = RandomNumberGenerator.GetBytes(GcmNonceSize);
        var plain = Encoding.UTF8.GetBytes(plainText);
        var cipher = new byte[plain.Length];
        var tag = new byte[GcmTagSize];

        using var gcm = new AesGcm(_gcmKey, GcmTagSize);
        gcm.Encrypt(nonce, plain, cipher, tag, associatedData: null);

        var output = new byte[GcmNonceSize + GcmTagSize + cipher.Length];
        Buffer.BlockCopy(nonce, 0, output, 0, GcmNonceSize);
        Buffer.BlockCopy(tag, 0, output, GcmNonceSize, GcmTagSize);
        Buffer.BlockCopy(cipher, 0, output, GcmNonceSize + GcmTagSize, cipher.Length);
        return output;
    }

    private string DecryptGcm(byte[] payload)
    {
        if (payload.Length < GcmNonceSize + GcmTagSize)
        {
            throw new CryptographicException("Invalid encrypted data: too short");
        }

        var nonce = new byte[GcmNonceSize];
        var tag = new byte[GcmTagSize];
        var cipher = new byte[payload.Length - GcmNonceSize - GcmTagSize];
        Buffer.BlockCopy(payload, 0, nonce, 0, GcmNonceSize);
        Buffer.BlockCopy(payload, GcmNonceSize, tag, 0, GcmTagSize);
        Buffer.BlockCopy(payload, GcmNonceSize + GcmTagSize, cipher, 0, cipher.Length);

        var plain = new byte[cipher.Length];
        using var gcm = new AesGcm(_gcmKey, GcmTagSize);
        // Decrypt checks the tag before returning, so a change to any byte of nonce, tag or
        // ciphertext throws rather than yielding altered text.
        gcm.Decrypt(nonce, cipher, tag, plain, associatedData: null);
        return Encoding.UTF8.GetString(plain);
    }

    private byte[] EncryptCbc(string plainText)
    {
        var iv = RandomNumberGenerator.GetBytes(CbcIvSize);
        using var aes = Aes.Create();
        aes.Key = _cbcKey;
        aes.IV = iv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;

        using var encryptor = aes.CreateEncryptor();
        using var msEncrypt = new MemoryStream();
        msEncrypt.Write(iv, 0, iv.Length);

        using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
        using (var swEncrypt = new StreamWriter(csEncrypt))
        {
            swEncrypt.Write(plainText);
        }

        // PKCS7 pads to whole 16-byte blocks, so 20 bytes of text give 16 + 32 = 48 bytes. ToArray
        // is read after the writer and crypto stream are disposed, because disposal writes the
        // final padded block.
        return msEncrypt.ToArray();
    }
}
