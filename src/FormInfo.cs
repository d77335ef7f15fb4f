/*
 * Shows the session overlay, a small borderless top-most bar with the time and a LOGOUT button,
 * which Form1 creates, positions and drives through UpdateTimer and SetFormInfoMode. Mode 1 is the
 * compact, faint bar, with a refill button when the config has a refill plan; mode 2 widens it to
 * offer more time with ADD TIME and NO. The buttons call back through Form1.Instance: LOGOUT locks
 * the station, and ADD TIME asks the portal to extend the session and adds 30 minutes on success.
 * The bar is dragged by its background or labels, and its rounded shape is redrawn on every
 * resize.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CloudStation
{
    public class FormInfo : Form
    {
        private Label lblTimer;
        private Button btnLogout;
        private Label lblOffer1;
        private Button btnAddTime;
        private Button btnNoThanks;
        private Button button1;
        private Button btnRefillOffer;

        // Mouse dragging state
        private bool isDragging = false; // Track if the form is being dragged
        /// <summary>
        /// Cursor position inside the pressed control at mouse down, in that control's own
        /// coordinates; each move keeps this point under the cursor.
        /// </summary>
        private Point dragStartPoint = new Point(); // Store the initial drag position

        // Windows API constants and methods
        [DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);

        /// <summary>
        /// These window lookups feed IsGameFullscreen: the foreground window, its owning process
        /// and its rectangle on screen.
        /// </summary>
        [DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint wFlags);

        /// <summary>
        /// Standard Win32 values for ShowWindow and SetWindowPos: show without activating, the
        /// top-most slot, and flags that keep position, size and focus.
        /// </summary>
        const int SW_SHOWNOACTIVATE = 4;
        const int HWND_TOPMOST = -1;
        const uint SWP_NOACTIVATE = 0x0010;
        const uint SWP_NOMOVE = 0x0002;
        const uint SWP_NOSIZE = 0x0001;
        // Constants for form dragging
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HT_CAPTION = 0x2;

        /// <summary>
        /// Builds a rounded-rectangle region of the given size with 5-pixel corner ellipses;
        /// Region.FromHrgn turns it into the clip for the bar's corners.
        /// </summary>
        [DllImport("Gdi32.dll", EntryPoint = "CreateRoundRectRgn")]
        private static extern IntPtr CreateRoundRectRgn(int nLeftRect, int nTopRect, int nRightRect, int nBottomRect, int nWidthEllipse, int nHeightEllipse);

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        // Class field to track mode
        private int currentMode = 1; // Default to mode 1

        // Property to expose current mode
        public int Mode
        {
            // Last value given to SetFormInfoMode; any value other than 1 is laid out as mode 2.
            get { return currentMode; }
        }

        // Property to expose refill offer button visibility
        public bool RefillOfferButtonVisible
        {
            // Writes go straight to the button, so the next SetFormInfoMode call can override
            // them.
            get { return btnRefillOffer.Visible; }
            set { btnRefillOffer.Visible = value; }
        }

        // Field to track DPI scale
        private float currentDpiScale = 1.0f;

        public FormInfo()
        {
            // Configure DPI awareness and scaling properly
            this.AutoScaleMode = AutoScaleMode.Dpi;

            // Set initial size based on reliable DPI detection
            using (Graphics g = this.CreateGraphics())
            {
                // 144 DPI gives a scale of 1.5; 96 DPI gives 1, which skips all the adjustment
                // below.
                currentDpiScale = g.DpiX / 96f;
            }

            InitializeComponent();

            // Set default appearance
            this.Opacity = 0.6; // Semi-transparent
            // This first region uses the size from InitializeComponent; any later resize replaces
            // it through FormInfo_Resize.
            this.Region = System.Drawing.Region.FromHrgn(CreateRoundRectRgn(0, 0, this.Width, this.Height, 5, 5));

            // Additional DPI-specific adjustments if needed
            if (currentDpiScale > 1.0f)
            {
                // Scale up control sizes for better visibility on high DPI
                int scaledHeight = (int)(this.Height * (1 + (currentDpiScale - 1) * 0.5f));
                // The height grows by half the extra scale: at 1.5, 40 pixels become (int)(40 ×
                // 1.25) = 50, and the width stays the same.
                this.Size = new Size(this.Width, scaledHeight);

                // Adjust fonts and control sizes after initialization
                AdjustControlsForHighDpi();
            }
        }

        /// <summary>
        /// Places the controls at fixed pixel positions on a 40-pixel-high bar. In the 246-pixel
        /// width the timer and LOGOUT fill the bar, and the refill button sits just past LOGOUT at
        /// x 238. The offer label, ADD TIME and NO lie between x 211 and 797 and start hidden. The
        /// form and both labels share the drag handlers, so the bar can be dragged from anywhere
        /// except a button.
        /// </summary>
        private void InitializeComponent()
        {
            lblTimer = new Label();
            btnLogout = new Button();
            lblOffer1 = new Label();
            btnAddTime = new Button();
            btnNoThanks = new Button();
            btnRefillOffer = new Button();
            SuspendLayout();
            // 
            // lblTimer
            // 
            lblTimer.BackColor = Color.FromArgb(19, 27, 31);
            lblTimer.Cursor = Cursors.SizeAll;
            lblTimer.Font = new Font("Roboto Condensed", 18F, FontStyle.Bold, GraphicsUnit.Point);
            lblTimer.ForeColor = Color.White;
            lblTimer.Location = new Point(-7, 1);
            lblTimer.Name = "lblTimer";
            lblTimer.Size = new Size(130, 34);
            lblTimer.TextAlign = ContentAlignment.MiddleLeft;
            lblTimer.TabIndex = 5;
            lblTimer.Text = "88888:88";
            lblTimer.Click += lblTimer_Click;
            lblTimer.MouseDown += FormInfo_MouseDown;
            lblTimer.MouseMove += FormInfo_MouseMove;
            lblTimer.MouseUp += FormInfo_MouseUp;
            // 
            // btnLogout
            // 
            btnLogout.BackColor = Color.FromArgb(23, 32, 37);
            btnLogout.Cursor = Cursors.Hand;
            btnLogout.FlatAppearance.BorderColor = Color.FromArgb(23, 32, 37);
            btnLogout.FlatAppearance.BorderSize = 0;
            btnLogout.FlatAppearance.MouseDownBackColor = Color.FromArgb(23, 32, 37);
            btnLogout.FlatStyle = FlatStyle.Flat;
            btnLogout.Font = new Font("Roboto Condensed", 12F, FontStyle.Regular, GraphicsUnit.Point);
            btnLogout.ForeColor = Color.White;
            btnLogout.Location = new Point(123, 4);
            btnLogout.Margin = new Padding(0);
            btnLogout.Name = "btnLogout";
            btnLogout.Size = new Size(115, 32);
            btnLogout.TabIndex = 7;
            btnLogout.TabStop = false;
            btnLogout.Text = "LOGOUT";
            btnLogout.UseVisualStyleBackColor = false;
            btnLogout.Click += btnLogout_Click;
            // 
            // lblOffer1
            // 
            lblOffer1.BackColor = Color.FromArgb(19, 27, 31);
            lblOffer1.Cursor = Cursors.SizeAll;
            lblOffer1.Font = new Font("Roboto Condensed", 12F, FontStyle.Bold, GraphicsUnit.Point);
            lblOffer1.ForeColor = Color.FromArgb(235, 168, 0);
            lblOffer1.Location = new Point(211, 4);
            lblOffer1.Name = "lblOffer1";
            lblOffer1.Size = new Size(422, 32);
            lblOffer1.TabIndex = 8;
            lblOffer1.Text = "EXTEND TIME ?";
            lblOffer1.TextAlign = ContentAlignment.MiddleCenter;
            lblOffer1.Visible = false;
            lblOffer1.MouseDown += FormInfo_MouseDown;
            lblOffer1.MouseMove += FormInfo_MouseMove;
            lblOffer1.MouseUp += FormInfo_MouseUp;
            // 
            // btnAddTime
            // 
            btnAddTime.BackColor = Color.FromArgb(46, 139, 87);
            btnAddTime.Cursor = Cursors.Hand;
            btnAddTime.FlatAppearance.BorderColor = Color.FromArgb(46, 139, 87);
            btnAddTime.FlatAppearance.BorderSize = 0;
            btnAddTime.FlatAppearance.MouseDownBackColor = Color.FromArgb(46, 139, 87);
            btnAddTime.FlatStyle = FlatStyle.Flat;
            btnAddTime.Font = new Font("Roboto Condensed", 12F, FontStyle.Bold, GraphicsUnit.Point);
            btnAddTime.ForeColor = Color.White;
            btnAddTime.Location = new Point(640, 5);
            btnAddTime.Margin = new Padding(4);
            btnAddTime.Name = "btnAddTime";
            btnAddTime.Size = new Size(100, 32);
            btnAddTime.TabIndex = 10;
            btnAddTime.TabStop = false;
            btnAddTime.Text = "ADD TIME";
            btnAddTime.UseVisualStyleBackColor = false;
            btnAddTime.Visible = false;
            btnAddTime.Click += btnAddTime_Click;
            // 
            // btnNoThanks
            // 
            btnNoThanks.BackColor = Color.FromArgb(178, 34, 34);
            btnNoThanks.Cursor = Cursors.Hand;
            btnNoThanks.FlatAppearance.BorderColor = Color.FromArgb(178, 34, 34);
            btnNoThanks.FlatAppearance.BorderSize = 0;
            btnNoThanks.FlatAppearance.MouseDownBackColor = Color.FromArgb(178, 34, 34);
            btnNoThanks.FlatStyle = FlatStyle.Flat;
            btnNoThanks.Font = new Font("Roboto Condensed", 12F, FontStyle.Bold, GraphicsUnit.Point);
            btnNoThanks.ForeColor = Color.White;
            btnNoThanks.Location = new Point(747, 5);
            btnNoThanks.Margin = new Padding(4);
            btnNoThanks.Name = "btnNoThanks";
            btnNoThanks.Size = new Size(50, 32);
            btnNoThanks.TabIndex = 11;
            btnNoThanks.TabStop = false;
            btnNoThanks.Text = "NO";
            btnNoThanks.UseVisualStyleBackColor = false;
            btnNoThanks.Visible = false;
            btnNoThanks.Click += btnNoThanks_Click;
            // 
            // btnRefillOffer
            // 
            btnRefillOffer.BackColor = Color.FromArgb(23, 32, 37);
            btnRefillOffer.Cursor = Cursors.Hand;
            btnRefillOffer.FlatAppearance.BorderColor = Color.FromArgb(23, 32, 37);
            btnRefillOffer.FlatAppearance.BorderSize = 0;
            btnRefillOffer.FlatAppearance.MouseDownBackColor = Color.FromArgb(23, 32, 37);
            btnRefillOffer.FlatStyle = FlatStyle.Flat;
            btnRefillOffer.Font = new Font("Roboto Condensed", 12F, FontStyle.Regular, GraphicsUnit.Point);
            btnRefillOffer.ForeColor = Color.White;
            btnRefillOffer.Location = new Point(238, 4);
            btnRefillOffer.Margin = new Padding(0);
            btnRefillOffer.Name = "btnRefillOffer";
            btnRefillOffer.Size = new Size(100, 32);
            btnRefillOffer.TabIndex = 14;
            btnRefillOffer.TabStop = false;
            btnRefillOffer.Text = "ADD TIME";
            btnRefillOffer.TextAlign = ContentAlignment.MiddleCenter;
            btnRefillOffer.UseVisualStyleBackColor = false;
            btnRefillOffer.Click += btnRefillOffer_Click;
            // 
            // FormInfo
            // 
            BackColor = Color.FromArgb(19, 27, 31);
            ClientSize = new Size(246, 40);
            Controls.Add(btnRefillOffer);
            Controls.Add(btnLogout);
            Controls.Add(btnAddTime);
            Controls.Add(lblTimer);
            Controls.Add(lblOffer1);
            Controls.Add(btnNoThanks);
            Cursor = Cursors.SizeAll;
            FormBorderStyle = FormBorderStyle.None;
            Name = "FormInfo";
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            MouseDown += FormInfo_MouseDown;
            MouseMove += FormInfo_MouseMove;
            MouseUp += FormInfo_MouseUp;
            Resize += FormInfo_Resize;
            ResumeLayout(false);
        }

        /// <summary>
        /// Re-clips the bar to its new size on every resize. Going from 246 to 806 pixels wide, the
        /// old region would otherwise leave only the first 246 pixels visible.
        /// </summary>
        private void FormInfo_Resize(object? sender, EventArgs e)
        {
            // Apply the rounded corner region for better appearance on high DPI
            this.Region = System.Drawing.Region.FromHrgn(CreateRoundRectRgn(0, 0, this.Width, this.Height, 5, 5));
        }

        // Public method to update the timer text
        public void UpdateTimer(string timeText)
        {
            try
            {
                // Invoke waits for the UI thread, so a call from another thread returns only after
                // the label has changed; any failure, such as a disposed form, is swallowed.
                if (lblTimer?.InvokeRequired == true)
                {
                    lblTimer.Invoke(new Action(() => UpdateTimer(timeText)));
                    return;
                }

                if (lblTimer != null)
                {
                    lblTimer.Text = timeText;
                    // Setting the text also shows the label again, undoing an earlier
                    // SetTimerVisibility(false).
                    lblTimer.Visible = true;
                }
            }
            catch (Exception)
            {
                // Silent failure - don't log to avoid spamming logs
            }
        }

        // Set visibility of the timer label
        public void SetTimerVisibility(bool visible)
        {
            // Uses the same marshalling as UpdateTimer but has no try, so a failure here reaches
            // the caller.
            if (lblTimer?.InvokeRequired == true)
            {
                lblTimer.Invoke(new Action(() => SetTimerVisibility(visible)));
                return;
            }

            if (lblTimer != null)
            {
                lblTimer.Visible = visible;
            }
        }

        /// <summary>
        /// Lays out one of two modes: 1 is the compact bar at 60% opacity, and any other value is
        /// the wide offer bar at 90%. Both keep a 40-pixel client height, re-centre horizontally at
        /// the current height and refresh the rounded region. Any exception is swallowed and can
        /// leave the layout half changed.
        /// </summary>
        public void SetFormInfoMode(int mode, string text1 = "EXTEND TIME ?  ")
        {
            // Default button texts
            string btnOKText = "ADD TIME";
            string btnCancelText = "NO";

            // Get refill button text from config if available
            try
            {
                // Always use the refill offer button, but check if it's effectively enabled
                bool refillButtonEnabled = false;

                // Whenever Form1 and its config exist, the config text replaces text1, so the
                // caller's text or the default shows only when there is no Form1 instance.
                if (Form1.Instance != null && Form1.Instance.Config != null)
                {
                    // Update the text from config
                    text1 = Form1.Instance.Config.RefillOfferText;

                    // Update the visibility from config
                    if (Form1.Instance.Config.RefillPlanId.HasValue)
                    {
                        refillButtonEnabled = true;
                    }
                }

                // Stored inside the try after the config read, so an exception there leaves Mode
                // unchanged.
                currentMode = mode;

                if (mode == 1)
                {
                    // Mode 1: Small form with just the Add Time button
                    // Adjust form size if refill button is visible
                    if (refillButtonEnabled)
                    {
                        // 342 leaves room for the 100-pixel refill button at x 238, which ends at
                        // 338.
                        this.ClientSize = new Size(342, 40); // Wider to fit the refill button
                        // Show the separate refill button
                        btnRefillOffer.Visible = true;
                    }
                    else
                    {
                        this.ClientSize = new Size(246, 40); // Original size without the refill button
                        // Hide the refill button
                        btnRefillOffer.Visible = false;
                    }

                    // Hide the right-side controls
                    if (lblOffer1 != null) lblOffer1.Visible = false;
                    if (btnAddTime != null) btnAddTime.Visible = false;
                    if (btnNoThanks != null) btnNoThanks.Visible = false;

                    // Ensure horizontal centering in mode 1
                    CenterFormHorizontally();
                    this.Opacity = 0.6; // More transparent for mode 1
                }
                else
                {
                    // Mode 2: Full form with offer buttons
                    btnRefillOffer.Hide();
                    // Restore original size
                    this.ClientSize = new Size(806, 40); // Original size with both buttons

                    // Show the right-side controls with proper text
                    if (lblOffer1 != null)
                    {
                        lblOffer1.Text = text1;
                        lblOffer1.Visible = true;
                    }

                    if (btnAddTime != null)
                    {
                        btnAddTime.Text = btnOKText;
                        btnAddTime.Visible = true;
                    }

                    if (btnNoThanks != null)
                    {
                        btnNoThanks.Text = btnCancelText;
                        btnNoThanks.Visible = true;
                    }

                    // Keep the refill button hidden in mode 2 since we have the extend offer here
                    btnRefillOffer.Visible = false;

                    // Ensure horizontal centering in mode 2
                    CenterFormHorizontally();
                    this.Opacity = 0.9; // More visible for mode 2
                }

                // Ensure the region is updated after resizing
                this.Region = System.Drawing.Region.FromHrgn(CreateRoundRectRgn(0, 0, this.Width, this.Height, 5, 5));
            }
            catch (Exception)
            {
                // Silent failure
            }
        }

        // Center form horizontally on primary screen
        public void CenterFormHorizontally()
        {
            var primaryScreen = Screen.PrimaryScreen;
            if (primaryScreen != null)
            {
                // Uses the primary screen's full bounds: an 806-pixel bar on a 1920-pixel screen
                // goes to x 557, and y stays as it is.
                int x = (primaryScreen.Bounds.Width - this.Width) / 2;
                int y = this.Location.Y; // Preserve current y position
                this.Location = new Point(x, y);
            }
        }

        /// <summary>
        /// A value of 1 puts the bar 10 pixels below the top; any other value puts it 10 pixels
        /// above the bottom, so on a 1080-pixel screen a 40-pixel bar sits at y 1030.
        /// </summary>
        public void PositionForm(int vertical)
        {
            // Center horizontally on primary screen
            Screen primaryScreen = Screen.PrimaryScreen;
            if (primaryScreen != null)
            {
                int x = (primaryScreen.Bounds.Width - this.Width) / 2;
                int y = 10; // Default to top position with padding

                if (vertical == 1) // Top position
                {
                    y = 10; // 10px padding from top
                }
                else // Bottom position
                {
                    y = primaryScreen.Bounds.Height - this.Height - 10; // 10px padding from bottom
                }

                this.Location = new Point(x, y);
            }
        }

        /// <summary>
        /// Sends the extension request as a GET with the username, account id and station id as
        /// escaped query values. It waits on the UI thread through .Result, for up to the 10-second
        /// timeout. Whatever the outcome, the bar returns to mode 1.
        /// </summary>
        private void btnAddTime_Click(object sender, EventArgs e)
        {
            try
            {
                // Only trigger the Cloud Station immediate extension API, no "Add Time" WebSocket message
                if (Form1.Instance != null)
                {
                    // Call Cloud Station to extend session
                    string immediatePlansUrl = Form1.PortalUrl + "/cloudstationextend";
                    Form1.Instance.Log($"Extending session: {immediatePlansUrl} {Form1.SessionUsername} {Form1.SessionUserId} {Form1.SessionAccountId}");

                    try
                    {
                        // Extract just the stationId (last part of HomeUrl)
                        string stationId = Form1.HomeUrl?.Split('/')?.LastOrDefault() ?? string.Empty;

                        // Prepare the API endpoint with parameters
                        var endpoint = $"{immediatePlansUrl}?username={Uri.EscapeDataString(Form1.SessionUsername ?? string.Empty)}&accountId={Uri.EscapeDataString(Form1.SessionAccountId ?? string.Empty)}&stationId={Uri.EscapeDataString(stationId)}";
                        Form1.Instance.Log($"Full request URL: {endpoint}");

                        // Request the session extension
                        using (var httpClient = new HttpClient())
                        {
                            httpClient.Timeout = TimeSpan.FromSeconds(10);
                            var response = httpClient.GetAsync(endpoint).Result;
                            var responseBody = response.Content.ReadAsStringAsync().Result;
                            Form1.Instance.Log($"Extending session response: {response.StatusCode} {responseBody}");
                            // Only a success status adds time; a failure is logged and the offer
                            // still closes.
                            if (response.IsSuccessStatusCode)
                            {
                                // Update the session times
                                Form1.Instance.AddSessionTime(30); // Add 30 minutes
                                                                   // Reset the flag that the extension was offered
                                typeof(Form1)
                                    .GetField("extensionOffered", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                                    ?.SetValue(Form1.Instance, false);
                                Form1.Instance.Log("FormInfo: Added session time");
                            }
                            else
                            {
                                Form1.Instance.Log($"FormInfo: Error extending session: {response.StatusCode} {responseBody}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure of the request, including a timeout, lands here and is
                        // logged with its message.
                        Form1.Instance.Log("FormInfo: Error in Add Time button click: " + ex.Message);
                    }
                }

                // Restore to mode 1
                SetFormInfoMode(1);
            }
            catch (Exception)
            {
                // Silent error handling
            }
        }

        /// <summary>
        /// Declining leaves Form1's extensionOffered set, so the offer does not come back by itself
        /// this session. Where a refill plan is configured, the refill button is then the way to
        /// reopen it.
        /// </summary>
        private void btnNoThanks_Click(object sender, EventArgs e)
        {
            try
            {
                // Simple immediate click response - no verification needed
                // Just restore to mode 1 directly
                SetFormInfoMode(1);
                // Shown again only when mode 1 shows it, that is when RefillPlanId has a value.
                btnRefillOffer.Visible = Form1.Instance?.Config?.RefillPlanId.HasValue == true;
            }
            catch (Exception)
            {
                // Silent error handling
            }
        }

        /// <summary>
        /// Opens the offer on demand, whatever time is left; ADD TIME and NO then work as when the
        /// offer opened by itself.
        /// </summary>
        private void btnRefillOffer_Click(object sender, EventArgs e)
        {
            try
            {
                // Simple immediate click response - no verification needed
                SetFormInfoMode(2);
                btnRefillOffer.Hide();
            }
            catch (Exception)
            {
                // Silent error handling
            }
        }

        /// <summary>
        /// Picks the target from the client width rather than from Mode: under 300 pixels it
        /// switches to mode 2, otherwise to mode 1.
        /// </summary>
        private void btnTestTime_Click(object sender, EventArgs e)
        {
            try
            {
                // Add emergency reset capability - toggle between modes
                if (this.ClientSize.Width < 300) // Currently in mode 1
                {
                    SetFormInfoMode(2); // Force switch to mode 2
                }
                else // Currently in mode 2
                {
                    SetFormInfoMode(1); // Force switch to mode 1
                }
            }
            catch (Exception)
            {
                // Silent error handling
            }
        }

        private void lblTimer_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// LockStation reports the end of the session, hides this bar and brings the kiosk back.
        /// </summary>
        private void btnLogout_Click(object sender, EventArgs e)
        {
            try
            {
                if (Form1.Instance != null)
                {
                    Form1.Instance.LockStation();
                }
            }
            catch (Exception)
            {
                // Silent error handling
            }
        }

        // Form dragging support - handle mouse events for the entire form
        private void FormInfo_MouseDown(object? sender, MouseEventArgs e)
        {
            // Only the left button starts a drag.
            if (e.Button == MouseButtons.Left)
            {
                isDragging = true;
                dragStartPoint = new Point(e.X, e.Y);
            }
        }

        private void FormInfo_MouseMove(object? sender, MouseEventArgs e)
        {
            if (isDragging)
            {
                // Moves the form by how far the cursor moved inside the control. Pressed at (20,
                // 10) and now at (25, 12), the bar shifts 5 right and 2 down, which puts the
                // cursor back at (20, 10) relative to it.
                Point currentScreenPos = this.PointToScreen(new Point(e.X, e.Y));
                this.Location = new Point(
                    currentScreenPos.X - dragStartPoint.X,
                    currentScreenPos.Y - dragStartPoint.Y
                );
            }
        }

        private void FormInfo_MouseUp(object? sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // Releasing the left button ends the drag, and moves without a press do nothing.
                isDragging = false;
            }
        }

        /// <summary>
        /// The constructor calls this when the scale is above 1. Each control's height grows by a
        /// fifth, so 32 becomes 38 and the 34-pixel timer becomes 40, while widths and positions
        /// stay. Fonts are re-created with the same family, size and style in points, and button
        /// text is centred.
        /// </summary>
        private void AdjustControlsForHighDpi()
        {
            try
            {
                // Only adjust on high DPI
                if (currentDpiScale > 1.0f)
                {
                    // Adjust timer label
                    if (lblTimer != null)
                    {
                        // Increase height proportional to DPI
                        int newHeight = (int)(lblTimer.Height * 1.2f);
                        lblTimer.Size = new Size(lblTimer.Width, newHeight);

                        lblTimer.Font = new Font(
                            lblTimer.Font.FontFamily,
                            lblTimer.Font.Size,
                            lblTimer.Font.Style,
                            GraphicsUnit.Point
                        );
                    }

                    // Similar adjustments for logout button
                    if (btnLogout != null)
                    {
                        int newHeight = (int)(btnLogout.Height * 1.2f);
                        btnLogout.Size = new Size(btnLogout.Width, newHeight);

                        btnLogout.Font = new Font(
                            btnLogout.Font.FontFamily,
                            btnLogout.Font.Size,
                            btnLogout.Font.Style,
                            GraphicsUnit.Point
                        );

                        // Ensure text is centered
                        btnLogout.TextAlign = ContentAlignment.MiddleCenter;
                    }

                    // Apply the same to other controls
                    if (lblOffer1 != null)
                    {
                        int newHeight = (int)(lblOffer1.Height * 1.2f);
                        lblOffer1.Size = new Size(lblOffer1.Width, newHeight);

                        lblOffer1.Font = new Font(
                            lblOffer1.Font.FontFamily,
                            lblOffer1.Font.Size,
                            lblOffer1.Font.Style,
                            GraphicsUnit.Point
                        );
                    }

                    if (btnAddTime != null)
                    {
                        int newHeight = (int)(btnAddTime.Height * 1.2f);
                        btnAddTime.Size = new Size(btnAddTime.Width, newHeight);

                        btnAddTime.Font = new Font(
                            btnAddTime.Font.FontFamily,
                            btnAddTime.Font.Size,
                            btnAddTime.Font.Style,
                            GraphicsUnit.Point
                        );

                        btnAddTime.TextAlign = ContentAlignment.MiddleCenter;
                    }

                    if (btnNoThanks != null)
                    {
                        int newHeight = (int)(btnNoThanks.Height * 1.2f);
                        btnNoThanks.Size = new Size(btnNoThanks.Width, newHeight);

                        btnNoThanks.Font = new Font(
                            btnNoThanks.Font.FontFamily,
                            btnNoThanks.Font.Size,
                            btnNoThanks.Font.Style,
                            GraphicsUnit.Point
                        );

                        btnNoThanks.TextAlign = ContentAlignment.MiddleCenter;
                    }

                    if (btnRefillOffer != null)
                    {
                        int newHeight = (int)(btnRefillOffer.Height * 1.2f);
                        btnRefillOffer.Size = new Size(btnRefillOffer.Width, newHeight);

                        btnRefillOffer.Font = new Font(
                            btnRefillOffer.Font.FontFamily,
                            btnRefillOffer.Font.Size,
                            btnRefillOffer.Font.Style,
                            GraphicsUnit.Point
                        );

                        btnRefillOffer.TextAlign = ContentAlignment.MiddleCenter;
                    }
                }
            }
            catch (Exception)
            {
                // Silent failure
            }
        }

        // Helper method to detect fullscreen game
        private bool IsGameFullscreen()
        {
            // Returns true only when the foreground window, other than this bar, belongs to a
            // process whose lower-case name contains one of the listed words and its rectangle
            // covers the whole screen it is on.
            try
            {
                IntPtr foregroundWindow = GetForegroundWindow();
                // No foreground window, or this bar itself, never counts.
                if (foregroundWindow == IntPtr.Zero || foregroundWindow == this.Handle)
                    return false;

                GetWindowThreadProcessId(foregroundWindow, out int processId);
                Process proc = Process.GetProcessById(processId);

                // Check if process name contains common game keywords
                string processName = proc.ProcessName.ToLower();
                // Matches are substrings, so a process named MyGame matches "game", and any name
                // containing "gl" or "3d" also matches.
                bool hasGameKeyword = new[] { "game", "unity", "unreal", "godot", "steam", "player", "gl", "direct", "d3d", "opengl", "3d" }
                    .Any(keyword => processName.Contains(keyword));

                // Get window dimensions
                if (GetWindowRect(foregroundWindow, out RECT windowRect))
                {
                    // The screen holding the window decides. On a 1920×1080 screen at the origin,
                    // a window from (0,0) to (1920,1080) or larger covers it.
                    var screen = Screen.FromHandle(foregroundWindow);

                    // Check if window covers the entire screen
                    bool isFullscreen = windowRect.Left <= screen.Bounds.Left &&
                                       windowRect.Top <= screen.Bounds.Top &&
                                       windowRect.Right >= screen.Bounds.Right &&
                                       windowRect.Bottom >= screen.Bounds.Bottom;

                    // Only consider it a fullscreen game if both conditions are met
                    return hasGameKeyword && isFullscreen;
                }

                // A failed GetWindowRect counts as not full screen.
                return false;
            }
            catch
            {
                // Any failure, such as looking up a process that has exited, counts as not full
                // screen.
                return false;
            }
        }
    }
}
