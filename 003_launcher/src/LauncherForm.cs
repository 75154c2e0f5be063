using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MindnightModsLauncher
{
    internal class LauncherForm : Form
    {
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr h, int msg, int wp, int lp);

        // ---------- layout, in pixels of the 1024x576 design ----------
        private const float W = 1024, H = 576;
        private static readonly RectangleF PanelRect = new RectangleF(512, 64, 464, 320);
        private static readonly RectangleF ListRect = new RectangleF(528, 124, 406, 216);  // visible mod rows
        private static readonly RectangleF ScrollRect = new RectangleF(946, 124, 12, 216); // scroll bar lane
        private static readonly RectangleF VanillaRect = new RectangleF(512, 482, 160, 62);
        private static readonly RectangleF ModdedRect = new RectangleF(684, 482, 292, 62);
        private const float LeftX = 40, ColX = 512, ColW = 464;
        private const float RowH = 106, WheelStep = 53;
        private const float StatusY = 398;
        private static readonly RectangleF PopupRect = new RectangleF(202, 118, 620, 340);
        private static readonly RectangleF PopupCancelRect = new RectangleF(PopupRect.X + 32, PopupRect.Bottom - 86, 250, 58);
        private static readonly RectangleF PopupPlayRect = new RectangleF(PopupRect.Right - 32 - 250, PopupRect.Bottom - 86, 250, 58);
        private static readonly RectangleF PopupLinkRect = new RectangleF(PopupRect.X + 32, PopupRect.Bottom - 122, PopupRect.Width - 64, 26);

        /// <summary>
        /// A hit area in design pixels with its own paint, state and click. Widgets are painted in
        /// list order and hit-tested in reverse.
        /// </summary>
        private sealed class Widget
        {
            public RectangleF Rect;
            public Func<bool> Enabled = () => true;
            public Func<bool> Visible = () => true;       // hidden widgets keep their place but ignore input
            public Action Click;
            /// <summary>
            /// Set on the row widgets, so a row scrolled half out of the list can't catch clicks
            /// meant for the links above or below it.
            /// </summary>
            public RectangleF? Clip;                      // clicks and hover stay inside this rect
            public Action<Graphics, Widget> Draw;
            public bool Hover, Pressed, Popup;
            public Func<string> Tip;
        }

        private class ModRow
        {
            public ModEntry Entry;
            public string Installed;
            public string Latest;
            public string State;
            public Color StateColor;
            public string Note;
            public Color NoteColor;
            public bool Enabled = true;
        }

        private enum BusyKind
        {
            Other,
            Vanilla,
            Modded,
        }

        private readonly List<Widget> widgets = new List<Widget>();
        private readonly List<ModRow> modRows = new List<ModRow>();    // shown in the mods panel
        private readonly List<Widget> rowWidgets = new List<Widget>(); // one per mod row
        private Widget scrollBar;

        // ---------- scrolling the mod list ----------
        private float MaxScroll { get { return Math.Max(0, modRows.Count * RowH - ListRect.Height); } }
        private float scrollY;
        private bool dragging;
        private float dragStartY, dragStartScroll;

        private float scale = 1f;
        private Bitmap background;
        private PointF mouse;
        private Widget pressed;

        // ---------- launcher state ----------
        private string gameDir;
        private Manifest manifest;
        /// <summary>
        /// busy, launching and updateProblem are written by RunBusy workers and read while
        /// painting, which is why they are volatile.
        /// </summary>
        private volatile bool busy;
        private BusyKind busyKind;
        private volatile bool launching;
        private bool checkedForUpdates;
        /// <summary>
        /// Starts true so the hint doesn't flash before the first RefreshModRows.
        /// </summary>
        private bool anyTicked = true;             // play buttons are greyed when no mod is ticked
        private string status = "Starting...";
        private Color statusColor = Pixel.TextGray;
        private float progress = -1f;

        private volatile bool updateProblem;       // the update check couldn't reach the server
        private string updateProblemText = "";     // ...and this is why, as a sentence
        private bool popupOpen;

        // ---------- the Ko-fi logo bounces a few times once the window is shown ----------
        private const double BounceDelay = 0.6;    // quiet time before the bounce (seconds)
        private const double BounceTime = 1.1;     // length of the bounce
        private DateTime bounceStart = DateTime.MinValue;
        private System.Windows.Forms.Timer bounceTimer;

        public LauncherForm()
        {
            Text = "CyraLin";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            BackColor = Pixel.Bg;
            DoubleBuffered = true;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { /* no icon */ }
            // The window grows with the screen DPI, so it stays readable on scaled screens,
            // but never beyond the work area of the monitor it opens on.
            using (Graphics g = CreateGraphics()) scale = Math.Max(1f, g.DpiX / 96f);
            Rectangle wa = TargetScreen().WorkingArea;
            // Example: DPI 144 gives 1.5; a 1920x1040 work area allows min(1766/1024, 956.8/576) =
            // 1.66, so 1.5 stays and the client becomes 1536x864. Math.Max above keeps scale at
            // least 1 from DPI alone; this cap can still bring it below 1 on a small work area.
            scale = Math.Min(scale, Math.Min(wa.Width * 0.92f / W, wa.Height * 0.92f / H));
            ClientSize = new Size((int)(W * scale), (int)(H * scale));

            BuildWidgets();
            Shown += (s, e) => { RunStartup(); StartKofiBounce(); };
        }

        private void StartKofiBounce()
        {
            // The start lies 0.6 s in the future, so KofiBounce returns 0 during the delay while
            // the timer already ticks.
            bounceStart = DateTime.UtcNow.AddSeconds(BounceDelay);
            bounceTimer = new System.Windows.Forms.Timer { Interval = 16 };
            bounceTimer.Tick += delegate
            {
                // The timer stops 1.7 s after Shown (delay plus bounce). Resetting bounceStart
                // makes KofiBounce return 0 from then on. The 16 ms interval is about 60 repaints
                // a second.
                if ((DateTime.UtcNow - bounceStart).TotalSeconds > BounceTime)
                {
                    bounceTimer.Stop();
                    bounceTimer.Dispose();
                    bounceStart = DateTime.MinValue;
                }
                Invalidate();
            };
            bounceTimer.Start();
        }

        // How far the logo is above its place, in design pixels (0 when it isn't bouncing).
        private float KofiBounce()
        {
            // MinValue means no bounce. It is set before the form is shown and again once the
            // timer has stopped.
            if (bounceStart == DateTime.MinValue) return 0;
            double t = (DateTime.UtcNow - bounceStart).TotalSeconds;
            if (t <= 0 || t >= BounceTime) return 0;
            double x = t / BounceTime;
            // Three humps, because |sin(3*pi*x)| peaks three times while x runs 0..1. Each hump
            // shrinks with (1 - x) from a 16 px peak. At x = 1/6: 16*1*(5/6) = 13.3, rounded to
            // 13. The result is negative because up means a smaller y.
            return (float)-Math.Round(16 * Math.Abs(Math.Sin(x * Math.PI * 3)) * (1 - x));
        }

        // The launcher follows the mouse: it opens centered on the monitor it's on (so a second
        // monitor gets it too), never bigger than that monitor's work area.
        private static Screen TargetScreen()
        {
            try { return Screen.FromPoint(Cursor.Position); }
            catch { return Screen.PrimaryScreen; }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Rectangle wa = TargetScreen().WorkingArea;
            Location = new Point(wa.Left + (wa.Width - Width) / 2, wa.Top + (wa.Height - Height) / 2);
        }

        // ---------- widget setup ----------

        private void BuildWidgets()
        {
            // window buttons, top-right (like every other window)
            widgets.Add(new Widget { Rect = new RectangleF(946, 12, 32, 28),
                Click = () => WindowState = FormWindowState.Minimized, Draw = DrawMinimize });
            widgets.Add(new Widget { Rect = new RectangleF(982, 12, 32, 28), Click = Close, Draw = DrawClose });

            // the thin scroll bar next to the mod list (its 12 px lane)
            scrollBar = new Widget { Rect = ScrollRect, Enabled = () => MaxScroll > 0, Draw = DrawScrollbar };
            widgets.Add(scrollBar);

            float linkY = PanelRect.Bottom - 30;
            widgets.Add(LinkWidget(PanelRect.X + 20, linkY, false, "[reset mod settings]", Pixel.Warn,
                ResetModSettings, () => "Puts the settings of every mod back to their defaults. " +
                    "Your notes and the other mod data are not erased."));
            widgets.Add(LinkWidget(PanelRect.Right - 20, linkY, true, "[uninstall all]", Pixel.Hacker,
                UninstallAll, () => "Removes BepInEx and every mod from the MINDNIGHT folder. " +
                    "Your exported games in Documents are kept."));
            // "update not checked": clickable on the panel, where "Last release:" would be
            Widget retry = LinkWidget(PanelRect.Right - 20, PanelRect.Y + 24, true,
                "[retry update check]", Pixel.Warn, RetryUpdateCheck,
                () => "Checks for updates again: " + updateProblemText + ". " +
                    "You can also play modded without it, with the mods you have.");
            // Shown only after a failed check and hidden during any job, including the retry it
            // starts.
            retry.Visible = () => updateProblem && !busy;
            widgets.Add(retry);

            // the two play buttons
            widgets.Add(new Widget { Rect = VanillaRect, Click = PlayVanilla,
                Enabled = () => !busy && gameDir != null, Draw = DrawVanilla,
                Tip = () => "Starts MINDNIGHT through Steam without mods: BepInEx (the mod loader) " +
                    "is turned off, nothing is removed and your ticked mods stay ticked." });
            widgets.Add(new Widget { Rect = ModdedRect, Click = PlayModded,
                Enabled = () => !busy && gameDir != null, Draw = DrawModded, Visible = () => anyTicked,
                Tip = () => "Turns the mods on, installs or updates the ticked mods if needed, " +
                    "then starts MINDNIGHT through Steam. Starting the game from Steam " +
                    "afterwards also loads them." });

            // the "your mods are not up to date" popup (while it is open, only its buttons react)
            widgets.Add(new Widget { Rect = PopupCancelRect, Popup = true, Visible = () => popupOpen,
                Click = ClosePopup, Draw = (g, w) => DrawPopupButton(g, w, "CANCEL", false) });
            widgets.Add(new Widget { Rect = PopupPlayRect, Popup = true, Visible = () => popupOpen,
                Click = PlayAnyway, Draw = (g, w) => DrawPopupButton(g, w, "PLAY ANYWAY", true) });
            // The link sits above the two popup buttons and spans the popup's width minus 32 px on
            // each side.
            widgets.Add(new Widget { Rect = PopupLinkRect, Popup = true, Visible = () => popupOpen,
                Click = () => OpenUrl("https://cyralin.example"),
                Draw = (g, w) => Pixel.DrawTextCentered(g, "cyralin.example", 22,
                    w.Hover ? Color.White : Pixel.Link, w.Rect, false) });

            // where PLAY MODDED is, until a mod is ticked
            widgets.Add(new Widget { Rect = ModdedRect, Enabled = () => false, Visible = () => !anyTicked,
                Draw = DrawNoModHint });

            // the Ko-fi link, bottom left, above the game folder line
            widgets.Add(new Widget { Rect = new RectangleF(LeftX, 402, 132, 84),
                Click = () => OpenUrl("https://ko-fi.com/examplemaker"),
                Draw = (g, w) =>
                {
                    Image logo = Pixel.KofiLogo();
                    if (logo != null)
                    {
                        float lw = w.Hover ? 70f : 64f;     // the logo zooms a little on hover
                        float lh = lw * logo.Height / logo.Width;
                        InterpolationMode prev = g.InterpolationMode;
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.DrawImage(logo, w.Rect.X + (w.Rect.Width - lw) / 2, w.Rect.Y + 50 - lh + KofiBounce(), lw, lh);
                        g.InterpolationMode = prev;
                    }
                    SizeF ts = Pixel.Measure(g, "buy me a coffee! :)", 20);
                    Pixel.DrawText(g, "buy me a coffee! :)", 20,
                        w.Hover ? Color.White : Pixel.Kofi, w.Rect.X + (w.Rect.Width - ts.Width) / 2, w.Rect.Y + 56, true);
                },
                Tip = () => "Like the mods? You can support them on Ko-fi :)" });

            // game folder line ("Game: X [change]"): the [change] part is the link
            widgets.Add(new Widget { Rect = new RectangleF(LeftX, 508, 440, 18), Click = ChooseGameDir,
            Tip = () => gameDir == null ? "MINDNIGHT was not found automatically. Click to pick its " +
                    "folder (the one with MINDNIGHT.exe). In Steam: right-click MINDNIGHT > Manage > " +
                    "Browse local files." : "MINDNIGHT folder where the mods are installed: " + gameDir +
                    ". Click to pick another one.",
                Enabled = () => !busy,
                Draw = (g, w) =>
                {
                    string shown = gameDir ?? "not found";
                    // Paths over 44 characters keep their last 41 after "...", 44 in total, so the
                    // folder name stays visible.
                    if (shown.Length > 44) shown = "..." + shown.Substring(shown.Length - 41);
                    Pixel.DrawText(g, "Game: " + shown, 16, Pixel.TextGray, w.Rect.X, w.Rect.Y, true);
                    float lw = Pixel.Measure(g, "Game: " + shown + "  ", 16).Width;
                    Pixel.DrawText(g, "[change]", 16, w.Hover ? Color.White : Pixel.Link, w.Rect.X + lw, w.Rect.Y, true);
                },
            });

            // version and update-check line: a click opens the website
            widgets.Add(new Widget { Rect = new RectangleF(LeftX, 530, 440, 18),
            Click = () => OpenUrl("https://cyralin.example"),
                Tip = () => checkedForUpdates && manifest == null ?
                        "The update server can't be reached right now: no update check, the launcher installs the mods it carries. Click to open the download page." :
                        "The launcher updates itself and the mods every time it starts (from cyralin.example). Click to open the download page.",
                Draw = (g, w) =>
                {
                    string version = "launcher v" + Info.VersionText + "  ";
                    Pixel.DrawText(g, version, 16, Pixel.TextDim, w.Rect.X, w.Rect.Y, true);
                    float x = w.Rect.X + Pixel.Measure(g, version, 16).Width;
                    string upd; Color uc;
                    LauncherUpdateState(out upd, out uc);
                    Pixel.DrawText(g, upd + "  ", 16, uc, x, w.Rect.Y, true);
                    x += Pixel.Measure(g, upd + "  ", 16).Width;
                    Pixel.DrawText(g, "[website]", 16, w.Hover ? Color.White : Pixel.Link, x, w.Rect.Y, true);
                },
            });
        }

        // a small text link on the mod panel ([uninstall all], [reset mod settings]...):
        // greyed while busy, ignored while the "not up to date" popup is open
        private Widget LinkWidget(float x, float y, bool alignRight, string text, Color hoverColor,
            Action click, Func<string> tip)
        {
            return new Widget
            {
                Rect = new RectangleF(alignRight ? x - 120 : x, y, 120, 20),
                Click = click,
                Enabled = () => !busy && gameDir != null,
                Tip = tip,
                Draw = (g, wd) =>
                {
                    SizeF sz = Pixel.Measure(g, text, 16);
                    float lx = alignRight ? x - sz.Width : x;
                    // The rect is narrowed to the measured text on every paint, so the hit area
                    // matches the words. Before the first paint it is a 120 px box; a
                    // right-aligned link starts 120 px left of x.
                    wd.Rect = new RectangleF(lx, y, sz.Width, 20);
                    Pixel.DrawText(g, text, 16, wd.Hover ? hoverColor : Pixel.TextGray, lx, y, true);
                },
            };
        }

        // What the launcher's own update line says (the colored part at the bottom left).
        // "Update available" is rare: it only comes up if the self-update failed,
        // because normally the launcher restarts itself into the new version.
        private void LauncherUpdateState(out string text, out Color color)
        {
            if (!checkedForUpdates)
            {
                text = "(checking...)"; color = Pixel.TextDim;
                return;
            }
            Version latest;
            // A missing version becomes "", which TryParse rejects, so it reads as "can't check"
            // instead of throwing.
            if (manifest == null || !Version.TryParse(manifest.LauncherVersion ?? "", out latest))
            {
                text = "(can't check for updates)"; color = Pixel.Hacker;
                return;
            }
            // Shown only when the self-update did not restart the launcher, for example after it
            // failed.
            if (latest > Info.Version)
            {
                text = "(update available: v" + manifest.LauncherVersion + ", restart to install)"; color = Pixel.Warn;
                return;
            }
            text = "(up to date)"; color = Pixel.Agent;
        }

        private void DrawClose(Graphics g, Widget w)
        {
            Pixel.Fill(g, w.Hover ? Pixel.Hacker : Color.FromArgb(160, 20, 20, 20), w.Rect.X, w.Rect.Y, w.Rect.Width, w.Rect.Height);
            Pixel.Pattern(g, Pixel.Close, new Dictionary<char, Color> { { 'g', Color.FromArgb(230, 230, 230) } }, w.Rect.X + 9, w.Rect.Y + 7, 2);
        }

        private void DrawMinimize(Graphics g, Widget w)
        {
            Pixel.Fill(g, w.Hover ? Color.FromArgb(70, 70, 70) : Color.FromArgb(160, 20, 20, 20), w.Rect.X, w.Rect.Y, w.Rect.Width, w.Rect.Height);
            Pixel.Pattern(g, Pixel.Minimize, new Dictionary<char, Color> { { 'g', Color.FromArgb(230, 230, 230) } }, w.Rect.X + 9, w.Rect.Y + 7, 2);
        }

        private void DrawModded(Graphics g, Widget w)
        {
            bool enabled = w.Enabled();
            Color fill = !enabled ? Color.FromArgb(90, 90, 90)
                       : w.Pressed ? Color.FromArgb(180, 180, 180)
                       : w.Hover ? Color.FromArgb(240, 240, 240) : Color.FromArgb(214, 214, 214);
            Pixel.Frame(g, w.Rect, fill, enabled ? Color.FromArgb(250, 250, 250) : Color.FromArgb(110, 110, 110),
                enabled ? Color.FromArgb(130, 130, 130) : Color.FromArgb(70, 70, 70), 3);
            // Any job but a vanilla start shows the wait label on PLAY MODDED.
            bool working = busy && busyKind != BusyKind.Vanilla;
            Pixel.DrawTextCentered(g, working ? "PLEASE WAIT..." : "PLAY MODDED", 40,
                enabled ? Color.FromArgb(46, 46, 46) : Color.FromArgb(60, 60, 60), w.Rect, false);
        }

        private void DrawVanilla(Graphics g, Widget w)
        {
            bool enabled = w.Enabled();
            Color fill = !enabled ? Color.FromArgb(40, 40, 40)
                       : w.Pressed ? Color.FromArgb(46, 46, 46)
                       : w.Hover ? Color.FromArgb(86, 86, 86) : Color.FromArgb(64, 64, 64);
            Pixel.Frame(g, w.Rect, fill, enabled ? Color.FromArgb(116, 116, 116) : Color.FromArgb(58, 58, 58),
                enabled ? Color.FromArgb(36, 36, 36) : Color.FromArgb(28, 28, 28), 3);
            // With nothing ticked PLAY MODDED is hidden, so any job shows its wait label here
            // instead.
            bool working = busy && (busyKind == BusyKind.Vanilla || !anyTicked);
            Color text = !enabled ? Color.FromArgb(105, 105, 105)
                       : w.Hover ? Color.White : Color.FromArgb(222, 222, 222);
            Pixel.DrawTextCentered(g, working ? "PLEASE WAIT..." : "PLAY VANILLA", 22, text, w.Rect, false);
        }

        private void DrawNoModHint(Graphics g, Widget w)
        {
            RectangleF r = RectangleF.Inflate(w.Rect, -3, -3);
            Pixel.Fill(g, Color.FromArgb(225, 16, 16, 16), r.X, r.Y, r.Width, r.Height);
            Color border = Color.FromArgb(84, 84, 84);
            Pixel.Fill(g, border, r.X, r.Y, r.Width, 2);
            Pixel.Fill(g, border, r.X, r.Bottom - 2, r.Width, 2);
            Pixel.Fill(g, border, r.X, r.Y, 2, r.Height);
            Pixel.Fill(g, border, r.Right - 2, r.Y, 2, r.Height);
            string[] lines = { "Tick at least one mod", "to play modded." };
            const float lineH = 22;
            float lineY = r.Y + (r.Height - lines.Length * lineH) / 2;
            foreach (string line in lines)
            {
                SizeF ls = Pixel.Measure(g, line, 20);
                Pixel.DrawText(g, line, 20, Pixel.TextGray, r.X + (r.Width - ls.Width) / 2, lineY, true);
                lineY += lineH;
            }
        }

        // ---------- the scroll bar and the mod rows ----------

        // The part of the lane that stands for the visible rows (the whole lane when all fit).
        private RectangleF Thumb()
        {
            float max = MaxScroll;
            if (max <= 0) return ScrollRect;
            // The thumb's share of the lane equals the visible share of the rows, but it is never
            // under 28 px. With 3 rows: round(216*216/318) = 147 px.
            float h = Math.Max(28, (float)Math.Round(ScrollRect.Height * ListRect.Height / (modRows.Count * RowH)));
            // Maps scrollY 0..MaxScroll onto the free part of the lane. With 3 rows: 124 +
            // round(69*102/102) = 193 at the bottom.
            float y = ScrollRect.Y + (float)Math.Round((ScrollRect.Height - h) * scrollY / max);
            return new RectangleF(ScrollRect.X, y, ScrollRect.Width, h);
        }

        private void ScrollTo(float y)
        {
            // Clamped to 0..MaxScroll and rounded to whole design pixels. A no-op scroll returns
            // early, so nothing is repainted.
            y = (float)Math.Round(Math.Max(0, Math.Min(MaxScroll, y)));
            if (y == scrollY) return;
            scrollY = y;
            LayoutRows();
            // The rows moved under a still cursor, so hover is worked out again. This is skipped
            // while dragging, because the drag keeps its own state.
            if (!dragging) UpdateHover(PointToClient(Cursor.Position));
            Invalidate();
        }

        // rows sit inside the ListRect one under the other, their clip cuts them at the edges
        private void LayoutRows()
        {
            for (int i = 0; i < rowWidgets.Count; i++)
                rowWidgets[i].Rect = new RectangleF(
                    ListRect.X, ListRect.Y + i * RowH - scrollY + 4, ListRect.Width, 34);
        }

        // The 12 px lane next to the list; the thumb only when there's more to see than fits in ListRect.
        private void DrawScrollbar(Graphics g, Widget w)
        {
            RectangleF lane = ScrollRect;
            Pixel.Fill(g, Color.FromArgb(210, 10, 10, 10), lane.X, lane.Y, lane.Width, lane.Height);
            if (MaxScroll <= 0)
            {
                Pixel.Frame(g, lane, Color.FromArgb(48, 48, 48), Color.FromArgb(62, 62, 62), Color.FromArgb(34, 34, 34), 2);
                return;
            }
            RectangleF t = Thumb();
            Color face = dragging ? Color.FromArgb(210, 210, 210)
                       : w.Hover ? Color.FromArgb(170, 170, 170) : Color.FromArgb(125, 125, 125);
            Pixel.Frame(g, t, face, Color.FromArgb(235, 235, 235), Color.FromArgb(70, 70, 70), 2);
        }

        // One mod: its checkbox, its name, the installed and latest versions, its state and a note,
        // then a separator line under every row but the last.
        private void DrawModRow(Graphics g, Widget wd, ModRow row)
        {
            const float pad = 4, info = 16, small = 14;
            float lx = wd.Rect.X, y = wd.Rect.Y;

            // the checkbox, drawn as a pixel pattern
            var checkColors = new Dictionary<char, Color>
            {
                { 'b', Color.FromArgb(138, 138, 138) }, // border
                { 'd', Color.FromArgb(26, 26, 26) },    // empty center
                { 'g', Pixel.Agent },                   // the check itself
            };
            Pixel.Pattern(g, row.Enabled ? Pixel.CheckOn : Pixel.CheckOff, checkColors,
                lx + 4, y + 9, 2);

            Color nameColor = wd.Hover ? Color.White : row.Enabled ? Pixel.Text : Pixel.TextGray;
            Pixel.DrawText(g, row.Entry.Name, 30, nameColor, lx + 34, y, true);

            float x = lx + 35, w = ListRect.Right - x - pad;
            Pixel.DrawText(g, "Installed: " + (row.Installed != null ? "v" + row.Installed : "no"),
                info, Pixel.TextGray, x, y + 38, true);
            Pixel.DrawText(g, "Latest: " + (row.Latest != null ? "v" + row.Latest : "?"),
                info, Pixel.TextGray, x + 170, y + 38, true);
            Pixel.DrawText(g, Pixel.Ellipsize(g, row.State, 18, w), 18, row.StateColor, x, y + 57, true);
            if (!string.IsNullOrEmpty(row.Note))
                Pixel.DrawText(g, Pixel.Ellipsize(g, row.Note, small, w), small, row.NoteColor, x, y + 79, true);

            if (modRows.Count > 0 && row != modRows[modRows.Count - 1])
                Pixel.Fill(g, Color.FromArgb(52, 52, 52), ListRect.X, y - pad + RowH - 3, ListRect.Width, 2);
        }

        // ---------- background: the game's own sunset wallpaper (ost/...4k_sunset.png), ----------
        // darker on the left side. Rebuilt when the window is resized.
        private void BuildBackground()
        {
            if (background != null) background.Dispose();
            int w = ClientSize.Width, h = ClientSize.Height;
            background = new Bitmap(w, h);
            using (Graphics g = Graphics.FromImage(background))
            {
                g.Clear(Pixel.Bg);
                Image art = null;
                if (gameDir != null)
                {
                    foreach (string file in new[] { "mindnight_wallpaper_4k_sunset.png", "AlbumArtwork.jpg" })
                    {
                        string p = Path.Combine(gameDir, "ost", file);
                        if (!File.Exists(p)) continue;
                        try { art = Pixel.LoadImage(p); break; }
                        catch { /* unreadable: next one */ }
                    }
                }
                if (art != null)
                {
                    // Scales the art to cover the window while keeping its ratio. A 3840x2160
                    // image in a 1536x864 client uses 0.4, and any overflow is cut evenly on both
                    // sides.
                    float cover = Math.Max((float)w / art.Width, (float)h / art.Height); // fill, keep ratio
                    float aw = art.Width * cover, ah = art.Height * cover;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(art, (w - aw) / 2, (h - ah) / 2, aw, ah);
                    art.Dispose();
                }
                using (var left = new LinearGradientBrush(new Rectangle(0, 0, w, h),
                    Color.FromArgb(215, 8, 8, 10), Color.FromArgb(120, 8, 8, 10), LinearGradientMode.Horizontal))
                    g.FillRectangle(left, 0, 0, w, h);
                using (var bottom = new LinearGradientBrush(new Rectangle(0, h / 2, w, h / 2 + 1),
                    Color.FromArgb(0, 0, 0, 0), Color.FromArgb(200, 0, 0, 0), LinearGradientMode.Vertical))
                    g.FillRectangle(bottom, 0, h / 2 + 1, w, h / 2);
            }
        }

        // ---------- painting ----------

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // The wallpaper is kept in device pixels and rebuilt only when the client size changes
            // or Startup dropped it for a new game folder.
            if (background == null || background.Width != ClientSize.Width || background.Height != ClientSize.Height)
                BuildBackground();
            g.DrawImageUnscaled(background, 0, 0);
            // Everything after this line is drawn in the 1024x576 design space. The background
            // above is drawn before the transform, so it is not scaled twice.
            g.ScaleTransform(scale, scale);
            Pixel.Setup(g);

            // title: small RGB split then white
            Pixel.DrawText(g, "CYRALIN", 84, Color.FromArgb(200, 237, 28, 37), 44, 34, false);
            // The red and cyan copies sit 4 px left and right of the white one, which is drawn
            // last on top.
            Pixel.DrawText(g, "CYRALIN", 84, Color.FromArgb(200, 0, 190, 230), 52, 34, false);
            Pixel.DrawText(g, "CYRALIN", 84, Color.White, 48, 34, false);
            Pixel.DrawText(g, "MINDNIGHT MODS LAUNCHER", 30, Pixel.TextGray, 52, 124, true);
            Pixel.DrawText(g, "community mods by Jalnodor", 20, Pixel.TextDim, 52, 158, true);

            // "Mods" panel: translucent gray panel, gray frame
            Pixel.Frame(g, PanelRect, Pixel.Panel, Color.FromArgb(200, 80, 80, 80), Color.FromArgb(200, 12, 12, 12), 2);
            Pixel.DrawText(g, "MODS", 30, Pixel.Text, PanelRect.X + 20, PanelRect.Y + 12, true);
            if (manifest != null && !string.IsNullOrEmpty(manifest.Date) && !updateProblem)
            {
                string d = "Last release: " + manifest.Date;
                Pixel.DrawText(g, d, 14, Pixel.TextDim, PanelRect.Right - 20 - Pixel.Measure(g, d, 14).Width,
                    PanelRect.Y + 26, true);
            }
            // thin rules framing the scrolling list
            Pixel.Fill(g, Color.FromArgb(70, 70, 70), PanelRect.X + 16, ListRect.Y - 8, PanelRect.Width - 32, 2);
            Pixel.Fill(g, Color.FromArgb(70, 70, 70), PanelRect.X + 16, ListRect.Bottom + 6, PanelRect.Width - 32, 2);

            // status line (two lines at most)
            string msg = status;
            Color col = statusColor;
            // The diagnosis replaces only an empty status, and never during a job, so it can't
            // hide a job's own message.
            if (string.IsNullOrEmpty(status) && !busy)
            {
                string problem = Diagnose(out col);
                if (problem != null) { msg = problem; }
            }
            float sy = StatusY;
            if (!string.IsNullOrEmpty(msg))
            {
                List<string> lines = Pixel.Wrap(g, msg, 18, 460);
                // At most two lines: everything after the first line is joined and cut with an
                // ellipsis to fit 460 px.
                if (lines.Count > 2)
                    lines = new List<string> { lines[0], Pixel.Ellipsize(g, string.Join(" ", lines.GetRange(1, lines.Count - 1).ToArray()), 18, 460) };
                foreach (string l in lines) { Pixel.DrawText(g, l, 18, col, ColX + 2, sy, true); sy += 21; }
            }

            // the modding note, a line above the play buttons
            Pixel.DrawText(g, "Not sure what you're doing? Keep every mod ticked, or none.", 15,
                Pixel.TextDim, ColX + 2, VanillaRect.Y - 22, true);

            // progress bar (only while busy / updating)
            if (progress >= 0)
            {
                RectangleF bar = new RectangleF(ColX, sy + 4, ColW, 12);
                Pixel.Fill(g, Pixel.Dark, bar.X, bar.Y, bar.Width, bar.Height);
                Pixel.Fill(g, Pixel.Agent, bar.X + 2, bar.Y + 2, (bar.Width - 4) * Math.Min(1, progress), bar.Height - 4);
            }

            foreach (Widget w in widgets)
            {
                // Popup widgets are drawn only in DrawPopup, over the dark layer. Drawing them
                // here would put them under it.
                if (!w.Visible() || w.Popup) continue;
                if (w.Clip != null)
                {
                    g.SetClip(w.Clip.Value);
                    w.Draw(g, w);
                    g.ResetClip();
                }
                else w.Draw(g, w);
            }

            if (popupOpen) DrawPopup(g);
            // the tooltip drawn last, over the launcher
            else DrawTooltip(g);
        }

        // ---------- the "not up to date" popup ----------

        private void DrawPopup(Graphics g)
        {
            Pixel.Fill(g, Color.FromArgb(190, 0, 0, 0), 0, 0, W, H);
            Pixel.Frame(g, PopupRect, Color.FromArgb(250, 30, 29, 28), Pixel.Warn,
                Color.FromArgb(255, 60, 48, 10), 3);
            Pixel.DrawTextCentered(g, "WARNING", 40, Pixel.Warn,
                new RectangleF(PopupRect.X, PopupRect.Y + 16, PopupRect.Width, 48), false);

            string msg = "Your mods are probably not up to date (" + updateProblemText + "). Playing with an " +
                "old version can cause problems: modded game modes out of sync with the other players, " +
                "missing fixes. Try again later, or download the latest version yourself " +
                "from the website:";
            float ty = PopupRect.Y + 76;
            foreach (string line in Pixel.Wrap(g, msg, 19, PopupRect.Width - 64))
            {
                SizeF ls = Pixel.Measure(g, line, 19);
                Pixel.DrawText(g, line, 19, Pixel.Text, PopupRect.X + (PopupRect.Width - ls.Width) / 2, ty, true);
                ty += 23;
            }
            foreach (Widget w in widgets)
                if (w.Popup && w.Visible()) w.Draw(g, w);
        }

        private void DrawPopupButton(Graphics g, Widget w, string label, bool warn)
        {
            Color fill = w.Pressed ? Color.FromArgb(46, 46, 46)
                       : w.Hover ? Color.FromArgb(86, 86, 86) : Color.FromArgb(64, 64, 64);
            Pixel.Frame(g, w.Rect, fill, warn ? Pixel.Warn : Color.FromArgb(116, 116, 116),
                Color.FromArgb(36, 36, 36), 3);
            Pixel.DrawTextCentered(g, label, 24, warn ? (w.Hover ? Color.White : Pixel.Warn)
                : (w.Hover ? Color.White : Color.FromArgb(222, 222, 222)), w.Rect, false);
        }

        private void OpenPopup()
        {
            popupOpen = true;
            // Hover and pressed are cleared because HitTest now ignores the widgets under the
            // popup, so their state would otherwise be left stuck.
            foreach (Widget x in widgets) { x.Hover = false; x.Pressed = false; }
            Invalidate();
        }

        private void ClosePopup()
        {
            popupOpen = false;
            Invalidate();
        }

        // PLAY ANYWAY turns the mods on and starts the game with the mods already installed.
        private void PlayAnyway()
        {
            ClosePopup();
            if (Updater.IsGameRunning()) { SetStatus("MINDNIGHT is already running.", Pixel.Warn); return; }
            RunBusy(BusyKind.Modded, () =>
            {
                Updater.SetModsEnabled(gameDir, true);
                string problem = ModdedProblem();
                if (problem != null) { SetStatus(problem, Pixel.Hacker); return; }
                Updater.AllowOutdatedLaunch(gameDir);
                LaunchGame("Launching MINDNIGHT with the mods you have...");
            });
        }

        // The [retry update check] link: runs the startup check once more.
        private void RetryUpdateCheck()
        {
            RunStartup();
        }

        // A one-line diagnosis of the one mod-side problem a player can actually fix
        // ("Not installed", "Update available" or "Disabled" lines already cover the rest).
        // Returns null (and the color to use) when everything is fine; anything else
        // is shown when the status line is empty and nothing is busy.
        private string Diagnose(out Color color)
        {
            color = Pixel.Warn;
            if (gameDir == null || !anyTicked) return null;
            try
            {
                if (!Updater.BepInExInstalled(gameDir))
                    return "BepInEx (the mod loader) is not installed yet: PLAY MODDED installs it.";
                foreach (ModEntry e in AllMods())
                    if (Updater.ModWanted(e) && !File.Exists(Updater.ModPath(gameDir, e)))
                        return e.Name + " is ticked but not installed yet: PLAY MODDED installs it.";
                if (!Updater.ModsEnabled(gameDir))
                {
                    color = Pixel.TextGray;
                    return "Mods are off since the last vanilla game: PLAY MODDED turns them back on.";
                }
            }
            catch { /* the next refresh will say something */ }
            return null;
        }

        // A dark box with the tip: under the mouse, kept on the window.
        private void DrawTooltip(Graphics g)
        {
            Widget cur = null;
            // The last hovered widget with a tip wins. UpdateHover leaves at most one hovered
            // widget anyway.
            foreach (Widget w in widgets) if (w.Hover && w.Tip != null) cur = w;
            string tip = cur != null ? cur.Tip() : null;
            if (string.IsNullOrEmpty(tip)) return;
            List<string> lines = Pixel.Wrap(g, tip, 16, 320);
            float lh = Pixel.Measure(g, "Ag", 16).Height + 2;
            float tw = 0; foreach (string l in lines) tw = Math.Max(tw, Pixel.Measure(g, l, 16).Width);
            tw += 16;
            float th = lines.Count * lh + 16 - 2;
            // Kept 6 px inside the right edge. Near the bottom (past 570 of 576) the box flips
            // above the cursor.
            float tx = Math.Min(mouse.X + 14, W - tw - 6);
            float ty = mouse.Y + 20;
            if (ty + th > 570) ty = mouse.Y - th - 8;
            Pixel.Fill(g, Color.FromArgb(235, 18, 18, 20), tx, ty, tw, th);
            Pixel.Fill(g, Color.FromArgb(255, 90, 90, 90), tx, ty, tw, 2);
            Pixel.Fill(g, Color.FromArgb(255, 90, 90, 90), tx, ty + th - 2, tw, 2);
            Pixel.Fill(g, Color.FromArgb(255, 90, 90, 90), tx, ty, 2, th);
            Pixel.Fill(g, Color.FromArgb(255, 90, 90, 90), tx + tw - 2, ty, 2, th);
            for (int i = 0; i < lines.Count; i++)
                Pixel.DrawText(g, lines[i], 16, Pixel.Text, tx + 8, ty + 8 + i * lh, true);
        }

        // ---------- mouse ----------

        private PointF Logical(Point p) { return new PointF(p.X / scale, p.Y / scale); }

        private Widget HitTest(Point p)
        {
            PointF lp = Logical(p);
            // Walks the list backwards because later widgets are painted over earlier ones, so the
            // topmost wins. Row widgets are appended last by BuildRowWidgets, so they are tested
            // first.
            for (int i = widgets.Count - 1; i >= 0; i--)
            {
                Widget w = widgets[i];
                // While the popup is open only Popup widgets can be hit, and while it is closed
                // they can't. Visible is checked only after the rect test, so a hidden widget
                // never blocks the one under it.
                if (popupOpen != w.Popup || !w.Rect.Contains(lp)) continue;
                if (w.Clip != null && !w.Clip.Value.Contains(lp)) continue;
                // The no-mod hint shares ModdedRect but is never Enabled, so it is never hit and
                // shows no hover or tooltip.
                if (w.Visible() && w.Enabled()) return w;
            }
            return null;
        }

        private void UpdateHover(Point p)
        {
            Widget hit = HitTest(p);
            mouse = Logical(p);
            // Any widget with a tooltip counts as changed on every move, so the tooltip, drawn at
            // the mouse, follows the cursor.
            bool changed = hit != null && hit.Tip != null;
            foreach (Widget w in widgets)
            {
                bool h = w == hit;
                if (w.Hover != h) { w.Hover = h; changed = true; }
            }
            Cursor = hit != null ? Cursors.Hand : Cursors.Default;
            if (changed) Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (dragging)
            {
                float track = ScrollRect.Height - Thumb().Height;
                // A mouse move of dy scrolls dy*MaxScroll/track, so the thumb stays under the
                // cursor. With 3 rows track is 69, and 69 px of drag scrolls the full 102.
                if (track > 0) ScrollTo(dragStartScroll + (Logical(e.Location).Y - dragStartY) * MaxScroll / track);
                return;
            }
            UpdateHover(e.Location);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            // Hover is kept during a drag so the thumb doesn't flicker when the cursor leaves and
            // comes back.
            if (dragging) return; // the scroll drag goes on outside the window
            foreach (Widget w in widgets) w.Hover = false;
            Invalidate();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // e.Delta is 120 per wheel notch, so one notch moves WheelStep = 53 px, half a row.
            // The wheel works anywhere over the panel, not only over the list.
            if (MaxScroll > 0 && PanelRect.Contains(Logical(e.Location))) ScrollTo(scrollY - e.Delta / 120f * WheelStep);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            Widget hit = HitTest(e.Location);
            // Clicks outside the popup's buttons are swallowed, so they don't drag the window
            // either.
            if (popupOpen && hit == null) return; // the popup covers the whole window
            if (hit == scrollBar)
            {
                PointF lp = Logical(e.Location);
                RectangleF t = Thumb();
                if (t.Contains(lp)) // grab the thumb
                {
                    dragging = true; dragStartY = lp.Y; dragStartScroll = scrollY;
                    Invalidate();
                }
                else ScrollTo(scrollY + (lp.Y < t.Y ? -1 : 1) * (ListRect.Height - WheelStep)); // page up/down
                return;
            }
            pressed = hit;
            if (pressed != null) { pressed.Pressed = true; Invalidate(); }
            else try { ReleaseCapture(); SendMessage(Handle, 0xA1, 2, 0); } catch (TypeLoadException) { } // drag the window (no user32 under Mono)
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (dragging) { dragging = false; UpdateHover(e.Location); Invalidate(); return; }
            if (pressed == null) return;
            Widget w = pressed;
            w.Pressed = false;
            pressed = null;
            Invalidate();
            // The click fires only if the button is released over the same widget, so pressing and
            // moving off cancels it. pressed is cleared first, so the click handler starts from a
            // clean state.
            if (HitTest(e.Location) == w && w.Click != null) w.Click();
        }

        // ---------- status line and background jobs ----------

        private void ClearStatus() { SetStatus("", Pixel.TextGray); }

        private void SetStatus(string text, Color color, float prog = -1)
        {
            // Every job calls this from the worker thread, so the call is posted to the UI thread.
            // A progress of -1 hides the bar.
            if (InvokeRequired) { BeginInvoke(new Action(delegate { SetStatus(text, color, prog); })); return; }
            status = text; statusColor = color; progress = prog;
            Invalidate();
        }

        private void OnProgress(string label, float fraction)
        {
            // A fraction of 0.456 reads " 45%". A negative one shows "..." and an empty bar at 0.
            SetStatus(label + (fraction >= 0 ? string.Format(" {0}%", (int)(fraction * 100)) : "..."),
                Pixel.TextGray, fraction >= 0 ? fraction : 0);
        }

        // Runs a job away from the UI thread, reports the error in the status line.
        private void RunBusy(BusyKind kind, Action work, string errorPrefix = "Error: ")
        {
            busy = true; busyKind = kind;
            Invalidate(); // the buttons show their "PLEASE WAIT..." label
            Task.Run(delegate
            {
                try { work(); }
                catch (Exception ex) { SetStatus(errorPrefix + ex.Message, Pixel.Hacker); }
                finally
                {
                    // LaunchGame sets launching just before the launcher closes, so busy is left
                    // true on purpose: every button stays greyed during the 2.5 s wait and the
                    // player can't start a second job or a second game.
                    if (!launching) { busy = false; BeginInvoke(new Action(Invalidate)); }
                }
            });
        }

        // ---------- startup: find the game, apply the ticks, check for updates ----------

        private void RunStartup()
        {
            RunBusy(BusyKind.Other, Startup);
        }

        private void Startup()
        {
            ClearStatus();
            gameDir = GameLocator.Find();
            // The wallpaper comes from the game folder, which may just have changed. It is
            // disposed on the UI thread because OnPaint uses it there.
            BeginInvoke(new Action(delegate { if (background != null) background.Dispose(); background = null; Invalidate(); })); // wallpaper from this folder now
            if (gameDir == null)
            {
                SetStatus("MINDNIGHT not found. Click [change] to pick the game folder.", Pixel.Warn);
                return;
            }

            // The ticks are applied to the installed files first,
            // so the mod rows below already show where the mods really are.
            if (!Updater.IsGameRunning())
                foreach (ModEntry e in AllMods())
                    try { Updater.ApplyModChoice(gameDir, e, Updater.ModWanted(e)); } catch { /* retry next time */ }
            // rows first, without update info: the mod list appears right away, always
            RefreshModRows();

            ClearStatus();
            updateProblem = false;
            SetStatus("Checking for updates...", Pixel.TextGray);
            try
            {
                manifest = Updater.FetchManifest();
                checkedForUpdates = true;
                ClearStatus();
            }
            catch (Exception ex)
            {
                // Set on failure too, so LauncherUpdateState and the version tooltip say the check
                // failed instead of "checking...".
                checkedForUpdates = true; // the fetch was tried: now "no update check", not "checking..."
                manifest = null;
                NoteUpdateProblem(UpdateFailure(ex));
                if (!Updater.IsGameRunning())
                    try { Updater.CleanupOldFiles(gameDir, null); } catch { /* retry next time */ }
                if (UpdateModsAtStartup()) TryEnsureMods(); else RefreshModRows();
                // EnsureMods and RefreshModRows end with ClearStatus, which would wipe the notice
                // set above. Noting it again restores the status line.
                if (updateProblem) NoteUpdateProblem(updateProblemText);
                return; // no internet / server not ready: play modded with what is installed
            }

            if (Updater.LauncherNeedsUpdate(manifest))
            {
                try
                {
                    Updater.SelfUpdate(manifest, OnProgress); // the new launcher takes over
                    // Posted to the UI thread: this runs on the RunBusy worker.
                    BeginInvoke(new Action(Application.Exit));
                    return;
                }
                catch (Exception ex) { SetStatus("Launcher update failed: " + ex.Message, Pixel.Warn); }
            }

            RefreshModRows();
            if (UpdateModsAtStartup()) TryEnsureMods(); // otherwise PLAY MODDED sets it up once first
            // Same reason as in the failure branch: the ClearStatus calls inside the install would
            // otherwise hide the notice that TryEnsureMods just set.
            if (updateProblem) NoteUpdateProblem(updateProblemText); // the server was there, but nothing could be updated
        }

        // Installs or updates the ticked mods; a failure becomes the "not up to date" notice.
        private bool TryEnsureMods()
        {
            try { EnsureMods(); return true; }
            catch (Exception ex) { NoteUpdateProblem("the update failed: " + UpdateFailure(ex)); RefreshModRows(); return false; }
        }

        // A reason that reads well at the end of "Couldn't update: ..." and inside the popup.
        private static string UpdateFailure(Exception ex)
        {
            // Timeouts get their own wording. Any other WebException reads as unreachable, and
            // other errors keep their message.
            WebException web = ex as WebException;
            if (web != null && web.Status == WebExceptionStatus.Timeout)
                return "the update server didn't answer in time";
            if (ex is WebException) return "the update server can't be reached";
            return ex.Message;
        }

        // The "not up to date" notice: a short answer in the status line, and nothing automatic:
        // the player clicks PLAY MODDED to pick PLAY ANYWAY or CANCEL in the popup.
        private void NoteUpdateProblem(string why)
        {
            updateProblem = true; updateProblemText = why;
            SetStatus("Couldn't update: " + why + ". Play modded anyway, or update " +
                "yourself: cyralin.example", Pixel.Warn);
        }

        private bool UpdateModsAtStartup()
        {
            return gameDir != null && !Updater.Uninstalled && AnyModWanted();
        }

        // ---------- the mod list: latest versions, the ticks, installing from here ----------

        // Fills the mod rows shown in the panel (newest manifest, or the copies bundled with
        // the launcher when the server is down). Safe from any thread. updatedFrom is what was
        // on disk before the install: the rows then show "Updated vA -> vB" once.
        private void RefreshModRows(Dictionary<string, string> updatedFrom = null)
        {
            var rows = new List<ModRow>();
            foreach (ModEntry e in manifest != null && manifest.Mods.Count > 0 ? manifest.Mods.ToArray() : KnownMods.All)
            {
                string installed = gameDir != null ? Updater.InstalledModVersion(gameDir, e) : null;
                string bundled = manifest == null ? Updater.BundledModVersion(e) : null;
                var row = new ModRow
                {
                    Entry = e,
                    Installed = installed,
                    Latest = manifest != null ? e.Version : bundled,
                    Note = e.Description,
                    NoteColor = Pixel.TextDim,
                    Enabled = Updater.ModWanted(e),
                };
                // A row that isn't ticked is always "Disabled", whatever its versions are. Version
                // checks apply only to ticked rows.
                if (!row.Enabled)
                {
                    row.State = "Disabled: won't be loaded"; row.StateColor = Pixel.TextGray;
                }
                else if (manifest == null && bundled != null)
                {
                    bool older = Updater.IsOlder(installed, bundled);
                    row.State = !older ? "Up to date" : (installed == null ? "Will be installed" : "Update available");
                    row.StateColor = !older ? Pixel.Agent : Pixel.Warn;
                }
                else if (manifest == null)
                {
                    row.State = installed != null ? "Can't check for updates right now"
                        : "Not installed (needs an internet connection)";
                    row.StateColor = installed != null ? Pixel.TextGray : Pixel.Warn;
                }
                else if (installed != null && Updater.ModUpToDate(gameDir, e))
                {
                    row.State = "Up to date"; row.StateColor = Pixel.Agent;
                    string from;
                    if (updatedFrom != null && updatedFrom.TryGetValue(e.Id, out from))
                    {
                        row.State = from == null ? "Installed v" + e.Version : "Updated v" + from + " -> v" + e.Version;
                        if (!string.IsNullOrEmpty(e.Changes)) { row.Note = "New: " + e.Changes; row.NoteColor = Pixel.Agent; }
                    }
                }
                else
                {
                    row.State = installed == null ? "Will be installed" : "Update available";
                    row.StateColor = Pixel.Warn;
                    if (!string.IsNullOrEmpty(e.Changes)) { row.Note = "New: " + e.Changes; row.NoteColor = Pixel.Warn; }
                }
                rows.Add(row);
            }
            bool any = rows.Exists(delegate(ModRow r) { return r.Enabled; });
            // The rows are built on the calling thread, often the worker, but swapped in on the UI
            // thread. Painting and hit testing then never see a half-filled list.
            BeginInvoke(new Action(delegate
            {
                modRows.Clear();
                modRows.AddRange(rows);
                anyTicked = any;
                BuildRowWidgets();
                Invalidate();
            }));
        }

        // One widget per mod (click, hover text, paint), clipped to the list and
        // rebuilt whenever the rows change.
        private void BuildRowWidgets()
        {
            // Old row widgets leave the shared list before new ones are added, so the list always
            // holds exactly one widget per row, at its end.
            foreach (Widget w in rowWidgets) widgets.Remove(w);
            rowWidgets.Clear();
            foreach (ModRow r in modRows)
            {
                Widget w = new Widget
                {
                    Clip = ListRect,
                    Click = () => ToggleMod(r.Entry),
                    Enabled = () => !busy && gameDir != null,
                    Tip = () => RowTip(r),
                    Draw = (g, wd) => DrawModRow(g, wd, r),
                };
                rowWidgets.Add(w);
                widgets.Add(w);
            }
            // Keeps scrollY in range when the list got shorter. With 3 rows MaxScroll drops to
            // 102, so a scrollY of 200 becomes 102.
            scrollY = Math.Min(scrollY, MaxScroll);
            LayoutRows();
        }

        // The newest manifest's mods, or the copies bundled with the launcher when the server is down.
        private IEnumerable<ModEntry> AllMods()
        {
            return manifest != null && manifest.Mods.Count > 0 ? (IEnumerable<ModEntry>)manifest.Mods : KnownMods.All;
        }

        private bool AnyModWanted()
        {
            foreach (ModEntry e in AllMods()) if (Updater.ModWanted(e)) return true;
            return false;
        }

        private string RowTip(ModRow row)
        {
            string about = row.Entry.Id == "MoreGamemodes"
                ? "Payload and Alphas game modes for custom lobbies. Every player in the lobby needs it; the host picks the mode in GAME MODE."
                : "Notes and tags on players, hammer, country flags, chat tools, game timer, offline test game...";
            string where = gameDir != null ? " Installed in BepInEx/plugins/" + (row.Entry.Folder ?? row.Entry.Id) + "." : "";
            string state = !row.Enabled ? " Unticked: not loaded. Tick to install and load it."
                         : row.Installed == null ? " Ticked but not installed yet: PLAY MODDED installs it."
                         : " Untick to stop loading it.";
            string changes = row.Note != null && row.Note.StartsWith("New: ") ? " " + row.Note : "";
            return about + (row.Installed != null ? where : "") + state + changes;
        }

        private void ToggleMod(ModEntry mod)
        {
            if (Updater.IsGameRunning())
            {
                SetStatus("Close MINDNIGHT to change the mods.", Pixel.Warn);
                return;
            }
            // The new tick is read on the UI thread before the job starts, so a second click can't
            // read a half-applied state. Only ticking installs; unticking just redraws the rows.
            bool target = !Updater.ModWanted(mod);
            RunBusy(BusyKind.Other, delegate
            {
                Updater.ApplyModChoice(gameDir, mod, target);
                if (target) { Updater.ClearUninstalled(); EnsureMods(); }
                else RefreshModRows();
                ClearStatus();
            });
        }

        private void EnsureMods()
        {
            if (gameDir == null) return;
            if (Updater.IsGameRunning())
            {
                // never overwrite DLLs while MINDNIGHT has them loaded: install on the next start
                if (SomethingToInstall()) SetStatus("MINDNIGHT is running: close it to update the mods.", Pixel.Warn);
                else ClearStatus();
                return;
            }
            if (manifest == null)
            {
                // no internet: install the BepInEx and mod copies bundled with the launcher
                Updater.InstallBundled(gameDir, OnProgress);
                RefreshModRows(); ClearStatus(); return;
            }
            if (!Updater.BepInExInstalled(gameDir))
            {
                Updater.InstallBepInEx(gameDir, manifest, OnProgress);
                Updater.SetModsEnabled(gameDir, true);
            }
            Updater.RemoveObsolete(gameDir, manifest);
            Updater.CleanupOldFiles(gameDir, manifest);
            var updated = new Dictionary<string, string>();
            foreach (ModEntry mod in manifest.Mods)
            {
                if (!Updater.ModWanted(mod) || Updater.ModUpToDate(gameDir, mod)) continue;
                // The version on disk before the install, or null if the mod was missing.
                // RefreshModRows shows "Installed vX" for null and "Updated vA -> vB" otherwise.
                updated[mod.Id] = Updater.InstalledModVersion(gameDir, mod);
                Updater.InstallMod(gameDir, manifest, mod, OnProgress);
            }
            RefreshModRows(updated);
            ClearStatus();
        }

        // Anything EnsureMods() would change right now (used while the game is running).
        private bool SomethingToInstall()
        {
            if (gameDir == null) return false;
            if (!Updater.BepInExInstalled(gameDir)) return true;
            foreach (ModEntry e in AllMods())
            {
                if (!Updater.ModWanted(e)) continue;
                if (manifest != null)
                {
                    if (!Updater.ModUpToDate(gameDir, e)) return true;
                    continue;
                }
                string bundled = Updater.BundledModVersion(e);
                if (bundled != null && Updater.IsOlder(Updater.InstalledModVersion(gameDir, e), bundled))
                    return true;
            }
            return false;
        }

        private void UninstallAll()
        {
            if (Updater.IsGameRunning()) { SetStatus("Close MINDNIGHT before uninstalling.", Pixel.Warn); return; }
            if (MessageBox.Show(this, "Remove BepInEx and all the mods from MINDNIGHT?\n\nThe game goes " +
                "back to vanilla. Your exported games in Documents are kept. Tick a mod and click " +
                "PLAY MODDED later to install everything again.", "Uninstall all mods",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            RunBusy(BusyKind.Other, delegate
            {
                Updater.UninstallAll(gameDir);
                RefreshModRows();
                SetStatus("Everything was uninstalled: MINDNIGHT is vanilla again.", Pixel.Warn);
            }, "Uninstall failed: ");
        }

        // Every mod keeps its settings in BepInEx\config\jalnodor.mindnight.*.cfg and writes that
        // file again with its default values the next time MINDNIGHT loads it, so deleting those
        // files puts every mod back to its defaults. The other mod data is never touched.
        private void ResetModSettings()
        {
            if (Updater.IsGameRunning()) { SetStatus("Close MINDNIGHT first to reset the mod settings.", Pixel.Warn); return; }
            // Checked before the dialog so the player isn't asked to confirm a reset with nothing
            // to delete.
            if (Updater.ModSettingsFiles(gameDir).Count == 0)
            { SetStatus("The mod settings are already the defaults.", Pixel.TextGray); return; }
            if (MessageBox.Show(this, "Reset the settings of every mod to their defaults?\n\n" +
                "The mods' settings files (BepInEx\\config\\jalnodor.mindnight.*.cfg) are deleted, " +
                "and each mod writes them again with its default values the next time MINDNIGHT starts.\n\n" +
                "Your notes and the other mod data are kept.", "Reset mod settings", MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            RunBusy(BusyKind.Other, delegate
            {
                // Checked again inside the job because the game may have started while the confirm
                // dialog was open.
                if (Updater.IsGameRunning()) { SetStatus("Close MINDNIGHT first to reset the mod settings.", Pixel.Warn); return; }
                if (Updater.ResetModSettings(gameDir) == 0)
                { SetStatus("The mod settings are already the defaults.", Pixel.TextGray); return; }
                SetStatus("Mod settings reset: every mod starts with its default settings next time.", Pixel.Agent);
            }, "Reset failed: ");
        }

        // Starts MINDNIGHT with no mods at all: turns BepInEx off and removes nothing.
        // The next modded start turns BepInEx back on.
        private void PlayVanilla()
        {
            if (Updater.IsGameRunning()) { SetStatus("MINDNIGHT is already running.", Pixel.Warn); return; }
            RunBusy(BusyKind.Vanilla, delegate
            {
                if (Updater.BepInExInstalled(gameDir))
                {
                    Updater.SetModsEnabled(gameDir, false);
                    // Read back after the write: if the loader still reports on, starting vanilla
                    // would load the mods. The exception becomes the status line through RunBusy.
                    if (Updater.ModsEnabled(gameDir))
                        throw new InvalidOperationException("the mod loader can't be turned off (doorstop_config.ini is missing). Use [uninstall all] to play vanilla.");
                }
                LaunchGame("Launching MINDNIGHT without mods...");
            });
        }

        // PLAY MODDED: check for updates, apply the ticks and install what is ticked,
        // then start the game. If the server is unreachable, the "not up to date" popup asks what to do.
        private void PlayModded()
        {
            if (Updater.IsGameRunning()) { SetStatus("MINDNIGHT is already running.", Pixel.Warn); return; }
            RunBusy(BusyKind.Modded, delegate
            {
                updateProblem = false;
                // Each PLAY MODDED fetches the manifest again, so a server that came back since
                // startup is used. The old manifest is dropped on failure, and AllMods falls back
                // to the bundled list.
                try { manifest = Updater.FetchManifest(); checkedForUpdates = true; }
                catch (Exception ex) { manifest = null; NoteUpdateProblem(UpdateFailure(ex)); }
                // With nothing ticked the play button is hidden, so this only covers the ticks
                // changing during the job. Nothing is installed or launched.
                if (!AnyModWanted()) { RefreshModRows(); ClearStatus(); return; } // nothing to turn on
                Updater.ClearUninstalled();
                foreach (ModEntry e in AllMods()) Updater.ApplyModChoice(gameDir, e, Updater.ModWanted(e));
                TryEnsureMods(); // installs the ticked mods (BepInEx too)
                string problem = ModdedProblem();
                // On this path the mods are not turned on yet. PLAY ANYWAY enables them, CANCEL
                // leaves the folder as the ticks set it. OpenPopup touches the widget list, so it
                // is posted to the UI thread.
                if (problem == null && updateProblem) BeginInvoke(new Action(OpenPopup)); // the player picks PLAY ANYWAY or CANCEL
                else
                {
                    // Reached when the update worked or when ModdedProblem found a fault. The
                    // loader is turned on in both cases before the problem is shown.
                    Updater.SetModsEnabled(gameDir, true);
                    if (problem != null) { SetStatus(problem, Pixel.Hacker); return; }
                    LaunchGame("Launching MINDNIGHT with mods...");
                }
            });
        }

        // The reason turning the mods on could not happen, or null when the folder is ready.
        private string ModdedProblem()
        {
            if (!Updater.BepInExInstalled(gameDir))
                return "BepInEx (the mod loader) could not be installed. Check your internet connection and try again.";
            foreach (ModEntry e in AllMods())
                if (Updater.ModWanted(e) && File.Exists(Updater.ModPath(gameDir, e))) return null;
            return "The ticked mods could not be installed. Check your internet connection and try again.";
        }

        // Starts the game through Steam; the game's exe is the fallback.
        private void LaunchGame(string message)
        {
            SetStatus(message, Pixel.Agent);
            try { Process.Start(new ProcessStartInfo("steam://rungameid/" + Info.SteamAppId) { UseShellExecute = true }); }
            catch { Process.Start(new ProcessStartInfo(Path.Combine(gameDir, Info.GameExe)) { UseShellExecute = true, WorkingDirectory = gameDir }); }
            // Set only after Process.Start returned, so a launch that throws on both paths leaves
            // launching false and RunBusy clears busy again.
            launching = true;
            // LaunchGame is only called from RunBusy jobs, so this sleep blocks the worker thread
            // while the UI keeps painting.
            Thread.Sleep(2500); // give the game time to start before the launcher closes
            // Posted to the UI thread because this method runs on the worker thread and Close must
            // run on the thread that owns the form.
            BeginInvoke(new Action(Close));
        }

        private void ChooseGameDir()
        {
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = "Select the MINDNIGHT game folder (the one containing MINDNIGHT.exe)";
                if (gameDir != null) dlg.SelectedPath = gameDir;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                if (!GameLocator.IsGameDir(dlg.SelectedPath))
                {
                    SetStatus("MINDNIGHT.exe is not in that folder.", Pixel.Hacker);
                    return;
                }
                LauncherSettings.Set("GameDir", dlg.SelectedPath);
                RunStartup();
            }
        }

        private static void OpenUrl(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { /* no browser configured, nothing to do */ }
        }

        protected override void Dispose(bool disposing)
        {
            // background is replaced at run time, so the form frees the last one itself.
            if (disposing) { if (background != null) background.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
