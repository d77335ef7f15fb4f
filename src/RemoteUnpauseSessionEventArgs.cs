using System;

namespace CloudStation
{
    /// <summary>
    /// Event args for unpause session via SignalR from OwnerRemote.
    /// Unpauses without charging - time continues from where it paused.
    /// </summary>
    public class RemoteUnpauseSessionEventArgs : EventArgs
    {
        /// <summary>
        /// New start time to use when unpausing
        /// </summary>
        public DateTime NewStartTime { get; set; }
        
        /// <summary>
        /// Time already used before pause (in seconds)
        /// </summary>
        public int TimeUsedSeconds { get; set; }
    }
}
