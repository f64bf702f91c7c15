/*
 * Carries the outcome of one subscription check as plain settable values; a new instance starts
 * inactive with status "none" and its nullable fields null.
 */
namespace Licensing.Models
{
    /// <summary>
    /// 订阅状态信息
    /// </summary>
    public class SubscriptionStatus
    {
        public bool IsActive { get; set; }
        public string Status { get; set; } = "none";
        public DateTime? CurrentPeriodEnd { get; set; }
        public int? DaysRemaining { get; set; }
        public bool CancelAtPeriodEnd { get; set; }
        public string? ErrorMessage { get; set; }
        public bool IsOnlineResult { get; set; }
    }
}
