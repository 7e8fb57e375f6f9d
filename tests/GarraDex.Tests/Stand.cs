using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The tests share one screens file, the settings and the stand-in's hotkeys, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarraDex.Tests {

/// <summary>
/// A screens file for the stand-in library in stubs/, named by GARRADEX_SCREENS for this process and
/// the programs it starts. Dispose also drops the program's settings.
/// </summary>
sealed class Screens : IDisposable {
    public readonly string Path = System.IO.Path.GetTempFileName();

    public Screens(params string[] lines) {
        Write(lines);
        Environment.SetEnvironmentVariable("GARRADEX_SCREENS", Path);
    }

    public void Write(params string[] lines) {
        File.WriteAllLines(Path, lines);
    }

    /// <summary>Each screen's current value, as the stand-in stored it.</summary>
    public int[] Raw {
        get { return File.ReadAllLines(Path).Select(l => int.Parse(l.Split('\t')[4])).ToArray(); }
    }

    public void Dispose() {
        File.Delete(Path);
        Stand.ClearSettings();
    }
}

static class Stand {
    /// <summary>The time of day some minutes from now, as the settings hold it.</summary>
    public static string Hm(int minutesFromNow) {
        return Logic.Hm((DateTime.Now.Hour * 60 + DateTime.Now.Minute + minutesFromNow + 1440) % 1440);
    }

    public static void ClearSettings() {
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\SolsavikTools", false);
    }

    /// <summary>Waits until the condition holds, for at most five seconds.</summary>
    public static void WaitFor(Func<bool> done) {
        for (Stopwatch w = Stopwatch.StartNew(); !done(); Thread.Sleep(20)) {
            Assert.True(w.ElapsedMilliseconds < 5000, "timed out");
        }
    }

    public static IEnumerable<Control> Controls(Control parent) {
        foreach (Control c in parent.Controls) {
            yield return c;
            foreach (Control inner in Controls(c)) yield return inner;
        }
    }

    public static Row RowOf(Form form, string name) {
        return Controls(form).OfType<Row>().Single(r => r.Controls[0].Text == name);
    }

    /// <summary>The percent label at the right of a row.</summary>
    public static string PercentText(Row row) {
        return row.Controls[2].Text;
    }

    public static int Run(string file, string args) {
        using (Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false })) {
            p.WaitForExit();
            return p.ExitCode;
        }
    }
}

}
