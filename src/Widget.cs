/*
 * Shows a small borderless, topmost usage widget with two meters, drawn at a fixed 360 by 326
 * design size and scaled to fit the client area. A one-second timer repaints the widget and starts
 * UpdateUsage once the scheduled time has passed. UpdateUsage reads a snapshot on a worker thread
 * and stores either the data with a timestamp or an error message, and OnPaint turns these into
 * meters and a status line. Theme, position, size and pin state are loaded from a preferences file
 * beside the executable, and they are written back after moves, resizes, theme or pin changes and
 * on close.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Linq;
using System.Threading.Tasks;
using System.IO;

internal sealed class Widget : Form
{
    /// <summary>
    /// Current theme colors. ApplyTheme sets them, and OnPaint and Meter read them on every paint.
    /// </summary>
    Color ink, muted, primary, secondary, warning, track;
    string themeId = "classic";
    readonly ContextMenuStrip themeMenu = new ContextMenuStrip();
    readonly System.Windows.Forms.Timer clock = new System.Windows.Forms.Timer();
    readonly Font small = new Font("Consolas", 9f);
    readonly ToolTip tips = new ToolTip();
    readonly string settingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "preferences.json");
    RetroButton pin, refresh;
    Snapshot data;
    /// <summary>
    /// The time of the last successful read, used for the "S AGO" age, and the earliest time the
    /// timer may read again. Both start at MinValue, so the first due check always passes.
    /// </summary>
    DateTime updated = DateTime.MinValue, next = DateTime.MinValue;
    bool busy;
    string error;
    /// <summary>
    /// Where the mouse was pressed, in client coordinates. While dragging, the window moves by the
    /// cursor's offset from this point.
    /// </summary>
    Point drag;
    bool dragging;

    public Widget()
    {
        Text = "Pixel Usage";
        AccessibleName = "Codex usage reader";
        // Automatic scaling is off because LayoutButtons and OnPaint scale everything themselves
        // through ContentScale.
        FormBorderStyle = FormBorderStyle.None; AutoScaleMode = AutoScaleMode.None; MinimumSize = new Size(288, 261);
        ClientSize = new Size(360, 326); BackColor = Color.FromArgb(17, 19, 35); DoubleBuffered = true;
        TopMost = true;
        StartPosition = FormStartPosition.Manual;
        // Places the window 24 pixels in from the right edge and 60 down from the top of the
        // primary screen's working area. ReadSettings may replace this later.
        Location = new Point(Screen.PrimaryScreen.WorkingArea.Right - Width - 24, Screen.PrimaryScreen.WorkingArea.Top + 60);
        pin = new RetroButton("PIN ON", new Rectangle(208, 12, 70, 25)); pin.Click += delegate { TopMost = !TopMost; pin.Text = TopMost ? "PIN ON" : "PIN OFF"; pin.AccessibleName = pin.Text; Save(); };
        tips.SetToolTip(pin, "Keep the widget above other windows");
        Controls.Add(pin);
        var minimize = new RetroButton("_", new Rectangle(283, 12, 27, 25));
        minimize.AccessibleName = "Minimize";
        minimize.Click += delegate { WindowState = FormWindowState.Minimized; };
        tips.SetToolTip(minimize, "Minimize to taskbar");
        Controls.Add(minimize);
        var close = new RetroButton("X", new Rectangle(315, 12, 27, 25));
        close.AccessibleName = "Close";
        close.Click += delegate { Close(); };
        Controls.Add(close);
        var edit = new RetroButton("EDIT", new Rectangle(156, 12, 46, 25));
        edit.AccessibleName = "Edit colors";
        tips.SetToolTip(edit, "Choose a color theme");
        // The menu items must exist before the ApplyTheme call below so that their checkmarks are
        // set. The buttons must already be in Controls so that they get themed too.
        foreach (var theme in Palette.All)
        {
            var item = new ToolStripMenuItem(theme.Name) { Tag = theme.Id };
            item.Click += delegate { ApplyTheme(theme.Id); Save(); };
            themeMenu.Items.Add(item);
        }
        edit.Click += delegate { themeMenu.Show(edit, new Point(0, edit.Height)); };
        Controls.Add(edit);
        refresh = new RetroButton("REFRESH", new Rectangle(254, 285, 88, 25));
        refresh.Click += async delegate { await UpdateUsage(); };
        tips.SetToolTip(refresh, "Refresh now (F5). Automatic refresh every minute.");
        Controls.Add(refresh);
        KeyPreview = true;
        KeyDown += async delegate(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5) await UpdateUsage();
        };
        MouseDown += delegate(object sender, MouseEventArgs e)
        {
            // A drag starts only in the header band above the rule at design y=52, converted to
            // client pixels. A press on the meters does nothing.
            if (e.Button == MouseButtons.Left && e.Y < ContentOrigin.Y + 52 * ContentScale)
            {
                dragging = true;
                drag = e.Location;
                Capture = true;
            }
        };
        MouseMove += delegate(object sender, MouseEventArgs e)
        {
            if (dragging) Location = new Point(Location.X + e.X - drag.X, Location.Y + e.Y - drag.Y);
        };
        // Releasing the mouse saves the position even when no drag happened. Save ignores
        // non-normal window states.
        MouseUp += delegate { dragging = false; Capture = false; Save(); };
        Resize += delegate { LayoutButtons(); Invalidate(); };
        ResizeEnd += delegate { Save(); };
        // The default theme is applied first, so the widget stays fully colored if the settings
        // file is missing or unreadable.
        ApplyTheme("classic");
        ReadSettings();
        LayoutButtons();
        clock.Interval = 1000;
        // Repainting every second keeps the "S AGO" counter current. The busy check plus the guard
        // inside UpdateUsage keep reads from overlapping with F5, REFRESH or Shown.
        clock.Tick += async delegate { Invalidate(); if (!busy && DateTime.UtcNow >= next) await UpdateUsage(); };
        Shown += async delegate
        {
            clock.Start();
            await UpdateUsage();
        };
        FormClosed += delegate
        {
            clock.Stop();
            Save();
            clock.Dispose();
            tips.Dispose();
            small.Dispose();
            themeMenu.Dispose();
        };
    }

    void ApplyTheme(string id)
    {
        // An id that matches no palette, such as a missing theme setting, falls back to the first
        // palette.
        var theme = Palette.All.FirstOrDefault(t => t.Id == id) ?? Palette.All[0];
        themeId = theme.Id;
        BackColor = theme.Background;
        ink = theme.Ink; muted = theme.Muted; primary = theme.Primary; secondary = theme.Secondary; warning = theme.Warning; track = theme.Track;
        foreach (RetroButton button in Controls.OfType<RetroButton>())
        {
            button.BackColor = theme.Button;
            button.ForeColor = theme.Ink;
            button.FlatAppearance.BorderColor = theme.Muted;
            button.FlatAppearance.MouseOverBackColor = theme.Track;
            button.FlatAppearance.MouseDownBackColor = theme.Track;
        }
        foreach (ToolStripMenuItem item in themeMenu.Items) item.Checked = (string)item.Tag == themeId;
        Invalidate();
    }

    void ReadSettings()
    {
        try
        {
            var values = Json.Parse(File.ReadAllText(settingsPath));
            var savedX = Json.Number(Json.Get(values, "x"));
            var savedY = Json.Number(Json.Get(values, "y"));
            // Size and position are clamped to the working area of whichever screen contains the
            // saved point. This keeps a window saved on a screen that is now gone from opening
            // off-screen.
            var bounds = savedX.HasValue && savedY.HasValue
                ? Screen.FromPoint(new Point((int)savedX.Value, (int)savedY.Value)).WorkingArea
                : Screen.PrimaryScreen.WorkingArea;
            var width = Json.Number(Json.Get(values, "width"));
            var height = Json.Number(Json.Get(values, "height"));
            // Each dimension is limited to between the minimum size and the screen size. For
            // example, a saved width of 5000 on a 1920-wide area becomes 1920, and 100 becomes
            // 288.
            if (width.HasValue && height.HasValue)
                Size = new Size((int)Math.Max(MinimumSize.Width, Math.Min(bounds.Width, width.Value)),
                                (int)Math.Max(MinimumSize.Height, Math.Min(bounds.Height, height.Value)));
            // Size is set before Location, so the clamp uses the new Width and Height and keeps
            // the whole window on the screen.
            if (savedX.HasValue && savedY.HasValue)
            {
                Location = new Point(
                    Math.Max(bounds.Left, Math.Min(bounds.Right - Width, (int)savedX.Value)),
                    Math.Max(bounds.Top, Math.Min(bounds.Bottom - Height, (int)savedY.Value)));
            }
            if (Json.Get(values, "pin") is bool) TopMost = (bool)values["pin"];
            ApplyTheme(Json.Str(Json.Get(values, "theme")));
            pin.Text = TopMost ? "PIN ON" : "PIN OFF";
            pin.AccessibleName = pin.Text;
        }
        catch { }
    }

    void Save()
    {
        try
        {
            // Minimized or maximized bounds are not saved, so the file keeps the last normal
            // placement.
            if (WindowState == FormWindowState.Normal)
                File.WriteAllText(settingsPath, Json.Write(new {
                    x = Left, y = Top, width = Width, height = Height, pin = TopMost, theme = themeId
                }));
        }
        catch { }
    }

    /// <summary>
    /// The largest uniform scale at which the 360 by 326 design fits the client area. For example,
    /// a 720 by 326 client gives min(2, 1) = 1.
    /// </summary>
    float ContentScale { get { return Math.Min(ClientSize.Width / 360f, ClientSize.Height / 326f); } }
    /// <summary>
    /// Centers the scaled design. In the 720 by 326 example the origin is (180, 0).
    /// </summary>
    PointF ContentOrigin { get { float s = ContentScale; return new PointF((ClientSize.Width - 360 * s) / 2, (ClientSize.Height - 326 * s) / 2); } }
    void LayoutButtons()
    {
        float s = ContentScale;
        // Skipped while minimized, because the client size is then tiny or zero and would collapse
        // every control.
        if (s <= 0 || WindowState == FormWindowState.Minimized) return;
        PointF o = ContentOrigin;
        foreach (Control c in Controls)
        {
            // Only controls whose Tag holds a design rectangle are repositioned. The rectangle is
            // scaled from ContentOrigin in the same way that OnPaint scales its drawing.
            if (!(c.Tag is Rectangle)) continue;
            var r = (Rectangle)c.Tag;
            c.Bounds = new Rectangle((int)Math.Round(o.X + r.X * s), (int)Math.Round(o.Y + r.Y * s), (int)Math.Round(r.Width * s), (int)Math.Round(r.Height * s));
            // The font is replaced only when the size changes noticeably. The old font is disposed
            // after the swap so that each resize does not leak one.
            if (Math.Abs(c.Font.Size - 9f * s) > .05f)
            {
                var old = c.Font;
                c.Font = new Font("Consolas", 9f * s);
                old.Dispose();
            }
        }
    }

    protected override CreateParams CreateParams
    {
        // Adds one extra style bit to the window's creation parameters, on top of the borderless
        // style.
        get { var p = base.CreateParams; p.Style |= 0x40000; return p; }
    }
    protected override void WndProc(ref Message m)
    {
        // This message is answered with zero and is not passed to the base class.
        if (m.Msg == 0x83) { m.Result = IntPtr.Zero; return; }
        base.WndProc(ref m);
        // For this message, the base result stays unless the window is normal and the cursor is
        // within 7 pixels of an edge.
        if (m.Msg != 0x84 || WindowState != FormWindowState.Normal) return;
        var p = PointToClient(new Point((short)(m.LParam.ToInt64() & 0xffff), (short)((m.LParam.ToInt64() >> 16) & 0xffff)));
        bool left = p.X < 7, right = p.X >= ClientSize.Width - 7, top = p.Y < 7, bottom = p.Y >= ClientSize.Height - 7;
        // Corners are checked before single edges. For example, a client point of (3, 3) is both
        // top and left and gives 13.
        int hit = top && left ? 13 : top && right ? 14 : bottom && left ? 16 : bottom && right ? 17 : left ? 10 : right ? 11 : top ? 12 : bottom ? 15 : 0;
        if (hit != 0) m.Result = new IntPtr(hit);
    }

    async Task UpdateUsage()
    {
        // A call made during a read is ignored. The read already in progress will schedule the
        // next one.
        if (busy) return;
        busy = true; refresh.Enabled = false; Invalidate();
        try
        {
            var snapshot = await Task.Run(() => Reader.Read());
            // The form can close while the read runs. In that case the result is dropped, and the
            // finally block still runs.
            if (IsDisposed) return;
            data = snapshot; updated = DateTime.UtcNow; error = null;
        }
        catch (Exception ex)
        {
            if (!IsDisposed) error = ex.Message;
        }
        finally
        {
            // The next automatic read is set for 60 seconds after both success and failure, so
            // errors are retried once a minute.
            busy = false; next = DateTime.UtcNow.AddSeconds(60);
            if (!IsDisposed) { refresh.Enabled = true; tips.SetToolTip(refresh, error ?? "Refresh now (F5). Automatic refresh every minute."); Invalidate(); }
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        // The frame and resize grip are drawn in raw client pixels before the transform, so they
        // follow the window edges instead of the scaled design.
        using (Pen outer = new Pen(secondary, 2)) g.DrawRectangle(outer, 1, 1, ClientSize.Width - 3, ClientSize.Height - 3);
        using (Pen grip = new Pen(muted)) for (int i = 0; i < 3; i++) g.DrawLine(grip, ClientSize.Width - 6 - i * 4, ClientSize.Height - 5, ClientSize.Width - 5, ClientSize.Height - 6 - i * 4);
        PointF o = ContentOrigin; g.TranslateTransform(o.X, o.Y); g.ScaleTransform(ContentScale, ContentScale); g.SmoothingMode = SmoothingMode.None;
        using (Pen rule = new Pen(track))
        {
            g.DrawLine(rule, 18, 52, 342, 52);
            g.DrawLine(rule, 18, 267, 342, 267);
        }
        Pixel.Draw(g, "PIXEL USAGE", 18, 20, 2, secondary);
        Label(g, data == null ? "CODEX / CONNECTING" : Clip(data.Bucket.ToUpperInvariant() + " / " + (data.Plan ?? "ACCOUNT").ToUpperInvariant(), 33), 18, 62, muted);
        Meter(g, data == null ? null : data.Primary, "WINDOW 1", 90, primary);
        Meter(g, data == null ? null : data.Secondary, "WINDOW 2", 183, secondary);
        // The status priority is: a read in progress, then an error (OFFLINE if no data has ever
        // arrived, STALE if old data is shown), then no data yet, then the age in seconds.
        string status = busy ? "READING..." : error != null ? (data == null ? "OFFLINE / RETRYING" : "STALE / RETRYING") : data == null ? "WAITING FOR DATA" : "LIVE / " + Math.Max(0, (int)(DateTime.UtcNow - updated).TotalSeconds) + "S AGO";
        using (SolidBrush dot = new SolidBrush(error != null ? warning : primary)) g.FillRectangle(dot, 19, 290, 6, 6);
        Label(g, status, 32, 285, error != null ? warning : muted);
        Label(g, "AUTO 60S", 18, 306, muted);
        // The screen-reader description is rebuilt on each paint, so it tracks the same status
        // text.
        AccessibleDescription = status + ". " + (data == null ? "Usage unavailable" : Describe(data.Primary) + ". " + Describe(data.Secondary));
    }

    /// <summary>
    /// Shortens strings longer than n to n characters, ending in an ellipsis. For example,
    /// "ABCDEFGHIJ" with n=5 becomes "AB...".
    /// </summary>
    static string Clip(string s, int n) { return s.Length > n ? s.Substring(0, n - 3) + "..." : s; }
    /// <summary>
    /// Remaining is formatted with at most one decimal place. For example, 42.0 reads "42" and 42.5
    /// reads "42.5".
    /// </summary>
    static string Describe(WindowUsage w) { return w.Label("Window") + ": " + (w.Remaining.HasValue ? w.Remaining.Value.ToString("0.#") + " percent remaining" : "unavailable") + ", " + w.ResetText(); }
    void Label(Graphics g, string s, int x, int y, Color color)
    {
        using (SolidBrush brush = new SolidBrush(color)) g.DrawString(s, small, brush, x, y);
    }
    void Meter(Graphics g, WindowUsage w, string fallback, int y, Color color)
    {
        var hasValue = w != null && w.Remaining.HasValue;
        // At 10 percent or less remaining, the meter switches to the warning color. A stale meter
        // overrides that with the muted color.
        if (hasValue && w.Remaining.Value <= 10) color = warning;
        bool stale = error != null || (w != null && w.Expired);
        Pixel.Draw(g, w == null ? fallback : Clip(w.Label(fallback), 15), 18, y, 2, ink);
        Label(g, "REMAINING", 18, y + 20, muted);
        string p = hasValue ? w.Remaining.Value.ToString("0") + "%" : "--%";
        // The large percentage starts 24 design units further left for each character, so longer
        // strings grow leftward from the right margin at 342.
        Pixel.Draw(g, p, 342 - p.Length * 24, y - 4, 4, stale ? muted : color);
        // Draws 27 cells on a 12-unit pitch, each 9 units wide, covering x from 18 to 339.
        for (int i = 0; i < 27; i++)
        {
            var r = new Rectangle(18 + i * 12, y + 42, 9, 13);
            using (SolidBrush off = new SolidBrush(track)) g.FillRectangle(off, r);
            if (hasValue)
            {
                // Fill is the share of this cell covered by the remaining percentage, clamped to 0
                // to 1. At 50 percent, 0.5 times 27 is 13.5, so cells 0 to 12 fill completely,
                // cell 13 gets 0.5 (width Math.Round(4.5) = 4, since ties round to even), and the
                // rest stay empty.
                double fill = Math.Max(0, Math.Min(1, (w.Remaining.Value / 100.0) * 27 - i));
                if (fill > 0) using (SolidBrush on = new SolidBrush(stale ? muted : color)) g.FillRectangle(on, r.X, r.Y, Math.Max(1, (int)Math.Round(r.Width * fill)), r.Height);
            }
        }
        Label(g, w == null ? (error == null ? "Waiting for account..." : "Open Codex; press REFRESH") : w.ResetText(), 18, y + 62, muted);
    }
}
