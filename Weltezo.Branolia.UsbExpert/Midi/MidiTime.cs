/*
 * Holds a MIDI timecode as separate hour, minute, second and frame fields, plus a frame rate index
 * and an infinite flag, all serialised as data members. The index picks both the nominal rate that
 * FrameRate reports and the frames per second used when carrying frames and converting to ticks.
 * Comparison looks only at the time fields, equality also needs the same rate index, and the
 * infinite flag overrides both. Set the rate before assigning Frames, since the carry uses the
 * current rate.
 */
using System;
using System.Runtime.Serialization;

namespace Weltezo.Branolia.UsbExpert.Midi
{
    /// <summary>
    /// A MIDI timecode: hours, minutes, seconds, frames and the frame rate index of the MIDI
    /// timecode messages (0 = 24, 1 = 25, 2 = 29.97 drop frame, 3 = 30 fps).
    /// </summary>
    [DataContract]
    public class MidiTime
    {
        /// <summary>
        /// frameRates gives the number FrameRate shows. framesPerSecond gives the count used for
        /// arithmetic, which is 30 for the drop-frame index 2.
        /// </summary>
        private static readonly int[] frameRates = { 24, 25, 29, 30 };
        private static readonly int[] framesPerSecond = { 24, 25, 30, 30 };

        [DataMember] private int hours;
        [DataMember] private int minutes;
        [DataMember] private int seconds;
        [DataMember] private int frames;
        [DataMember] private int frameRateIndex;
        [DataMember] private bool infinite;

        public MidiTime()
        {
            // Index 1 makes a new time 25 fps.
            frameRateIndex = 1;
        }

        public MidiTime(MidiTime value)
        {
            hours = value.hours;
            minutes = value.minutes;
            seconds = value.seconds;
            frames = value.frames;
            frameRateIndex = value.frameRateIndex;
            infinite = value.infinite;
        }

        /// <summary>
        /// A new 00:00:00:00.
        /// </summary>
        public static MidiTime Zero
        {
            get { return new MidiTime(); }
        }

        /// <summary>
        /// A new time later than any other, meaning "no end".
        /// </summary>
        public static MidiTime Infinite
        {
            // Only the flag is set and the time fields stay zero, so a later Hours or Frames
            // assignment does not clear it.
            get { return new MidiTime() { infinite = true }; }
        }

        public bool IsInfinite()
        {
            return infinite;
        }

        public int Hours
        {
            get { return hours; }
            set { hours = value; }
        }

        public int Minutes
        {
            get { return minutes; }
            set { minutes = value; }
        }

        public int Seconds
        {
            get { return seconds; }
            set { seconds = value; }
        }

        /// <summary>
        /// Frames past the frame rate carry into seconds, minutes and hours (hours wrap at 24).
        /// </summary>
        public int Frames
        {
            get { return frames; }
            // The new value replaces the current frames, is added to the time as a frame count,
            // and is then split back out. At 25 fps, 00:00:59 with Frames set to 30 gives 1475 +
            // 30 = 1505 frames, so 00:01:00:05. 23:59:59 with 25 frames wraps to 00:00:00:00.
            set
            {
                int fps = framesPerSecond[frameRateIndex];
                long total = ((((long)hours * 60 + minutes) * 60 + seconds) * fps) + value;
                frames = (int)(total % fps);
                total /= fps;
                seconds = (int)(total % 60);
                total /= 60;
                minutes = (int)(total % 60);
                hours = (int)((total / 60) % 24);
            }
        }

        /// <summary>
        /// Sets the frame count as it is, without carrying.
        /// </summary>
        public void SetFramesAbsolute(int value)
        {
            frames = value;
        }

        public int FrameRateIndex
        {
            get { return frameRateIndex; }
            // The mask keeps the index inside the four-entry rate tables; 5 becomes 1.
            set { frameRateIndex = value & 0x03; }
        }

        /// <summary>
        /// Frames per second: 24, 25, 29 (29.97 drop frame) or 30.
        /// </summary>
        public int FrameRate
        {
            get { return frameRates[frameRateIndex]; }
            // An exact 24, 25, 29 or 30 selects its own index. Anything else snaps to 24 fps below
            // 25 and to 30 fps from 25 up, so 20 gives index 0 and 60 gives index 3.
            set
            {
                int index = Array.IndexOf(frameRates, value);
                frameRateIndex = index < 0 ? (value < 25 ? 0 : 3) : index;
            }
        }

        public bool DropFrame
        {
            get { return frameRateIndex == 2; }
        }

        /// <summary>
        /// The time as DateTime ticks (100 ns).
        /// </summary>
        public long TotalTicks
        {
            get
            {
                if (infinite)
                {
                    return long.MaxValue;
                }
                long wholeSeconds = ((long)hours * 60 + minutes) * 60 + seconds;
                // Frames become a fraction of a second by integer division: 12 frames at 25 fps
                // add 12 × 10,000,000 / 25 = 4,800,000 ticks.
                return wholeSeconds * TimeSpan.TicksPerSecond + frames * TimeSpan.TicksPerSecond / framesPerSecond[frameRateIndex];
            }
        }

        public override string ToString()
        {
            if (infinite)
            {
                return "--:--:--:--";
            }
            return string.Format("{0:00}:{1:00}:{2:00}:{3:00}", hours, minutes, seconds, frames);
        }

        /// <summary>
        /// Reads "hh:mm:ss:ff"; false when the text is not four numbers.
        /// </summary>
        public static bool TryParse(string text, out MidiTime value)
        {
            value = null;
            if (text == null)
            {
                return false;
            }

            // Colon, semicolon and dot all separate fields. The parsed time keeps the default 25
            // fps index and sets frames without carrying or range checks.
            string[] parts = text.Trim().Split(':', ';', '.');
            int h, m, s, f;
            if (parts.Length != 4 || !int.TryParse(parts[0], out h) || !int.TryParse(parts[1], out m) || !int.TryParse(parts[2], out s) || !int.TryParse(parts[3], out f))
            {
                return false;
            }

            value = new MidiTime() { hours = h, minutes = m, seconds = s, frames = f };
            return true;
        }

        private static int Compare(MidiTime a, MidiTime b)
        {
            // An infinite time is greater than any finite one, and two infinite times compare
            // equal whatever their fields hold.
            if (a.infinite || b.infinite)
            {
                return a.infinite.CompareTo(b.infinite);
            }

            int result = a.hours.CompareTo(b.hours);
            if (result == 0) result = a.minutes.CompareTo(b.minutes);
            if (result == 0) result = a.seconds.CompareTo(b.seconds);
            if (result == 0) result = a.frames.CompareTo(b.frames);
            return result;
        }

        public override bool Equals(object obj)
        {
            var other = obj as MidiTime;
            // Two times with the same fields but different rate indices are not equal, yet neither
            // < nor > holds between them.
            return other != null && Compare(this, other) == 0 && frameRateIndex == other.frameRateIndex;
        }

        public override int GetHashCode()
        {
            return ToString().GetHashCode() ^ frameRateIndex;
        }

        public static bool operator ==(MidiTime a, MidiTime b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
            {
                return false;
            }
            return a.Equals(b);
        }

        public static bool operator !=(MidiTime a, MidiTime b)
        {
            return !(a == b);
        }

        public static bool operator >(MidiTime a, MidiTime b)
        {
            return Compare(a, b) > 0;
        }

        public static bool operator <(MidiTime a, MidiTime b)
        {
            return Compare(a, b) < 0;
        }
    }
}
