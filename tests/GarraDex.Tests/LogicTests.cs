/*
 * Checks the pure helpers that turn values into percents, step and shift brightness, and test
 * times of day against a night window, plus one round trip through the stored settings. Each case
 * feeds fixed numbers, so the expected values below can be traced by hand.
 */
using System.Collections.Generic;
using Xunit;

namespace GarraDex.Tests {

public class LogicTests {
    /// <summary>
    /// Step lands on the next multiple of ten in the given direction, even from one already on a
    /// multiple (50 goes to 40 or 60), and stays put at 0 and 100.
    /// </summary>
    [Fact]
    public void StepGoesToTheNextOrPreviousMultipleOfTenWithinTheEnds() {
        Assert.Equal(50, Logic.Step(47, 1));
        Assert.Equal(40, Logic.Step(47, -1));
        Assert.Equal(40, Logic.Step(50, -1));
        Assert.Equal(60, Logic.Step(50, 1));
        Assert.Equal(100, Logic.Step(100, 1));
        Assert.Equal(0, Logic.Step(0, -1));
    }

    [Fact]
    public void PercentAndRawRoundHalfAwayFromZeroAndStayInRange() {
        // 30 of 0..80 is 37.5%, rounded up to 38; 1 of 0..8 is 12.5%, giving 13.
        Assert.Equal(38, Logic.ToPercent(30, 0, 80));
        Assert.Equal(13, Logic.ToPercent(1, 0, 8));
        Assert.Equal(30, Logic.ToRaw(38, 0, 80));
        Assert.Equal(3, Logic.ToRaw(50, 0, 5));
        // An empty range (10..10) or a reversed one (20..10) gives 0%, and ToRaw then returns the
        // first bound.
        Assert.Equal(0, Logic.ToPercent(10, 10, 10));
        Assert.Equal(0, Logic.ToPercent(15, 20, 10));
        Assert.Equal(20, Logic.ToRaw(50, 20, 10));
        Assert.Equal(100, Logic.ToPercent(120, 0, 100));
        Assert.Equal(0, Logic.ToPercent(-5, 0, 100));
        Assert.Equal(110, Logic.ToRaw(150, 10, 110));
        Assert.Equal(10, Logic.ToRaw(-20, 10, 110));
    }

    [Fact]
    public void ShiftMovesEveryValueByTheSameAmountClampedAtTheEnds() {
        // The expected lists match moving each value by the gap between the second argument and
        // their mean of 50. With 70 that is +20, so 90 becomes 110 and is capped at 100. With 20
        // that is -30, so 10 would go to -20 and is held at 0.
        Assert.Equal(new List<int> { 30, 70, 100 }, Logic.Shift(new List<int> { 10, 50, 90 }, 70));
        Assert.Equal(new List<int> { 0, 20, 60 }, Logic.Shift(new List<int> { 10, 50, 90 }, 20));
    }

    [Fact]
    public void InRangeIsHalfOpenAndWrapsMidnight() {
        // A window from 22:00 to 06:00 crosses midnight. The start counts as inside and the end as
        // outside, and equal ends make an empty window.
        int from = 22 * 60, to = 6 * 60;
        Assert.True(Logic.InRange(23 * 60 + 30, from, to));
        Assert.True(Logic.InRange(5 * 60 + 59, from, to));
        Assert.True(Logic.InRange(from, from, to));
        Assert.False(Logic.InRange(to, from, to));
        Assert.False(Logic.InRange(21 * 60 + 59, from, to));
        Assert.True(Logic.InRange(12 * 60, 8 * 60, 17 * 60));
        Assert.False(Logic.InRange(17 * 60, 8 * 60, 17 * 60));
        Assert.False(Logic.InRange(from, from, from));
    }

    [Fact]
    public void MinutesUntilNextCountsABoundaryStoodOnAsAFullDay() {
        int from = 22 * 60, to = 6 * 60;
        // At 21:58 the start is 2 minutes ahead. At 23:00 the end is 7 hours ahead. Standing on
        // 22:00, that boundary is a day away, so the end at 8 hours is nearer.
        Assert.Equal(2, Logic.MinutesUntilNext(21 * 60 + 58, from, to));
        Assert.Equal(7 * 60, Logic.MinutesUntilNext(23 * 60, from, to));
        Assert.Equal(8 * 60, Logic.MinutesUntilNext(from, from, to));
        Assert.Equal(1440, Logic.MinutesUntilNext(from, from, from));
    }

    [Fact]
    public void ParseHmTakesHoursAndMinutesWithEitherColon() {
        Assert.Equal(7 * 60 + 5, Logic.ParseHm("7:05"));
        // A full-width colon is accepted like the ASCII one.
        Assert.Equal(21 * 60 + 30, Logic.ParseHm("21：30"));
        Assert.Equal(6 * 60, Logic.ParseHm(" 06:00 "));
        // Out-of-range parts, a missing or extra colon, non-digits, empty and null all give -1.
        foreach (string bad in new[] { "24:00", "12:60", "-1:00", "1230", "a:b", "1:2:3", "", null }) {
            Assert.Equal(-1, Logic.ParseHm(bad));
        }
    }

    [Fact]
    public void SettingsSaveStoresTheDefaultTimeInPlaceOfARejectedOne() {
        try {
            // "25:00" is rejected and "22:00" is stored in its place; "x" later gives "06:00".
            Settings.Save(true, 25, "25:00", "7:30");
            Settings.St st = Settings.Load();
            Assert.True(st.On);
            Assert.Equal(25, st.Val);
            Assert.Equal("22:00", st.From);
            Assert.Equal("7:30", st.To);
            Settings.Save(false, 40, "21:00", "x");
            Assert.Equal("21:00", Settings.Load().From);
            Assert.Equal("06:00", Settings.Load().To);
        } finally {
            // Deletes the stored settings so the next test starts without them.
            Stand.ClearSettings();
        }
    }
}

}
