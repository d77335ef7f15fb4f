using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CefSharp.WinForms;
using Microsoft.Win32;
using Xunit;

namespace CloudStation.Tests
{
    public class KioskTests
    {
        private static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;

        // The program's start: the config, the kiosk window and the setup form on the same config
        internal static (AppConfig config, Form1 kiosk, SetupForm setup) Start()
        {
            // One kiosk at a time, as in the program: a hidden one is not among the open forms
            Form1.Instance?.Dispose();
            // Forms left open by an earlier test, such as a shown setup form, are disposed so each
            // test starts from one kiosk and one setup form; FormInfo forms stay open.
            foreach (var form in Application.OpenForms.Cast<Form>().Where(f => !(f is FormInfo)).ToList())
            {
                form.Dispose();
            }
            var config = AppConfig.LoadLocalConfig();
            var kiosk = new Form1(config);
            var setup = new SetupForm(config);
            setup.Show();
            return (config, kiosk, setup);
        }

        /// <summary>
        /// Valid only after Start, which makes Form1.Instance non-null.
        /// </summary>
        internal static FormInfo Overlay => Ui.Field<FormInfo>(Form1.Instance!, "_infoForm");

        internal static string TimerText => Overlay.Controls["lblTimer"].Text;

        [Fact]
        public void Start_creates_the_default_config_and_opens_the_setup_form() => Ui.Run(() =>
        {
            // With no config.json, LoadLocalConfig has to build the default config and write the
            // file, which the next asserts check.
            File.Delete(Path.Combine(BaseDir, "config.json"));
            var (config, kiosk, setup) = Start();

            Assert.True(File.Exists(Path.Combine(BaseDir, "config.json")));
            Assert.Equal(new AppConfig().PortalUrl, config.PortalUrl);
            Assert.Same(kiosk, Form1.Instance);
            Assert.True(setup.Visible);
            Assert.False(kiosk.Visible);
        });

        [Fact]
        public void Setup_fills_the_station_id_from_the_mac_and_saves_config_and_credentials() => Ui.Run(() =>
        {
            var (config, _, setup) = Start();
            Assert.NotEqual("", config.StationMAC);
            Assert.Equal(setup.ConvertMacToInteger(config.StationMAC), config.StationId);
            Assert.Contains($"Converted to integer: {config.StationId}", File.ReadAllText(Path.Combine(BaseDir, "Log.txt")));

            Ui.Field<TextBox>(setup, "txtPortalUrl").Text = "http://127.0.0.1:9/";
            Ui.Field<TextBox>(setup, "txtAdminUsername").Text = "admin";
            Ui.Field<TextBox>(setup, "txtAdminPassword").Text = "pw";
            Ui.Click(setup, "btnSave");

            var saved = AppConfig.LoadLocalConfig();
            // The trailing slash typed into the URL is dropped on save.
            Assert.Equal("http://127.0.0.1:9", saved.PortalUrl);
            Assert.Equal(config.StationId, saved.StationId);
            Assert.Equal(config.StationMAC, saved.StationMAC);
            Assert.Equal(("admin", "pw"), CredentialManager.GetCredentials());
        });

        [Fact]
        public void Protect_hides_setup_and_shows_the_kiosk_on_the_station_page() => Ui.Run(() =>
        {
            var (config, kiosk, setup) = Start();
            // PortalUrl ends in a slash, yet HomeUrl has a single slash before cloudstation.
            config.PortalUrl = "http://127.0.0.1:9/";
            Ui.Click(setup, "btnProtect");

            Assert.False(setup.Visible);
            Assert.True(kiosk.Visible && kiosk.TopMost);
            Assert.Equal(FormBorderStyle.None, kiosk.FormBorderStyle);
            Assert.Equal($"http://127.0.0.1:9/cloudstation/{config.StationId}", Form1.HomeUrl);
            Assert.Equal(Form1.HomeUrl, kiosk.Controls.OfType<ChromiumWebBrowser>().Single().Address);
        });

