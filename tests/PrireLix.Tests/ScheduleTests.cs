/*
 * Checks Entry.Due and Entry.NextRun at fixed UTC times. Due returns the slot as yyyy-MM-dd text
 * when a run should start and an empty string otherwise, and NextRun gives the next start or null.
 * The cases cover an overnight window, month-end clamping, catch-up, retry slots, Manual entries
 * and ValidatePolicy rejections.
 */
using System;
using Xunit;

namespace PrireLix.Tests
{
    public class ScheduleTests
    {
        [Fact]
        public void OvernightWindowKeepsTheStartDayUntilItCloses()
        {
            // The window runs from 23:00 to 03:00. Two hours after the start the slot still
            // carries the start day, four hours after it the window is closed, and the next run
            // falls one week later.
            var window = new Entry { Frequency = "Weekly", Weekdays = 2, Time = "23:00", WindowEnd = "03:00" };
            var monday = new DateTime(2026, 3, 9, 23, 0, 0, DateTimeKind.Utc);
            Assert.Equal("2026-03-09", window.Due(monday.AddHours(2)));
            Assert.Equal("", window.Due(monday.AddHours(4)));
            Assert.Equal(monday.AddDays(7), window.NextRun(monday.AddHours(13)));
        }

        [Fact]
        public void MonthEndClampsAndCatchUpDecidesLateStarts()
        {
            // MonthDay 31 in a 28-day month runs on the last day. Without catch-up a start 30
            // seconds late still counts but one minute late does not, and NextRun moves to day 31
            // of the next month. With catch-up a start three days late returns the missed slot
            // until ScheduledSlot records it.
            var monthly = new Entry { Frequency = "Monthly", MonthDay = 31, Time = "23:00", CatchUp = false };
            var end = new DateTime(2026, 2, 28, 23, 0, 0, DateTimeKind.Utc);
            Assert.Equal("2026-02-28", monthly.Due(end.AddSeconds(30)));
            Assert.Equal("", monthly.Due(end.AddMinutes(1)));
            Assert.Equal(new DateTime(2026, 3, 31, 23, 0, 0, DateTimeKind.Utc), monthly.NextRun(end.AddMinutes(1)));
            monthly.CatchUp = true;
            Assert.Equal("2026-02-28", monthly.Due(end.AddDays(3)));
            monthly.ScheduledSlot = "2026-02-28";
            Assert.Equal("", monthly.Due(end.AddDays(3)));
        }

        [Fact]
        public void RetryBelongsToItsSlotAndManualNeverRuns()
        {
            // The slot is already recorded, but a pending retry at 02:15 makes it due again at
            // 02:20. Before that time NextRun returns the retry time.
            var daily = new Entry { Time = "02:00", ScheduledSlot = "2026-03-10", RetryAt = new DateTime(2026, 3, 10, 2, 15, 0, DateTimeKind.Utc).Ticks };
            Assert.Equal("2026-03-10", daily.Due(new DateTime(2026, 3, 10, 2, 20, 0, DateTimeKind.Utc)));
            Assert.Equal(new DateTime(2026, 3, 10, 2, 15, 0, DateTimeKind.Utc), daily.NextRun(new DateTime(2026, 3, 10, 2, 10, 0, DateTimeKind.Utc)));
            var manual = new Entry { Frequency = "Manual" };
            Assert.Null(manual.NextRun(DateTime.UtcNow)); Assert.Equal("", manual.Due(DateTime.UtcNow));
            // Weekly with no weekdays selected is rejected, and so is a window end on otherwise
            // default fields.
            Assert.Throws<ArgumentException>(() => new Entry { Frequency = "Weekly", Weekdays = 0 }.ValidatePolicy());
            Assert.Throws<ArgumentException>(() => new Entry { WindowEnd = "02:00" }.ValidatePolicy());
        }
    }
}
