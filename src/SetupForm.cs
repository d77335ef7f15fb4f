/*
 * Provides the station setup screen, where the portal URL, the station ID and the admin
 * credentials are edited. The constructor builds the controls first, because LoadConfig and Log
 * both need them. It then fills the fields from the AppConfig and CredentialManager, and
 * overwrites the station ID and MAC with values read from a live network adapter when one is
 * found. Save writes the credentials through CredentialManager and the other fields into the
 * config. Protect hides this form and brings Form1 forward with the taskbar hidden. Every step is
 * written through Log to the on-screen log box and to Log.txt.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace CloudStation
{
    public class SetupForm : Form
    {
        /// <summary>
        /// The config being edited. UpdateConfig replaces it, while PopulateStationId and
        /// btnSave_Click write into it and call Save.
        /// </summary>
        private AppConfig config;
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// txtStationMAC is never placed in the layout, yet its text is still saved and loaded like
        /// the visible fields.
        /// </summary>
        private TextBox txtAdminUsername, txtAdminPassword, txtPortalUrl, txtStationId, txtStationMAC;
        private Button btnSave, btnProtect;

        // Labels for the input fields (the Station MAC label is hidden)
        private Label lblAdminUsername, lblAdminPassword, lblPortalUrl, lblStationId, lblStationMAC;
        private Label lblStatus;
        private TextBox txtLog;
        /// <summary>
        /// Log.txt sits beside the executable, and every Log call appends to it.
        /// </summary>
        private readonly string logFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log.txt");

        private TableLayoutPanel mainLayout;
        private FlowLayoutPanel buttonPanel;
        /// <summary>
        /// InitializeComponent must run before LoadConfig and Log, because both read or write
        /// controls it creates.
        /// </summary>
        public SetupForm(AppConfig config)
        {
            InitializeComponent();
            this.config = config;
            LoadConfig();
            Log("Setup form initialized");
        }


        private void LoadConfig()
        {
            txtPortalUrl.Text = config.PortalUrl;
            // If an adapter is found, PopulateStationId has already copied the detected values
            // into config and saved them, so the two checks below only repeat them; when none is
            // found, they restore the stored values.
            PopulateStationId(); // auto updates txtStationId & txtStationMAC with actual MAC

            if (config.StationId != "")
            {
                txtStationId.Text = config.StationId;
            }
            if (config.StationMAC != "")
            {
                txtStationMAC.Text = config.StationMAC;
            }

            // The credentials come from CredentialManager, not from AppConfig, so the two are
            // stored separately.
            var (username, password) = CredentialManager.GetCredentials();
            txtAdminUsername.Text = username;
            txtAdminPassword.Text = password;
        }

        /// <summary>
        /// Turns a MAC into its decimal value, e.g. "00-1A-2B-3C-4D-5E" gives hex "001A2B3C4D5E"
        /// and then "112394521950". Leading zero bytes vanish in decimal, and ConvertIntegerToMac
        /// pads them back.
        /// </summary>
        public string ConvertMacToInteger(string macAddress)
        {
            try
            {
                Log($"Converting MAC address: {macAddress}");

                if (string.IsNullOrEmpty(macAddress))
                    throw new ArgumentException("MAC address is null or empty");

                // Remove hyphens or colons (if any) to form a pure hex string.
                string hex = macAddress.Replace("-", "").Replace(":", "");
                Log($"Hex string after removing delimiters: {hex}");

                // Any character other than a hex digit is rejected here, so other separators such
                // as dots or spaces fail.
                if (!System.Text.RegularExpressions.Regex.IsMatch(hex, "^[0-9A-Fa-f]+$"))
                    throw new FormatException($"Invalid hex string: {hex}");

                // Parse as an unsigned BigInteger by using HexNumber style.
                System.Numerics.BigInteger integerValue = System.Numerics.BigInteger.Parse("0" + hex, System.Globalization.NumberStyles.HexNumber);
                string integerString = integerValue.ToString().Replace("-",""); // Ensure no sign
                Log($"Converted to integer: {integerString}");

                return integerString;
            }
            catch (Exception ex)
            {
                // The error is logged and rethrown, so a caller such as PopulateStationId still
                // sees it and handles it itself.
                Log($"Error in ConvertMacToInteger: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Reverses ConvertMacToInteger, e.g. "112394521950" gives hex "1A2B3C4D5E", padded to
        /// "001A2B3C4D5E", and then "00:1A:2B:3C:4D:5E". It joins with colons, whereas
        /// PopulateStationId builds hyphenated MACs.
        /// </summary>
        public string ConvertIntegerToMac(string integerValue)
        {
            try
            {
                Log($"Converting integer to MAC: {integerValue}");

                if (string.IsNullOrEmpty(integerValue))
                    throw new ArgumentException("Integer value is null or empty");

                System.Numerics.BigInteger macInt = System.Numerics.BigInteger.Parse(integerValue);
                // "X" puts a sign zero before a first digit of 8 or more, so leading zeros are
                // trimmed before PadLeft adds them back up to 12 digits. A value above 48 bits
                // keeps its extra digits and fails the length check below.
                string hex = macInt.ToString("X").TrimStart('0').PadLeft(12, '0');
                Log($"Hex string: {hex}");

                if (hex.Length != 12)
                    throw new FormatException($"Invalid MAC length: {hex.Length}");

                // The 12 hex digits are cut into six two-digit pairs.
                string macAddress = string.Join(":",
                    Enumerable.Range(0, 6)
                              .Select(i => hex.Substring(i * 2, 2)));

                Log($"Converted to MAC address: {macAddress}");
                return macAddress;
            }
            catch (Exception ex)
            {
                Log($"Error in ConvertIntegerToMac: {ex.Message}");
                throw;
            }
        }
        /// <summary>
        /// Detects this machine's MAC and fills the station fields with it. Any exception is logged
        /// and swallowed, leaving the fields as they were.
        /// </summary>
        private void PopulateStationId()
        {
            // Log an info block with previously stored (or loaded) config values
            if (config != null)
            {
                Log("Config loaded successfully.");
                Log("Station MAC from config: " + config.StationMAC);
                Log("Station ID from config: " + config.StationId);
            }

            try
            {
                // Attempt to get the MAC address from an active network interface.
                var activeNic = System.Net.NetworkInformation.NetworkInterface
                    .GetAllNetworkInterfaces()
                    .FirstOrDefault(ni =>
                        ni.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                        ni.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback &&
                        ni.GetIPProperties().GatewayAddresses.Count > 0);
                if (activeNic != null)
                {
                    // Each address byte becomes two uppercase hex digits joined by hyphens, the
                    // form ConvertMacToInteger accepts.
                    string macAddress = string.Join("-",
                        activeNic.GetPhysicalAddress()
                                .GetAddressBytes()
                                .Select(b => b.ToString("X2")));

                    // Update the Station ID textbox by converting the MAC address
                    txtStationId.Text = ConvertMacToInteger(macAddress);
                    txtStationMAC.Text = macAddress;

                    // Also update the config object
                    if (config != null)
                    {
                        // The config is saved to disk here, during form load, before the user
                        // presses Save.
                        config.StationId = txtStationId.Text;
                        config.StationMAC = txtStationMAC.Text;
                        config.Save();
                    }
                    Log($"Found active network interface: {activeNic.Name}, MAC: {macAddress}");
                }
                else
                {
                    Log("No active network interface found");
                }
            }
            catch (Exception ex)
            {
                Log($"Error getting MAC address: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns CloudStation.exe in the base directory if it exists; otherwise it returns a path
        /// under bin/Release next to the executable without checking that this file exists.
        /// </summary>
        private string GetPublishedExePath()
        {
            // For test: use output directory
            string testPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CloudStation.exe");
            if (!File.Exists(testPath))
            {
                // If not found, assume build output structure
                string appDir = Path.GetDirectoryName(Application.ExecutablePath);
                testPath = Path.Combine(appDir, "bin", "Release", "net6.0-windows", "win-x64", "CloudStation.exe");
            }
            return testPath;
        }

        // Returns the default installation path.
        private string GetDefaultInstallPath()
        {
            // A fixed absolute path, independent of where the program actually runs.
            return @"C:\Welnozo\Cloud Station\CloudStation.exe";
        }

        /// <summary>
        /// Credentials are saved first, so if that throws, the config keeps its old values; errors
        /// are only logged, with no message to the user.
        /// </summary>
        private void btnSave_Click(object sender, EventArgs e)
        {
            try
            {
                // Save Admin username & password
                CredentialManager.SaveCredentials(txtAdminUsername.Text, txtAdminPassword.Text);

                // Save other fields into config
                config.PortalUrl = txtPortalUrl.Text.TrimEnd('/');
                config.StationId = txtStationId.Text;
                config.StationMAC = txtStationMAC.Text;
                config.Save();
                Log("Configuration saved successfully");
            }
            catch (Exception ex)
            {
                Log($"Error saving configuration: {ex.Message}");
            }
        }

        /// <summary>
        /// Leaves setup mode: the main form's browser is reloaded, then the form is shown and the
        /// taskbar hidden. If Form1.Instance is null, this form is simply hidden and nothing else
        /// is shown.
        /// </summary>
        private void btnProtect_Click(object sender, EventArgs e)
        {
            try
            {
                this.Hide();
                // Return to main application form (Form1)
                if (Form1.Instance != null)
                {
                    // Reload the browser before showing the main form
                     Form1.Instance.ReloadBrowser();

                    Form1.Instance.Show();
                    Form1.Instance.BringToFront();
                    NativeMethods.SetWindowsTaskbarVisibility(false);
                }
            }
            catch (Exception ex)
            {
                Log($"Error returning to main form: {ex.Message}");
                MessageBox.Show($"Error returning to main form: {ex.Message}", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Unlike LoadConfig, this does no adapter detection, so the station fields show exactly
        /// what the new config holds.
        /// </summary>
        public void UpdateConfig(AppConfig newConfig)
        {
            this.config = newConfig;
            txtPortalUrl.Text = config.PortalUrl;
            txtStationId.Text = config.StationId;
            txtStationMAC.Text = config.StationMAC;
            var (username, password) = CredentialManager.GetCredentials();
            txtAdminUsername.Text = username;
            txtAdminPassword.Text = password;
            Log("Setup form updated with new config values");
        }

        /// <summary>
        /// Callable from any thread: off the UI thread, it re-enters itself through Invoke, which
        /// blocks the caller until the UI thread has written the line.
        /// </summary>
        public void Log(string message)
        {
            if (txtLog.InvokeRequired)
            {
                txtLog.Invoke(new Action(() => Log(message)));
                return;
            }

            // The timestamp holds only the time of day, so entries from different days in Log.txt
            // cannot be told apart.
            string now = DateTime.Now.ToString("HH:mm:ss");
            string output = $"{now} - {message}{Environment.NewLine}";

            // Append to the multi-line text box
            txtLog.AppendText(output);
            // Moving the caret to the end and scrolling keeps the newest line visible.
            txtLog.SelectionStart = txtLog.TextLength;
            txtLog.ScrollToCaret();

            // Also write to file
            try
            {
                File.AppendAllText(logFilePath, output);
            }
            catch (Exception ex)
            {
                // A failed file write is reported only in the text box, not through Log, so it
                // cannot loop back into another file write.
                txtLog.AppendText($"{now} - Error writing to log file: {ex.Message}{Environment.NewLine}");
            }
        }

        /// <summary>
        /// Closing this form ends the whole application, and the taskbar is restored first so it is
        /// not left hidden.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Restore Windows taskbar visibility
            NativeMethods.SetWindowsTaskbarVisibility(true);
            Log("Closing application...");
            base.OnFormClosing(e);
            // Application.Exit raises FormClosing again on every open form: once is enough
            if (e.CloseReason != CloseReason.ApplicationExitCall)
            {
                Application.Exit();
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The taskbar stays visible while setup is on screen; Protect hides it again.
            NativeMethods.SetWindowsTaskbarVisibility(true);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out a two-column table with rows in this order: status across both columns, then
        /// the portal URL and station ID, then the username and password, then the buttons, then
        /// the log box.
        /// </summary>
        private void InitializeComponent()
        {
            // Initialize layout panels
            this.mainLayout = new TableLayoutPanel();
            this.buttonPanel = new FlowLayoutPanel();

            // Initialize controls
            this.txtAdminUsername = new TextBox();
            this.txtAdminPassword = new TextBox();
            this.txtPortalUrl = new TextBox();
            this.txtStationId = new TextBox();
            this.txtStationMAC = new TextBox();
            this.btnSave = new Button();
            this.btnProtect = new Button();

            this.lblAdminUsername = new Label();
            this.lblAdminPassword = new Label();
            this.lblPortalUrl     = new Label();
            this.lblStationId     = new Label();
            this.lblStationMAC    = new Label();
            this.lblStatus        = new Label();
            this.txtLog           = new TextBox();

            // Basic Form properties
            this.AutoScaleDimensions = new SizeF(10F, 25F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.FromArgb(32, 32, 32);
            this.ClientSize = new Size(550, 450);
            this.Font = new Font("Roboto Condensed", 10F, FontStyle.Regular, GraphicsUnit.Point);
            this.Margin = new Padding(4);
            this.MinimumSize = new Size(550, 400);

            // mainLayout
            this.mainLayout.ColumnCount = 2;
            this.mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            this.mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            this.mainLayout.Dock = DockStyle.Fill;
            this.mainLayout.AutoSize = true;
            this.mainLayout.Padding = new Padding(20);
            this.mainLayout.CellBorderStyle = TableLayoutPanelCellBorderStyle.None;

            // ---- STATUS LABEL ---- (shown at the top)
            this.lblStatus.Dock = DockStyle.Top;
            this.lblStatus.Font = new Font("Roboto Condensed", 12F, FontStyle.Bold, GraphicsUnit.Point);
            this.lblStatus.ForeColor = Color.White;
            this.lblStatus.TextAlign = ContentAlignment.MiddleCenter;
            this.lblStatus.Text = "";
            this.mainLayout.Controls.Add(this.lblStatus, 0, 0);
            this.mainLayout.SetColumnSpan(this.lblStatus, 2);

            // ---- PORTAL URL LABEL + TEXTBOX ----
            ConfigureLabel(lblPortalUrl, "Portal URL");
            ConfigureTextBox(txtPortalUrl);
            this.mainLayout.Controls.Add(this.lblPortalUrl, 0, 1);
            this.mainLayout.Controls.Add(this.txtPortalUrl, 0, 2);

            // ---- STATION ID LABEL + TEXTBOX ----
            ConfigureLabel(lblStationId, "Station ID");
            ConfigureTextBox(txtStationId);
            this.mainLayout.Controls.Add(this.lblStationId, 1, 1);
            this.mainLayout.Controls.Add(this.txtStationId, 1, 2);

            // ---- STATION MAC LABEL + TEXTBOX (HIDDEN) ----
            ConfigureLabel(lblStationMAC, "Station MAC");
            ConfigureTextBox(txtStationMAC);
            this.lblStationMAC.Visible = false;
            this.txtStationMAC.Visible = false;

            // ---- ADMIN USERNAME LABEL + TEXTBOX ----
            ConfigureLabel(lblAdminUsername, "Admin Username");
            ConfigureTextBox(txtAdminUsername);
            this.mainLayout.Controls.Add(this.lblAdminUsername, 0, 3);
            this.mainLayout.Controls.Add(this.txtAdminUsername, 0, 4);

            // ---- ADMIN PASSWORD LABEL + TEXTBOX ----
            ConfigureLabel(lblAdminPassword, "Admin Password");
            ConfigureTextBox(txtAdminPassword);
            this.txtAdminPassword.PasswordChar = '•';
            this.mainLayout.Controls.Add(this.lblAdminPassword, 1, 3);
            this.mainLayout.Controls.Add(this.txtAdminPassword, 1, 4);

            // ---- BUTTONS ----
            this.buttonPanel.FlowDirection = FlowDirection.LeftToRight;
            this.buttonPanel.AutoSize = true;
            this.buttonPanel.Dock = DockStyle.Fill;
            this.buttonPanel.Padding = new Padding(0, 20, 0, 10);
            this.buttonPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.buttonPanel.HorizontalScroll.Visible = false;
            this.buttonPanel.WrapContents = false;
            this.buttonPanel.Anchor = AnchorStyles.None;

            ConfigureButton(btnSave, "Save");
            ConfigureButton(btnProtect, "Protect");
            this.btnSave.Click += btnSave_Click;
            this.btnProtect.Click += btnProtect_Click;

            this.buttonPanel.Controls.Add(this.btnSave);
            this.buttonPanel.Controls.Add(this.btnProtect);
            this.mainLayout.Controls.Add(this.buttonPanel, 0, 5);
            this.mainLayout.SetColumnSpan(this.buttonPanel, 2);

            // ---- LOG TEXTBOX ----
            this.txtLog.BackColor = Color.Black;
            this.txtLog.ForeColor = Color.Lime;
            this.txtLog.Multiline = true;
            this.txtLog.ReadOnly = true;
            this.txtLog.ScrollBars = ScrollBars.Vertical;
            this.txtLog.Dock = DockStyle.Bottom;
            this.txtLog.Height = 180;
            this.mainLayout.Controls.Add(this.txtLog, 0, 6);
            this.mainLayout.SetColumnSpan(this.txtLog, 2);

            // Add the main layout to the form
            this.Controls.Add(this.mainLayout);

            // Form-level final configs
            this.Text = "";
        }

        /// <summary>
        /// Shared label styling; Dock Fill lets each label take its whole table cell.
        /// </summary>
        private void ConfigureLabel(Label label, string text)
        {
            label.AutoSize = true;
            label.ForeColor = Color.White;
            label.Text = text;
            label.Font = new Font("Roboto Condensed", 10F, FontStyle.Regular, GraphicsUnit.Point);
            label.Dock = DockStyle.Fill;
            label.Margin = new Padding(5);
        }

        /// <summary>
        /// Shared text box styling, including a bottom margin that spaces each field from the next
        /// row.
        /// </summary>
        private void ConfigureTextBox(TextBox textBox)
        {
            textBox.BackColor = Color.FromArgb(64, 64, 64);
            textBox.ForeColor = Color.White;
            textBox.BorderStyle = BorderStyle.FixedSingle;
            textBox.Dock = DockStyle.Fill;
            textBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            textBox.Margin = new Padding(5, 0, 5, 10);
        }

        /// <summary>
        /// Shared button styling; the fixed 220 by 40 size keeps both buttons the same in the
        /// non-wrapping panel.
        /// </summary>
        private void ConfigureButton(Button button, string text)
        {
            button.Text = text;
            button.FlatStyle = FlatStyle.Flat;
            button.BackColor = Color.FromArgb(64, 64, 64);
            button.ForeColor = Color.White;
            button.FlatAppearance.BorderColor = Color.FromArgb(100, 100, 100);
            button.Width = 220;
            button.Height = 40;
            button.Margin = new Padding(5, 0, 5, 0);
            button.UseVisualStyleBackColor = false;
        }
    }
}