        [Fact]
        public void Admin_credentials_take_the_kiosk_back_to_setup_and_wrong_ones_are_refused() => Ui.Run(() =>
        {
            var (_, kiosk, setup) = Start();
            CredentialManager.SaveCredentials("admin", "pw");
            // The password is kept in the registry as bytes, not as the plain string.
            Assert.IsType<byte[]>(Registry.CurrentUser.OpenSubKey(@"Software\Welnozo\CloudStation")!.GetValue("AdminPassword"));
            Ui.Click(setup, "btnProtect");

            Assert.False(kiosk.ReturnToSetup("admin", "wrong"));
            Assert.True(kiosk.Visible);
            Assert.False(setup.Visible);

            Assert.True(kiosk.ReturnToSetup("admin", "pw"));
            Assert.False(kiosk.Visible);
            Assert.True(setup.Visible);
        });

        [Fact]
        public void Credentials_are_accepted_when_none_are_stored_and_else_only_when_they_match()
        {
            // false: no exception when the key is already gone. With no stored credentials any
            // pair passes.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Welnozo\CloudStation", false);
            Assert.True(CredentialManager.ValidateCredentials("anyone", "anything"));

            CredentialManager.SaveCredentials("admin", "pw");
            Assert.IsType<byte[]>(Registry.CurrentUser.OpenSubKey(@"Software\Welnozo\CloudStation")!.GetValue("AdminPassword"));
            Assert.True(CredentialManager.ValidateCredentials("admin", "pw"));
            Assert.False(CredentialManager.ValidateCredentials("admin", "PW"));
        }

