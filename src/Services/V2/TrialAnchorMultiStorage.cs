/*
 * Writes, reads and deletes a short anchor string at one per-user location picked by operating
 * system, swallowing every file failure per location. The anchor is a Base64 SHA-256 hash of
 * device ID, product ID and the server's trial start time, so the same inputs always give the same
 * text and a different start time gives a different one. ReadAll returns the trimmed contents of
 * each existing file.
 */
using System.Text;

namespace Licensing.Services.V2;

/// <summary>
/// 多存储 trial anchor —— 跨平台：
/// - Windows: %LOCALAPPDATA%\<ProductId>\.anchor
/// - macOS: $HOME/Library/Application Support/CalbeRo/<ProductId>/.anchor
/// - Linux: $XDG_CONFIG_HOME（或 $HOME/.config）/calbero/<productId>.anchor
///
/// ReadAll 返回所有存在的 anchor 值（按位置顺序遍历）
/// </summary>
internal sealed class TrialAnchorMultiStorage
{
    private readonly string _productId;

    public TrialAnchorMultiStorage(string productId)
    {
        _productId = productId;
    }

    // anchor hash 由 deviceId + productId + server 起始时间派生
    public static string ComputeAnchor(string deviceId, string productId, DateTime serverStartedUtc)
    {
        // The start time uses the round-trip "O" format, so its Kind matters: a UTC value ends in
        // "Z" while an Unspecified one has no suffix, giving a different hash for the same
        // instant.
        var input = $"{deviceId}|{productId}|{serverStartedUtc:O}|D3D-V2-anchor-2026";
        var bytes = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(input));
        return Convert.ToBase64String(bytes);
    }

    public void WriteAll(string anchor)
    {
        foreach (var location in EnumerateLocations())
        {
            try
            {
                var dir = Path.GetDirectoryName(location);
                // Missing parent directories are created first; WriteAllText then replaces any
                // existing anchor.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                File.WriteAllText(location, anchor);
            }
            catch
            {
                // 单个位置失败不影响其他
            }
        }
    }

    public IReadOnlyList<string> ReadAll()
    {
        var seen = new List<string>();
        foreach (var location in EnumerateLocations())
        {
            try
            {
                if (File.Exists(location))
                {
                    // Values are trimmed, so a trailing newline added by hand still matches; an
                    // empty file contributes an empty string.
                    var val = File.ReadAllText(location).Trim();
                    seen.Add(val);
                }
            }
            catch
            {
                // skip
            }
        }
        return seen;
    }

    public void DeleteAll()
    {
        foreach (var location in EnumerateLocations())
        {
            try
            {
                if (File.Exists(location))
                {
                    File.Delete(location);
                }
            }
            catch
            {
                // skip
            }
        }
    }

    private IEnumerable<string> EnumerateLocations()
    {
        // Windows 用 LocalAppData；macOS 用 Library/Application Support；Linux 用 XDG_CONFIG_HOME / ~/.config
        if (OperatingSystem.IsWindows())
        {
            var baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            yield return Path.Combine(baseDir, _productId, ".anchor");
        }
        else if (OperatingSystem.IsMacOS())
        {
            // If HOME is unset, /tmp is used as the home directory.
            var home = Environment.GetEnvironmentVariable("HOME") ?? "/tmp";
            yield return Path.Combine(home, "Library", "Application Support", "CalbeRo", _productId, ".anchor");
        }
        else
        {
            var home = Environment.GetEnvironmentVariable("HOME") ?? "/tmp";
            var xdgConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // An empty XDG_CONFIG_HOME counts as unset, and the file name is the lowercased
            // product ID, so "MyApp" becomes "myapp.anchor".
            var configDir = !string.IsNullOrEmpty(xdgConfig) ? xdgConfig : Path.Combine(home, ".config");
            yield return Path.Combine(configDir, "calbero", _productId.ToLowerInvariant() + ".anchor");
        }
    }
}
