using System;

namespace Licensing.Services
{
    public static class DebugTimeHelper
    {
        /// <summary>
        /// Returns current UTC time.
        /// </summary>
        public static DateTime UtcNow
        {
            get
            {
                // Reads the clock afresh on each access with Kind Utc, never cached.
                return DateTime.UtcNow;
            }
        }
    }
}
