namespace Licensing.Models.V2;

/// <summary>
/// .anchor sidecar 数据结构 — 与 license 文件分离，使用独立 AES-GCM 加密
///
/// 字段含义：
/// - ServerJwt: server 签发的 JWT token（格式 ${header}.${payload}.${signature}）
/// - ServerLastVerifiedUtc: 最近一次成功验证 JWT 的 server 时间
/// - MaxSeenServerNowUtc: 防 server 回退的最大已观察 server 时间
///
/// 加密格式: AES-GCM, nonce 前缀 + auth tag; 文件被编辑后 GCM 解密失败 → 视为无 sidecar
/// </summary>
public sealed class AnchorSidecar
{
    public string ServerJwt { get; set; } = "";
    /// <summary>
    /// Both times hold their default value until the first successful anchor; readers treat default
    /// as "never".
    /// </summary>
    public DateTime ServerLastVerifiedUtc { get; set; }
    public DateTime MaxSeenServerNowUtc { get; set; }
}
