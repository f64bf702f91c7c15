/*
 * Plain data holder pairing device and product identifiers with two timestamps, with no logic.
 */
using System;

namespace Licensing
{
    public class TrialAnchorData
    {
        /// <summary>
        /// Both identifiers start empty, not null.
        /// </summary>
        public string DeviceId { get; set; } = string.Empty;
        public string ProductId { get; set; } = string.Empty;
        /// <summary>
        /// Unset dates default to DateTime.MinValue.
        /// </summary>
        public DateTime ExpirationDate { get; set; }
        public DateTime LastCheckedUtc { get; set; }
    }
}
