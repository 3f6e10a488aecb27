using System;

namespace Weltezo.Branolia.UsbExpert.Midi
{
    /// <summary>
    /// Interprets received MIDI timecode into frames and times.
    /// </summary>
    public class MidiTimecodeReader
    {
        /// <summary>
        /// Fired when current time is updated.
        /// </summary>
        public event EventHandler TimeChanged;

        /// <summary>
        /// Holds the last fully assembled time; it changes only when a whole run of quarter frames
        /// completes or a full-frame message arrives.
        /// </summary>
        private MidiTime _currentTime;

        /// <summary>
        /// Gets the current timecode.
        /// </summary>
        /// <value>
        /// The current time.
        /// </value>
        public MidiTime CurrentTime
        {
            get { return _currentTime; }
            protected set
            {
                // The reference is stored as is, so a later change to the assigned MidiTime object
                // is seen through CurrentTime without raising TimeChanged.
                _currentTime = value;

                if (TimeChanged != null)
                    TimeChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Time being built up nibble by nibble from quarter frames; it becomes CurrentTime only at
        /// the end of a run.
        /// </summary>
        private MidiTime _incTime = new MidiTime();

        public MidiQuarterFrameTypes FrameCount { get; protected set; }

        public bool Reverse { get; private set; }

        private MidiQuarterFrameTypes _prevFrame;

        /// <summary>
        /// Reads the quarter frame.
        /// After a 0-7 or 7-0 run the quarter frame number will increment or decrement automatically so that next call
        /// to this function will expect the next sequential quarter frame to be received.
        /// </summary>
        /// <param name="frame">The data byte.</param>
        public void ReadQuarterFrame(byte frame)
        {
            // The high nibble of the data byte is the quarter-frame piece number and the low
            // nibble is its value; e.g. 0x35 is piece 3 with value 5.
            var frameType = (MidiQuarterFrameTypes)(frame >> 4);
            var byteData = (byte)(frame & 0xf);

            // A forward run counts up to 8 and a reverse run counts down to -1, so either value
            // means all eight pieces have been received.
            if ((int)FrameCount == 8 || (int)FrameCount == -1)
            {
                // End of run, update time, start new time and reset counts
                CurrentTime = _incTime;
                _incTime = new MidiTime();
                // A reverse run starts at HourHigh and counts down, while a forward run starts at
                // zero and counts up.
                FrameCount = Reverse ? MidiQuarterFrameTypes.HourHigh : 0;
            }

            switch(frameType)
            {
                case MidiQuarterFrameTypes.FrameLow:
                    // Each low piece replaces bits 0-3 and keeps bits 4-7, so the low and high
                    // pieces may arrive in either order.
                    _incTime.SetFramesAbsolute((_incTime.Frames & 0xf0) | (byteData & 0xf));
                    break;

                case MidiQuarterFrameTypes.FrameHigh:
                    _incTime.SetFramesAbsolute((_incTime.Frames & 0x0f) | byteData<<4);
                    break;

                case MidiQuarterFrameTypes.SecondLow:
                    _incTime.Seconds = (_incTime.Seconds & 0xf0) | (byteData & 0xf);
                    break;

                case MidiQuarterFrameTypes.SecondHigh:
                    _incTime.Seconds = (_incTime.Seconds & 0x0f) | byteData<<4;
                    break;

                case MidiQuarterFrameTypes.MinuteLow:
                    _incTime.Minutes = (_incTime.Minutes & 0xf0) | (byteData & 0xf);
                    break;

                case MidiQuarterFrameTypes.MinuteHigh:
                    _incTime.Minutes = (_incTime.Minutes & 0x0f) | byteData<<4;
                    break;

                case MidiQuarterFrameTypes.HourLow:
                    _incTime.Hours = (_incTime.Hours & 0xf0) | (byteData & 0xf);
                    break;

                case MidiQuarterFrameTypes.HourHigh:
                    // Only bit 0 of the HourHigh nibble belongs to the hour; bits 1-2 hold the
                    // frame rate index. For example, a nibble of 0x7 gives hour bit 16 and rate
                    // index 3.
                    _incTime.Hours = (_incTime.Hours & 0x0f) | ((byteData & 0x01)<<4);
                    _incTime.FrameRateIndex = (byte)((byteData >> 1) & 0x03);
                    break;

                default:
                    break;
            }

            // A piece that is out of sequence restarts the count. The direction is taken from the
            // previous piece: a drop from HourHigh counts as a forward wrap, not a reversal, and a
            // rise from FrameLow to HourHigh as a reverse wrap.
            if((byte)frameType != (byte)FrameCount)
            {
                Reverse = (_prevFrame > frameType && _prevFrame != MidiQuarterFrameTypes.HourHigh)
                    || (_prevFrame == MidiQuarterFrameTypes.FrameLow && frameType == MidiQuarterFrameTypes.HourHigh);
                FrameCount = Reverse ? MidiQuarterFrameTypes.HourHigh : 0;
            }

            if(Reverse)
                FrameCount--;
            else
                FrameCount++;

            // This is compared against the next piece to find out whether playback is running
            // backwards.
            _prevFrame = frameType;
        }

        public const int FullFrameMessageLength = 8;

        /// <summary>
        /// Expects at least 8 bytes, because index 7 holds frames. Byte 4 packs the rate index into
        /// bits 5-6 and the hour into bits 0-4.
        /// </summary>
        public void ReadFullFrame(byte[] frame)
        {
            var nfTime = new MidiTime();

            nfTime.FrameRateIndex = (byte)((frame[4] >> 5) & 0x03);
            nfTime.Hours = frame[4] & 0x1f;
            nfTime.Minutes = frame[5];
            nfTime.Seconds = frame[6];
            nfTime.SetFramesAbsolute(frame[7]);

            CurrentTime = nfTime;
        }
    }
}
