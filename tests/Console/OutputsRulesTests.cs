/*
 * Drives four kinds of object through public members only: MidiTime values come from the Time
 * helper and are changed through Frames and FrameRateIndex, and TimecodeTrigger goes out through
 * ToString and back through Parse. Play starts a MidiTimecodeGenerator, collects each reported
 * time under a lock and polls until a condition holds. DmxViewUniverse is written per port and
 * read back. The generator tests wait on real time and give up after ten seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UsbExpertConsole;
using Weltezo.Branolia.UsbExpert.Midi;
using Weltezo.UsbExpert;
using Xunit;

namespace Weltezo.Tests.UsbConsole
{
    /// <summary>
    /// The rules under the console's MIDI, timecode and DMX tabs: MIDI time arithmetic
    /// and parsing, timecode triggers (as saved, and as the generator plays them), the DMX view's
    /// channel ranges.
    /// </summary>
    public class OutputsRulesTests
    {
        /// <summary>
        /// A failed parse fails the test with the text as its message, so callers only ever get a
        /// parsed value.
        /// </summary>
        private static MidiTime Time(string text)
        {
            MidiTime time;
            Assert.True(MidiTime.TryParse(text, out time), text);
            return time;
        }

        [Fact]
        public void MidiTimeCarriesFramesIntoSecondsMinutesAndHoursAtItsFrameRate()
        {
            // At the rate a freshly parsed time has, 24 is the last frame of a second: 24 + 1
            // carries into the seconds, and 59 + 1 carries into the minutes.
            MidiTime time = Time("00:00:59:24");
            time.Frames += 1;
            Assert.Equal("00:01:00:00", time.ToString());

            // Hours wrap rather than grow: two frames past 23:59:59:24 roll the whole time over to
            // 00:00:00:01.
            time = Time("23:59:59:24");
            time.Frames += 2;
            Assert.Equal("00:00:00:01", time.ToString());

            // At 30 frames a second frame 29 is still in the same second; ticks count frames at the rate.
            time = Time("01:00:00:29");
            // Index 3 selects 30 frames a second; the frame 29 parsed earlier is kept and now
            // means 29/30 of a second.
            time.FrameRateIndex = 3;
            // Worked: 29 * 10,000,000 / 30 = 9,666,666 ticks after long division, so TotalTicks
            // must round the frame part down the same way.
            Assert.Equal(3600 * TimeSpan.TicksPerSecond + 29 * TimeSpan.TicksPerSecond / 30, time.TotalTicks);
            time.Frames += 1;
            Assert.Equal("01:00:01:00", time.ToString());
            Assert.Equal(30, time.FrameRate);
        }

        [Fact]
        public void MidiTimeParsesFourNumbersAndOrdersInfiniteLast()
        {
            Assert.Equal("01:02:03:04", Time(" 1:2:3:4 ").ToString());
            MidiTime time;
            // Infinite's own text does not parse, so Infinite cannot be read back from text
            // through TryParse.
            Assert.False(MidiTime.TryParse("01:02:03", out time));
            Assert.False(MidiTime.TryParse("01:02:03:xx", out time));
            Assert.False(MidiTime.TryParse(null, out time));
            Assert.False(MidiTime.TryParse(MidiTime.Infinite.ToString(), out time));

            Assert.True(Time("00:00:10:01") > Time("00:00:10:00"));
            Assert.True(Time("00:01:00:00") > Time("00:00:59:24"));
            Assert.True(MidiTime.Infinite > Time("23:59:59:29"));
            Assert.False(Time("23:59:59:29") > MidiTime.Infinite);
            Assert.True(MidiTime.Infinite == MidiTime.Infinite);
        }

        [Fact]
        public void TimecodeTriggerComesBackFromItsTextWithItsLoopAndBadTextGivesTheDefaults()
        {
            var trigger = new TimecodeTrigger { Legend = "Intro", StartTime = Time("00:00:10:00"), StopTime = Time("00:00:11:00"), Loop = true };
            TimecodeTrigger back = TimecodeTrigger.Parse(trigger.ToString());
            Assert.Equal(new object[] { "Intro", "00:00:10:00", "00:00:11:00", true }, new object[] { back.Legend, back.StartTime.ToString(), back.StopTime.ToString(), back.Loop });

            // No stop time: the stop stays infinite.
            back = TimecodeTrigger.Parse(new TimecodeTrigger { Legend = "Open", StartTime = Time("00:01:00:00") }.ToString());
            Assert.True(back.StopTime.IsInfinite());
            Assert.False(back.Loop);

            // A legend that holds the semicolon separator shifts every field after it, so it falls
            // back to the defaults just as the empty and unreadable texts do.
            foreach (string bad in new[] { "", "Intro", "In;tro;00:00:10:00;00:00:11:00;True", "Intro;xx;yy" })
            {
                back = TimecodeTrigger.Parse(bad);
                Assert.Equal("00:00:00:00", back.StartTime.ToString());
                Assert.True(back.StopTime.IsInfinite());
                Assert.False(back.Loop);
            }
        }

        /// <summary>Runs a generator over a trigger and collects the times it reports.</summary>
        private static List<MidiTime> Play(MidiTimecodeGenerator generator, string start, string stop, bool loop, Func<List<MidiTime>, bool> until)
        {
            var times = new List<MidiTime>();
            generator.StartTime = Time(start);
            generator.StopTime = Time(stop);
            generator.Loop = loop;
            generator.TimeChanged += (sender, e) => { lock (times) times.Add(generator.CurrentTime); };
            generator.Start();
            DateTime end = DateTime.UtcNow.AddSeconds(10);
            while (true)
            {
                lock (times)
                    if (until(times))
                        return times.ToList();
                Assert.True(DateTime.UtcNow < end, "The generator did not reach the state awaited");
                Thread.Sleep(20);
            }
        }

        [Fact]
        public void GeneratorStopsAtTheTriggersStopTimeOrLoopsBackToItsStart()
        {
            using (var generator = new MidiTimecodeGenerator())
            {
                // 5 frames at 25 frames a second: stopped and holding the stop time within a second.
                Play(generator, "00:00:10:00", "00:00:10:05", false, times => !generator.Running);
                // The pause lets any frame reported after stopping reach CurrentTime before it is
                // checked, so a generator that overshoots its stop fails here.
                Thread.Sleep(100);
                Assert.Equal("00:00:10:05", generator.CurrentTime.ToString());
            }

            using (var generator = new MidiTimecodeGenerator())
            {
                // Looping: back at the start after the stop time, never past it, still running.
                List<MidiTime> times = Play(generator, "00:00:20:00", "00:00:20:05", true, seen => seen.Count(t => t.ToString() == "00:00:20:00") > 2);
                Assert.True(generator.Running);
                Assert.All(times, t => Assert.InRange(t.ToString(), "00:00:20:00", "00:00:20:05"));
            }
        }

        [Fact]
        public void DmxViewKeepsEachPortsLevelsFromTheOneBasedStartAndClipsAtChannel512()
        {
            var universe = new DmxViewUniverse(2);
            // The start channel is one-based, so start 3 puts 11, 22 and 33 at indices 2 to 4.
            universe.SetDmx(2, 3, new byte[] { 11, 22, 33 });
            // Start 510 fills channels 510 to 512, at indices 509 to 511. Levels 4 and 5 fall past
            // channel 512 and are dropped, so the array stays 512 long.
            universe.SetDmx(1, 510, new byte[] { 1, 2, 3, 4, 5 });
            universe.SetDmx(4, 1, new byte[] { 9 });

            // Ports come back in ascending order, not in write order (2, 1, 4), and port 3 is
            // absent because it was never written.
            Assert.Equal(new[] { 1, 2, 4 }, universe.Ports);
            Assert.Equal(new byte[] { 0, 0, 11, 22, 33, 0 }, universe.GetDmx(2).Take(6));
            Assert.Equal(new byte[] { 0, 1, 2, 3 }, universe.GetDmx(1).Skip(508));
            Assert.Equal(512, universe.GetDmx(1).Length);
            Assert.Equal(9, universe.GetDmx(4)[0]);
            Assert.Equal(new byte[512], universe.GetDmx(3));
        }
    }
}
