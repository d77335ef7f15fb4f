/*
 * Runs the station's full-screen kiosk window. While the station is locked, a top-most browser
 * shows the portal's station page; during a session the kiosk hides and the small FormInfo overlay
 * shows instead. On first show it loads remote config and connects to the portal over SignalR. The
 * portal's events are posted onto the UI thread to start, pause, resume or end sessions, or to
 * reboot, shut down or switch a power device. Session time lives in a few fields read by
 * SecondsUsed, and a one-second timer calls UpdateSessionTime, which redraws the overlay, offers
 * an extension at five minutes left and locks the station at zero. Static properties expose the
 * session and URLs to FormInfo.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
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

        private DockState currentDockState = DockState.Center;
        private int lastKnownScreenIndex = 0;
        private const int DOCK_THRESHOLD = 100; // pixels from edge to trigger docking
        /// <summary>
        /// Set true by LockStation and cleared by StartSession.
        /// </summary>
        private bool isLocked = false; // Track lock state
        /// <summary>
        /// One overlay is shared by all sessions: StartSession creates it on first use and later
        /// calls reuse it, so it is only ever hidden, never closed.
        /// </summary>
        private static FormInfo? _infoForm;

        /// <summary>
        /// Set in the constructor so that FormInfo can call back into the running kiosk.
        /// </summary>
        public static Form1? Instance { get; private set; }
        /// <summary>
        /// Set by ReloadBrowser from Config.PortalUrl without trailing slashes. FormInfo builds the
        /// extension request from it and from HomeUrl, and reads HomeUrl's last segment as the
        /// station id.
        /// </summary>
        public static string PortalUrl { get; private set; } = "";
        public static string HomeUrl { get; private set; } = "";
        /// <summary>
        /// Session identity set by StartSession, with null turned into an empty string; FormInfo
        /// sends these values with an extension request.
        /// </summary>
        public static string SessionUsername { get; private set; } = "";
        public static string SessionUserId { get; private set; } = "";
        public static string SessionAccountId { get; private set; } = "";

        public AppConfig Config { get; private set; }

        private readonly string logFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log.txt");
        private readonly ChromiumWebBrowser browser;
        /// <summary>
        /// Calls UpdateSessionTime once a second. StartSession and unpause start it; pause and
        /// LockStation stop it.
        /// </summary>
        private readonly Timer sessionTimer = new Timer { Interval = 1000 };

        // The running session: seconds used before sessionStart, and the limit on seconds used (null: unlimited)
        private bool sessionActive;
        /// <summary>
        /// While paused, SecondsUsed returns sessionUsedBefore alone, since elapsed time is counted
        /// only while running.
        /// </summary>
        private bool sessionPaused;
        private DateTime sessionStart;
        private int sessionUsedBefore;
        private int? sessionLimit;
        /// <summary>
        /// Lets the five-minute extension offer appear once. StartSession clears it, and FormInfo
        /// clears it again after a successful extension.
        /// </summary>
        private bool extensionOffered;
        /// <summary>
        /// Portal session id from a prepaid start, empty for a postpaid one; it is sent back in the
        /// start and stop notifications.
        /// </summary>
        private string sessionId = "";

        /// <summary>
        /// Created in ConnectToPortalAsync and null until then, so the exit and lock paths call it
        /// null-conditionally.
        /// </summary>
        private CloudStationSignalRManager? signalR;

        /// <summary>
        /// Sets up a borderless top-most window covering the primary screen, with the browser
        /// filling it on a blank page until ReloadBrowser loads the station page. KeyPreview lets
        /// OnKeyDown see keys before the focused child control. The timer is disposed with the
        /// form, and the portal connection is dropped on application exit.
        /// </summary>
        public Form1(AppConfig config)
        {
            Config = config;
            Instance = this;

            browser = new ChromiumWebBrowser("about:blank") { Dock = DockStyle.Fill };
            Controls.Add(browser);
            Text = "CloudStation";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = Screen.PrimaryScreen.Bounds;
            WindowState = FormWindowState.Maximized;
            TopMost = true;
            ShowInTaskbar = false;
            KeyPreview = true;
            sessionTimer.Tick += (s, e) => UpdateSessionTime();
            Disposed += (s, e) => sessionTimer.Dispose();
            Application.ApplicationExit += (s, e) => signalR?.Disconnect();
        }

        // The kiosk first shows after Protect: join the portal
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            await ConnectToPortalAsync();
        }

        /// <summary>
        /// Loads the remote config for this station, then attaches every portal handler before
        /// ConnectAsync so they are in place once the connection is up. It uses PortalUrl as it
        /// stands when called; ReloadBrowser is what sets it.
        /// </summary>
        private async Task ConnectToPortalAsync()
        {
            string portalUrl = PortalUrl;
            bool loaded = await Config.LoadRemoteConfigAsync($"{portalUrl}/cloudstationconfig?stationId={Config.StationId}");
            Log(loaded ? "Remote config loaded" : "Remote config could not be loaded");

            signalR = new CloudStationSignalRManager(portalUrl, Config.StationId, Config.StationMAC);
            signalR.RemoteSessionStartRequested += (s, e) => OnUiThread(() =>
            {
                sessionId = e.SessionId;
                // The limit in seconds is none for unlimited time, otherwise TimeLeft, or the
                // smaller of TimeLeft and DailyTimeLeft when daily time is on; for example, 3600
                // and 1800 give 1800.
                StartSession(e.Username, e.UserId, e.AccountId, DateTime.Now, 0,
                    e.UnlimitedTime ? (int?)null : e.EnableDailyTime ? Math.Min(e.TimeLeft, e.DailyTimeLeft) : e.TimeLeft);
                _ = signalR.NotifySessionStartedAsync(sessionId, SessionUsername);
            });
            signalR.RemotePostpaidSessionStartRequested += (s, e) => OnUiThread(() =>
            {
                sessionId = "";
                // A postpaid session counts Minutes as already used, so 5 minutes starts at 300 s.
                // A TimeLimitSeconds of 0 or less means no limit, and the overlay counts up.
                StartSession("", "", "", DateTime.Now, e.Minutes * 60, e.TimeLimitSeconds > 0 ? e.TimeLimitSeconds : (int?)null);
                _ = signalR.NotifySessionStartedAsync(sessionId, SessionUsername);
            });
            signalR.RemoteSessionStopRequested += (s, e) => OnUiThread(LockStation);
            signalR.RemoteLockPCRequested += (s, e) => OnUiThread(LockStation);
            signalR.RemotePauseSessionRequested += (s, e) => OnUiThread(() =>
            {
                Log($"Session paused at {e.TimeUsedSeconds}s used");
                // The portal's used total replaces the local one and the timer stops, so the
                // overlay freezes while the kiosk is shown over everything. This runs whether or
                // not a session is active.
                sessionUsedBefore = e.TimeUsedSeconds;
                sessionPaused = true;
                sessionTimer.Stop();
                _infoForm?.Hide();
                Show();
                BringToFront();
            });
            signalR.RemoteUnpauseSessionRequested += (s, e) => OnUiThread(() =>
            {
                // Ignored unless a session is running; the portal's new start time and used total
                // rebuild SecondsUsed from here.
                if (!sessionActive) return;
                Log($"Session goes on from {e.NewStartTime:HH:mm:ss} with {e.TimeUsedSeconds}s used");
                sessionStart = e.NewStartTime;
                sessionUsedBefore = e.TimeUsedSeconds;
                sessionPaused = false;
                Hide();
                _infoForm?.Show();
                UpdateSessionTime();
                sessionTimer.Start();
            });
            // These run on the thread that raised the event, without going through the UI thread.
            signalR.RemoteRebootPCRequested += (s, e) => RunShutdown("/r /t 0");
            signalR.RemoteShutdownPCRequested += (s, e) => RunShutdown("/s /t 0");
            signalR.RemoteIoTPowerRequested += async (s, e) =>
            {
                // Posts a JSON body with the device id, key and on flag to the power path of the
                // given host over plain HTTP, then logs the status code and body.
                using var client = new RestClient($"http://{e.Host}");
                var request = new RestRequest("power", Method.Post).AddJsonBody(new { deviceId = e.DeviceId, deviceKey = e.DeviceKey, on = e.On });
                var response = await client.ExecuteAsync(request);
                Log($"IoT power {(e.On ? "on" : "off")} for {e.DeviceId}: {(int)response.StatusCode} {response.Content}");
            };

            Log(await signalR.ConnectAsync() ? "Connected to the portal" : "Could not connect to the portal");
        }

        // The portal's events arrive on background threads
        private void OnUiThread(Action action) => BeginInvoke(action);

        private void RunShutdown(string arguments)
        {
            Log($"shutdown.exe {arguments}");
            // Starts the system shutdown tool with the given switches: /r to restart or /s to shut
            // down, with /t 0 for no delay.
            Process.Start("shutdown.exe", arguments);
        }

        /// <summary>
        /// Seconds before sessionStart plus whole seconds since then, counted only while running
        /// and not paused; for example, 300 before and 90 elapsed give 390.
        /// </summary>
        private int SecondsUsed => sessionUsedBefore + (sessionActive && !sessionPaused ? (int)(DateTime.Now - sessionStart).TotalSeconds : 0);

        // Starts a session on the overlay; limitSeconds caps the seconds used, null counts up without a limit
        public void StartSession(string username, string userId, string accountId, DateTime startTime, int secondsUsedBefore, int? limitSeconds)
        {
            // Every session field is reset here, so a new start replaces any running session and
            // clears a pause or an earlier extension offer.
            SessionUsername = username ?? "";
            SessionUserId = userId ?? "";
            SessionAccountId = accountId ?? "";
            sessionStart = startTime;
            sessionUsedBefore = secondsUsedBefore;
            sessionLimit = limitSeconds;
            sessionActive = true;
            sessionPaused = false;
            extensionOffered = false;
            isLocked = false;
            Log($"Session started for '{SessionUsername}', used {secondsUsedBefore}s, limit {(limitSeconds.HasValue ? limitSeconds + "s" : "none")}");

            // The kiosk hides and the overlay takes its place at the top centre in compact mode.
            // UpdateSessionTime runs at once so the first value shows without waiting for a tick.
            Hide();
            _infoForm ??= new FormInfo();
            _infoForm.SetFormInfoMode(1);
            _infoForm.PositionForm(1);
            _infoForm.Show();
            UpdateSessionTime();
            sessionTimer.Start();
        }

        internal void UpdateSessionTime()
        {
            // Does nothing when no session runs, when it is paused, or when the overlay does not
            // exist yet.
            if (!sessionActive || sessionPaused || _infoForm == null) return;

            int used = SecondsUsed;
            // Without a limit, the overlay counts up the used time and nothing here ends the
            // session.
            if (!sessionLimit.HasValue)
            {
                _infoForm.UpdateTimer(FormatTime(used));
                return;
            }

            // Time left never shows below zero. For example, a 3600 s limit with 3400 used shows
            // 3:20, and because 200 is within five minutes the offer mode opens once.
            int left = Math.Max(0, sessionLimit.Value - used);
            _infoForm.UpdateTimer(FormatTime(left));
            if (left <= 0)
            {
                Log("Session time is up");
                // Reaching zero ends the session through LockStation, which also stops this timer.
                LockStation();
            }
            else if (left <= 5 * 60 && !extensionOffered)
            {
                extensionOffered = true;
                _infoForm.SetFormInfoMode(2);
            }
        }

        /// <summary>
        /// Minutes are not wrapped into hours: 3725 becomes 62:05.
        /// </summary>
        private static string FormatTime(int seconds) => $"{seconds / 60}:{seconds % 60:00}";

        public void AddSessionTime(int minutes)
        {
            // Only a limited session grows, by minutes times 60, so 30 minutes turn a 3600 s limit
            // into 5400. For an unlimited session only the log line and a redraw happen.
            if (sessionLimit.HasValue)
            {
                sessionLimit += minutes * 60;
            }
            Log($"Added {minutes} minutes to the session");
            UpdateSessionTime();
        }

        public void LockStation()
        {
            if (sessionActive)
            {
                // The used time is read before sessionActive is cleared, because SecondsUsed stops
                // counting elapsed time once it is false.
                int used = SecondsUsed;
                Log($"Session of '{SessionUsername}' ended after {used}s");
                sessionActive = false;
                // Sent without waiting. With no session running nothing is reported, and only the
                // lock steps below run.
                _ = signalR?.NotifySessionStoppedAsync(sessionId, SessionUsername, used);
            }
            sessionTimer.Stop();
            _infoForm?.Hide();
            isLocked = true;
            // The station page is reloaded before the kiosk shows again, so each lock starts on a
            // fresh portal page.
            ReloadBrowser();
            Show();
            BringToFront();
        }

        public void ReloadBrowser()
        {
            // Trailing slashes are trimmed so that joining with "/cloudstation/" leaves a single
            // slash.
            PortalUrl = Config.PortalUrl.TrimEnd('/');
            HomeUrl = $"{PortalUrl}/cloudstation/{Config.StationId}";
            browser.Load(HomeUrl);
            Log($"Loading {HomeUrl}");
        }

        // Ctrl+Alt+S asks for the admin credentials and goes back to the setup form
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Control && e.Alt && e.KeyCode == Keys.S)
            {
                // Marked as handled so the key press goes no further.
                e.Handled = true;
                AskForAdmin();
            }
        }

        private void AskForAdmin()
        {
            // The modal dialog is built in code; the using block disposes it and its controls once
            // it closes.
            using (var dialog = new Form { Text = "Admin", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen, ClientSize = new Size(260, 110), TopMost = true, MinimizeBox = false, MaximizeBox = false })
            {
                var txtUsername = new TextBox { Location = new Point(85, 10), Width = 165 };
                var txtPassword = new TextBox { Location = new Point(85, 40), Width = 165, PasswordChar = '•' };
                var btnOk = new Button { Text = "OK", Location = new Point(90, 72), DialogResult = DialogResult.OK };
                var btnCancel = new Button { Text = "Cancel", Location = new Point(175, 72), DialogResult = DialogResult.Cancel };
                dialog.Controls.AddRange(new Control[] { new Label { Text = "Username", Location = new Point(10, 13), Width = 70 }, txtUsername,
                    new Label { Text = "Password", Location = new Point(10, 43), Width = 70 }, txtPassword, btnOk, btnCancel });
                dialog.AcceptButton = btnOk;
                dialog.CancelButton = btnCancel;
                // Cancel closes the dialog and nothing else happens; the error shows only when OK
                // was pressed and ReturnToSetup refused.
                if (dialog.ShowDialog(this) == DialogResult.OK && !ReturnToSetup(txtUsername.Text, txtPassword.Text))
                {
                    MessageBox.Show(this, "Wrong admin username or password.", "CloudStation", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        // Hides the kiosk and shows the setup form again when the admin credentials are accepted
        public bool ReturnToSetup(string username, string password)
        {
            if (!CredentialManager.ValidateCredentials(username, password))
            {
                Log("Admin credentials refused");
                return false;
            }

            // A setup form must still be open. Without one this returns false, as if the
            // credentials were wrong, and the kiosk stays shown.
            var setupForm = Application.OpenForms.OfType<SetupForm>().FirstOrDefault();
            if (setupForm == null) return false;
            Log("Admin credentials accepted, back to setup");
            // The kiosk is hidden rather than closed, so its session state and browser remain for
            // a later show.
            Hide();
            // The taskbar is shown while setup is open, as the setup form's OnShown does
            NativeMethods.SetWindowsTaskbarVisibility(true);
            setupForm.UpdateConfig(Config);
            setupForm.Show();
            setupForm.BringToFront();
            return true;
        }

        public void Log(string message)
        {
            try
            {
                // Each line starts with the time of day only and is appended to Log.txt in the
                // program's base directory.
                File.AppendAllText(logFilePath, $"{DateTime.Now:HH:mm:ss} - {message}{Environment.NewLine}");
            }
            catch (Exception)
            {
                // The log file is best effort
            }
        }
    }
}
