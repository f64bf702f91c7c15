/*
 * Keeps a login's email, username and token, and treats the token as usable only while it is
 * non-empty and expires after the current UTC time.
 */
namespace Licensing.Models
{
    /// <summary>
    /// 订阅登录凭证
    /// </summary>
    public class SubscriptionCredentials
    {
        public string Email { get; set; } = string.Empty;
        public string Token { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public DateTime TokenExpiresAt { get; set; }

        /// <summary>
        /// 检查token是否有效且未过期
        /// </summary>
        public bool IsTokenValid => !string.IsNullOrEmpty(Token) && TokenExpiresAt > DateTime.UtcNow;
    }
}
