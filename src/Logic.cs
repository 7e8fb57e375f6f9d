/*
 * Integer helpers for brightness and scheduling: converting between a monitor's raw range and
 * 0–100 percent, stepping and averaging percents, and minute-of-day arithmetic for a daily window
 * that may wrap past midnight.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarraDex {

static class Logic {
    /// <summary>
    /// Rounds half away from zero, then clamps: raw 25 in 0–50 gives 50. An empty or inverted range
    /// gives 0.
    /// </summary>
    public static int ToPercent(int raw, int min, int max) {
        if (max <= min) return 0;
        return Clamp((int)Math.Round((raw - min) * 100d / (max - min), MidpointRounding.AwayFromZero), 0, 100);
    }

    /// <summary>
    /// Inverse of ToPercent after clamping the percent: 50 in 0–75 gives 37.5, which rounds to 38.
    /// </summary>
    public static int ToRaw(int percent, int min, int max) {
        if (max <= min) return min;
        return min + (int)Math.Round(Clamp(percent, 0, 100) * (max - min) / 100d, MidpointRounding.AwayFromZero);
    }

    public static int Clamp(int v, int lo, int hi) {
        if (v < lo) return lo;
        if (v > hi) return hi;
        return v;
    }

    /// <summary>
    /// Moves to the next multiple of ten in the direction of dir. Going up, 47 gives 50 and 50
    /// gives 60; going down, both give 40.
    /// </summary>
    public static int Step(int v, int dir) {
        if (dir > 0) return Clamp((v / 10 + 1) * 10, 0, 100);
        return Clamp(v % 10 == 0 ? v - 10 : v / 10 * 10, 0, 100);
    }

    public static int Average(IList<int> vs) {
        if (vs.Count == 0) return 0;
        return (int)Math.Round(vs.Average(), MidpointRounding.AwayFromZero);
    }

    public static List<int> Shift(IList<int> vs, int newAvg) {
        // Every value moves by the same delta, but clamping can leave the new average off target:
        // [20, 90] shifted to 75 becomes [40, 100].
        int delta = newAvg - Average(vs);
        return vs.Select(v => Clamp(v + delta, 0, 100)).ToList();
    }

    /// <summary>
    /// The window is half-open, from inclusive and to exclusive. When from is greater than to it
    /// wraps past midnight, so 22:00–06:00 contains 23:00. Equal ends mean no window.
    /// </summary>
    public static bool InRange(int nowMin, int fromMin, int toMin) {
        if (fromMin == toMin) return false;
        if (fromMin < toMin) return nowMin >= fromMin && nowMin < toMin;
        return nowMin >= fromMin || nowMin < toMin;
    }

    public static int MinutesUntilNext(int nowMin, int fromMin, int toMin) {
        int untilFrom = (fromMin - nowMin + 1440) % 1440;
        int untilTo = (toMin - nowMin + 1440) % 1440;
        // A boundary at the current minute counts as a full day away: with now = from = 1320 and
        // to = 360, the result is 480.
        if (untilFrom == 0) untilFrom = 1440;
        if (untilTo == 0) untilTo = 1440;
        return Math.Min(untilFrom, untilTo);
    }

    public static int ParseHm(string s) {
        string[] parts = (s ?? "").Trim().Replace("：", ":").Split(':');
        int h, m;
        if (parts.Length != 2 || !int.TryParse(parts[0], out h) || !int.TryParse(parts[1], out m)
            || h < 0 || h > 23 || m < 0 || m > 59) {
            return -1;
        }
        return h * 60 + m;
    }

    public static string Hm(int min) {
        return (min / 60).ToString("00") + ":" + (min % 60).ToString("00");
    }
}

}
