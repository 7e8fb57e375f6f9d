/*
 * Runs the program's entry point and its monitor classes against a temporary screens file named by
 * GARRADEX_SCREENS. Each case writes the screens it needs, calls in, then checks the output file
 * or the values written back to the screens file. The monitors each case opens are handed back to
 * Monitors.Release.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace GarraDex.Tests {

public class ScreensTests {
    static readonly MethodInfo Main = typeof(Logic).Assembly.EntryPoint;

    [Fact]
    public void ListWritesALineAScreenAndNumbersSameNames() {
        using (Screens screens = new Screens("Desk\tddc\t0\t100\t70", "Desk\tvcp\t0\t80\t30", "\tddc\t0\t100\t55", "Old\toff\t0\t100\t50")) {
            string outPath = Path.GetTempFileName();
            // "--list" writes one line per screen into the given file. Duplicate names get （1） and
            // （2）, an empty name is shown as ノートPCの画面, and the "off" screen is left out.
            Main.Invoke(null, new object[] { new[] { "--list", outPath } });
            Assert.Equal(new[] {
                "ddc\t\\\\.\\DISPLAY1\tDesk（1）\t0-100\t70\t70%",
                "ddc\t\\\\.\\DISPLAY2\tDesk（2）\t0-80\t30\t38%",
                "ddc\t\\\\.\\DISPLAY3\tノートPCの画面\t0-100\t55\t55%",
            }, File.ReadAllLines(outPath));

            screens.Write();
            Main.Invoke(null, new object[] { new[] { "--list", outPath } });
            // With no screens at all the file holds just "none".
            Assert.Equal(new[] { "none" }, File.ReadAllLines(outPath));
            File.Delete(outPath);
        }
    }

    [Fact]
    public void VcpScreenIsReadAndSetThroughCode0x10WhenTheHighLevelCallsFail() {
        using (Screens screens = new Screens("Side\tvcp\t0\t80\t30")) {
            List<Mon> mons = Monitors.All();
            try {
                Assert.Equal(new[] { 0, 80, 30 }, new[] { mons[0].Min, mons[0].Max, mons[0].Raw });
                // Set takes a percent: 50% of 0..80 stores 40.
                Assert.True(Monitors.Set(mons[0], 50));
                Assert.Equal(40, mons[0].Raw);
                Assert.Equal(new[] { 40 }, screens.Raw);
            } finally {
                Monitors.Release(mons);
            }
        }
    }

    [Fact]
    public void SenderTriesOnceMoreBeforeItReportsAFailure() {
        using (Screens screens = new Screens("Desk\tro\t0\t100\t20")) {
            List<Mon> mons = Monitors.All();
            List<bool> results = new List<bool>();
            // Done may be called from another thread, so the results list is locked, and only
            // calls for this monitor are kept.
            Sender.Done = (m, ok) => { if (m == mons[0]) lock (results) results.Add(ok); };
            Stopwatch watch = Stopwatch.StartNew();
            Sender.Put(mons[0], 60);
            // The first send fails at once; the retry, 150 ms later, finds the screen answering.
            Thread.Sleep(50);
            screens.Write("Desk\tddc\t0\t100\t20");
            Stand.WaitFor(() => { lock (results) return results.Count > 0; });
            Assert.Equal(new[] { true }, results);
            // The single true result, reached no sooner than 150 ms, shows the failed first try
            // was retried rather than reported.
            Assert.True(watch.ElapsedMilliseconds >= 150);
            Assert.Equal(new[] { 60 }, screens.Raw);
            Monitors.Release(mons);
        }
    }
}

}
