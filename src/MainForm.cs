/*
 * Builds and runs a Windows Forms troubleshooting window with four pages, chosen from a sidebar:
 * an HTTP/HTTPS test server, an SMTP send tester, a local mock SMTP receiver, and network
 * diagnostics. The constructor first builds the shell and each page. It then calls
 * WireEngineEvents, which connects the controls to the three engine objects and to NetworkUtils.
 * Pages are shown by index through SetNav, so the order of the sidebar buttons must match the
 * order in which pages are registered. Engine callbacks update controls only through BeginInvoke.
 * The only per-send state is _smtpCts, which exists while SendSmtpAsync is running.
 */
namespace SimpleTroubleshooter
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Threading;
    using System.Windows.Forms;

    public class MainForm : Form
    {
        /// <summary>
        /// ROW_G is reused as the top offset of several first-row controls and as the bottom
        /// padding of the content panel. COL_L is the left x of the first column on each card.
        /// </summary>
        const int ROW_H = 32, ROW_G = 10, COL_L = 14;
        const int BTN_H = 32;
        /// <summary>
        /// Thickness of every Splitter bar, whether it is docked to the top or to the left.
        /// </summary>
        const int SPLITTER_W = 6;

        /// <summary>
        /// Each engine lives as long as the form. _web and _mock are started and stopped repeatedly
        /// from their pages, and _smtp is reused for every send.
        /// </summary>
        WebServerManager _web = new WebServerManager();
        SmtpClientEngine _smtp = new SmtpClientEngine();
        MockSmtpServer _mock = new MockSmtpServer();
        /// <summary>
        /// Non-null only while SendSmtpAsync is awaiting a send. The Cancel button and FormClosing
        /// read it with null checks, and SendSmtpAsync's finally block resets it to null.
        /// </summary>
        CancellationTokenSource _smtpCts;

        Panel pnlSidebar, pnlContent;
        Label lblStatus;
        Button[] _navBtns;
        /// <summary>
        /// Pages are appended here in registration order, and _pages is rebuilt from this list each
        /// time. Index n in _pages must be the page for _navBtns[n].
        /// </summary>
        List<Panel> _pageList = new List<Panel>();
        Panel[] _pages;

        CheckBox chkHttp, chkHttps;
        NumericUpDown numHttpPort, numHttpsPort;
        TextBox txtCertHost;
        ComboBox cmbResponseMode;
        NumericUpDown numStatusCode;
        TextBox txtCustomBody;
        Panel pnlCustomBody;
        Button btnStartWeb, btnStopWeb, btnOpenHttp, btnOpenHttps, btnExportCert;
        Label lblHttpSt, lblHttpsSt, lblWebStatus;
        ListView lvRequests;
        RichTextBox rtbWebLog;

        ComboBox cmbPreset;
        TextBox txtSmtpHost;
        NumericUpDown numSmtpPort;
        Button btnTestPort;
        Label lblPortResult;
        ComboBox cmbSecurity;
        CheckBox chkIgnoreCert;
        NumericUpDown numTimeout;
        CheckBox chkAuth;
        ComboBox cmbAuthType;
        TextBox txtUser, txtPass;
        CheckBox chkShowPass;
        Panel pnlAuthFields;
        TextBox txtFrom, txtFromName, txtTo, txtCc, txtBcc, txtSubject, txtBody;
        RadioButton rbPlain, rbHtml;
        ListBox lbAttach;
        Label lblAttCount;
        Button btnAddAttach, btnRemoveAttach;
        TextBox txtHeaders;
        Button btnSend, btnCancel, btnCopyLog, btnClearLog, btnSaveLog;
        Label lblSendStatus, lblMetrics;
        RichTextBox rtbTranscript;

        NumericUpDown numMockPort;
        Button btnStartMock, btnStopMock, btnSendToMock;
        Label lblMockStatus;
        ListView lvMockMails;
        RichTextBox rtbMockFmt, rtbMockRaw;

        ListView lvAdapters, lvPorts;
        Button btnRefreshPorts;
        TextBox txtTcpHost;
        NumericUpDown numTcpPort;
        Button btnTcpTest;
        Label lblTcpResult;

        /// <summary>
        /// The order matters. All controls must exist before WireEngineEvents attaches handlers to
        /// them, and all pages must be registered before SetNav(0) indexes into _pages.
        /// </summary>
        public MainForm()
        {
            Text = "SimpleTroubleshooter v2";
            Size = new Size(1280, 800); MinimumSize = new Size(1024, 640);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.ContentBg; Font = Theme.FReg;

            BuildShell();
            BuildWebPage();
            BuildSmtpPage();
            BuildMockPage();
            BuildNetPage();
            WireEngineEvents();

            // Selects the Web Server page and highlights the first sidebar button. Until this
            // runs, every page panel is hidden.
            SetNav(0);

            // Adapter, port and host-IP queries run only after the window is first shown, not
            // during construction, so the window can appear before they finish.
            Shown += (s, e) =>
            {
                LoadInitialData();
                SetStatus("Ready");
            };

            // Stops both listeners and cancels any send that is in flight, so none of them keep
            // working after the window closes.
            FormClosing += (s, e) =>
            {
                _web.Stop();
                _mock.Stop();
                if (_smtpCts != null) _smtpCts.Cancel();
            };
        }

        /// <summary>
        /// WinForms docks controls in reverse order of addition, so the control added last takes
        /// its edge first. Here the status label spans the full bottom, the sidebar fills the left
        /// above it, and the content panel fills the rest.
        /// </summary>
        void BuildShell()
        {
            pnlSidebar = new Panel { Dock = DockStyle.Left, Width = 195, BackColor = Theme.SidebarBg };
            var lbl = new Label
            {
                Text = "SimpleTool", Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                ForeColor = Color.White, BackColor = Theme.SidebarBg, Dock = DockStyle.Top,
                Height = 58, TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(18, 0, 0, 0)
            };
            var topLine = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Color.FromArgb(48, 54, 61) };

            var names = new[] { "Web Server", "SMTP Client", "Mock SMTP", "Network" };
            _navBtns = new Button[names.Length];
            // The buttons are created in reverse and each is docked to the top. Together with the
            // reversed docking order, this makes them appear top to bottom in the same order as
            // names.
            for (int i = names.Length - 1; i >= 0; i--)
            {
                // A for-loop variable is shared across iterations and ends at -1. Each click
                // lambda therefore captures its own copy so it passes its own page index to
                // SetNav.
                int idx = i;
                var btn = new Button
                {
                    Text = names[i], Dock = DockStyle.Top, Height = 50,
                    FlatStyle = FlatStyle.Flat, BackColor = Theme.SidebarBg, ForeColor = Theme.SidebarText,
                    Font = new Font("Segoe UI", 9.5f, FontStyle.Regular),
                    Cursor = Cursors.Hand,
                    TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(22, 0, 0, 0),
                    UseMnemonic = false
                };
                btn.FlatAppearance.BorderSize = 0;
                btn.FlatAppearance.MouseOverBackColor = Theme.SidebarHover;
                btn.Click += (s, e) => SetNav(idx);
                _navBtns[i] = btn;
                pnlSidebar.Controls.Add(btn);
            }

            // The separator line and the title label are added after the buttons, so they dock
            // above them: title first, then the one-pixel line, then the buttons.
            pnlSidebar.Controls.Add(topLine);
            pnlSidebar.Controls.Add(lbl);

            // Status bar
            lblStatus = new Label { Dock = DockStyle.Bottom, Height = 26, BackColor = Color.FromArgb(235, 238, 242), ForeColor = Theme.TextMuted, Font = Theme.FSmall, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(10, 0, 0, 0) };

            pnlContent = new Panel { Dock = DockStyle.Fill, BackColor = Theme.ContentBg, Padding = new Padding(20, 16, 20, ROW_G) };

            // The add order follows the reverse-docking rule described above: Fill first, then
            // Left, then Bottom.
            Controls.Add(pnlContent);
            Controls.Add(pnlSidebar);
            Controls.Add(lblStatus);
        }

        /// <summary>
        /// Restyles every sidebar button and then shows exactly one page. idx must be a valid index
        /// into both _navBtns and _pages, or the indexing throws.
        /// </summary>
        void SetNav(int idx)
        {
            for (int i = 0; i < _navBtns.Length; i++)
            {
                bool active = i == idx;
                _navBtns[i].BackColor = active ? Theme.SidebarActive : Theme.SidebarBg;
                _navBtns[i].ForeColor = active ? Theme.SidebarTextActive : Theme.SidebarText;
                _navBtns[i].Font = active ? new Font("Segoe UI", 9.5f, FontStyle.Bold) : new Font("Segoe UI", 9.5f, FontStyle.Regular);
            }
            // Every page is hidden first, so only the selected page is visible even when idx
            // equals the current page.
            foreach (var p in _pages) p.Visible = false;
            _pages[idx].Visible = true;
        }

        // =====================================================================
        //  WEB SERVER
        // =====================================================================
        void BuildWebPage()
        {
            // The doubled ampersand is needed because the subtitle label keeps the default
            // mnemonic handling; without it, "&&" would not display as a single "&".
            var page = MakePage("Web Server", "HTTP && HTTPS listener with self-signed certificate");

            var cfgCard = Theme.Card(16);
            cfgCard.Height = 250;
            cfgCard.Dock = DockStyle.Top;
            cfgCard.MinimumSize = new Size(0, 120);
            // SLabel produces a fixed-height label that is not auto-sized. Dock is set to None so
            // the absolute Location and Width are used.
            var cfgTitle = SLabel("Configuration"); cfgTitle.Location = new Point(COL_L, ROW_G); cfgTitle.Width = 600; cfgTitle.Dock = DockStyle.None;

            chkHttp = new CheckBox { Text = "Enable HTTP", Checked = true, Location = new Point(COL_L, 38), AutoSize = true, Font = Theme.FReg, UseMnemonic = false };
            var httpPortLbl = new Label { Text = "Port:", Location = new Point(160, 42), AutoSize = true, Font = Theme.FReg };
            // The arguments are min, max, initial value, width and location: a field accepting
            // 1–65535 that starts at 80 and is 80 px wide.
            numHttpPort = Num(1, 65535, 80, 80, new Point(200, 38));
            lblHttpSt = new Label { Location = new Point(292, 42), AutoSize = true, Font = Theme.FSmall };

            chkHttps = new CheckBox { Text = "Enable HTTPS", Checked = true, Location = new Point(COL_L, 82), AutoSize = true, Font = Theme.FReg, UseMnemonic = false };
            var httpsPortLbl = new Label { Text = "Port:", Location = new Point(160, 86), AutoSize = true, Font = Theme.FReg };
            numHttpsPort = Num(1, 65535, 443, 80, new Point(200, 82));
            lblHttpsSt = new Label { Location = new Point(292, 86), AutoSize = true, Font = Theme.FSmall };

            var certHostLbl = new Label { Text = "Cert hostname:", Location = new Point(COL_L, 128), AutoSize = true, Font = Theme.FReg };
            txtCertHost = new TextBox { Text = "localhost", Location = new Point(120, 125), Width = 180, Font = Theme.FReg, BorderStyle = BorderStyle.FixedSingle };

            var modeLbl = new Label { Text = "Response mode:", Location = new Point(COL_L, 172), AutoSize = true, Font = Theme.FReg };
            cmbResponseMode = new ComboBox { Location = new Point(120, 168), Width = 175, Font = Theme.FReg, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbResponseMode.Items.AddRange(new object[] { "Default (200 OK)", "Custom Text", "Custom JSON", "Custom HTML" });
            cmbResponseMode.SelectedIndex = 0;

            var statusLbl = new Label { Text = "Status code:", Location = new Point(314, 172), AutoSize = true, Font = Theme.FReg };
            numStatusCode = Num(100, 599, 200, 72, new Point(404, 168));

            // This panel stays hidden until a custom response mode is chosen (index above 0). It
            // is toggled in WireEngineEvents.
            pnlCustomBody = new Panel { Location = new Point(COL_L, 210), Width = 560, Height = 32, Visible = false };
            var bodyLbl = new Label { Text = "Custom body:", Location = new Point(0, 6), AutoSize = true, Font = Theme.FReg };
            txtCustomBody = new TextBox { Location = new Point(100, 2), Width = 450, Font = Theme.FReg, BorderStyle = BorderStyle.FixedSingle };
            pnlCustomBody.Controls.AddRange(new Control[] { bodyLbl, txtCustomBody });

            cfgCard.Controls.AddRange(new Control[] {
                cfgTitle, chkHttp, httpPortLbl, numHttpPort, lblHttpSt,
                chkHttps, httpsPortLbl, numHttpsPort, lblHttpsSt,
                certHostLbl, txtCertHost,
                modeLbl, cmbResponseMode, statusLbl, numStatusCode,
                pnlCustomBody
            });

            // A top-docked Splitter resizes the control docked just above it, here cfgCard.
            // MinSize keeps that card at least 100 px tall, and MinExtra keeps at least 80 px for
            // the area below.
            var splitter = new Splitter { Dock = DockStyle.Top, Height = SPLITTER_W, BackColor = Theme.PanelBorder, MinSize = 100, MinExtra = 80, Cursor = Cursors.HSplit };

            // Button bar on its own card row
            var btnRow = Theme.Card(16);
            btnRow.Height = 62;
            btnRow.Dock = DockStyle.Top;
            btnStartWeb = Theme.Btn("Start Server", Theme.Green, Color.White, Theme.GreenHover, 125, BTN_H);
            btnStopWeb = Theme.Btn("Stop Server", Theme.Red, Color.White, Theme.RedHover, 125, BTN_H);
            btnOpenHttp = Theme.BtnGhost("Open HTTP", 106, BTN_H);
            btnOpenHttps = Theme.BtnGhost("Open HTTPS", 106, BTN_H);
            btnExportCert = Theme.BtnGhost("Export Cert", 106, BTN_H);
            lblWebStatus = new Label { Text = "Stopped", AutoSize = true, Font = Theme.FSec, ForeColor = Theme.TextMuted };
            // Only Start and Export Cert are usable while the server is stopped. StartWebAction
            // and StopWebAction swap these enabled states.
            btnStopWeb.Enabled = btnOpenHttp.Enabled = btnOpenHttps.Enabled = false;
            // Place sets x, adds the control and advances x by the control's width, and each
            // caller adds its own gap. Example: 14 → Start ends at 139, +8 → Stop 147–272, +18 →
            // 290–396, +6 → 402–508, +6 → 514–620, +18 → the status label sits at x=638.
            int bx = COL_L;
            Place(btnRow, btnStartWeb, ref bx, 15); bx += 8;
            Place(btnRow, btnStopWeb, ref bx, 15); bx += 18;
            Place(btnRow, btnOpenHttp, ref bx, 15); bx += 6;
            Place(btnRow, btnOpenHttps, ref bx, 15); bx += 6;
            Place(btnRow, btnExportCert, ref bx, 15); bx += 18;
            lblWebStatus.Location = new Point(bx, 21);
            btnRow.Controls.Add(lblWebStatus);

            // Panel divider
            var div = new Panel { Height = 8, Dock = DockStyle.Top, BackColor = Theme.ContentBg };

            // Requests + log area
            var logArea = Theme.Card(0);
            logArea.Dock = DockStyle.Fill;

            // The request list is docked to the left with a vertical splitter beside it. The log
            // box fills the remaining width, and selecting a request replaces the log box text
            // with that request's details.
            lvRequests = new ListView
            {
                Dock = DockStyle.Left, Width = 580,
                View = View.Details, FullRowSelect = true, GridLines = false, Font = Theme.FSmall,
                BackColor = Theme.PanelBg, ForeColor = Theme.TextMain, BorderStyle = BorderStyle.None
            };
            lvRequests.Columns.Add("Time", 68); lvRequests.Columns.Add("Proto", 52);
            lvRequests.Columns.Add("Client", 118); lvRequests.Columns.Add("Method", 58);
            lvRequests.Columns.Add("Path", 140); lvRequests.Columns.Add("Status", 52);
            lvRequests.Columns.Add("ms", 44); lvRequests.Columns.Add("TLS", 40);

            var splitter2 = new Splitter { Dock = DockStyle.Left, Width = SPLITTER_W, BackColor = Theme.PanelBorder, MinSize = 200, MinExtra = 200, Cursor = Cursors.VSplit };

            rtbWebLog = new RichTextBox
            {
                Dock = DockStyle.Fill, BackColor = Theme.ConsoleBg, ForeColor = Theme.ConsoleFg,
                Font = Theme.FMonoSm, ReadOnly = true, BorderStyle = BorderStyle.None, WordWrap = false
            };

            // The Fill control is added first and the Left controls after it, so the list and the
            // splitter claim the left edge before the log box fills the remainder.
            logArea.Controls.Add(rtbWebLog);
            logArea.Controls.Add(splitter2);
            logArea.Controls.Add(lvRequests);

            // The sections are added bottom-up. The page header from RegisterPage is added last
            // and so docks above all of them.
            page.Controls.Add(logArea);
            page.Controls.Add(div);
            page.Controls.Add(btnRow);
            page.Controls.Add(splitter);
            page.Controls.Add(cfgCard);

            RegisterPage(page);
        }

        // =====================================================================
        //  SMTP CLIENT
        // =====================================================================
        void BuildSmtpPage()
        {
            // Three resizable bands: connection settings, the message to compose, and the send bar
            // with the protocol transcript below it.
            var page = MakePage("SMTP Client", "Test email delivery with raw protocol transcript");

            var cfgCard = Theme.Card(16);
            cfgCard.Height = 232;
            cfgCard.Dock = DockStyle.Top;
            cfgCard.MinimumSize = new Size(0, 120);

            var presetLbl = new Label { Text = "Quick preset:", Location = new Point(COL_L, 14), AutoSize = true, Font = Theme.FReg };
            // The item order is tied to the case numbers in ApplySmtpPreset. Index 0 is a
            // placeholder that applies nothing.
            cmbPreset = new ComboBox { Location = new Point(115, ROW_G), Width = 240, Font = Theme.FReg, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbPreset.Items.AddRange(new object[] { "-- Select preset --", "Local Mock (2525)", "Localhost Relay :25", "STARTTLS :587", "SMTPS :465", "Office 365", "Gmail" });
            cmbPreset.SelectedIndex = 0;

            var hostLbl = new Label { Text = "SMTP host:", Location = new Point(COL_L, 56), AutoSize = true, Font = Theme.FReg };
            txtSmtpHost = new TextBox { Location = new Point(100, 52), Width = 230, Font = Theme.FReg, BorderStyle = BorderStyle.FixedSingle };
            var portLbl = new Label { Text = "Port:", Location = new Point(342, 56), AutoSize = true, Font = Theme.FReg };
            numSmtpPort = Num(1, 65535, 25, 70, new Point(377, 52));

            btnTestPort = Theme.BtnGhost("Test port", 88, 28);
            btnTestPort.Location = new Point(458, 52);
            lblPortResult = new Label { Location = new Point(556, 56), AutoSize = true, Font = Theme.FSmall };

            var secLbl = new Label { Text = "Security:", Location = new Point(COL_L, 98), AutoSize = true, Font = Theme.FReg };
            cmbSecurity = new ComboBox { Location = new Point(100, 94), Width = 155, Font = Theme.FReg, DropDownStyle = ComboBoxStyle.DropDownList };
            // SendSmtpAsync casts SelectedIndex directly to SmtpSecurityMode, so this item order
            // must match the enum's underlying values.
            cmbSecurity.Items.AddRange(new object[] { "Auto-detect", "None (Plain)", "STARTTLS", "SSL/TLS (SMTPS)" });
            cmbSecurity.SelectedIndex = 0;
            chkIgnoreCert = new CheckBox { Text = "Ignore cert errors", Location = new Point(268, 98), AutoSize = true, Font = Theme.FSmall, UseMnemonic = false };

            var toutLbl = new Label { Text = "Timeout (s):", Location = new Point(440, 98), AutoSize = true, Font = Theme.FSmall };
            numTimeout = Num(1, 120, 30, 58, new Point(524, 94));

            chkAuth = new CheckBox { Text = "Require Authentication", Location = new Point(COL_L, 138), AutoSize = true, Font = Theme.FSec, UseMnemonic = false };
            // Disabled until Require Authentication is checked. The chkAuth handler keeps Enabled
            // equal to the checkbox state.
            pnlAuthFields = new Panel { Location = new Point(COL_L, 174), Width = 820, Height = 44 };
            var meLbl = new Label { Text = "Method:", Location = new Point(0, 8), AutoSize = true, Font = Theme.FReg };
            cmbAuthType = new ComboBox { Location = new Point(62, 4), Width = 118, Font = Theme.FReg, DropDownStyle = ComboBoxStyle.DropDownList };
            // Index 1 maps to SmtpAuthType.Login and 2 to Plain. Any other index, including 0,
            // becomes Auto, and this applies only when chkAuth is checked.
            cmbAuthType.Items.AddRange(new object[] { "Auto", "LOGIN", "PLAIN" });
            cmbAuthType.SelectedIndex = 0;
            var usrLbl = new Label { Text = "User:", Location = new Point(194, 8), AutoSize = true, Font = Theme.FReg };
            txtUser = new TextBox { Location = new Point(232, 4), Width = 185, Font = Theme.FReg, BorderStyle = BorderStyle.FixedSingle };
            var pwdLbl = new Label { Text = "Password:", Location = new Point(430, 8), AutoSize = true, Font = Theme.FReg };
            // Masked by default. The Show checkbox sets UseSystemPasswordChar to the opposite of
            // its own state.
            txtPass = new TextBox { Location = new Point(504, 4), Width = 185, Font = Theme.FReg, UseSystemPasswordChar = true, BorderStyle = BorderStyle.FixedSingle };
            chkShowPass = new CheckBox { Text = "Show", Location = new Point(698, 8), AutoSize = true, Font = Theme.FSmall, UseMnemonic = false };
            pnlAuthFields.Controls.AddRange(new Control[] { meLbl, cmbAuthType, usrLbl, txtUser, pwdLbl, txtPass, chkShowPass });
            pnlAuthFields.Enabled = false;

            cfgCard.Controls.AddRange(new Control[] {
                presetLbl, cmbPreset, hostLbl, txtSmtpHost, portLbl, numSmtpPort, btnTestPort, lblPortResult,
                secLbl, cmbSecurity, chkIgnoreCert, toutLbl, numTimeout, chkAuth, pnlAuthFields
            });

            // Divider 1
            var splitter1 = new Splitter { Dock = DockStyle.Top, Height = SPLITTER_W, BackColor = Theme.PanelBorder, MinSize = 120, MinExtra = 160, Cursor = Cursors.HSplit };

            // Compose area wrapped in a card so it doesn't bleed into message area
            var mailCard = Theme.Card(16);
            mailCard.Height = 280;
            mailCard.Dock = DockStyle.Top;
            mailCard.MinimumSize = new Size(0, 160);

            var fromLbl = new Label { Text = "From:", Location = new Point(COL_L, 14), AutoSize = true, Font = Theme.FReg };
            txtFrom = new TextBox { Location = new Point(76, ROW_G), Width = 224, Font = Theme.FReg, BorderStyle = BorderStyle.FixedSingle };
            var dnLbl = new Label { Text = "Display name:", Location = new Point(314, 14), AutoSize = true, Font = Theme.FReg };
            txtFromName = new TextBox { Location = new Point(408, ROW_G), Width = 190, Font = Theme.FReg, BorderStyle = BorderStyle.FixedSingle };

            var toLbl = new Label { Text = "To:", Location = new Point(COL_L, 54), AutoSize = true, Font = Theme.FReg };
            txtTo = new TextBox { Location = new Point(76, 50), Width = 522, Font = Theme.FReg, BorderStyle = BorderStyle.FixedSingle };
            var ccLbl = new Label { Text = "Cc:", Location = new Point(COL_L, 94), AutoSize = true, Font = Theme.FReg };
            txtCc = new TextBox { Location = new Point(76, 90), Width = 224, Font = Theme.FReg, BorderStyle = BorderStyle.FixedSingle };
            var bccLbl = new Label { Text = "Bcc:", Location = new Point(314, 94), AutoSize = true, Font = Theme.FReg };
            txtBcc = new TextBox { Location = new Point(356, 90), Width = 242, Font = Theme.FReg, BorderStyle = BorderStyle.FixedSingle };
            var subjLbl = new Label { Text = "Subject:", Location = new Point(COL_L, 134), AutoSize = true, Font = Theme.FReg };
            txtSubject = new TextBox { Location = new Point(76, 130), Width = 522, Font = Theme.FReg, BorderStyle = BorderStyle.FixedSingle, Text = "Test email from SimpleTroubleshooter v2" };

            rbPlain = new RadioButton { Text = "Plain text", Location = new Point(76, 168), AutoSize = true, Checked = true, Font = Theme.FReg, UseMnemonic = false };
            rbHtml = new RadioButton { Text = "HTML", Location = new Point(188, 168), AutoSize = true, Font = Theme.FReg, UseMnemonic = false };
            var bodyLbl = new Label { Text = "Body:", Location = new Point(COL_L, 198), AutoSize = true, Font = Theme.FReg };
            txtBody = new TextBox { Location = new Point(76, 194), Width = 522, Height = 68, Multiline = true, ScrollBars = ScrollBars.Vertical, Font = Theme.FReg, BorderStyle = BorderStyle.FixedSingle, Text = "Hello,\r\n\r\nThis is a test email sent by SimpleTroubleshooter v2." };

            var attLbl = new Label { Text = "Attach:", Location = new Point(COL_L, 276), AutoSize = true, Font = Theme.FReg };
            // Holds full file paths, one per item. The Add handler skips any path that is already
            // listed by exact string match.
            lbAttach = new ListBox { Location = new Point(76, 270), Width = 330, Height = 24, Font = Theme.FSmall, BorderStyle = BorderStyle.FixedSingle, SelectionMode = SelectionMode.One, HorizontalScrollbar = true };
            btnAddAttach = Theme.BtnGhost("Add", 56, 24);
            btnAddAttach.Location = new Point(414, 270);
            btnRemoveAttach = Theme.BtnGhost("Remove", 72, 24);
            btnRemoveAttach.Location = new Point(476, 270);
            lblAttCount = new Label { Location = new Point(556, 274), AutoSize = true, Font = Theme.FSmall, ForeColor = Theme.TextMuted };

            var hdrLbl = new Label { Text = "Custom headers:", Location = new Point(622, ROW_G), AutoSize = true, Font = Theme.FSmall, ForeColor = Theme.TextMuted };
            // One "Name: value" header per line, parsed in SendSmtpAsync. Lines with no colon, or
            // with the colon first, are ignored.
            txtHeaders = new TextBox { Location = new Point(622, 30), Width = 220, Height = 264, Multiline = true, ScrollBars = ScrollBars.Vertical, Font = Theme.FMonoSm, BorderStyle = BorderStyle.FixedSingle, ForeColor = Theme.TextMuted, Text = "X-Mailer: SimpleTroubleshooter/2.0" };

            mailCard.Controls.AddRange(new Control[] {
                fromLbl, txtFrom, dnLbl, txtFromName,
                toLbl, txtTo, ccLbl, txtCc, bccLbl, txtBcc, subjLbl, txtSubject,
                rbPlain, rbHtml, bodyLbl, txtBody, attLbl, lbAttach, btnAddAttach, btnRemoveAttach, lblAttCount,
                hdrLbl, txtHeaders
            });

            // Divider 2
            var splitter2 = new Splitter { Dock = DockStyle.Top, Height = SPLITTER_W, BackColor = Theme.PanelBorder, MinSize = 120, MinExtra = 100, Cursor = Cursors.HSplit };

            // Send + transcript area
            var sendCard = Theme.Card(16);
            sendCard.Height = 62;
            sendCard.Dock = DockStyle.Top;
            btnSend = Theme.Btn("Send Email", Theme.Blue, Color.White, Theme.BlueHover, 116, BTN_H);
            btnCancel = Theme.Btn("Cancel", Theme.Red, Color.White, Theme.RedHover, 84, BTN_H);
            btnCopyLog = Theme.BtnGhost("Copy log", 88, 28);
            btnClearLog = Theme.BtnGhost("Clear", 64, 28);
            btnSaveLog = Theme.BtnGhost("Save log", 84, 28);
            // Cancel is enabled only while SendSmtpAsync is running. Send is disabled for that
            // same period.
            btnCancel.Enabled = false;
            lblSendStatus = new Label { AutoSize = true, Font = Theme.FSec, ForeColor = Theme.TextMuted };
            lblMetrics = new Label { AutoSize = true, Font = Theme.FSmall, ForeColor = Theme.TextMuted };

            // Example from Place: Send at 14–130, Cancel at 138–222, Copy log at 240–328, Clear at
            // 333–397, Save log at 402–486. Both status labels therefore start at x=504, one above
            // the other.
            int sx = COL_L;
            Place(sendCard, btnSend, ref sx, 15); sx += 8;
            Place(sendCard, btnCancel, ref sx, 15); sx += 18;
            Place(sendCard, btnCopyLog, ref sx, 17); sx += 5;
            Place(sendCard, btnClearLog, ref sx, 17); sx += 5;
            Place(sendCard, btnSaveLog, ref sx, 17); sx += 18;
            lblSendStatus.Location = new Point(sx, 14);
            sendCard.Controls.Add(lblSendStatus);
            lblMetrics.Location = new Point(sx, 38);
            sendCard.Controls.Add(lblMetrics);

            // Transcript area in card
            var areaCard = Theme.Card(0);
            areaCard.Dock = DockStyle.Fill;
            // Filled only through AppendTranscript, which colours each line by its TranscriptType.
            rtbTranscript = new RichTextBox
            {
                Dock = DockStyle.Fill, BackColor = Theme.ConsoleBg, ForeColor = Theme.ConsoleFg,
                Font = Theme.FMono, ReadOnly = true, BorderStyle = BorderStyle.None, WordWrap = false
            };
            areaCard.Controls.Add(rtbTranscript);

            // The bands are added bottom-up so the splitters sit between the cards they resize,
            // and the transcript card fills whatever height remains.
            page.Controls.Add(areaCard);
            page.Controls.Add(sendCard);
            page.Controls.Add(splitter2);
            page.Controls.Add(mailCard);
            page.Controls.Add(splitter1);
            page.Controls.Add(cfgCard);

            RegisterPage(page);
        }

        // =====================================================================
        //  MOCK SMTP
        // =====================================================================
        void BuildMockPage()
        {
            // Lets a locally started listener capture messages. Received mails are listed on the
            // left, and the selected one is shown both parsed and raw in tabs.
            var page = MakePage("Mock SMTP Server", "Capture inbound SMTP connections without external mail service");

            var bar = Theme.Card(16);
            bar.Height = 62;
            bar.Dock = DockStyle.Top;

            var portLbl = new Label { Text = "Listen port:", Location = new Point(COL_L, 21), AutoSize = true, Font = Theme.FReg };
            numMockPort = Num(1, 65535, 2525, 78, new Point(100, 16));

            btnStartMock = Theme.Btn("Start", Theme.Green, Color.White, Theme.GreenHover, 88, BTN_H);
            btnStopMock = Theme.Btn("Stop", Theme.Red, Color.White, Theme.RedHover, 88, BTN_H);
            btnSendToMock = Theme.BtnGhost("Send a test email", 148, BTN_H);
            btnStopMock.Enabled = false;
            lblMockStatus = new Label { AutoSize = true, Font = Theme.FSec, ForeColor = Theme.TextMuted };

            // Starts at 190 to leave room for the port label and numMockPort, which ends at x=178.
            int mx = 190;
            Place(bar, btnStartMock, ref mx, 15); mx += 8;
            Place(bar, btnStopMock, ref mx, 15); mx += 18;
            Place(bar, btnSendToMock, ref mx, 15); mx += 18;
            lblMockStatus.Location = new Point(mx, 21);
            bar.Controls.AddRange(new Control[] { portLbl, numMockPort, lblMockStatus });

            var div = new Panel { Height = 8, Dock = DockStyle.Top, BackColor = Theme.ContentBg };

            var contentArea = Theme.Card(0);
            contentArea.Dock = DockStyle.Fill;

            // Newest mails are inserted at the top. Each item's Tag holds the ReceivedEmail used
            // by the selection handler.
            lvMockMails = new ListView
            {
                Dock = DockStyle.Left, Width = 490,
                View = View.Details, FullRowSelect = true, GridLines = false, Font = Theme.FSmall,
                BackColor = Theme.PanelBg, BorderStyle = BorderStyle.None
            };
            lvMockMails.Columns.Add("Time", 68); lvMockMails.Columns.Add("Client", 120);
            lvMockMails.Columns.Add("From", 130); lvMockMails.Columns.Add("To", 105);
            lvMockMails.Columns.Add("Subject", 60);

            var splitter = new Splitter { Dock = DockStyle.Left, Width = SPLITTER_W, BackColor = Theme.PanelBorder, MinSize = 200, MinExtra = 200, Cursor = Cursors.VSplit };

            // The Formatted tab shows a summary plus the body taken from ExtractBody. The Raw tab
            // shows the captured content unchanged.
            var tabs = new TabControl { Dock = DockStyle.Fill, Font = Theme.FSmall };
            var tabFmt = new TabPage("Formatted");
            var tabRaw = new TabPage("Raw");
            rtbMockFmt = new RichTextBox { Dock = DockStyle.Fill, Font = Theme.FMonoSm, BackColor = Theme.PanelBg, ForeColor = Theme.TextMain, ReadOnly = true, BorderStyle = BorderStyle.None };
            rtbMockRaw = new RichTextBox { Dock = DockStyle.Fill, Font = Theme.FMonoSm, BackColor = Theme.ConsoleBg, ForeColor = Theme.ConsoleFg, ReadOnly = true, BorderStyle = BorderStyle.None };
            tabFmt.Controls.Add(rtbMockFmt);
            tabRaw.Controls.Add(rtbMockRaw);
            tabs.TabPages.AddRange(new[] { tabFmt, tabRaw });

            contentArea.Controls.Add(tabs);
            contentArea.Controls.Add(splitter);
            contentArea.Controls.Add(lvMockMails);

            page.Controls.Add(contentArea);
            page.Controls.Add(div);
            page.Controls.Add(bar);

            RegisterPage(page);
        }

        // =====================================================================
        //  NETWORK
        // =====================================================================
        void BuildNetPage()
        {
            // Three bands: the TCP connect test, the fixed well-known port list, and the adapter
            // list filling the rest.
            var page = MakePage("Network Diagnostics", "Adapters, port availability, and TCP connectivity test");

            var tcpCard = Theme.Card(16);
            tcpCard.Height = 82;
            tcpCard.Dock = DockStyle.Top;

            var tcpTitle = SLabel("TCP Connection Test"); tcpTitle.Location = new Point(COL_L, 6); tcpTitle.Width = 700; tcpTitle.Dock = DockStyle.None;
            var hostLbl = new Label { Text = "Host / IP:", Location = new Point(COL_L, 40), AutoSize = true, Font = Theme.FReg };
            txtTcpHost = new TextBox { Location = new Point(86, 36), Width = 240, Font = Theme.FReg, BorderStyle = BorderStyle.FixedSingle, Text = "smtp.office365.com" };
            var portLbl = new Label { Text = "Port:", Location = new Point(340, 40), AutoSize = true, Font = Theme.FReg };
            numTcpPort = Num(1, 65535, 587, 74, new Point(374, 36));
            btnTcpTest = Theme.Btn("Test TCP", Theme.Blue, Color.White, Theme.BlueHover, 96, BTN_H);
            btnTcpTest.Location = new Point(460, 36);
            lblTcpResult = new Label { Location = new Point(570, 40), AutoSize = true, Font = Theme.FSec };

            tcpCard.Controls.AddRange(new Control[] { tcpTitle, hostLbl, txtTcpHost, portLbl, numTcpPort, btnTcpTest, lblTcpResult });

            var div = new Panel { Height = 8, Dock = DockStyle.Top, BackColor = Theme.ContentBg };

            var portCard = Theme.Card(0);
            portCard.Height = 240;
            portCard.Dock = DockStyle.Top;
            portCard.MinimumSize = new Size(0, 100);

            var portHeader = new Panel { Dock = DockStyle.Top, Height = 38, BackColor = Theme.PanelBg, Padding = new Padding(10, 7, 8, 0) };
            var portTitle = new Label { Text = "PORT AVAILABILITY", Font = new Font("Segoe UI", 7.5f, FontStyle.Bold), ForeColor = Theme.TextMuted, Dock = DockStyle.Left, AutoSize = true };
            // Docked to the right inside the header panel. The title label docks to the left
            // because it is added after the button.
            btnRefreshPorts = Theme.BtnGhost("Refresh", 78, 24); btnRefreshPorts.Dock = DockStyle.Right;
            portHeader.Controls.AddRange(new Control[] { btnRefreshPorts, portTitle });

            lvPorts = new ListView
            {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = false,
                Font = Theme.FSmall, BackColor = Theme.PanelBg, BorderStyle = BorderStyle.None,
                HeaderStyle = ColumnHeaderStyle.Nonclickable
            };
            lvPorts.Columns.Add("Port", 58); lvPorts.Columns.Add("Service", 220); lvPorts.Columns.Add("Status", 130);

            portCard.Controls.Add(lvPorts);
            portCard.Controls.Add(portHeader);

            var splitter = new Splitter { Dock = DockStyle.Top, Height = SPLITTER_W, BackColor = Theme.PanelBorder, MinSize = 100, MinExtra = 100, Cursor = Cursors.HSplit };

            var adapterCard = Theme.Card(0);
            adapterCard.Dock = DockStyle.Fill;

            var adaptHeader = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = Theme.PanelBg, Padding = new Padding(10, 6, 0, 0) };
            var adaptTitle = new Label { Text = "NETWORK ADAPTERS", Font = new Font("Segoe UI", 7.5f, FontStyle.Bold), ForeColor = Theme.TextMuted, Dock = DockStyle.Left, AutoSize = true };
            adaptHeader.Controls.Add(adaptTitle);

            lvAdapters = new ListView
            {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = false,
                Font = Theme.FSmall, BackColor = Theme.PanelBg, BorderStyle = BorderStyle.None
            };
            lvAdapters.Columns.Add("Name", 148); lvAdapters.Columns.Add("Type", 86);
            lvAdapters.Columns.Add("Status", 68); lvAdapters.Columns.Add("IPv4", 150);
            lvAdapters.Columns.Add("IPv6", 150); lvAdapters.Columns.Add("Gateway", 115);
            lvAdapters.Columns.Add("Description", 190);

            adapterCard.Controls.Add(lvAdapters);
            adapterCard.Controls.Add(adaptHeader);

            page.Controls.Add(adapterCard);
            page.Controls.Add(splitter);
            page.Controls.Add(portCard);
            page.Controls.Add(div);
            page.Controls.Add(tcpCard);

            RegisterPage(page);
        }

        /// <summary>
        /// The title and subtitle travel in Tag until RegisterPage reads them. The page starts
        /// hidden and is already parented to pnlContent, so SetNav only needs to toggle Visible.
        /// </summary>
        Panel MakePage(string title, string subtitle)
        {
            var p = new Panel { Dock = DockStyle.Fill, BackColor = Theme.ContentBg, Visible = false };
            p.Tag = new[] { title, subtitle };
            pnlContent.Controls.Add(p);
            return p;
        }

        /// <summary>
        /// Must be called after all other content has been added to the page. The header is added
        /// last so it docks at the very top.
        /// </summary>
        void RegisterPage(Panel page)
        {
            var tags = page.Tag as string[];
            // If Tag is not a string array, the lengths are not met and empty strings are used.
            string title = tags?.Length > 0 ? tags[0] : "";
            string sub = tags?.Length > 1 ? tags[1] : "";

            var hdr = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = Theme.ContentBg };
            var titleLbl = new Label { Text = title, Font = Theme.FTitle, ForeColor = Theme.TextMain, AutoSize = true, Location = new Point(0, 4) };
            var subLbl = new Label { Text = sub, Font = Theme.FSmall, ForeColor = Theme.TextMuted, AutoSize = true, Location = new Point(2, 30) };
            hdr.Controls.AddRange(new Control[] { titleLbl, subLbl });
            page.Controls.Add(hdr);

            _pageList.Add(page);
            // The array is rebuilt on every registration, so after all four pages are registered
            // it holds them in Web, SMTP, Mock, Network order.
            _pages = _pageList.ToArray();
        }

        // ---- helpers ----
        static void Place(Panel parent, Control ctrl, ref int x, int y)
        { ctrl.Location = new Point(x, y); parent.Controls.Add(ctrl); x += ctrl.Width; }

        /// <summary>
        /// Minimum and Maximum are assigned before Value in the initializer. The default maximum of
        /// 100 would otherwise reject values such as 443 or 2525 with an out-of-range exception.
        /// </summary>
        static NumericUpDown Num(int min, int max, int val, int width, Point loc)
        => new NumericUpDown { Minimum = min, Maximum = max, Value = val, Width = width, Location = loc, Font = Theme.FReg };

        /// <summary>
        /// The text is upper-cased with invariant culture rules. AutoSize is off, so callers must
        /// set the width themselves.
        /// </summary>
        static Label SLabel(string text) => new Label
        {
            Text = text.ToUpperInvariant(),
            Font = new Font("Segoe UI", 7.5f, FontStyle.Bold),
            ForeColor = Theme.TextMuted,
            AutoSize = false,
            Height = 20
        };

        /// <summary>
        /// Safe to call from any thread. Off the UI thread it re-queues itself through BeginInvoke
        /// and returns at once, so the text appears slightly later.
        /// </summary>
        void SetStatus(string msg)
        {
            if (InvokeRequired) { BeginInvoke(new Action<string>(SetStatus), msg); return; }
            lblStatus.Text = "  " + msg;
        }

        /// <summary>
        /// Asks the shell to open the URL. If that throws Win32Exception on a Unix platform, it
        /// retries through xdg-open; any other failure ends in a message box.
        /// </summary>
        void OpenUrl(string url)
        {
            try
            {
                try { System.Diagnostics.Process.Start(url); }
                catch (System.ComponentModel.Win32Exception) when (Environment.OSVersion.Platform == PlatformID.Unix) { System.Diagnostics.Process.Start("xdg-open", url); }
            }
            catch (Exception ex) { MessageBox.Show("Browser error: " + ex.Message); }
        }

        /// <summary>
        /// Attaches all control and engine handlers. It must run after every Build*Page method,
        /// because it dereferences the fields those methods create.
        /// </summary>
        void WireEngineEvents()
        {
            numHttpPort.ValueChanged += (s, e) => UpdateWebPortStatus();
            numHttpsPort.ValueChanged += (s, e) => UpdateWebPortStatus();
            // Hides the custom body box for Default (index 0). Any custom mode shows it.
            cmbResponseMode.SelectedIndexChanged += (s, e) => { pnlCustomBody.Visible = cmbResponseMode.SelectedIndex > 0; };
            btnStartWeb.Click += (s, e) => StartWebAction();
            btnStopWeb.Click += (s, e) => StopWebAction();
            // Uses the port the engine reports as current rather than the numeric field, so the
            // link matches the running listener.
            btnOpenHttp.Click += (s, e) => OpenUrl($"http://localhost:{_web.CurrentHttpPort}");
            btnOpenHttps.Click += (s, e) => OpenUrl($"https://localhost:{_web.CurrentHttpsPort}");
            btnExportCert.Click += (s, e) => ExportCertAction();
            // Errors are shown in red and other messages muted. AppendWebLog handles the thread
            // switch itself.
            _web.LogMessage += (msg, isErr) => AppendWebLog(msg, isErr ? Theme.Red : Theme.TextMuted);
            // Builds the list row inside BeginInvoke so the UI thread creates it, whichever thread
            // raised the event. A null TlsInfo is shown as "None", and HTTPS rows are shown in
            // green.
            _web.RequestReceived += (req) =>
            {
                BeginInvoke(new Action(() =>
                {
                    var item = new ListViewItem(req.Timestamp.ToString("HH:mm:ss"));
                    item.SubItems.Add(req.Protocol); item.SubItems.Add(req.ClientEndPoint);
                    item.SubItems.Add(req.Method); item.SubItems.Add(req.Path);
                    item.SubItems.Add(req.StatusCode.ToString()); item.SubItems.Add(req.DurationMs.ToString());
                    item.SubItems.Add(req.TlsInfo ?? "None");
                    item.Tag = req;
                    item.ForeColor = req.Protocol == "HTTPS" ? Theme.Green : Theme.TextMain;
                    // The newest request goes on top. Once the list passes 250 items, the bottom
                    // (oldest) row is dropped, so the count stays at 250.
                    lvRequests.Items.Insert(0, item);
                    if (lvRequests.Items.Count > 250) lvRequests.Items.RemoveAt(lvRequests.Items.Count - 1);
                }));
            };
            // Shows the selected request's details and headers in the log box, replacing its text.
            // Later log messages are appended after this text.
            lvRequests.SelectedIndexChanged += (s, e) =>
            {
                if (lvRequests.SelectedItems.Count == 0) return;
                var req = lvRequests.SelectedItems[0].Tag as RequestLogItem;
                if (req == null) return;
                var display = new System.Text.StringBuilder();
                display.AppendLine($"=== REQUEST [{req.Timestamp}] ===");
                display.AppendLine("Protocol : " + req.Protocol);
                display.AppendLine("Client   : " + req.ClientEndPoint);
                display.AppendLine($"Request  : {req.Method} {req.Path}");
                display.AppendLine("Status   : " + req.StatusCode);
                display.AppendLine("Latency  : " + req.DurationMs + " ms");
                if (!string.IsNullOrEmpty(req.TlsInfo)) display.AppendLine("TLS      : " + req.TlsInfo);
                display.AppendLine("\r\n--- HEADERS ---");
                foreach (var h in req.Headers) display.AppendLine(h.Key + ": " + h.Value);
                rtbWebLog.Text = display.ToString();
            };

            cmbPreset.SelectedIndexChanged += (s, e) => ApplySmtpPreset(cmbPreset.SelectedIndex);
            chkAuth.CheckedChanged += (s, e) => pnlAuthFields.Enabled = chkAuth.Checked;
            chkShowPass.CheckedChanged += (s, e) => txtPass.UseSystemPasswordChar = !chkShowPass.Checked;
            // The button is disabled while the connect test is awaited so tests cannot overlap.
            // Item1 is success and Item2 the elapsed milliseconds, with a 3000 timeout argument.
            btnTestPort.Click += async (s, e) =>
            {
                btnTestPort.Enabled = false;
                lblPortResult.Text = "Testing...";
                lblPortResult.ForeColor = Theme.TextMuted;
                var res = await NetworkUtils.TestTcpConnectionAsync(txtSmtpHost.Text.Trim(), (int)numSmtpPort.Value, 3000);
                lblPortResult.Text = res.Item1 ? $"Open ({res.Item2} ms)" : "Unreachable";
                lblPortResult.ForeColor = res.Item1 ? Theme.Green : Theme.Red;
                btnTestPort.Enabled = true;
            };
            btnAddAttach.Click += (s, e) =>
            {
                // Multiple files can be chosen. The count label refreshes only when the dialog
                // returns OK.
                using (var ofd = new OpenFileDialog { Multiselect = true })
                    if (ofd.ShowDialog() == DialogResult.OK)
                    {
                        foreach (var f in ofd.FileNames)
                            if (!lbAttach.Items.Contains(f)) lbAttach.Items.Add(f);
                        UpdateAttachCount();
                    }
            };
            // Nothing happens when no item is selected, because SelectedIndex is -1.
            btnRemoveAttach.Click += (s, e) =>
            { if (lbAttach.SelectedIndex >= 0) { lbAttach.Items.RemoveAt(lbAttach.SelectedIndex); UpdateAttachCount(); } };
            btnSend.Click += async (s, e) => await SendSmtpAsync();
            // Uses a null-conditional call because _smtpCts is null whenever no send is running.
            // The note is still written to the transcript.
            btnCancel.Click += (s, e) => { _smtpCts?.Cancel(); AppendTranscript(TranscriptType.Info, "[USER] Cancellation requested."); };
            // Skips empty text, because Clipboard.SetText rejects an empty or null string with an
            // exception.
            btnCopyLog.Click += (s, e) => { if (!string.IsNullOrEmpty(rtbTranscript.Text)) Clipboard.SetText(rtbTranscript.Text); };
            btnClearLog.Click += (s, e) => rtbTranscript.Clear();
            btnSaveLog.Click += (s, e) =>
            {
                // The default file name follows the pattern SmtpLog_yyyyMMdd_HHmmss.txt from the
                // current local time. Only the plain text is written, so the colours are lost.
                using (var sfd = new SaveFileDialog { Filter = "Text|*.txt|Log|*.log|All|*.*", FileName = $"SmtpLog_{DateTime.Now:yyyyMMdd_HHmmss}.txt" })
                    if (sfd.ShowDialog() == DialogResult.OK)
                        System.IO.File.WriteAllText(sfd.FileName, rtbTranscript.Text);
            };
            // Every transcript line is marshalled with BeginInvoke, even when raised on the UI
            // thread, because AppendTranscript touches the RichTextBox directly.
            _smtp.TranscriptLine += (type, line) => BeginInvoke(new Action(() => AppendTranscript(type, line)));

            btnStartMock.Click += (s, e) => StartMockAction();
            btnStopMock.Click += (s, e) => StopMockAction();
            // Switches to the SMTP page (index 1) and fills plain, unauthenticated settings
            // pointed at the mock's port. It does not send; the user still presses Send Email.
            btnSendToMock.Click += (s, e) =>
            {
                SetNav(1);
                txtSmtpHost.Text = "127.0.0.1"; numSmtpPort.Value = numMockPort.Value;
                cmbSecurity.SelectedIndex = 1; chkAuth.Checked = false;
                txtFrom.Text = "test@local.test"; txtTo.Text = "receiver@local.test";
                txtSubject.Text = "Mock test - " + DateTime.Now.ToString("HH:mm:ss");
            };
            // Adds the received mail at the top of the list on the UI thread. Recipients are
            // joined with ", " into one column.
            _mock.EmailReceived += (email) =>
            {
                BeginInvoke(new Action(() =>
                {
                    var item = new ListViewItem(email.ReceivedAt.ToString("HH:mm:ss"));
                    item.SubItems.Add(email.ClientEndPoint); item.SubItems.Add(email.From);
                    item.SubItems.Add(string.Join(", ", email.Recipients.ToArray())); item.SubItems.Add(email.Subject);
                    item.Tag = email;
                    lvMockMails.Items.Insert(0, item);
                }));
            };
            // Raw tab: RawContent as received. Formatted tab: a header summary followed by the
            // body found by ExtractBody.
            lvMockMails.SelectedIndexChanged += (s, e) =>
            {
                if (lvMockMails.SelectedItems.Count == 0) return;
                var email = lvMockMails.SelectedItems[0].Tag as ReceivedEmail;
                if (email == null) return;
                rtbMockRaw.Text = email.RawContent;
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("=== EMAIL SUMMARY ===");
                sb.AppendLine("Time    : " + email.ReceivedAt.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine("Client  : " + email.ClientEndPoint);
                sb.AppendLine("From    : " + email.From);
                sb.AppendLine("To      : " + string.Join(", ", email.Recipients.ToArray()));
                sb.AppendLine("Subject : " + email.Subject);
                sb.AppendLine("\r\n=== BODY ===");
                sb.AppendLine(ExtractBody(email.RawContent));
                rtbMockFmt.Text = sb.ToString();
            };

            btnRefreshPorts.Click += (s, e) => RefreshPorts();
            // Same check as the SMTP page's Test port, but with a 4000 timeout argument. On
            // failure it shows Item3 as the reason and updates the status bar either way.
            btnTcpTest.Click += async (s, e) =>
            {
                btnTcpTest.Enabled = false; lblTcpResult.Text = "Testing..."; lblTcpResult.ForeColor = Theme.TextMuted;
                var host = txtTcpHost.Text.Trim(); int port = (int)numTcpPort.Value;
                var res = await NetworkUtils.TestTcpConnectionAsync(host, port, 4000);
                if (res.Item1) { lblTcpResult.Text = $"Connected ({res.Item2} ms)"; lblTcpResult.ForeColor = Theme.Green; SetStatus($"TCP: {host}:{port} — OPEN ({res.Item2} ms)"); }
                else { lblTcpResult.Text = "Failed: " + res.Item3; lblTcpResult.ForeColor = Theme.Red; SetStatus($"TCP: {host}:{port} — UNREACHABLE"); }
                btnTcpTest.Enabled = true;
            };
        }

        /// <summary>
        /// Runs once from the Shown handler: fills the adapter and port lists and the web port
        /// labels, and reports the first local IPv4 address when there is one.
        /// </summary>
        void LoadInitialData()
        {
            RefreshAdapters();
            RefreshPorts();
            UpdateWebPortStatus();
            var ips = NetworkUtils.GetLocalIPv4Addresses();
            if (ips.Count > 0) SetStatus("Host IP: " + ips[0]);
        }

        /// <summary>
        /// Each port is checked at call time. It is called on load, when either port field changes,
        /// and after the server stops, but not while the server is running.
        /// </summary>
        void UpdateWebPortStatus()
        {
            int hp = (int)numHttpPort.Value, sp = (int)numHttpsPort.Value;
            lblHttpSt.Text = NetworkUtils.IsPortInUse(hp) ? "(IN USE)" : "(free)";
            lblHttpSt.ForeColor = NetworkUtils.IsPortInUse(hp) ? Theme.Orange : Theme.TextMuted;
            lblHttpsSt.Text = NetworkUtils.IsPortInUse(sp) ? "(IN USE)" : "(free)";
            lblHttpsSt.ForeColor = NetworkUtils.IsPortInUse(sp) ? Theme.Orange : Theme.TextMuted;
        }

        /// <summary>
        /// Copies the response settings into _web and then starts the listeners. The response mode,
        /// body and status code are read only here, so edits made while running apply from the next
        /// start.
        /// </summary>
        void StartWebAction()
        {
            int hp = (int)numHttpPort.Value, sp = (int)numHttpsPort.Value;
            bool enableHttp = chkHttp.Checked, enableHttps = chkHttps.Checked;
            if (!enableHttp && !enableHttps) { MessageBox.Show("Enable at least HTTP or HTTPS.", "Notice", MessageBoxButtons.OK, MessageBoxIcon.Exclamation); return; }
            // Maps the combo index to the engine's mode string. Index 0, or any unexpected index,
            // selects "Default".
            switch (cmbResponseMode.SelectedIndex)
            {
                case 1: _web.ResponseMode = "CustomText"; break;
                case 2: _web.ResponseMode = "CustomJson"; break;
                case 3: _web.ResponseMode = "CustomHtml"; break;
                default: _web.ResponseMode = "Default"; break;
            }
            _web.CustomResponseBody = txtCustomBody.Text;
            _web.CustomStatusCode = (int)numStatusCode.Value;
            try
            {
                // Start is disabled before _web.Start runs, which blocks a second click while
                // starting. The catch block enables it again if Start throws.
                btnStartWeb.Enabled = false;
                _web.Start(hp, sp, enableHttp, enableHttps, txtCertHost.Text.Trim());
                btnStopWeb.Enabled = true; btnOpenHttp.Enabled = enableHttp; btnOpenHttps.Enabled = enableHttps;
                // The port, protocol and hostname fields are locked while running, because they
                // only take effect at start.
                chkHttp.Enabled = numHttpPort.Enabled = chkHttps.Enabled = numHttpsPort.Enabled = txtCertHost.Enabled = false;
                // Example: with both protocols enabled on 80 and 443, st becomes "Running: HTTP
                // (:80) HTTPS (:443) ".
                string st = "Running: "; if (enableHttp) st += $"HTTP (:{hp}) "; if (enableHttps) st += $"HTTPS (:{sp}) ";
                lblWebStatus.Text = st; lblWebStatus.ForeColor = Theme.Green;
                SetStatus("Web server " + st);
            }
            catch (Exception ex)
            {
                btnStartWeb.Enabled = true;
                lblWebStatus.Text = "FAILED"; lblWebStatus.ForeColor = Theme.Red;
                MessageBox.Show("Could not start Web Server:\n\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Reverses StartWebAction's control states, then rechecks both ports, since they may be
        /// free again.
        /// </summary>
        void StopWebAction()
        {
            _web.Stop(); btnStartWeb.Enabled = true; btnStopWeb.Enabled = false; btnOpenHttp.Enabled = btnOpenHttps.Enabled = false;
            chkHttp.Enabled = numHttpPort.Enabled = chkHttps.Enabled = numHttpsPort.Enabled = txtCertHost.Enabled = true;
            lblWebStatus.Text = "Stopped"; lblWebStatus.ForeColor = Theme.TextMuted;
            SetStatus("Web server stopped"); UpdateWebPortStatus();
        }

        /// <summary>
        /// If no certificate exists yet, one is generated for the current hostname field before the
        /// save dialog opens. Errors from generation or export end in the same message box.
        /// </summary>
        void ExportCertAction()
        {
            try
            {
                if (_web.Certificate == null) _web.GenerateSelfSignedCertificate(txtCertHost.Text.Trim());
                using (var sfd = new SaveFileDialog { Filter = "Certificate (*.cer)|*.cer|All|*.*", FileName = "SimpleTroubleshooter_SelfSigned.cer" })
                    if (sfd.ShowDialog() == DialogResult.OK) { _web.ExportCertificate(sfd.FileName); MessageBox.Show($"Certificate exported to:\n{sfd.FileName}", "Exported", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            }
            catch (Exception ex) { MessageBox.Show("Export failed: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Marshals itself to the UI thread when needed. It stamps each line with local time and
        /// scrolls so the newest line stays visible.
        /// </summary>
        void AppendWebLog(string text, Color col)
        {
            if (InvokeRequired) { BeginInvoke(new Action(() => AppendWebLog(text, col))); return; }
            // Moving the caret to the end with zero length means SelectionColor applies only to
            // the appended text, not to earlier lines.
            rtbWebLog.SelectionStart = rtbWebLog.TextLength; rtbWebLog.SelectionLength = 0;
            rtbWebLog.SelectionColor = col; rtbWebLog.AppendText($"[{DateTime.Now:HH:mm:ss}] {text}\r\n");
            rtbWebLog.ScrollToCaret();
        }

        /// <summary>
        /// Fills the host, port, security and auth controls for the chosen preset. Setting chkAuth
        /// raises its handler, which enables or disables the auth fields, and index 0 changes
        /// nothing.
        /// </summary>
        void ApplySmtpPreset(int idx)
        {
            switch (idx)
            {
                // The local preset copies the mock page's current port value instead of a fixed
                // number.
                case 1:
                    txtSmtpHost.Text = "127.0.0.1"; numSmtpPort.Value = numMockPort.Value;
                    cmbSecurity.SelectedIndex = 1; chkAuth.Checked = false;
                    txtFrom.Text = "test@local.domain"; txtTo.Text = "receiver@local.domain"; break;
                case 2: txtSmtpHost.Text = "127.0.0.1"; numSmtpPort.Value = 25; cmbSecurity.SelectedIndex = 1; chkAuth.Checked = false; break;
                case 3: txtSmtpHost.Text = "smtp.yourserver.com"; numSmtpPort.Value = 587; cmbSecurity.SelectedIndex = 2; chkAuth.Checked = true; cmbAuthType.SelectedIndex = 0; break;
                case 4: txtSmtpHost.Text = "smtp.yourserver.com"; numSmtpPort.Value = 465; cmbSecurity.SelectedIndex = 3; chkAuth.Checked = true; cmbAuthType.SelectedIndex = 0; break;
                case 5: txtSmtpHost.Text = "smtp.office365.com"; numSmtpPort.Value = 587; cmbSecurity.SelectedIndex = 2; chkAuth.Checked = true; cmbAuthType.SelectedIndex = 1; break;
                case 6: txtSmtpHost.Text = "smtp.gmail.com"; numSmtpPort.Value = 587; cmbSecurity.SelectedIndex = 2; chkAuth.Checked = true; cmbAuthType.SelectedIndex = 1; break;
            }
        }

        /// <summary>
        /// Shows "N file(s)", or an empty string when the list is empty.
        /// </summary>
        void UpdateAttachCount() => lblAttCount.Text = lbAttach.Items.Count > 0 ? $"{lbAttach.Items.Count} file(s)" : "";

        /// <summary>
        /// Validates the inputs, builds SmtpParameters from the form, runs one send with a new
        /// cancellation source, and reports the timings. The finally block always restores the
        /// buttons and clears _smtpCts.
        /// </summary>
        async System.Threading.Tasks.Task SendSmtpAsync()
        {
            if (string.IsNullOrWhiteSpace(txtSmtpHost.Text)) { MessageBox.Show("Enter SMTP host.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (string.IsNullOrWhiteSpace(txtFrom.Text)) { MessageBox.Show("Enter From address.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (string.IsNullOrWhiteSpace(txtTo.Text)) { MessageBox.Show("Enter at least one To address.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            SmtpAuthType authType = SmtpAuthType.None;
            // With Require Authentication unchecked, authType stays None whatever the Method combo
            // shows.
            if (chkAuth.Checked) { switch (cmbAuthType.SelectedIndex) { case 1: authType = SmtpAuthType.Login; break; case 2: authType = SmtpAuthType.Plain; break; default: authType = SmtpAuthType.Auto; break; } }
            // SecurityMode is a direct cast of the combo index, relying on the shared order
            // Auto-detect, None, STARTTLS, SSL/TLS. Host and addresses are trimmed, but the
            // password and body are passed exactly as typed.
            var p = new SmtpParameters
            {
                ServerHost = txtSmtpHost.Text.Trim(), ServerPort = (int)numSmtpPort.Value,
                SecurityMode = (SmtpSecurityMode)cmbSecurity.SelectedIndex,
                IgnoreCertificateErrors = chkIgnoreCert.Checked, TimeoutSeconds = (int)numTimeout.Value,
                AuthType = authType, Username = txtUser.Text.Trim(), Password = txtPass.Text,
                FromAddress = txtFrom.Text.Trim(), FromDisplayName = txtFromName.Text.Trim(),
                ToAddresses = txtTo.Text.Trim(), CcAddresses = txtCc.Text.Trim(), BccAddresses = txtBcc.Text.Trim(),
                Subject = txtSubject.Text.Trim(), Body = txtBody.Text, IsHtml = rbHtml.Checked
            };
            foreach (var a in lbAttach.Items) p.AttachmentFilePaths.Add(a.ToString());
            // Splits on CR and LF with empty entries removed, and splits each line at its first
            // colon only. Example: "X-Mailer: SimpleTroubleshooter/2.0" gives key "X-Mailer" and
            // value "SimpleTroubleshooter/2.0"; a value may contain further colons.
            if (!string.IsNullOrWhiteSpace(txtHeaders.Text))
                foreach (var line in txtHeaders.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0) p.CustomHeaders.Add(new KeyValuePair<string, string>(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim()));
                }
            btnSend.Enabled = false; btnCancel.Enabled = true;
            lblSendStatus.Text = $"Sending to {p.ServerHost}:{p.ServerPort}..."; lblSendStatus.ForeColor = Theme.Orange;
            // Each send starts with a fresh transcript and a session header line.
            rtbTranscript.Clear();
            AppendTranscript(TranscriptType.Info, $"=== SESSION [{DateTime.Now:yyyy-MM-dd HH:mm:ss}] ===");
            _smtpCts = new CancellationTokenSource();
            try
            {
                // The metrics label is filled only when a result comes back. An exception skips
                // straight to the catch block, leaving the previous metrics text in place.
                var res = await _smtp.SendTestEmailAsync(p, _smtpCts.Token);
                lblMetrics.Text = $"Connect:{res.ConnectTimeMs}ms  TLS:{res.TlsHandshakeTimeMs}ms  Auth:{res.AuthTimeMs}ms  Send:{res.SendTimeMs}ms  Total:{res.TotalTimeMs}ms";
                if (res.Success) { lblSendStatus.Text = "Delivered in " + res.TotalTimeMs + " ms"; lblSendStatus.ForeColor = Theme.Green; SetStatus("SMTP: delivered"); }
                else { lblSendStatus.Text = "Failed: " + res.Message; lblSendStatus.ForeColor = Theme.Red; SetStatus("SMTP: failed"); }
            }
            catch (Exception ex) { lblSendStatus.Text = "Error: " + ex.Message; lblSendStatus.ForeColor = Theme.Red; }
            finally { btnSend.Enabled = true; btnCancel.Enabled = false; _smtpCts = null; }
        }

        /// <summary>
        /// Must run on the UI thread. Engine lines arrive through the BeginInvoke in
        /// WireEngineEvents, and the other callers already run on the UI thread.
        /// </summary>
        void AppendTranscript(TranscriptType type, string line)
        {
            Color col = Theme.ConsoleFg;
            switch (type)
            {
                case TranscriptType.Sent: col = Color.FromArgb(56, 189, 248); break;
                // Received lines are green when the reply code starts with 2 or 3 and red
                // otherwise. Example: "<-- 250 OK" is green and "<-- 535 ..." is red, both relying
                // on the "<-- " prefix.
                case TranscriptType.Received: col = line.StartsWith("<-- 2") || line.StartsWith("<-- 3") ? Color.FromArgb(52, 211, 153) : Color.FromArgb(248, 113, 113); break;
                case TranscriptType.Tls: col = Color.FromArgb(192, 132, 252); break;
                case TranscriptType.Success: col = Color.FromArgb(74, 222, 128); break;
                case TranscriptType.Error: col = Color.FromArgb(248, 113, 113); break;
                case TranscriptType.Info: col = Color.FromArgb(148, 163, 184); break;
            }
            // As in AppendWebLog, the zero-length selection at the end means the colour affects
            // only the new line.
            rtbTranscript.SelectionStart = rtbTranscript.TextLength; rtbTranscript.SelectionLength = 0;
            rtbTranscript.SelectionColor = col; rtbTranscript.AppendText(line + "\r\n");
            rtbTranscript.ScrollToCaret();
        }

        /// <summary>
        /// If Start throws, the buttons and port field keep their stopped state and only the error
        /// dialog appears.
        /// </summary>
        void StartMockAction()
        {
            int port = (int)numMockPort.Value;
            try { _mock.Start(port); btnStartMock.Enabled = false; btnStopMock.Enabled = true; numMockPort.Enabled = false; lblMockStatus.Text = $"Listening on port {port}"; lblMockStatus.ForeColor = Theme.Green; SetStatus("Mock SMTP listening on :" + port); }
            catch (Exception ex) { MessageBox.Show("Could not start Mock SMTP:\n\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Unlocks the port field so the next Start can use a different port.
        /// </summary>
        void StopMockAction()
        {
            _mock.Stop(); btnStartMock.Enabled = true; btnStopMock.Enabled = false; numMockPort.Enabled = true;
            lblMockStatus.Text = "Stopped"; lblMockStatus.ForeColor = Theme.TextMuted; SetStatus("Mock SMTP stopped");
        }

        /// <summary>
        /// The headers end at the first CRLF CRLF, and the trimmed text after it is returned.
        /// Example: "Subject: x\r\n\r\nHello\r\n" gives "Hello". Without a blank line, the whole
        /// raw text is returned, and null or empty returns "".
        /// </summary>
        static string ExtractBody(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            int h = raw.IndexOf("\r\n\r\n"); return h >= 0 ? raw.Substring(h + 4).Trim() : raw;
        }

        /// <summary>
        /// Rebuilds the adapter list from scratch. Multiple addresses and gateways are joined with
        /// ", " into single columns.
        /// </summary>
        void RefreshAdapters()
        {
            lvAdapters.Items.Clear();
            foreach (var a in NetworkUtils.GetActiveAdapters())
            {
                var item = new ListViewItem(a.Name);
                item.SubItems.Add(a.InterfaceType.ToString()); item.SubItems.Add(a.Status.ToString());
                item.SubItems.Add(string.Join(", ", a.IPv4Addresses.ToArray())); item.SubItems.Add(string.Join(", ", a.IPv6Addresses.ToArray()));
                item.SubItems.Add(string.Join(", ", a.Gateways.ToArray())); item.SubItems.Add(a.Description);
                lvAdapters.Items.Add(item);
            }
        }

        void RefreshPorts()
        {
            lvPorts.Items.Clear();
            // ports and names are parallel arrays, so they must keep the same length and order.
            // Each entry is shown red when in use and green when available.
            int[] ports = { 80, 443, 25, 587, 465, 8080, 8443, 2525 };
            string[] names = { "HTTP Web Server", "HTTPS Secure", "SMTP Relay :25", "SMTP STARTTLS :587", "SMTPS :465", "HTTP Alt :8080", "HTTPS Alt :8443", "SMTP Alt :2525" };
            for (int i = 0; i < ports.Length; i++)
            {
                bool inUse = NetworkUtils.IsPortInUse(ports[i]);
                var item = new ListViewItem(ports[i].ToString()); item.SubItems.Add(names[i]); item.SubItems.Add(inUse ? "IN USE" : "Available"); item.ForeColor = inUse ? Theme.Red : Theme.Green;
                lvPorts.Items.Add(item);
            }
        }
    }
}
