using System;
using Weltezo.Branolia.UsbExpert;

namespace UsbExpertConsole.Test
{
    /// <summary>
    /// The outcome of one test vector step: what was expected, whether it came, and the panel
    /// event that matched it (Result, null when the step timed out).
    /// </summary>
    public class VectorResult
    {
        public int StepNumber { get; set; }

        public TestBenchStatus State { get; set; }

        public int PanelId { get; set; }

        public int ItemId { get; set; }

        public string ItemName { get; set; }

        public int Value { get; set; }

        public UsbPanelItem Result { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        public TimeSpan Duration
        {
            get { return EndTime - StartTime; }
        }

        /// <summary>
        /// The panel's own time stamp of the matching event.
        /// </summary>
        public double TimeStamp { get; set; }
    }
}
