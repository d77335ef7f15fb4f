using System;

namespace CloudStation
{
    /// <summary>
    /// Event args for remote pause session request from OwnerRemote and POS API.
    /// Triggers pause mechanism without charging.
    /// </summary>
    public class RemotePauseSessionEventArgs : EventArgs
    {
        /// <summary>
        /// Time used in seconds (from POS or last heartbeat to pause the session)
        /// </summary>
        public int TimeUsedSeconds { get; set; }
    }
}
