using System;

namespace CloudStation
{
    /// <summary>
    /// Data structure for the remote (prepaid) session request
    /// Must match the structure on the OwnerRemote web app
    /// </summary>
    internal class RemoteSessionData
    {
        public string UserId { get; set; } = "";
        public string AccountId { get; set; } = "";
        public string Username { get; set; } = "";
        public string SessionId { get; set; } = "";

        /// <summary>
        /// Time left in seconds
        /// </summary>
        public int TimeLeft { get; set; }

        /// <summary>
        /// Daily time left in seconds (used when EnableDailyTime is set)
        /// </summary>
        public int DailyTimeLeft { get; set; }
        public bool EnableDailyTime { get; set; }
        public bool UnlimitedTime { get; set; }
    }
}
