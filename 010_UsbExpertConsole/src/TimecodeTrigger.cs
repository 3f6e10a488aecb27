/*
 * Describes a timed trigger with a legend, a start and stop MidiTime and a loop flag, and converts
 * it to and from a semicolon-separated line. ToString writes the four fields in the same order
 * that Parse reads them back, so the text form of a trigger is legend, start, stop, then loop.
 */
using System;

using Weltezo.Branolia.UsbExpert.Midi;

namespace UsbExpertConsole
{
    public class TimecodeTrigger
    {
        private string legend = "{no legend}";
        private bool loop = false;
        private MidiTime startTime = MidiTime.Zero;
        private MidiTime stopTime = MidiTime.Infinite;

        public string Legend
        {
            get { return legend; }
            set { legend = value; }
        }

        public bool Loop
        {
            get { return loop; }
            set { loop = value; }
        }

        public MidiTime StartTime
        {
            get { return startTime; }
            set { startTime = value; }
        }

        public MidiTime StopTime
        {
            get { return stopTime; }
            set { stopTime = value; }
        }

        public override string ToString()
        {
            // Loop prints as bool.TrueString or bool.FalseString, the form Parse compares against,
            // e.g. "Intro;<start>;<stop>;True".
            return string.Format( "{0};{1};{2};{3}", Legend, StartTime.ToString(), StopTime.ToString(), Loop );
        }

        /// <summary>
        /// Never throws on bad text: anything other than three fields (four with Loop) yields the
        /// defaults, and each time that fails to parse keeps its default, Zero start or Infinite stop.
        /// </summary>
        public static TimecodeTrigger Parse( string value )
        {
            TimecodeTrigger ttrig = new TimecodeTrigger();
            string[] values = value.Split( ';' );
            if ( values.Length == 3 || values.Length == 4 )
            {
                ttrig.Legend = values[0];
                // The comparison is exact and case-sensitive, so only a fourth field equal to
                // bool.TrueString sets Loop; "true" or a missing fourth field leaves it false.
                ttrig.Loop = values.Length == 4 && values[3] == bool.TrueString;

                MidiTime mt;
                if ( MidiTime.TryParse( values[1], out mt ) )
                {
                    ttrig.StartTime = mt;
                }
                if ( MidiTime.TryParse( values[2], out mt ) )
                {
                    ttrig.StopTime = mt;
                }
            }

            return ttrig;
        }
    }
}
