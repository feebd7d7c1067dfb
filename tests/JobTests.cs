/*
 * Tests PixelUsage end to end in two ways. Some tests start the built exe in --test or --check
 * mode and read back the text it wrote to a temp file, together with its exit code. Others create
 * Widget forms in-process and inspect their colors, bounds, button texts and accessible
 * description. Each test that reads usage gets a new temporary CODEX_HOME folder, optionally
 * seeded with rate-limits.json. Tests that touch preferences.json delete or overwrite it first,
 * since earlier tests leave their file behind.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The widgets share preferences.json beside the exe and the process's CODEX_HOME.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class JobTests
{
    // The build puts PixelUsage.exe and the codex.exe stand-in beside the tests; this folder goes first on PATH.
    static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory, Prefs = Path.Combine(Dir, "preferences.json");
    /// <summary>
    /// Runs once before any test. Because it changes this process's PATH, both the started child
    /// processes and the in-process widgets inherit it.
    /// </summary>
    static JobTests() { Environment.SetEnvironmentVariable("PATH", Dir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH")); }

    /// <summary>
    /// Each call makes a new uniquely named folder under the temp path and never deletes it.
    /// Passing null leaves it empty, which the not-signed-in test relies on.
    /// </summary>
    static string Home(string rateLimits)
    {
        var home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        if (rateLimits != null) File.WriteAllText(Path.Combine(home, "rate-limits.json"), rateLimits);
        return home;
    }

    /// <summary>
    /// On Unix the exe runs through mono with the exe path as its first argument. Elsewhere it runs
    /// directly, with the mode and a quoted output path as arguments. The call blocks until exit
    /// and then returns the exit code and the file's text.
    /// </summary>
    static int RunExe(string mode, string home, out string written)
    {
        // GetTempFileName creates an empty file, so the later ReadAllText succeeds even if the exe
        // writes nothing.
        var file = Path.GetTempFileName();
        var exe = Path.Combine(Dir, "PixelUsage.exe");
        bool mono = Environment.OSVersion.Platform == PlatformID.Unix;
        var start = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + mode + " \"" + file + "\"") { UseShellExecute = false };
        // Without a home, the child inherits whatever CODEX_HOME this process already has.
        if (home != null) start.EnvironmentVariables["CODEX_HOME"] = home;
        using (var p = Process.Start(start)) { p.WaitForExit(); written = File.ReadAllText(file); return p.ExitCode; }
    }

    /// <summary>
    /// Reads a private Widget instance field by name through reflection, so renaming that field
    /// breaks these tests at run time.
    /// </summary>
    static T Field<T>(Widget w, string name) { return (T)typeof(Widget).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(w); }
    /// <summary>
    /// First throws if no button carries exactly this text.
    /// </summary>
    static RetroButton Button(Widget w, string text) { return w.Controls.OfType<RetroButton>().First(b => b.Text == text); }

    [Fact]
    public void SelfTestWritesThePassLine()
    {
        string written;
        Assert.Equal(0, RunExe("--test", null, out written));
        // The pass line names the same groups, in the same order, as the self-test's Run.
        Assert.Equal("PASS: missing values, bucket selection, clamps, reset expiry, durations, unknown buckets, malformed values.", written);
    }

    [Fact]
    public void ThemeFromEditMenuIsAppliedSavedAndRestored()
    {
        File.Delete(Prefs);
        var amber = Palette.All.First(p => p.Id == "amber");
        using (var w = new Widget())
        {
            var item = Field<ContextMenuStrip>(w, "themeMenu").Items.OfType<ToolStripMenuItem>().First(i => i.Text == amber.Name);
            // The click is expected to recolor the form and its buttons, tick the item and write
            // the theme id to preferences.json.
            item.PerformClick();
            Assert.Equal(amber.Background, w.BackColor);
            Assert.Equal(amber.Button, Button(w, "EDIT").BackColor);
            Assert.True(item.Checked);
            Assert.Contains("\"theme\":\"amber\"", File.ReadAllText(Prefs));
        }
        // A new widget reads the saved theme back. An unknown theme id falls back to the first
        // palette.
        using (var w = new Widget()) Assert.Equal(amber.Background, w.BackColor);
        File.WriteAllText(Prefs, "{\"theme\":\"unknown\"}");
        using (var w = new Widget()) Assert.Equal(Palette.All[0].Background, w.BackColor);
    }

    [Fact]
    public void PinTogglesAlwaysOnTopAndIsSaved()
    {
        File.Delete(Prefs);
        using (var w = new Widget())
        {
            // After Show the widget is topmost, and one click on the pin button clears it.
            w.Show();
            Assert.True(w.TopMost);
            Button(w, "PIN ON").PerformClick();
            Assert.False(w.TopMost);
        }
        // The second widget restores the saved pin state, and its button then reads PIN OFF.
        using (var w = new Widget()) { Assert.False(w.TopMost); Assert.Equal("PIN OFF", Field<RetroButton>(w, "pin").Text); }
    }

    [Fact]
    public void SavedBoundsAreClampedToTheWorkingArea()
    {
        var area = Screen.PrimaryScreen.WorkingArea;
        // An oversized, off-screen rectangle ends up filling the working area exactly. A
        // normal-sized window placed far to the bottom right is moved so that its right and bottom
        // edges meet the area's edges.
        File.WriteAllText(Prefs, "{\"x\":-5000,\"y\":-5000,\"width\":99999,\"height\":99999}");
        using (var w = new Widget()) Assert.Equal(area, w.Bounds);
        File.WriteAllText(Prefs, "{\"x\":99999,\"y\":99999,\"width\":300,\"height\":280}");
        using (var w = new Widget()) Assert.Equal(new Rectangle(area.Right - 300, area.Bottom - 280, 300, 280), w.Bounds);
    }

    [Fact]
    public void PixelDrawLightsCellsForAGlyphAndNoneForASpace()
    {
        using (var bitmap = new Bitmap(24, 14))
        using (var g = Graphics.FromImage(bitmap))
        {
            Pixel.Draw(g, " A", 0, 0, 2, Color.White);
            // Counts pixels with nonzero alpha in columns from up to to, across all 14 rows. The
            // new bitmap starts fully transparent, so only drawn pixels count.
            Func<int, int, int> lit = (from, to) => Enumerable.Range(from, to - from).Sum(x => Enumerable.Range(0, 14).Count(y => bitmap.GetPixel(x, y).A != 0));
            Assert.Equal(0, lit(0, 12));
            // The space leaves columns 0 to 11 blank, and A lights 72 pixels, which is 18 squares
            // of 2 by 2 at scale 2.
            Assert.Equal(18 * 4, lit(12, 24));
        }
    }

    [Fact]
    public void CheckWritesTheSnapshotFromTheStandIn()
    {
        string written;
        var home = Home("{\"rateLimitsByLimitId\":{\"codex\":{\"limitId\":\"codex\",\"planType\":\"pro\",\"primary\":{\"usedPercent\":25,\"windowDurationMins\":300},\"secondary\":{\"usedPercent\":60.5,\"windowDurationMins\":10080}}}}");
        Assert.Equal(0, RunExe("--check", home, out written));
        // usedPercent 25 gives Remaining 75 and 60.5 gives 39.5. Bucket is the limitId because
        // there is no limitName, and both Reset values are null because there is no resetsAt.
        Assert.Equal("{\"Primary\":{\"Remaining\":75,\"Minutes\":300,\"Reset\":null,\"Expired\":false},\"Secondary\":{\"Remaining\":39.5,\"Minutes\":10080,\"Reset\":null,\"Expired\":false},\"Plan\":\"pro\",\"Bucket\":\"codex\"}", written);
    }

    [Fact]
    public void CheckWritesTheErrorWhenNotSignedIn()
    {
        string written;
        // A home with no rate-limits.json yields exit code 1 and a JSON error object in place of
        // the snapshot.
        Assert.Equal(1, RunExe("--check", Home(null), out written));
        Assert.Equal("{\"error\":\"Usage unavailable. Check your Codex sign-in.\"}", written);
    }

    [Fact]
    public void ShownWidgetReadsThroughTheStandInAndGoesLive()
    {
        // This sets CODEX_HOME for the whole test process, so it stays set for any test that runs
        // after this one. The limits sit only under the flat rateLimits key.
        Environment.SetEnvironmentVariable("CODEX_HOME", Home("{\"rateLimits\":{\"primary\":{\"usedPercent\":12,\"windowDurationMins\":300},\"secondary\":{\"usedPercent\":95,\"windowDurationMins\":10080}}}"));
        using (var w = new Widget())
        {
            w.Show();
            // Polls for up to 20 seconds, pumping messages and repainting every 50 ms, until the
            // description starts with LIVE. This gives the widget time to finish reading after
            // Show.
            for (var until = DateTime.UtcNow.AddSeconds(20); !(w.AccessibleDescription ?? "").StartsWith("LIVE") && DateTime.UtcNow < until; Thread.Sleep(50)) { Application.DoEvents(); w.Refresh(); }
            Assert.StartsWith("LIVE / ", w.AccessibleDescription);
            // usedPercent 12 on the 300-minute window gives 88 under 5 HOUR, and 95 on the
            // 10080-minute window gives 5 under WEEKLY.
            Assert.Contains("5 HOUR: 88 percent remaining", w.AccessibleDescription);
            Assert.Contains("WEEKLY: 5 percent remaining", w.AccessibleDescription);
        }
    }
}
