/*
 * Brightness for each monitor is driven from a borderless panel in the corner of the screen.
 * Slider moves go through Sender, which keeps only the latest target per monitor and applies it on
 * a background thread with one retry, then reports each outcome through Done. BrightForm rebuilds
 * one Row per monitor on every open, adds a combined row when there are two or more monitors, and
 * keeps the rows in step without re-sending. The night-mode controls write to the current user's
 * registry through Settings and then call Program.Plan. Osd shows short-lived text without taking
 * focus.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace GarraDex {

// ============================================================
//  Sender — 明るさのセットをバックグラウンドで1本にまとめる（スライダー連打でもビデオドライバを叩き過ぎない）
// ============================================================
internal static class Sender {
    /// <summary>
    /// Holds the latest target per monitor: a second Put for the same monitor before the loop takes
    /// it overwrites the first, so rapid slider moves send only the newest value.
    /// </summary>
    private static readonly Dictionary<Mon, int> want = new Dictionary<Mon, int>();
    /// <summary>
    /// Auto-reset, so several Puts made while the loop is busy leave one signal; this loses nothing
    /// because the loop empties the dictionary before it waits again.
    /// </summary>
    private static readonly AutoResetEvent ev = new AutoResetEvent(false);
    /// <summary>
    /// Called on the sender thread, not the UI thread, so BrightForm wraps it in BeginInvoke before
    /// touching controls.
    /// </summary>
    public static Action<Mon, bool> Done; // 結果を返す（失敗のとき false）

    static Sender() {
        // A background thread, so it does not keep the process alive once the UI exits.
        var t = new Thread(Loop) { IsBackground = true };
        t.Start();
    }
    /// <summary>目標値を置く。送信スレッドが実処理する</summary>
    public static void Put(Mon m, int v) {
        lock (want) { want[m] = v; }
        ev.Set();
    }
    private static void Loop() {
        for (;;) {
            Mon m = null; int v = 0; bool has;
            // Only the take-out is locked; the slow Set runs outside the lock, so Put from the UI
            // never waits on the driver.
            lock (want) {
                has = want.Count > 0;
                if (has) {
                    // Dictionary order is unspecified, so which pending monitor goes first is not
                    // defined.
                    var e = want.First();
                    m = e.Key; v = e.Value; want.Remove(m);
                }
            }
            if (!has) {
                if (!ev.WaitOne()) return;
                continue;
            }
            bool ok = false;
            try { ok = Monitors.Set(m, v); } catch { }
            // An exception counts as failure; after a failure there is one retry 150 ms later, and
            // only the second result is reported.
            if (!ok) { Thread.Sleep(150); try { ok = Monitors.Set(m, v); } catch { } }
            if (Done != null) Done(m, ok);
        }
    }
}

// ============================================================
//  Row — パネル内の行1本（名前＋スライダー ＋ % 表示）。スライダーを動かしたら即適用
// ============================================================
internal class Row : Panel {
    public readonly TrackBar Bar = new TrackBar();
    private readonly Label pct = new Label();
    private ToolTip tip;
    /// <summary>
    /// Show sets this while it changes the slider, so ValueChanged updates the label without
    /// calling onSet, and rows updated in code do not queue another send.
    /// </summary>
    public bool Busy;
    public Row(string name, bool big, Action<int> onSet) {
        Height = 56; Dock = DockStyle.Top;
        BackColor = big ? Color.FromArgb(255, 244, 222) : Color.FromArgb(255, 251, 240);
        Controls.Add(new Label { Text = name, AutoEllipsis = true, Location = new Point(12, 7), Size = new Size(270, 20), Font = new Font("Yu Gothic UI", big ? 10f : 9.5f, big ? FontStyle.Bold : FontStyle.Regular) });
        Bar.SetBounds(6, 26, 250, 28); Bar.Minimum = 0; Bar.Maximum = 100; Bar.TickStyle = TickStyle.None; Bar.SmallChange = 5; Bar.LargeChange = 10; Bar.AutoSize = false;
        Bar.ValueChanged += delegate { pct.Text = Bar.Value + "%"; if (!Busy) onSet(Bar.Value); };
        // Marking the wheel event handled stops the TrackBar's own wheel step; Logic.Step gives
        // the new value from the current value and the wheel delta.
        Bar.MouseWheel += delegate(object s, MouseEventArgs e) { ((HandledMouseEventArgs)e).Handled = true; Bar.Value = Logic.Step(Bar.Value, e.Delta); };
        pct.SetBounds(258, 28, 54, 20); pct.TextAlign = ContentAlignment.MiddleRight; pct.Font = new Font("Yu Gothic UI", 9.5f, FontStyle.Bold);
        Controls.Add(Bar); Controls.Add(pct);
        Disposed += delegate { if (tip != null) tip.Dispose(); };
    }
    /// <summary>外から値を入れる（'Busy' のあいだは onSet を呼ばない）</summary>
    public void Show(int v) { Busy = true; Bar.Value = Logic.Clamp(v, 0, 100); pct.Text = Bar.Value + "%"; Busy = false; }
    /// <summary>このモニターは明るさを変えられない（パネルの「×」を付けて知らせる）</summary>
    public void Fail() { pct.Text = "×"; if (tip == null) tip = new ToolTip(); tip.SetToolTip(pct, "このモニターは明るさを変えられませんでした（モニターのメニューで DDC/CI をオンに）"); }
}

// ============================================================
//  BrightForm — 右下のパネル（外クリックで閉じる）
// ============================================================
internal class BrightForm : Form {
    static readonly Color Amber = Color.FromArgb(245, 158, 11), Ink = Color.FromArgb(18, 18, 18), Paper = Color.FromArgb(255, 251, 240);
    private readonly Panel list = new Panel { Dock = DockStyle.Fill };
    public List<Mon> Mons = new List<Mon>();
    private readonly Dictionary<Mon, Row> rows = new Dictionary<Mon, Row>();
    private Row allRow;
    /// <summary>
    /// Time of the last hide; Toggle uses it to ignore a reopen that follows right away.
    /// </summary>
    private DateTime hiddenAt = DateTime.MinValue;
    public Action Changed;
    private readonly CheckBox night = new CheckBox();
    private readonly TextBox nFrom = new TextBox();
    private readonly TextBox nTo = new TextBox();
    private readonly NumericUpDown nVal = new NumericUpDown();

    public BrightForm() {
        Text = "ネコ明るさ";
        FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true; StartPosition = FormStartPosition.Manual;
        BackColor = Paper; Font = new Font("Yu Gothic UI", 9.5f);
        AutoScaleDimensions = new SizeF(96f, 96f); AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(320, 300); KeyPreview = true;

        var head = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = Amber };
        var support = new LinkLabel { Text = "♥ 応援", Dock = DockStyle.Right, Width = 60, TextAlign = ContentAlignment.MiddleCenter, LinkColor = Ink, ActiveLinkColor = Ink };
        support.LinkClicked += delegate { Open("https://brightness-app.example/monitor-brightness/#support"); };
        head.Controls.Add(new Label { Text = "＝・ω・＝  ネコ明るさ", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0), Font = new Font("Yu Gothic UI", 10.5f, FontStyle.Bold) });
        head.Controls.Add(support); support.BringToFront();

        var autoBar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, Padding = new Padding(8, 4, 0, 0), BackColor = Paper };
        foreach (var pr in new[] { Tuple.Create("🌙 30%", 30), Tuple.Create("60%", 60), Tuple.Create("☀ 80%", 80), Tuple.Create("100%", 100) }) {
            int v = pr.Item2;
            var b = new Button { Text = pr.Item1, Size = new Size(70, 26), FlatStyle = FlatStyle.Flat, BackColor = Color.White, Cursor = Cursors.Hand, Margin = new Padding(0, 0, 6, 0) };
            b.FlatAppearance.BorderColor = Color.FromArgb(224, 214, 194);
            b.Click += delegate { SetAll(v); };
            autoBar.Controls.Add(b);
        }
        var nightBar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34, Padding = new Padding(8, 6, 0, 0), BackColor = Paper };
        night.Text = "夜は自動で"; night.AutoSize = true;
        nVal.Minimum = 0; nVal.Maximum = 100; nVal.Width = 46;
        nFrom.Width = 44; nTo.Width = 44;
        nightBar.Controls.AddRange(new Control[] { night, nVal, new Label { Text = "%", AutoSize = true, Margin = new Padding(0, 4, 4, 0) }, nFrom, new Label { Text = "〜", AutoSize = true, Margin = new Padding(0, 4, 0, 0) }, nTo });
        // Each change saves all four values and then calls Program.Plan; the time boxes save only
        // on Leave, so half-typed times are not saved on every keystroke.
        EventHandler saveNight = delegate { Settings.Save(night.Checked, (int)nVal.Value, nFrom.Text, nTo.Text); Program.Plan(); };
        night.CheckedChanged += saveNight; nVal.ValueChanged += saveNight; nFrom.Leave += saveNight; nTo.Leave += saveNight;

        // List is added first and the header last, so the header and the two bottom bars claim
        // their edges and the filling list gets the space left over.
        Controls.Add(list); Controls.Add(nightBar); Controls.Add(autoBar); Controls.Add(head);
        Paint += delegate(object s, PaintEventArgs e) { using (var p = new Pen(Color.FromArgb(224, 214, 194))) e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1); };
        Deactivate += delegate { HideNow(); };
        KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) HideNow(); };
        // Assigned to a static field, so results go to the most recently built form; BeginInvoke
        // moves the handling onto the UI thread.
        Sender.Done = (m, ok) => BeginInvoke((Action)(() => {
            Row row; if (!ok && rows.TryGetValue(m, out row)) row.Fail();
            if (Changed != null) Changed();
        }));
    }
    public void Reload() {
        Monitors.Release(Mons);
        // If enumeration throws, the list is empty and the "no monitor" message is shown instead
        // of rows.
        try { Mons = Monitors.All(); } catch { Mons = new List<Mon>(); }
        list.SuspendLayout();
        // The old rows are disposed, which also takes them out of the list, so their window
        // handles don't stay behind on every open.
        while (list.Controls.Count > 0) list.Controls[0].Dispose();
        rows.Clear(); allRow = null;
        var items = new List<Row>();
        // The combined row exists only with two or more monitors.
        if (Mons.Count > 1) {
            allRow = new Row("☀ ぜんぶいっしょに", true, v => {
                // Logic.Shift maps the current percentages to new ones for target v; each is shown
                // with Show, so no row fires its own onSet, and then queued.
                var cur = Logic.Shift(Mons.Select(m => m.Percent).ToList(), v);
                for (int i = 0; i < Mons.Count; i++) { rows[Mons[i]].Show(cur[i]); Sender.Put(Mons[i], cur[i]); }
            });
            items.Add(allRow);
        }
        foreach (var m in Mons) {
            var row = new Row("🖥 " + m.Name, false, v => {
                Sender.Put(m, v);
                // The moved monitor's new v stands in for its Percent in the average, so the
                // combined row follows the slider at once.
                if (allRow != null) allRow.Show(Logic.Average(Mons.Select(x => x == m ? v : x.Percent).ToList()));
            });
            row.Show(m.Percent); rows[m] = row; items.Add(row);
        }
        if (allRow != null) allRow.Show(Logic.Average(Mons.Select(m => m.Percent).ToList()));
        if (Mons.Count == 0)
            list.Controls.Add(new Label { Text = "明るさを変えられるモニターが見つかりません\n（モニターのメニューで DDC/CI をオンにしてください）", Dock = DockStyle.Top, Height = 60, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.Gray });
        // Added in reverse because Dock Top stacks them, so items[0], the combined row when it
        // exists, ends up at the top.
        for (int i = items.Count - 1; i >= 0; i--) list.Controls.Add(items[i]);
        list.ResumeLayout();
        // Assigning these can raise the change events wired above, which runs saveNight with the
        // loaded values.
        var st = Settings.Load(); nFrom.Text = st.From; nTo.Text = st.To; nVal.Value = st.Val; night.Checked = st.On;
        // Header 34 + rows + 60 for the message + presets 36 + night bar 34 + 6; for example, two
        // monitors give three rows of 56, so 34+168+36+34+6 = 278.
        Height = 34 + items.Sum(r => r.Height) + (Mons.Count == 0 ? 60 : 0) + 36 + 34 + 6;
    }
    public void SetAll(int v) {
        foreach (var m in Mons) { Sender.Put(m, v); Row r; if (rows.TryGetValue(m, out r)) r.Show(v); }
        if (allRow != null) allRow.Show(v);
    }
    public void Toggle() {
        if (Visible) { HideNow(); return; }
        // A Toggle that comes within 250 ms of a hide is ignored, so a click that already hid the
        // panel by deactivating it does not reopen it at once.
        if ((DateTime.Now - hiddenAt).TotalMilliseconds < 250.0) return;
        Reload();
        var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
        // Placed 12 px in from the bottom-right corner of the working area of the screen under the
        // cursor.
        Location = new Point(wa.Right - Width - 12, wa.Bottom - Height - 12);
        Show(); Activate();
    }
    private void HideNow() {
        if (!Visible) return;
        Hide(); hiddenAt = DateTime.Now; Program.Trim();
    }
    static void Open(string u) { try { System.Diagnostics.Process.Start(u); } catch { } }
    protected override CreateParams CreateParams { get { var cp = base.CreateParams; cp.ClassStyle |= 0x00020000; return cp; } }
}

// ============================================================
//  Osd — ホットキー用の小さな表示（クリックを横取りしない）
// ============================================================
internal class Osd : Form {
    private readonly Label lb = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.White, Font = new Font("Yu Gothic UI", 14f, FontStyle.Bold) };
    /// <summary>
    /// Each Pop keeps the text up for 1200 ms.
    /// </summary>
    private readonly System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 1200 };
    public Osd() {
        FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true; StartPosition = FormStartPosition.Manual;
        BackColor = Color.FromArgb(18, 18, 18); Opacity = 0.9; Size = new Size(180, 52);
        Controls.Add(lb);
        t.Tick += delegate { t.Stop(); Hide(); };
    }
    /// <summary>
    /// Shows without activation, so the window that has focus keeps it.
    /// </summary>
    protected override bool ShowWithoutActivation { get { return true; } }
    public void Pop(string s) {
        lb.Text = s;
        var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
        // Centred across the screen, 60 px above the bottom of its working area.
        Location = new Point(wa.Left + (wa.Width - Width) / 2, wa.Bottom - Height - 60);
        // Stop then Start restarts the countdown, so repeated pops extend the display rather than
        // cutting it short.
        Show(); t.Stop(); t.Start();
    }
}

// ============================================================
//  Settings（夜のスイッチ・時刻・明るさ）
// ============================================================
internal static class Settings {
    private const string KEY = @"Software\SolsavikTools\Bright";
    /// <summary>
    /// These defaults hold when the key or a value is missing.
    /// </summary>
    public class St { public bool On; public int Val = 30; public string From = "22:00"; public string To = "06:00"; }
    public static St Load() {
        var s = new St();
        try {
            using (var k = Registry.CurrentUser.OpenSubKey(KEY)) {
                if (k != null) {
                    // The casts expect a DWORD or a string; a different stored type throws, the
                    // catch swallows it, and fields read before that keep their loaded values
                    // while the rest stay at defaults.
                    s.On = (int)k.GetValue("On", 0) == 1;
                    s.Val = (int)k.GetValue("Val", 30);
                    s.From = (string)k.GetValue("From", "22:00");
                    s.To = (string)k.GetValue("To", "06:00");
                }
            }
        } catch { }
        return s;
    }
    public static void Save(bool on, int v, string f, string t) {
        // Unlike Load, this catches nothing, so a registry error reaches the caller.
        using (var k = Registry.CurrentUser.CreateSubKey(KEY)) {
            k.SetValue("On", on ? 1 : 0); k.SetValue("Val", v);
            // A negative ParseHm result marks an unparsable time, and the default is stored in its
            // place.
            k.SetValue("From", Logic.ParseHm(f) >= 0 ? f : "22:00");
            k.SetValue("To", Logic.ParseHm(t) >= 0 ? t : "06:00");
        }
    }
}
} // namespace GarraDex
