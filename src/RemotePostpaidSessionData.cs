using System;

namespace CloudStation
{
    /// <summary>
    /// Data structure cho remote post-paid session request
    /// Phải giống structure trên OwnerRemote web app
    /// </summary>
    internal class RemotePostpaidSessionData
    {
        /// <summary>
        /// Số phút sử dụng (formatted phút đã dùng)
        /// </summary>
        public int Minutes { get; set; }

        /// <summary>
        /// Số tiền available (từ OwnerRemote)
        /// </summary>
        public decimal Cost { get; set; }

        /// <summary>
        /// True = CHARGE button (charge ngay), False = PAUSE button (tạo bill nhưng không charge)
        /// </summary>
        public bool ChargeNow { get; set; }

        /// <summary>
        /// Timestamp của request
        /// </summary>
        public DateTime Timestamp { get; set; }
        
        /// <summary>
        /// Loại session (mode string) - keep for backward compatibility with web app
        /// </summary>
        public string SessionMode { get; set; } = "postpaid";

        /// <summary>
        /// Session type (int)
        /// </summary>
        public int SessionType { get; set; }

        /// <summary>
        /// This has no default, so it stays 0 when a request omits it, while SessionMode defaults
        /// to "postpaid"; nothing here keeps the two in step. The fields match
        /// RemotePostpaidSessionStartEventArgs one for one, so a field added here must be added
        /// there too.
        /// </summary>
        public int SessionModeInt { get; set; }
        
        /// <summary>
        /// Time limit in seconds (for prepaid only)
        /// </summary>
        public int TimeLimitSeconds { get; set; }
        
        /// <summary>
        /// Cost per hour for real-time cost calculation during active postpaid sessions
        /// </summary>
        public decimal? CostPerHour { get; set; }
    }
}
