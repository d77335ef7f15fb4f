using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static CloudStation.Tests.KioskTests;

namespace CloudStation.Tests
{
    // The portal stand-in (stubs/Portal), run with mono on a free port; its printed lines are kept
    public sealed class PortalStandIn : IDisposable
    {
        private static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;
        private readonly List<string> lines = new List<string>();
        private Process? process;

        public int Port { get; } = FreePort();
        public string Url => $"http://127.0.0.1:{Port}";

        public PortalStandIn() => Start();

        private static int FreePort()
        {
            // Port 0 lets the OS pick a free port; the listener stops so the portal process can
            // bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Start()
        {
            // Counted before starting, so a restart waits for a new listening line, not the one
            // from the first start.
            int started = Count("listening");
            process = Process.Start(new ProcessStartInfo("mono", $"Portal.exe {Port} portal-config.json")
            {
                WorkingDirectory = BaseDir,
                UseShellExecute = false,
                RedirectStandardOutput = true
            })!;
            // Output arrives on another thread, hence the lock; Data is null when the stream ends.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.BeginOutputReadLine();
            Assert.True(WaitFor("listening", started + 1));
        }

        public void Stop()
        {
            process!.Kill();
            process.WaitForExit();
        }

        public int Count(string text)
        {
            lock (lines) return lines.Count(l => l.Contains(text));
        }

        public bool WaitFor(string text, int count = 1)
        {
            // Gives up after 40 seconds and returns false rather than throwing.
            var end = DateTime.Now.AddSeconds(40);
            while (Count(text) < count && DateTime.Now < end) Thread.Sleep(100);
            return Count(text) >= count;
        }

        public void Push(string method, string json = "")
        {
            using var client = new HttpClient();
            // Push is answered 404 when no station is connected, so EnsureSuccessStatusCode fails
            // the test then.
            client.PostAsync($"{Url}/push/{method}", new StringContent(json)).Result.EnsureSuccessStatusCode();
        }

        public void Dispose() => Stop();
    }

    // One stand-in and one kiosk joined to it as the program joins them: Protect shows the kiosk
    public sealed class PortalFixture : IDisposable
    {
        public PortalStandIn Portal { get; } = new PortalStandIn();
        public AppConfig Config { get; private set; } = null!;
        public Form1 Kiosk { get; private set; } = null!;
        /// <summary>
        /// A new folder per fixture, so calls of another run don't mix in.
        /// </summary>
        public string ShutdownCalls { get; } = Path.Combine(Path.GetTempPath(), $"shutdown-{Guid.NewGuid():N}", "calls.txt");

        public PortalFixture()
        {
            // A shutdown.exe first on PATH that records its arguments
            string folder = Path.GetDirectoryName(ShutdownCalls)!;
            Directory.CreateDirectory(folder);
            // The script appends its arguments, one line per call, to calls.txt beside it.
            File.WriteAllText(Path.Combine(folder, "shutdown.exe"), "#!/bin/sh\necho \"$*\" >> \"$(dirname \"$0\")/calls.txt\"\n");
            Process.Start("chmod", $"+x {folder}/shutdown.exe")!.WaitForExit();
            Environment.SetEnvironmentVariable("PATH", folder + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

            Ui.Run(() =>
            {
                SetupForm setup;
                (Config, Kiosk, setup) = KioskTests.Start();
                // Set before Protect so the kiosk connects here; RefillPlanId is cleared so a
                // later 3 can only come from the remote config.
                Config.PortalUrl = Portal.Url;
                Config.RefillPlanId = null;
                Ui.Click(setup, "btnProtect");
            });
            Assert.True(Portal.WaitFor($"RegisterStation({Config.StationId}"));
        }

        public void Dispose() => Portal.Dispose();
    }

    public class PortalTests : IClassFixture<PortalFixture>
    {
        private readonly PortalFixture fixture;
        private PortalStandIn Portal => fixture.Portal;
        private Form1 Kiosk => fixture.Kiosk;

        public PortalTests(PortalFixture fixture) => this.fixture = fixture;

        /// <summary>
        /// Several texts are accepted because the timer may tick between the push and the read.
        /// </summary>
        private static bool Shows(params string[] texts) => Ui.WaitFor(() => Overlay != null && Overlay.Visible && texts.Contains(TimerText));

