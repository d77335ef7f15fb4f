using System.Drawing.Drawing2D;
using CefSharp.WinForms;
using System.Net.Http.Json;
using Microsoft.AspNet.SignalR.Client;
using System.Windows.Forms;
using System.Text.Json;
using Microsoft.Win32;
using System.Net.NetworkInformation;
using CefSharp;
using RestSharp;
using System.Net.Http;
using System.Text.Json.Serialization;

namespace CloudStation
{
    public partial class Form1 : Form
    {
        // Dock state management
        private enum DockState
        {
            Left,
            Center,
            Right
        }

        /// <summary>
        /// A new window starts in the centre dock state.
        /// </summary>
        private DockState currentDockState = DockState.Center;
        private int lastKnownScreenIndex = 0;
        private const int DOCK_THRESHOLD = 100; // pixels from edge to trigger docking
        private bool isLocked = false; // Track lock state
        /// <summary>
        /// Static, so every Form1 shares one overlay reference; it stays null until something
        /// assigns it.
        /// </summary>
        private static FormInfo? _infoForm;
    }
}
