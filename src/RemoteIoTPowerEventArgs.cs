using System;

namespace CloudStation
{
    /// <summary>
    /// Event args for the remote IoT power switch command
    /// </summary>
    public class RemoteIoTPowerEventArgs : EventArgs
    {
        public bool On { get; set; }
        public string Host { get; set; } = "";
        public string DeviceId { get; set; } = "";
        public string DeviceKey { get; set; } = "";
    }
}