        // A session push, handled once the kiosk has told the portal that the session started
        private void StartFromPortal(string method, string json)
        {
            // Counted before the push, so the wait is for the call this push causes.
            int started = Portal.Count("NotifySessionStarted(");
            Portal.Push(method, json);
            Assert.True(Portal.WaitFor("NotifySessionStarted(", started + 1));
        }

        private bool Locked() => Ui.WaitFor(() => Kiosk.Visible && !Overlay.Visible && Ui.Field<bool>(Kiosk, "isLocked"));

        [Fact]
        public void Connecting_loads_the_remote_config_and_registers_again_after_a_portal_restart()
        {
            // 3 and the apps list are what the portal process serves from portal-config.json.
            Assert.Equal(3, Ui.Run(() => fixture.Config.RefillPlanId));
            Assert.Equal("[{\"Name\":\"Notepad\",\"Path\":\"notepad.exe\"}]", File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "apps.json")));

            int registered = Portal.Count("RegisterStation(");
            // The restarted process starts with an empty registered set, so the kiosk has to
            // register again.
            Portal.Stop();
            Portal.Start();
            Assert.True(Portal.WaitFor($"RegisterStation({fixture.Config.StationId}", registered + 1));

            // As at program exit: after Disconnect the station stays away
            var manager = new CloudStationSignalRManager(Portal.Url, "S-2", "");
            Assert.True(manager.ConnectAsync().Result);
            manager.Disconnect();
            // Gives a reconnect time to happen; none may register S-2 a second time.
            Thread.Sleep(6000);
            Assert.Equal(1, Portal.Count("RegisterStation(S-2"));
        }

        [Fact]
        public void Prepaid_and_postpaid_sessions_from_the_portal_count_on_the_overlay_and_are_reported()
        {
            // Daily time is on and smaller: 1500 s of the 3600 s shows as 25:00.
            StartFromPortal("remoteStartSession", "{\"UserId\":\"7\",\"AccountId\":\"42\",\"Username\":\"alice\",\"SessionId\":\"s-1\",\"TimeLeft\":3600,\"DailyTimeLeft\":1500,\"EnableDailyTime\":true}");
            Assert.True(Shows("25:00", "24:59"));
            Assert.True(Portal.WaitFor($"NotifySessionStarted({fixture.Config.StationId}, s-1, alice)"));
            Assert.Equal("42", Form1.SessionAccountId);

            // Minutes is time already used; with no limit it counts up from 10:00.
            StartFromPortal("remoteStartPostpaidSession", "{\"Minutes\":10,\"Cost\":2.5,\"TimeLimitSeconds\":0}");
            Assert.True(Shows("10:00", "10:01"));
        }

        [Fact]
        public void Session_limits_follow_the_daily_unlimited_and_postpaid_rules()
        {
            // Daily time is off, so the full 3600 s, 60:00, applies.
            StartFromPortal("remoteStartSession", "{\"Username\":\"bob\",\"TimeLeft\":3600,\"DailyTimeLeft\":1500,\"EnableDailyTime\":false}");
            Assert.True(Shows("60:00", "59:59"));
            StartFromPortal("remoteStartSession", "{\"Username\":\"bob\",\"TimeLeft\":3600,\"UnlimitedTime\":true}");
            Assert.True(Shows("0:00", "0:01"));
            // A 1200 s limit with 10 minutes used leaves 600 s, 10:00, counting down.
            StartFromPortal("remoteStartPostpaidSession", "{\"Minutes\":10,\"TimeLimitSeconds\":1200}");
            Assert.True(Shows("10:00", "9:59"));
        }

        [Fact]
        public void Stop_lock_pause_and_unpause_from_the_portal()
        {
            foreach (var command in new[] { "remoteStopSession", "remoteLockPC" })
            {
                int stopped = Portal.Count("NotifySessionStopped(");
                StartFromPortal("remoteStartSession", "{\"Username\":\"carol\",\"SessionId\":\"s-3\",\"TimeLeft\":3600}");
                Assert.True(Shows("60:00", "59:59"));
                Portal.Push(command);
                Assert.True(Locked());
                Assert.True(Portal.WaitFor("NotifySessionStopped(", stopped + 1));
            }

            StartFromPortal("remoteStartSession", "{\"Username\":\"carol\",\"TimeLeft\":3600}");
            Assert.True(Shows("60:00", "59:59"));
            Portal.Push("remotePauseSession", "{\"timeUsedSeconds\":120}");
            Assert.True(Ui.WaitFor(() => Kiosk.Visible && !Overlay.Visible && !Ui.Field<System.Windows.Forms.Timer>(Kiosk, "sessionTimer").Enabled));
            // 3600 s less the 120 s used leaves 3480 s, 58:00; the start time is local, with no
            // zone.
            Portal.Push("remoteUnpauseSession", $"{{\"newStartTime\":\"{DateTime.Now:yyyy-MM-ddTHH:mm:ss}\",\"timeUsedSeconds\":120}}");
            Assert.True(Shows("58:00", "57:59", "57:58"));
            Assert.True(Ui.Run(() => !Kiosk.Visible && Ui.Field<System.Windows.Forms.Timer>(Kiosk, "sessionTimer").Enabled));
        }

