/*
 * Runs the tray application. A named mutex keeps a single instance; a later launch only signals a
 * named event, which a background thread turns into showing the existing window. The main instance
 * wires up the tray icon and menu, two global hotkeys that step all monitors together, and a timer
 * that drives Plan. Plan dims to a set value during a daily window and afterwards puts back the
 * percents recorded in dayVals. With --list, the program instead writes a monitor table to a file
 * and exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace GarraDex {

static class Program {
    const string RUN = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const uint MOD_CTRL_ALT_NOREPEAT = 0x4003;
    const uint VK_PRIOR = 0x21;
    const uint VK_NEXT = 0x22;
    const int WM_HOTKEY = 0x0312;

    static BrightForm form;
    /// <summary>
    /// Percents captured by monitor name when a dim window starts; null means no dim is in effect.
    /// Plan uses this to decide whether there is anything to restore.
    /// </summary>
    static Dictionary<string, int> dayVals;
    /// <summary>
    /// A Windows Forms timer, so Plan runs on the UI thread when it ticks.
    /// </summary>
    static System.Windows.Forms.Timer plan = new System.Windows.Forms.Timer();

    [DllImport("kernel32.dll")]
    static extern bool SetProcessWorkingSetSize(IntPtr p, IntPtr min, IntPtr max);

    [DllImport("user32.dll")]
    static extern bool SetProcessDpiAwarenessContext(IntPtr v);

    [DllImport("user32.dll")]
    static extern bool RegisterHotKey(IntPtr h, int id, uint mod, uint vk);

    public static void Trim() {
        try {
            // Passing -1 for both sizes asks the system to trim the working set. Any failure is
            // ignored.
            SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, new IntPtr(-1), new IntPtr(-1));
        } catch (Exception) {
        }
    }

    [STAThread]
    static void Main(string[] args) {
        // Listing mode skips the mutex and UI entirely, so it works even while an instance is
        // running.
        if (args.Length > 0 && args[0] == "--list") {
            List(args.Length > 1 ? args[1] : null);
            return;
        }
        bool created;
        using (new Mutex(true, "GarraDex.SingleInstance", out created))
        using (EventWaitHandle showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "GarraDex.Show")) {
            // The event is auto-reset, so each launch wakes the waiting thread exactly once.
            if (!created) {
                showEvent.Set();
                return;
            }
            try {
                // per-monitor DPI aware (v2)
                SetProcessDpiAwarenessContext(new IntPtr(-4));
            } catch (Exception) {
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            form = new BrightForm();
            // Reading Handle forces the form's window to be created before it is first shown.
            IntPtr formHandle = form.Handle;
            Osd osd = new Osd();

            NotifyIcon tray = new NotifyIcon { Text = "ネコ明るさ（押すとモニターの明るさ）", Visible = true };
            try {
                tray.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            } catch (Exception) {
                tray.Icon = SystemIcons.Application;
            }
            tray.MouseClick += (s, e) => {
                if (e.Button == MouseButtons.Left) form.Toggle();
            };
            // The tooltip shows each monitor's percent, for example "40% / 75%" after the label.
            // It is left unchanged when there are no monitors.
            form.Changed = () => {
                List<Mon> mons = form.Mons;
                if (mons.Count > 0) {
                    tray.Text = "ネコ明るさ " + string.Join(" / ", mons.Select(m => m.Percent + "%"));
                }
            };

            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("☀ 開く", null, (s, e) => form.Toggle());
            ToolStripMenuItem startItem = new ToolStripMenuItem("Windowsの起動時に開く") { Checked = IsStartup() };
            startItem.Click += (s, e) => {
                SetStartup(!startItem.Checked);
                // The check mark is read back from the registry so it shows the stored state.
                startItem.Checked = IsStartup();
            };
            menu.Items.Add(startItem);
            menu.Items.Add("♥ ハナ工房を応援する", null, (s, e) => {
                try {
                    Process.Start("https://app-vendor.example/monitor-brightness/#support");
                } catch (Exception) {
                }
            });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("終わる", null, (s, e) => {
                tray.Visible = false;
                Application.Exit();
            });
            tray.ContextMenuStrip = menu;

            HotWin hotWin = new HotWin();
            // The ids come back as WParam in WM_HOTKEY. Id 1 steps up and any other id steps down.
            RegisterHotKey(hotWin.Handle, 1, MOD_CTRL_ALT_NOREPEAT, VK_PRIOR);
            RegisterHotKey(hotWin.Handle, 2, MOD_CTRL_ALT_NOREPEAT, VK_NEXT);
            hotWin.Hot = id => {
                // Values may have changed while the form was hidden, so they are re-read before
                // stepping.
                if (form.Mons.Count == 0 || !form.Visible) form.Reload();
                if (form.Mons.Count == 0) {
                    osd.Pop("モニターが見つかりません");
                    return;
                }
                // Monitors at 45 and 52 average 48.5, which rounds to 49; stepping up gives 50,
                // and every monitor is set to 50.
                int next = Logic.Step(Logic.Average(form.Mons.Select(m => m.Percent).ToList()), id == 1 ? 1 : -1);
                form.SetAll(next);
                osd.Pop("☀ " + next + "%");
            };

            // Captured on the main thread before Application.Run so that background threads and
            // system events can post work back to it.
            SynchronizationContext ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
            new Thread(() => {
                // The thread is a background thread, so this endless wait does not keep the
                // process alive at exit.
                while (showEvent.WaitOne()) {
                    ui.Post(_ => {
                        if (!form.Visible) {
                            form.Toggle();
                            return;
                        }
                        form.Activate();
                    }, null);
                }
            }) { IsBackground = true }.Start();

            plan.Tick += (s, e) => Plan();
            Plan();

            // The timer's interval may be stale after sleep, so Plan is re-run on resume. The
            // event arrives off the UI thread, hence the Post.
            SystemEvents.PowerModeChanged += (s, e) => {
                if (e.Mode == PowerModes.Resume) {
                    ui.Post(_ => {
                        if (!form.Visible) form.Reload();
                        Plan();
                    }, null);
                }
            };

            // With --tray the window stays hidden and memory is trimmed instead.
            if (!args.Contains("--tray")) {
                ui.Post(_ => form.Toggle(), null);
            } else {
                ui.Post(_ => Trim(), null);
            }
            Application.Run();
            tray.Dispose();
        }
    }

    /// <summary>
    /// Applies the dim window and schedules the next check. Stopping the timer first leaves only
    /// one pending tick. If the schedule is off or a time fails to parse, it brings back the day
    /// values of a dim in effect and returns with the timer stopped.
    /// </summary>
    public static void Plan() {
        plan.Stop();
        Settings.St st = Settings.Load();
        int from = Logic.ParseHm(st.From);
        int to = Logic.ParseHm(st.To);
        bool off = !st.On || from < 0 || to < 0;
        // When scheduling is off and nothing was dimmed, there is nothing to undo.
        if (off && dayVals == null) return;

        DateTime now = DateTime.Now;
        int nowMin = now.Hour * 60 + now.Minute;
        // A hidden form may hold outdated values, so they are re-read before capture or restore.
        if (!form.Visible) form.Reload();

        if (!off && Logic.InRange(nowMin, from, to)) {
            // Captured only once per window, so later ticks inside the window do not record the
            // dimmed values as day values.
            if (dayVals == null) {
                dayVals = form.Mons.ToDictionary(m => m.Name, m => m.Percent);
            }
            form.SetAll(st.Val);
        } else if (dayVals != null) {
            foreach (Mon m in form.Mons) {
                int percent;
                // Only monitors whose name was recorded get a value back; others are left as they
                // are.
                if (dayVals.TryGetValue(m.Name, out percent)) Sender.Put(m, percent);
            }
            dayVals = null;
        }
        if (off) return;
        // At 21:30:20 with a boundary at 22:00, the interval is 30 × 60000 − 20000 + 1000 =
        // 1,781,000 ms, landing just after 22:00:00. The floor keeps it at least one minute.
        plan.Interval = Math.Max(60000, Logic.MinutesUntilNext(nowMin, from, to) * 60000 - now.Second * 1000 + 1000);
        plan.Start();
    }

    static bool IsStartup() {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RUN)) {
            return key != null && key.GetValue("GarraDex") != null;
        }
    }

    static void SetStartup(bool on) {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RUN)) {
            if (on) {
                key.SetValue("GarraDex", "\"" + Application.ExecutablePath + "\" --tray");
            } else {
                // Passing false means no exception is thrown when the value is already absent.
                key.DeleteValue("GarraDex", false);
            }
        }
    }

    /// <summary>
    /// Writes one tab-separated line per monitor (path, device, name, range, raw, percent), or
    /// "none" if there are no monitors. Handles are released before the file is written, to the
    /// given path or a temp-folder default.
    /// </summary>
    static void List(string outPath) {
        StringBuilder sb = new StringBuilder();
        List<Mon> mons = Monitors.All();
        foreach (Mon m in mons) {
            sb.AppendLine((m.Internal ? "wmi" : "ddc") + "\t" + m.Device + "\t" + m.Name + "\t" + m.Min + "-" + m.Max
                + "\t" + m.Raw + "\t" + m.Percent + "%");
        }
        if (mons.Count == 0) sb.AppendLine("none");
        Monitors.Release(mons);
        File.WriteAllText(outPath ?? Path.Combine(Path.GetTempPath(), "garradex_list.txt"), sb.ToString());
    }

    /// <summary>
    /// An invisible native window that exists only to receive WM_HOTKEY for the registered hotkeys.
    /// </summary>
    class HotWin : NativeWindow {
        public Action<int> Hot;

        public HotWin() {
            CreateHandle(new CreateParams { Caption = "" });
        }

        protected override void WndProc(ref Message m) {
            if (m.Msg == WM_HOTKEY && Hot != null) Hot(m.WParam.ToInt32());
            // Every message, hotkeys included, still goes to the default handling.
            base.WndProc(ref m);
        }
    }
}

}