        [Fact]
        public void Closing_the_setup_form_ends_the_program()
        {
            // Application.Exit disposes every form of the process, so this runs in its own domain
            var domain = AppDomain.CreateDomain("close", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.DoCallBack(RunAndCloseSetup);
                Assert.Equal(true, domain.GetData("ended"));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
            // The other domain shares the base directory and so writes to the same Log.txt.
            Assert.EndsWith("Closing application...", File.ReadAllLines(Path.Combine(BaseDir, "Log.txt")).Last());
        }

        private static void RunAndCloseSetup()
        {
            var config = AppConfig.LoadLocalConfig();
            new Form1(config);
            var setup = new SetupForm(config);
            // The form closes as soon as it is shown, which ends Application.Run in this domain.
            setup.Shown += (s, e) => setup.Close();
            Application.Run(setup);
            // Reached only once Application.Run has returned, so a missing value means the program
            // did not end.
            AppDomain.CurrentDomain.SetData("ended", true);
        }

        [Fact]
        public void A_session_hides_the_kiosk_and_shows_the_time_left_on_the_overlay() => Ui.Run(() =>
        {
            var (_, kiosk, _) = Start();
            // A limit of 3725 s is 62 min 5 s; 62:04 is allowed in case a second passes before the
            // read.
            kiosk.StartSession("alice", "7", "42", DateTime.Now, 0, 3725);

            Assert.False(kiosk.Visible);
            Assert.True(Overlay.Visible);
            Assert.Equal(1, Overlay.Mode);
            Assert.Equal(10, Overlay.Top);
            Assert.Contains(TimerText, new[] { "62:05", "62:04" });
            Assert.Equal(("alice", "7", "42"), (Form1.SessionUsername, Form1.SessionUserId, Form1.SessionAccountId));
            Assert.True(Ui.Field<Timer>(kiosk, "sessionTimer").Enabled);
        });

        [Fact]
        public void Session_time_counts_up_without_a_limit_and_down_with_one_plus_added_minutes() => Ui.Run(() =>
        {
            var (_, kiosk, _) = Start();
            // With no limit the fifth argument is time already used: 3725 s shows as 62:05 and
            // counts up.
            kiosk.StartSession("bob", "", "", DateTime.Now, 3725, null);
            Assert.Contains(TimerText, new[] { "62:05", "62:06" });

            // Started 60 s ago with 3600 s allowed leaves 3540 s, 59:00; 30 added minutes make
            // 5340 s, 89:00.
            kiosk.StartSession("bob", "", "", DateTime.Now.AddSeconds(-60), 0, 3600);
            Assert.Contains(TimerText, new[] { "59:00", "58:59" });
            kiosk.AddSessionTime(30);
            Assert.Contains(TimerText, new[] { "89:00", "88:59" });
        });

        [Fact]
        public void The_extension_is_offered_once_at_five_minutes_left_and_the_station_locks_at_zero() => Ui.Run(() =>
        {
            var (_, kiosk, _) = Start();
            // 303 s left stays above the 300 s mark even if a second or two pass, so no offer yet.
            kiosk.StartSession("carol", "", "", DateTime.Now, 0, 301 + 2);
            Assert.Equal(1, Overlay.Mode);

            kiosk.StartSession("carol", "", "", DateTime.Now, 0, 300);
            Assert.Equal(2, Overlay.Mode);
            Assert.True(Ui.Field<bool>(kiosk, "extensionOffered"));
            // With the mode reset by hand, the next update must not offer again, as
            // extensionOffered stays true.
            Overlay.SetFormInfoMode(1);
            kiosk.UpdateSessionTime();
            Assert.Equal(1, Overlay.Mode);

            // Started 100 s ago with 100 s allowed: nothing is left, so the station locks.
            kiosk.StartSession("carol", "", "", DateTime.Now.AddSeconds(-100), 0, 100);
            Assert.True(Ui.Field<bool>(kiosk, "isLocked"));
            Assert.True(kiosk.Visible);
            Assert.False(Overlay.Visible);
        });

        [Fact]
        public void LockStation_ends_the_session_and_shows_the_kiosk() => Ui.Run(() =>
        {
            var (config, kiosk, _) = Start();
            kiosk.StartSession("dave", "", "", DateTime.Now, 0, null);
            Assert.False(Ui.Field<bool>(kiosk, "isLocked"));

            Ui.Click(Overlay, "btnLogout");

            Assert.True(Ui.Field<bool>(kiosk, "isLocked"));
            Assert.False(Ui.Field<Timer>(kiosk, "sessionTimer").Enabled);
            Assert.False(Overlay.Visible);
            Assert.True(kiosk.Visible);
            Assert.EndsWith($"/cloudstation/{config.StationId}", kiosk.Controls.OfType<ChromiumWebBrowser>().Single().Address);
        });

        [Fact]
        public void The_refill_button_shows_with_a_plan_and_gives_the_offer_until_NO() => Ui.Run(() =>
        {
            var (config, kiosk, _) = Start();
            config.RefillPlanId = null;
            kiosk.StartSession("erin", "", "", DateTime.Now, 0, null);
            Assert.False(Overlay.RefillOfferButtonVisible);

            config.RefillPlanId = 5;
            kiosk.StartSession("erin", "", "", DateTime.Now, 0, null);
            Assert.True(Overlay.RefillOfferButtonVisible);
            Ui.Click(Overlay, "btnRefillOffer");
            Assert.Equal(2, Overlay.Mode);
            Ui.Click(Overlay, "btnNoThanks");
            Assert.Equal(1, Overlay.Mode);
        });

        [Fact]
        public void Log_appends_a_timed_line_to_Log_txt() => Ui.Run(() =>
        {
            var (_, kiosk, _) = Start();
            kiosk.Log("hello from the kiosk");
            Assert.Matches(@"^\d\d:\d\d:\d\d - hello from the kiosk$", File.ReadAllLines(Path.Combine(BaseDir, "Log.txt")).Last());
        });

        [Fact]
        public void Mac_addresses_convert_to_integers_and_back_and_bad_hex_is_refused() => Ui.Run(() =>
        {
            var (_, _, setup) = Start();
            // 0x001A2B3C4D5E is 112394521950; on the way back leading zeros are kept and colons
            // replace hyphens.
            Assert.Equal("112394521950", setup.ConvertMacToInteger("00-1A-2B-3C-4D-5E"));
            Assert.Equal("00:1A:2B:3C:4D:5E", setup.ConvertIntegerToMac("112394521950"));
            Assert.Equal("AA:BB:CC:DD:EE:FF", setup.ConvertIntegerToMac(setup.ConvertMacToInteger("AA-BB-CC-DD-EE-FF")));
            // G is not a hex digit.
            Assert.Throws<FormatException>(() => setup.ConvertMacToInteger("00-1G-2B-3C-4D-5E"));
        });
    }
}