        [Fact]
        public void Reboot_shutdown_and_IoT_power_from_the_portal()
        {
            Portal.Push("remoteRebootPC");
            Portal.Push("remoteShutdownPC");
            // The two calls may be recorded in either order, so they are sorted before the check.
            Assert.True(Ui.WaitFor(() => File.Exists(fixture.ShutdownCalls) && File.ReadAllLines(fixture.ShutdownCalls).Length == 2));
            Assert.Equal(new[] { "/r /t 0", "/s /t 0" }, File.ReadAllLines(fixture.ShutdownCalls).OrderBy(l => l));

            // The host points back at this process's /power, which answers 200.
            Portal.Push("remoteIoTPower", $"{{\"on\":true,\"host\":\"127.0.0.1:{Portal.Port}\",\"deviceId\":\"plug-1\",\"deviceKey\":\"k\"}}");
            Assert.True(Portal.WaitFor("IoT switch plug-1: ON"));
            Assert.True(Ui.WaitFor(() => File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log.txt")).Contains("IoT power on for plug-1: 200")));
        }

        [Fact]
        public void Add_time_is_granted_to_a_user_and_refused_without_one()
        {
            StartFromPortal("remoteStartSession", "{\"Username\":\"dave\",\"AccountId\":\"9\",\"TimeLeft\":600}");
            Assert.True(Shows("10:00", "9:59"));
            // Mode 2 shows the add-time button; 30 minutes added to 600 s make 2400 s, 40:00.
            Ui.Run(() => { Overlay.SetFormInfoMode(2); Ui.Click(Overlay, "btnAddTime"); });
            Assert.True(Shows("40:00", "39:59", "39:58"));
            Assert.True(Portal.WaitFor("extension granted: username 'dave'"));

            // A postpaid session has no username, so the extension is refused and the time stays.
            StartFromPortal("remoteStartPostpaidSession", "{\"Minutes\":10,\"TimeLimitSeconds\":1200}");
            Assert.True(Shows("10:00", "9:59"));
            Ui.Run(() => { Overlay.SetFormInfoMode(2); Ui.Click(Overlay, "btnAddTime"); });
            Assert.True(Portal.WaitFor("extension refused: username ''"));
            Assert.True(Shows("10:00", "9:59", "9:58"));
        }

        [Fact]
        public void Logout_shows_the_kiosk_and_tells_the_portal_the_seconds_used()
        {
            StartFromPortal("remoteStartPostpaidSession", "{\"Minutes\":2}");
            Assert.True(Shows("2:00", "2:01"));
            Ui.Run(() => Ui.Click(Overlay, "btnLogout"));
            Assert.True(Locked());
            // The prefix 12 matches 120 to 129 seconds used: the 2 minutes plus the few seconds of
            // the test.
            Assert.True(Portal.WaitFor($"NotifySessionStopped({fixture.Config.StationId}, , , 12"));
        }

        [Fact]
        public async Task LoadRemoteConfigAsync_keeps_the_station_values_and_fails_on_a_404()
        {
            var config = new AppConfig { PortalUrl = "http://127.0.0.1:9", StationId = "S-1", StationMAC = "AA-BB" };
            Assert.True(await config.LoadRemoteConfigAsync($"{Portal.Url}/cloudstationconfig?stationId=S-1"));
            Assert.Equal((3, "Example room", "portal-pw"), (config.RefillPlanId!.Value, config.ConfigName, config.AdminPassword));
            // The station values stay as they were locally; only the portal's settings are taken.
            Assert.Equal(("http://127.0.0.1:9", "S-1", "AA-BB"), (config.PortalUrl, config.StationId, config.StationMAC));

            Assert.False(await config.LoadRemoteConfigAsync($"{Portal.Url}/no-such-config"));
        }
    }
}
