using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace GarraDex.Tests {

/// <summary>
/// Starts the program once, without arguments, on a thread of its own, with the night window around
/// the current time. Under Mono, Windows Forms runs the queued calls of every window on the thread
/// that started it, so the program's thread is the only one that touches forms, and the tests reach
/// them through Ui. Once only: the stand-in's hotkeys stay grabbed by this process.
/// </summary>
public sealed class RunningProgram : IDisposable {
    internal readonly Screens Screens = new Screens("Desk\tddc\t0\t100\t70", "Side\tvcp\t0\t100\t24");
    public readonly string From, To;
    public readonly Thread Thread;
    public Exception Failure;

    public RunningProgram() {
        From = Stand.Hm(-60);
        To = Stand.Hm(60);
        Settings.Save(true, 25, From, To);
        Thread = new Thread(() => {
            try {
                typeof(Logic).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
            } catch (Exception e) {
                Failure = e;
            }
        });
        Thread.SetApartmentState(ApartmentState.STA);
        Thread.Start();
        // The night window dims the screens once the program's forms exist; the panel opens after.
        Stand.WaitFor(() => Screens.Raw.SequenceEqual(new[] { 25, 25 }));
        Stand.WaitFor(() => Form != null && Form.Visible);
    }

    internal BrightForm Form {
        get { return Application.OpenForms.OfType<BrightForm>().FirstOrDefault(); }
    }

    /// <summary>The tray icon, as the tooltip handler holds it.</summary>
    public NotifyIcon Tray {
        get { return (NotifyIcon)Form.Changed.Target.GetType().GetFields().Single(f => f.FieldType == typeof(NotifyIcon)).GetValue(Form.Changed.Target); }
    }

    public void Click(string menuItem) {
        Ui(() => Tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == menuItem).PerformClick());
    }

    public void Preset(string text) {
        Ui(() => Stand.Controls(Form).OfType<Button>().Single(b => b.Text == text).PerformClick());
    }

    public T Ui<T>(Func<T> f) {
        return (T)Form.Invoke(f);
    }

    public void Ui(Action a) {
        Form.Invoke(a);
    }

    public string PercentText(string row) {
        return Ui(() => Stand.PercentText(Stand.RowOf(Form, row)));
    }

    public void Dispose() {
        Screens.Dispose();
    }
}

/// <summary>Runs a class's tests in the order they are written.</summary>
public class WrittenOrder : ITestCaseOrderer {
    public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase {
        return testCases.OrderBy(c => c.TestMethod.Method.ToRuntimeMethod().MetadataToken);
    }
}

[TestCaseOrderer("GarraDex.Tests.WrittenOrder", "GarraDex.Tests")]
public class ProgramTests : IClassFixture<RunningProgram> {
    readonly RunningProgram run;

    public ProgramTests(RunningProgram run) {
        this.run = run;
    }

    static void Key(string keys) {
        Assert.Equal(0, Stand.Run("xdotool", "key " + keys));
    }

    [Fact]
    public void StartOpensThePanelAtTheBottomRight() {
        Rectangle wa = run.Ui(() => Screen.PrimaryScreen.WorkingArea);
        Rectangle at = run.Ui(() => run.Form.Bounds);
        Assert.Equal(new Point(wa.Right - 12, wa.Bottom - 12), new Point(at.Right, at.Bottom));
    }

    [Fact]
    public void NightWindowDimsEveryScreenAndTheDayValuesComeBackAfterIt() {
        Settings.St st = Settings.Load();
        Assert.Equal(new object[] { true, 25, run.From, run.To }, new object[] { st.On, st.Val, st.From, st.To });
        Assert.Equal(new[] { 25, 25 }, run.Screens.Raw);

        // Turned off in the panel inside the window, the day values come back; turned on, it dims again.
        run.Ui(() => Stand.Controls(run.Form).OfType<CheckBox>().Single().Checked = false);
        Stand.WaitFor(() => run.Ui(() => run.Form.Mons.Select(m => m.Raw).SequenceEqual(new[] { 70, 24 })));
        run.Ui(() => Stand.Controls(run.Form).OfType<CheckBox>().Single().Checked = true);
        Stand.WaitFor(() => run.Screens.Raw.SequenceEqual(new[] { 25, 25 }));

        // The window moves past the current time; Plan, which the timer runs, then restores by name.
        Settings.Save(true, 25, Stand.Hm(60), Stand.Hm(120));
        run.Ui(Program.Plan);
        Stand.WaitFor(() => run.Screens.Raw.SequenceEqual(new[] { 70, 24 }));
    }

