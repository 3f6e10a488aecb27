/*
 * Generates MIDI time code as a stream of quarter-frame data bytes, driven by a thread-pool timer.
 * Start arms the timer to tick four times per frame. Each OnTick sends one piece of the current
 * time and cycles through eight pieces, so a full hours:minutes:seconds:frames value takes eight
 * ticks. The clock advances by measured elapsed milliseconds rather than by counting ticks, and
 * only when the frames-low piece comes round. Callers and the timer callback share the current,
 * start and stop times under m_TimeLock. Passing a finite stop time either jumps back to the start
 * time when Loop is set or stops the generator.
 */
using System;
using System.Threading;
using Weltezo.Branolia.UsbExpert.Midi;

namespace Weltezo.UsbExpert
{
    public class MidiTimecodeGenerator : IDisposable
    {
        /// <summary>
        /// Signature for receiving one quarter-frame data byte, which holds the piece number in the
        /// upper bits and a four-bit value in the lower bits.
        /// </summary>
        public delegate void MidiFrameHandler( byte midiByte );

        /// <summary>
        /// The constructor creates this timer paused. Start rearms it, and Stop parks it with
        /// Change(-1, -1).
        /// </summary>
        private Timer m_TimeGenerator = null;

        public event MidiFrameHandler NewMidiFrame;

        /// <summary>
        /// Raised when CurrentTime is assigned a different value, and also from OnTick once every
        /// eight ticks, after the hours-high piece completes a full time value.
        /// </summary>
        public event EventHandler TimeChanged;

        public MidiTimecodeGenerator()
        {
            // The lock object must exist before the CurrentTime assignment below, because that
            // setter locks on it.
            m_TimeLock = new object();

            m_StartTime = MidiTime.Zero;
            m_StopTime = MidiTime.Infinite;
            // This must be set before the timer is built because Period divides by it: at 25 the
            // period is 1000 / 100 = 10 ms.
            m_FrameRate = 25;

            // A due time of Timeout.Infinite keeps the timer from firing until Start calls Change.
            m_TimeGenerator = new Timer( OnTick , null , Timeout.Infinite , Period );
            CurrentTime = new MidiTime( );
        }

		#region Properties

        public MidiTime CurrentTime
        {
            get
            {
				return new MidiTime( m_CurrentTime );
            }
            set
            {
                // Only a different value is stored and announced, so assigning the same time
                // raises no TimeChanged.
                if ( m_CurrentTime != value )
                {
                	lock ( m_TimeLock )
                	{
                		m_CurrentTime = new MidiTime( value );
                	}
                
	                // The lock is already released here, but when OnTick assigns CurrentTime it
	                // still holds m_TimeLock, so in that case handlers run under the lock.
	                if ( TimeChanged != null )
	                {
	                    TimeChanged( this , EventArgs.Empty );
	                }
				}
            }
        }

        public MidiTime StartTime
        {
            get
            {
                return new MidiTime( m_StartTime );
            }
            set
            {
                if ( m_StartTime != value )
                {
                	lock ( m_TimeLock )
                	{
                		m_StartTime = new MidiTime( value );
                	}
                	// Moving the start point also moves the current time to it, which raises
                	// TimeChanged if the two differ.
                	CurrentTime = m_StartTime;
                }
            }
        }

        public MidiTime StopTime
        {
            get
            {
                return new MidiTime( m_StopTime );
            }
            set
            {
                if ( m_StopTime != value )
                {
                	lock ( m_TimeLock )
                	{
                		// Changing the stop point leaves the current time alone; OnTick compares
                		// against the new value on its next tick.
                		m_StopTime = new MidiTime( value );
                	}
                }
            }
        }

        public bool Loop
        {
            get
            {
                return m_Loop;
            }
            set
            {
                m_Loop = value;
            }
        }

        /// <summary>
        /// Frames per second used for timing. Start overwrites it with CurrentTime.FrameRate, and a
        /// value of zero would make Period and OnTick divide by zero.
        /// </summary>
        public int FrameRate
        {
            get
            {
                return m_FrameRate;
            }
            set
            {
                m_FrameRate = value;
            }
        }

        /// <summary>
        /// Timer interval in milliseconds for four ticks per frame, using integer division: 25 fps
        /// gives 10 ms, and 30 fps gives 1000 / 120 = 8 ms.
        /// </summary>
        public int Period
        {
            get
            {
                return 1000 / ( FrameRate * 4 );
            }
        }

        public bool Running
        {
            get
            {
                return m_Running;
            }
            set
            {
                m_Running = value;
            }
        }

        #endregion

        public void Start()
        {
            lock ( m_TimeLock )
            {
                if ( !Running )
                {
                    // Timing follows the frame rate carried by the current time; it is read here,
                    // before Period is used below.
                    FrameRate = CurrentTime.FrameRate;
                    // Clearing both counters makes the first frames-low tick only record a
                    // baseline, instead of advancing by time measured before the start.
                    m_fractionTickCount = 0;
                    m_PartialTickCount = 0;

                    if ( m_TimeGenerator == null )
                    {
                        m_TimeGenerator = new Timer( OnTick , null , Period , Period );
                    }
                    else
                    {
                        // A due time of 0 fires the first tick at once. QuarterFrame is not reset,
                        // so output continues with whichever piece was next when the generator
                        // last stopped.
                        m_TimeGenerator.Change( 0 , Period );
                    }

                    Running = true;
                }
            }
        }

