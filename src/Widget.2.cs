using System;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

sealed class Widget : Form
{
    private readonly Color ink = Color.FromArgb(221, 226, 250);
    private readonly Color muted = Color.FromArgb(141, 153, 184);
    private readonly Color cyan = Color.FromArgb(111, 239, 219);
    private readonly Color purple = Color.FromArgb(183, 162, 255);
    private readonly Color amber = Color.FromArgb(255, 193, 111);
    private readonly RetroButton pin;
    private readonly RetroButton refresh;
    private readonly System.Windows.Forms.Timer clock = new System.Windows.Forms.Timer();
    private readonly Font small = new Font("Consolas", 9f);
    private readonly ToolTip tips = new ToolTip();
    private readonly string settingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "preferences.json");
    private Snapshot data;
    private DateTime updated = DateTime.MinValue, next = DateTime.MinValue;
    private bool busy;
    private string error;
    private Point drag;
    private bool dragging;

    public Widget()
    {
        Text = "Pixel Usage";
        AccessibleName = "Codex usage reader";
        FormBorderStyle = FormBorderStyle.None;
        AutoScaleMode = AutoScaleMode.None;
        MinimumSize = new Size(288, 261);
        ClientSize = new Size(360, 326);
        BackColor = Color.FromArgb(17, 19, 35);
        DoubleBuffered = true;
        TopMost = true;
        StartPosition = FormStartPosition.Manual;
        Location = new Point(Screen.PrimaryScreen.WorkingArea.Right - Width - 24, Screen.PrimaryScreen.WorkingArea.Top + 60);

        pin = new RetroButton("PIN ON", new Rectangle(208, 12, 70, 25));
        pin.Click += delegate { TopMost = !TopMost; pin.Text = TopMost ? "PIN ON" : "PIN OFF"; pin.AccessibleName = pin.Text; Save(); };
        tips.SetToolTip(pin, "Keep the widget above other windows"); Controls.Add(pin);
        RetroButton hide = new RetroButton("_", new Rectangle(283, 12, 27, 25)); hide.AccessibleName = "Minimize"; hide.Click += delegate { WindowState = FormWindowState.Minimized; }; tips.SetToolTip(hide, "Minimize to taskbar"); Controls.Add(hide);
        RetroButton quit = new RetroButton("X", new Rectangle(315, 12, 27, 25)); quit.AccessibleName = "Close"; quit.Click += delegate { Close(); }; Controls.Add(quit);
        refresh = new RetroButton("REFRESH", new Rectangle(254, 285, 88, 25)); refresh.Click += async delegate { await UpdateUsage(); }; tips.SetToolTip(refresh, "Refresh now (F5). Automatic refresh every minute."); Controls.Add(refresh);

        KeyPreview = true;
        KeyDown += async delegate(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.F5) await UpdateUsage(); };
        // Only presses above the header rule (design y 52, scaled) start a window drag, so clicks
        // on the meters do nothing. Capture keeps MouseMove arriving when the cursor outruns the
        // form.
        MouseDown += delegate(object sender, MouseEventArgs e) { if (e.Button == MouseButtons.Left && e.Y < ContentOrigin.Y + 52 * ContentScale) { dragging = true; drag = e.Location; Capture = true; } };
        MouseMove += delegate(object sender, MouseEventArgs e) { if (dragging) Location = new Point(Location.X + e.X - drag.X, Location.Y + e.Y - drag.Y); };
        MouseUp += delegate { dragging = false; Capture = false; Save(); };
        Resize += delegate { LayoutButtons(); Invalidate(); };
        ResizeEnd += delegate { Save(); };
        ReadSettings();
        LayoutButtons();
        // The timer ticks every second to repaint the "S AGO" counter. Fetching is gated
        // separately by the next timestamp.
        clock.Interval = 1000; clock.Tick += async delegate { Invalidate(); if (!busy && DateTime.UtcNow >= next) await UpdateUsage(); };
        Shown += async delegate { clock.Start(); await UpdateUsage(); };
        FormClosed += delegate { clock.Stop(); Save(); clock.Dispose(); tips.Dispose(); small.Dispose(); };
    }

    private void ReadSettings()
    {
        try
        {
            var d = Json.Parse(File.ReadAllText(settingsPath));
            double? x = Json.Number(Json.Get(d, "x")), y = Json.Number(Json.Get(d, "y")), width = Json.Number(Json.Get(d, "width")), height = Json.Number(Json.Get(d, "height"));
            // Saved bounds are clamped to the working area of the screen holding the saved point.
            // If a monitor was removed, the window still lands fully visible and no larger than
            // that screen.
            Rectangle work = x != null && y != null ? Screen.FromPoint(new Point((int)x.Value, (int)y.Value)).WorkingArea : Screen.PrimaryScreen.WorkingArea;
            if (width != null && height != null) Size = new Size((int)Math.Max(MinimumSize.Width, Math.Min(work.Width, width.Value)), (int)Math.Max(MinimumSize.Height, Math.Min(work.Height, height.Value)));
            if (x != null && y != null) { Rectangle r = new Rectangle((int)x.Value, (int)y.Value, Width, Height); Location = new Point(Math.Max(work.Left, Math.Min(work.Right - Width, r.X)), Math.Max(work.Top, Math.Min(work.Bottom - Height, r.Y))); }
            if (Json.Get(d, "pin") is bool) TopMost = (bool)d["pin"];
            pin.Text = TopMost ? "PIN ON" : "PIN OFF"; pin.AccessibleName = pin.Text;
        }
        catch { }
    }

    private void Save()
    {
        // Bounds are written only in the Normal state, so minimizing or closing while minimized
        // does not overwrite the last real position.
        try { if (WindowState == FormWindowState.Normal) File.WriteAllText(settingsPath, Json.Write(new { x = Left, y = Top, width = Width, height = Height, pin = TopMost })); }
        catch { }
    }

    /// <summary>
    /// The layout is drawn for a 360x326 design and scaled uniformly by the smaller ratio. At
    /// 720x326 the scale is 1, and ContentOrigin centres it with 180 pixels of margin on each side.
    /// </summary>
    private float ContentScale { get { Size s = ClientSize; return Math.Min(s.Width / 360f, ClientSize.Height / 326f); } }
    private PointF ContentOrigin { get { float scale = ContentScale; Size s = ClientSize; return new PointF((s.Width - 360 * scale) / 2f, (ClientSize.Height - 326 * scale) / 2f); } }

    private void LayoutButtons()
    {
        float scale = ContentScale;
        // While minimized the client size can be zero or tiny, which would collapse the buttons
        // and produce invalid font sizes.
        if (scale <= 0 || WindowState == FormWindowState.Minimized) return;
        PointF origin = ContentOrigin;
        foreach (Control control in Controls)
        {
            // Only controls whose Tag holds a design-space Rectangle are repositioned. The
            // RetroButton constructor is assumed to store its rectangle there.
            if (!(control.Tag is Rectangle)) continue;
            Rectangle r = (Rectangle)control.Tag;
            control.Bounds = new Rectangle((int)Math.Round(origin.X + r.X * scale), (int)Math.Round(origin.Y + r.Y * scale), (int)Math.Round(r.Width * scale), (int)Math.Round(r.Height * scale));
            // The font is replaced only when the scaled size drifts by more than 0.05 pt. This
            // avoids creating a new Font on every resize step, and the old one is disposed because
            // the control no longer holds it.
            if (Math.Abs(control.Font.Size - 9 * scale) > .05f) { Font old = control.Font; control.Font = new Font("Consolas", 9 * scale); old.Dispose(); }
        }
    }
    /// <summary>
    /// WS_THICKFRAME (0x40000) keeps the borderless window resizable by the system; the hit-test
    /// handling in WndProc picks which edge is dragged.
    /// </summary>
    protected override CreateParams CreateParams { get { CreateParams p = base.CreateParams; p.Style |= 0x40000; return p; } }
    protected override void WndProc(ref Message m)
    {
        // Answering WM_NCCALCSIZE (0x83) with zero makes the whole window client area, so the
        // thick frame adds no visible border.
        if (m.Msg == 0x83) { m.Result = IntPtr.Zero; return; }
        base.WndProc(ref m);
        // After the default WM_NCHITTEST result, a 7-pixel band along each edge is reported as a
        // sizing border: 10-12 and 15 are the sides, 13, 14, 16 and 17 the corners. Corners are
        // tested first, so a point near both edges resizes diagonally.
        if (m.Msg == 0x84 && WindowState == FormWindowState.Normal)
        {
            long v = m.LParam.ToInt64();
            // LParam packs screen x in the low word and y in the high word. The casts to short
            // keep negative coordinates on monitors left of or above the primary one.
            Point p = PointToClient(new Point((short)(v & 0xffff), (short)((v >> 16) & 0xffff)));
            bool left = p.X < 7, right = p.X >= ClientSize.Width - 7, top = p.Y < 7, bottom = p.Y >= ClientSize.Height - 7;
            int hit = top && left ? 13 : top && right ? 14 : bottom && left ? 16 : bottom && right ? 17 : left ? 10 : right ? 11 : top ? 12 : bottom ? 15 : 0;
            if (hit != 0) m.Result = new IntPtr(hit);
        }
    }

    private async Task UpdateUsage()
    {
        // The busy flag drops overlapping requests from the button, F5 and the timer. The timer
        // tick also checks it before awaiting.
        if (busy) return;
        busy = true; refresh.Enabled = false; Invalidate();
        // Reader.Read runs off the UI thread. If the form closed meanwhile, results are dropped
        // rather than touching disposed state.
        try { Snapshot next = await Task.Run(() => Reader.Read()); if (IsDisposed) return; data = next; updated = DateTime.UtcNow; error = null; }
        catch (Exception ex) { if (IsDisposed) return; error = ex.Message; }
        finally { busy = false; this.next = DateTime.UtcNow.AddSeconds(60); if (!IsDisposed) { refresh.Enabled = true; tips.SetToolTip(refresh, error == null ? "Refresh now (F5). Automatic refresh every minute." : error); Invalidate(); } }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        using (Pen border = new Pen(purple, 2)) g.DrawRectangle(border, 1, 1, ClientSize.Width - 3, ClientSize.Height - 3);
        using (Pen grip = new Pen(muted)) for (int i = 0; i < 3; i++) g.DrawLine(grip, ClientSize.Width - 6 - i * 4, ClientSize.Height - 5, ClientSize.Width - 5, ClientSize.Height - 6 - i * 4);
        PointF origin = ContentOrigin;
        g.TranslateTransform(origin.X, origin.Y); g.ScaleTransform(ContentScale, ContentScale); g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
        using (Pen rule = new Pen(Color.FromArgb(47, 51, 78))) { g.DrawLine(rule, 18, 52, 342, 52); g.DrawLine(rule, 18, 267, 342, 267); }
        Pixel.Draw(g, "PIXEL USAGE", 18, 20, 2, purple);
        Label(g, data == null ? "CODEX / CONNECTING" : Clip(data.Bucket.ToUpperInvariant() + " / " + (data.Plan ?? "ACCOUNT").ToUpperInvariant(), 33), 18, 62, muted);
        Meter(g, data == null ? null : data.Primary, "WINDOW 1", 90, cyan);
        Meter(g, data == null ? null : data.Secondary, "WINDOW 2", 183, purple);
        string status = busy ? "READING..." : error != null ? (data == null ? "OFFLINE / RETRYING" : "STALE / RETRYING") : (data == null ? "WAITING FOR DATA" : "LIVE / " + Math.Max(0, (int)(DateTime.UtcNow - updated).TotalSeconds) + "S AGO");
        using (Brush light = new SolidBrush(error != null ? amber : cyan)) g.FillRectangle(light, 19, 290, 6, 6);
        Label(g, status, 32, 285, error != null ? amber : muted);
        Label(g, "AUTO 60S", 18, 306, muted);
        AccessibleDescription = status + ". " + (data == null ? "Usage unavailable" : Describe(data.Primary) + ". " + Describe(data.Secondary));
    }
    /// <summary>
    /// n must be at least 3, or Substring would throw for long strings.
    /// </summary>
    private static string Clip(string s, int n) { return s.Length <= n ? s : s.Substring(0, n - 3) + "..."; }
    private static string Describe(WindowUsage w) { return w.Label("Window") + ": " + (w.Remaining.HasValue ? w.Remaining.Value.ToString("0.#") + " percent remaining" : "unavailable") + ", " + w.ResetText(); }
    private void Label(Graphics g, string s, int x, int y, Color color) { using (Brush b = new SolidBrush(color)) g.DrawString(s, small, b, x, y); }
    private void Meter(Graphics g, WindowUsage w, string fallback, int y, Color color)
    {
        // Any current error greys the meters as stale, even when the last snapshot itself has not
        // expired.
        bool have = w != null && w.Remaining != null, expired = error != null || (w != null && w.Expired);
        if (have && w.Remaining <= 10) color = amber;
        Pixel.Draw(g, w == null ? fallback : Clip(w.Label(fallback), 15), 18, y, 2, ink);
        Label(g, "REMAINING", 18, y + 20, muted);
        string value = have ? w.Remaining.Value.ToString("0") + "%" : "--%";
        // Pixel glyphs at scale 4 are 24 units apart, so the value is right-aligned to x 342. For
        // example, "75%" starts at 342 - 72 = 270.
        Pixel.Draw(g, value, 342 - value.Length * 24, y - 4, 4, expired ? muted : color);
        for (int i = 0; i < 27; i++)
        {
            Rectangle r = new Rectangle(18 + i * 12, y + 42, 9, 13);
            using (Brush empty = new SolidBrush(Color.FromArgb(40, 44, 64))) g.FillRectangle(empty, r);
            if (have)
            {
                // Each of the 27 cells covers 100/27 percent. At 50% remaining, 13.5 cells are
                // filled: cell 13 gets half its 9-pixel width, rounded to 5.
                double fill = Math.Max(0, Math.Min(1, (w.Remaining.Value / 100d * 27d) - i));
                if (fill > 0) using (Brush b = new SolidBrush(expired ? muted : color)) g.FillRectangle(b, r.X, r.Y, Math.Max(1, (int)Math.Round(r.Width * fill)), r.Height);
            }
        }
        Label(g, w == null ? (error == null ? "Waiting for account..." : "Open Codex; press REFRESH") : w.ResetText(), 18, y + 62, muted);
    }
}
