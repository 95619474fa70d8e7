/*
 * Starts a Windows Forms app by running MainForm, and shows any exception that escapes the message
 * loop in an error box. Theme holds the shared colours and fonts, plus factory methods that build
 * buttons, cards, labels and status pills already styled and wired with their own hover and paint
 * handlers. RequestLogItem is a property bag for one logged request, and its header map ignores
 * key case.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace SimpleTroubleshooter
{
    static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded COM apartment on the UI thread for dialogs, the
        /// clipboard and drag-and-drop.
        /// </summary>
        [STAThread]
        static void Main()
        {
            try
            {
                Application.EnableVisualStyles();
                // This must run before any window is created; otherwise WinForms throws
                // InvalidOperationException.
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
            catch (Exception ex)
            {
                // ex.ToString() includes the exception type and stack trace, not just the message.
                // After the box closes, Main returns and the process ends.
                MessageBox.Show("Fatal Error: " + ex.ToString(), "Application Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    // ==================================================================================
    // Design System
    // ==================================================================================

    public static class Theme
    {
        // Sidebar
        public static readonly Color SidebarBg      = Color.FromArgb(22, 27, 34);
        public static readonly Color SidebarHover   = Color.FromArgb(33, 41, 54);
        public static readonly Color SidebarActive  = Color.FromArgb(31, 111, 235);
        public static readonly Color SidebarText    = Color.FromArgb(201, 209, 217);
        public static readonly Color SidebarTextActive = Color.White;
        public static readonly Color SidebarBrand   = Color.FromArgb(31, 111, 235);

        // Content
        public static readonly Color ContentBg      = Color.FromArgb(245, 247, 250);
        public static readonly Color PanelBg        = Color.White;
        public static readonly Color PanelBorder    = Color.FromArgb(216, 222, 228);

        // Semantic
        public static readonly Color Blue           = Color.FromArgb(31, 111, 235);
        public static readonly Color BlueHover      = Color.FromArgb(21, 91, 200);
        public static readonly Color Green          = Color.FromArgb(35, 134, 54);
        public static readonly Color GreenHover     = Color.FromArgb(24, 98, 38);
        public static readonly Color Red            = Color.FromArgb(207, 34, 46);
        public static readonly Color RedHover       = Color.FromArgb(170, 25, 35);
        public static readonly Color Orange         = Color.FromArgb(188, 106, 0);
        public static readonly Color GreenLight     = Color.FromArgb(218, 251, 225);
        public static readonly Color GreenDark      = Color.FromArgb(14, 68, 27);
        public static readonly Color RedLight       = Color.FromArgb(255, 228, 230);
        public static readonly Color RedDark        = Color.FromArgb(130, 22, 30);

        // Text
        public static readonly Color TextMain       = Color.FromArgb(13, 17, 23);
        public static readonly Color TextMuted      = Color.FromArgb(101, 109, 118);

        // Console
        public static readonly Color ConsoleBg      = Color.FromArgb(13, 17, 23);
        public static readonly Color ConsoleFg      = Color.FromArgb(201, 209, 217);

        // Fonts
        public static readonly Font FTitle  = new Font("Segoe UI", 11f, FontStyle.Bold);
        public static readonly Font FSec    = new Font("Segoe UI",  9f, FontStyle.Bold);
        public static readonly Font FReg    = new Font("Segoe UI",  9f, FontStyle.Regular);
        public static readonly Font FSmall  = new Font("Segoe UI",  8f, FontStyle.Regular);
        public static readonly Font FMono   = new Font("Consolas", 9.5f, FontStyle.Regular);
        public static readonly Font FMonoSm = new Font("Consolas", 8.5f, FontStyle.Regular);

        // ---- Factory ----

        public static Button Btn(string text, Color bg, Color fg, Color hover, int w = 0, int h = 30)
        {
            // The hover colour is applied only while the button is enabled, so a disabled button
            // keeps its grey look when the mouse passes over it.
            var b = new Button
            {
                Text = text,
                BackColor = bg,
                ForeColor = fg,
                FlatStyle = FlatStyle.Flat,
                Height = h,
                Font = FSec,
                Cursor = Cursors.Hand,
                UseVisualStyleBackColor = false
            };
            b.FlatAppearance.BorderSize = 0;
            // A width of 0 or less keeps the control's default width, which suits callers that
            // dock or size the button themselves.
            if (w > 0) b.Width = w;
            b.MouseEnter   += (s, e) => { if (b.Enabled) b.BackColor = hover; };
            b.MouseLeave   += (s, e) => { if (b.Enabled) b.BackColor = bg;    };
            b.EnabledChanged += (s,   e) =>
            {
                // Disabling swaps to a fixed grey pair. Re-enabling restores the original bg and
                // fg rather than the hover colour, even if the mouse is still over the button.
                b.BackColor = b.Enabled ? bg : Color.FromArgb(203, 213, 225);
                b.ForeColor = b.Enabled ? fg  : Color.FromArgb(148, 163, 184);
            };
            return b;
        }

        /// <summary>
        /// Unlike Btn, this sets no EnabledChanged handler, so a disabled ghost button keeps its
        /// white and muted colours.
        /// </summary>
        public static Button BtnGhost(string text, int w = 0, int h = 30)
        {
            var b = new Button
            {
                Text = text,
                BackColor = PanelBg,
                ForeColor = TextMuted,
                FlatStyle = FlatStyle.Flat,
                Height = h,
                Font = FReg,
                Cursor = Cursors.Hand,
                UseVisualStyleBackColor = false
            };
            b.FlatAppearance.BorderSize  = 1;
            b.FlatAppearance.BorderColor = PanelBorder;
            if (w > 0) b.Width = w;
            b.MouseEnter += (s, e) => { if (b.Enabled) b.BackColor = ContentBg; };
            b.MouseLeave += (s, e) => { if (b.Enabled) b.BackColor = PanelBg;   };
            return b;
        }

        public static Panel Card(int pad = 16)
        {
            var p = new Panel { BackColor = PanelBg, Padding = new Padding(pad) };
            p.Paint += (s, e) =>
            {
                // A new pen is created and disposed on every paint, so no GDI object outlives the
                // handler.
                using (var pen = new Pen(PanelBorder, 1f))
                {
                    var r = p.ClientRectangle;
                    // DrawRectangle with a 1px pen covers Width+1 by Height+1 pixels. For a
                    // 200x100 panel the shrunk 199x99 rectangle spans pixels 0 to 199 and 0 to 99,
                    // keeping the right and bottom edges visible.
                    r.Width -= 1; r.Height -= 1;
                    e.Graphics.DrawRectangle(pen, r);
                }
            };
            return p;
        }

        public static Label SectionLabel(string text)
        {
            // Each call allocates its own 7.5pt font instead of reusing a shared Theme font. The
            // text is upper-cased culture-invariantly, so the result does not depend on the user's
            // locale.
            return new Label
            {
                Text = text.ToUpperInvariant(),
                Font = new Font("Segoe UI", 7.5f, FontStyle.Bold),
                ForeColor = TextMuted,
                AutoSize = false,
                Height = 22,
                Dock = DockStyle.Top,
                TextAlign = ContentAlignment.BottomLeft,
                Padding = new Padding(0, 0, 0, 2)
            };
        }

        // kind: "success" | "danger" | "neutral"
        public static Label Pill(string text, string kind = "neutral")
        {
            // The Text set here is overwritten by SetPill with the same padded value. SetPill is
            // the step that applies the colours.
            var l = new Label
            {
                Text      = " " + text + " ",
                AutoSize  = true,
                Font      = new Font("Segoe UI", 8f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                Padding   = new Padding(6, 3, 6, 3)
            };
            SetPill(l, text, kind);
            return l;
        }

        public static void SetPill(Label l, string text, string kind)
        {
            l.Text = " " + text + " ";
            // The match is case-sensitive, so "Success", "Danger" or any unknown kind falls to the
            // neutral grey style.
            switch (kind)
            {
                case "success":
                    l.BackColor = GreenLight; l.ForeColor = GreenDark; break;
                case "danger":
                    l.BackColor = RedLight;   l.ForeColor = RedDark;   break;
                default:
                    l.BackColor = Color.FromArgb(234, 238, 242); l.ForeColor = TextMuted; break;
            }
        }

        /// <summary>
        /// Any control can be passed. Only TextBox and ComboBox get the extra flat border
        /// treatment, and other controls just receive the font and colours.
        /// </summary>
        public static void StyleInput(Control c)
        {
            c.Font      = FReg;
            c.BackColor = PanelBg;
            c.ForeColor = TextMain;
            if (c is TextBox tb)
                tb.BorderStyle = BorderStyle.FixedSingle;
            if (c is ComboBox cb)
                cb.FlatStyle = FlatStyle.Flat;
        }
    }

    /// <summary>
    /// Only Headers is initialised. The string properties stay null and the numeric ones stay zero
    /// until a caller fills them.
    /// </summary>
    public class RequestLogItem
    {
        public DateTime Timestamp { get; set; }
        public string Protocol { get; set; }
        public string ClientEndPoint { get; set; }
        public string Method { get; set; }
        public string Path { get; set; }
        public int StatusCode { get; set; }
        public long DurationMs { get; set; }
        public string TlsInfo { get; set; }
        public Dictionary<string, string> Headers { get; set; }
        public string RawRequest { get; set; }

        public RequestLogItem()
        {
            // Keys compare ordinally without case, so "Content-Type" and "content-type" are one
            // entry. Add with a case-variant duplicate throws ArgumentException, while the indexer
            // overwrites the existing value.
            Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