        public void Stop()
        {
            lock ( m_TimeLock )
            {
                Running = false;
                if ( m_TimeGenerator != null )
                {
                    // -1 is Timeout.Infinite for both due time and period, so no further ticks are
                    // scheduled.
                    m_TimeGenerator.Change( -1 , -1 );
                }
            }
        }

        private object m_TimeLock;
        private MidiTime m_CurrentTime;
        private MidiTime m_StartTime;
        private MidiTime m_StopTime;
        private bool m_Loop;
        private int m_FrameRate;

        private bool m_Running;

        /// <summary>
        /// The next piece to send; it advances by one each tick and wraps from HoursHigh back to
        /// FramesLow.
        /// </summary>
        private MidiQuarterFrameTypes m_QuarterFrame;
        /// <summary>
        /// Milliseconds that have been measured but do not yet make a whole frame, carried from one
        /// frames-low tick to the next.
        /// </summary>
        private int m_fractionTickCount;
        /// <summary>
        /// The Environment.TickCount value at the previous frames-low tick; zero means no baseline
        /// has been recorded yet.
        /// </summary>
        private int m_PartialTickCount;

        private MidiQuarterFrameTypes QuarterFrame
        {
            get { return m_QuarterFrame; }
            set { m_QuarterFrame = value; }
        }

        private void OnTick( object sender )
        {
            int nibble = 0;
            byte midiByte = 0;
            bool timeChanged = false;

            lock ( m_TimeLock )
            {
                MidiQuarterFrameTypes quarterFrame = QuarterFrame;

                // The frame rate is applied to the current time on every tick, so a FrameRate
                // change reaches the encoded rate bits without a restart.
                m_CurrentTime.FrameRate = FrameRate;

                if ( quarterFrame == MidiQuarterFrameTypes.FramesLow )
                {
                    int ticks = Environment.TickCount;

                    // The time advances by the whole frames elapsed since the last frames-low
                    // tick. At 25 fps a frame is 40 ms, so if 83 ms passed with nothing carried,
                    // Frames grows by 2 and 3 ms carries over.
                    if ( m_PartialTickCount != 0 )
                    {
                        int iFrameTime = 1000 / FrameRate;
                        m_fractionTickCount += ticks - m_PartialTickCount;
                        m_CurrentTime.Frames += m_fractionTickCount / iFrameTime;
                        m_fractionTickCount = m_fractionTickCount % iFrameTime;
                    }

                    m_PartialTickCount = ticks;
                }

                // Past a finite stop time, the clock either wraps to StartTime or halts and is
                // clamped to the stop time; this tick still sends its piece. Monitor locks are
                // reentrant, so Stop and the setters can lock again on this thread.
                if ( !m_StopTime.IsInfinite( ) && m_CurrentTime > m_StopTime )
                {
                    if ( Loop )
                    {
                        CurrentTime = StartTime;
                    }
                    else
                    {
                        Stop( );
                        CurrentTime = m_StopTime;
                    }
                }

                switch ( quarterFrame )
                {
                    case MidiQuarterFrameTypes.FramesLow:
                        // Low pieces send the bottom four bits of a field, and high pieces send
                        // the bits above them.
                        nibble = m_CurrentTime.Frames & 0x0F;
                        break;
                    case MidiQuarterFrameTypes.FramesHigh:
                        nibble = m_CurrentTime.Frames >> 4;
                        break;
                    case MidiQuarterFrameTypes.SecondsLow:
                        nibble = m_CurrentTime.Seconds & 0x0F;
                        break;
                    case MidiQuarterFrameTypes.SecondsHigh:
                        nibble = m_CurrentTime.Seconds >> 4;
                        break;
                    case MidiQuarterFrameTypes.MinutesLow:
                        nibble = m_CurrentTime.Minutes & 0x0F;
                        break;
                    case MidiQuarterFrameTypes.MinutesHigh:
                        nibble = m_CurrentTime.Minutes >> 4;
                        break;
                    case MidiQuarterFrameTypes.HoursLow:
                        nibble = m_CurrentTime.Hours & 0x0F;
                        break;
                    case MidiQuarterFrameTypes.HoursHigh:
                        // Bit 0 carries only bit 4 of the hours, and bits 1 and 2 carry the
                        // frame-rate index: hours 20 (0x14) with index 1 gives 1 | 2 = 3. This
                        // piece completes a full time value, hence timeChanged.
                        nibble = ( m_CurrentTime.Hours & 0x10 ) >> 4;
                        nibble |= ( m_CurrentTime.FrameRateIndex << 1 );
                        timeChanged = true;
                        break;
                }

                // The piece number goes above the four-bit value. If SecondsLow were 2 and Seconds
                // were 37 (0x25), the byte would be 0x25.
                midiByte = (byte)( nibble | ( ( (int)quarterFrame ) << 4 ) );

                if ( QuarterFrame == MidiQuarterFrameTypes.HoursHigh )
                {
                    QuarterFrame = MidiQuarterFrameTypes.FramesLow;
                }
                else
                {
                    // Stepping with + 1 relies on the pieces being consecutive enum values that
                    // end at HoursHigh.
                    QuarterFrame = QuarterFrame + 1;
                }
            }

            // Both events fire after the lock is released, on the timer's thread-pool thread.
            if ( NewMidiFrame != null )
            {
                NewMidiFrame( midiByte );
            }

            if ( timeChanged && ( TimeChanged != null ) )
            {
                TimeChanged( this , EventArgs.Empty );
            }
        }

        public void Dispose()
        {
            // Stopping first parks the timer before it is disposed.
            Stop();
            m_TimeGenerator.Dispose();
        }
    }
}