    [Fact]
    public void PanelSetsOneScreenOrEveryScreenAndMarksOneThatCantBeSet() {
        run.Screens.Write("Desk\tddc\t0\t100\t70", "Side\tvcp\t0\t80\t32", "Old\tro\t0\t100\t20");
        run.Ui(run.Form.Reload);
        Assert.Equal("43%", run.PercentText("☀ ぜんぶいっしょに"));
        Assert.Equal("40%", run.PercentText("🖥 Side"));

        run.Ui(() => Stand.RowOf(run.Form, "🖥 Desk").Bar.Value = 50);
        // The stand-in stores the value a moment before the program takes it as the screen's.
        Stand.WaitFor(() => run.Ui(() => run.Form.Mons[0].Raw) == 50);
        Assert.Equal(new[] { 50, 32, 20 }, run.Screens.Raw);
        Assert.Equal("37%", run.PercentText("☀ ぜんぶいっしょに"));

        // 50, 40 and 20 each move up by 20; the read-only screen refuses.
        run.Ui(() => Stand.RowOf(run.Form, "☀ ぜんぶいっしょに").Bar.Value = 57);
        Stand.WaitFor(() => run.PercentText("🖥 Old") == "×" && run.Screens.Raw[1] == 48);
        Assert.Equal(new[] { 70, 48, 20 }, run.Screens.Raw);

        run.Preset("100%");
        Stand.WaitFor(() => run.PercentText("🖥 Old") == "×" && run.Screens.Raw[1] == 80);
        Assert.Equal(new[] { 100, 80, 20 }, run.Screens.Raw);

        run.Screens.Write();
        run.Ui(run.Form.Reload);
        Assert.True(run.Ui(() => Stand.Controls(run.Form).Any(c => c.Text.StartsWith("明るさを変えられるモニターが見つかりません"))));
    }

    [Fact]
    public void HotkeysStepEveryScreenFromTheAverageAndTheOsdSaysSo() {
        Func<string> osd = () => run.Ui(() => Application.OpenForms.OfType<Osd>().Select(o => o.Controls[0].Text).FirstOrDefault());
        // A hidden panel rereads the screens at each key.
        run.Ui(run.Form.Toggle);
        run.Screens.Write("Desk\tddc\t0\t100\t70", "Side\tvcp\t0\t100\t24");
        Key("ctrl+alt+Prior");
        Stand.WaitFor(() => run.Screens.Raw.SequenceEqual(new[] { 50, 50 }) && osd() == "☀ 50%");
        Key("ctrl+alt+Next");
        Stand.WaitFor(() => run.Screens.Raw.SequenceEqual(new[] { 40, 40 }) && osd() == "☀ 40%");

        run.Screens.Write();
        Key("ctrl+alt+Prior");
        Stand.WaitFor(() => osd() == "モニターが見つかりません");
    }

    [Fact]
    public void TrayOpensThePanelShowsThePercentsAndSetsTheStartAtLogin() {
        run.Screens.Write("Desk\tddc\t0\t100\t70", "Side\tvcp\t0\t100\t24");
        // The panel ignores an open within 250 ms of hiding.
        Thread.Sleep(300);
        run.Click("☀ 開く");
        Assert.True(run.Ui(() => run.Form.Visible));
        run.Preset("60%");
        Stand.WaitFor(() => run.Ui(() => run.Tray.Text) == "ネコ明るさ 60% / 60%");

        Func<object> runValue = () => Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run").GetValue("GarraDex");
        run.Click("Windowsの起動時に開く");
        Assert.Equal("\"" + Application.ExecutablePath + "\" --tray", runValue());
        run.Click("Windowsの起動時に開く");
        Assert.Null(runValue());
    }

    [Fact]
    public void ExitFromTheTrayMenuEndsTheProgram() {
        run.Click("終わる");
        Assert.True(run.Thread.Join(5000));
        Assert.Null(run.Failure);
    }
}

public class TrayStartTests {
    [Fact]
    public void TrayStartSetsTheScreensButShowsNoPanel() {
        using (Screens screens = new Screens("Tray Desk\tddc\t0\t100\t70")) {
            Settings.Save(true, 25, Stand.Hm(-60), Stand.Hm(60));
            using (Process p = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(Logic).Assembly.Location + "\" --tray") { UseShellExecute = false })) {
                try {
                    // The night window shows that it has started; the panel would follow at once.
                    Stand.WaitFor(() => screens.Raw[0] == 25);
                    Thread.Sleep(1500);
                    Assert.False(p.HasExited);
                    // The panel's row for the screen is an X window of that name.
                    Assert.NotEqual(0, Stand.Run("xdotool", "search --onlyvisible --name \"Tray Desk\""));
                } finally {
                    p.Kill();
                }
            }
        }
    }
}

}
