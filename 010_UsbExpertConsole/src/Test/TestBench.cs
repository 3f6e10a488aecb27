/*
 * Steps through a loaded list of expected panel events on a background thread, waiting on a shared
 * signal that the event handlers set when the current step's event arrives. Run starts that
 * thread. Pause and Stop set the same signal so the wait ends early, and the thread then sees the
 * changed state under the lock and returns. Each step that ends normally is handed to the caller's
 * publish callback as a result, and StepNumber advances after it. A superseded thread notices that
 * runThread no longer refers to it and exits, so only the newest thread publishes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Weltezo.Branolia.UsbExpert;
using Weltezo.UsbExpert;

namespace UsbExpertConsole.Test
{
    /// <summary>
    /// Runs a test vector file against the events the panels send: each step waits, up to its
    /// timeout, for one expected key, fader, wheel or roller event (panel, item and value) and
    /// publishes a passed or failed result. The steps run on a thread of their own; the window
    /// hands every panel event in through KeyPress, FaderMoved, WheelMoved and RollerMoved.
    /// </summary>
    public class TestBench
    {
        public delegate void PublishResultHandler(VectorResult result);

        public event EventHandler Finished;
        public event EventHandler NewStep;

        /// <summary>
        /// Guards currentStep, matchedEvent, paused, failed, runThread and StepNumber, which both
        /// the UI thread and the test thread touch.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Auto-reset, so each Set releases a single wait: a match, a pause or a stop.
        /// </summary>
        private readonly AutoResetEvent stepSignal = new AutoResetEvent(false);
        private List<VectorStep> steps = new List<VectorStep>();
        private string vectorFile;
        private Thread runThread;
        private PublishResultHandler publish;
        private VectorStep currentStep;
        /// <summary>
        /// Holds the first event that matched the current step; it stays null when the step times
        /// out.
        /// </summary>
        private UsbPanelItem matchedEvent;
        private bool paused;
        private bool failed;

        public TestBench()
        {
            Results = new List<VectorResult>();
        }

        public string VectorFile
        {
            get { return vectorFile; }
            set
            {
                vectorFile = value;
                // A null or empty file name gives zero steps, so a run finishes at once.
                steps = string.IsNullOrEmpty(value) ? new List<VectorStep>() : VectorStep.Load(value);
                StepNumber = 0;
                paused = false;
                Status = TestBenchStatus.Ready;
            }
        }

        public int StepCount
        {
            get { return steps.Count; }
        }

        /// <summary>
        /// The number of steps done; the step being waited for is steps[StepNumber].
        /// </summary>
        public int StepNumber { get; private set; }

        public List<VectorResult> Results { get; private set; }

        public TestBenchStatus Status { get; private set; }

        public PanelSoftwareCatalogue SoftwareCatalogue { get; set; }

        public Hub HubEndpoint { get; set; }

        public Panels PanelEndpoint { get; set; }

        public Leds LedEndpoint { get; set; }

        public Weltezo.Branolia.UsbExpert.Dmx.Dmx DmxEndpoint { get; set; }

        public Weltezo.Branolia.UsbExpert.Boot.Boot BootEndpoint { get; set; }

        public void ClearEndpoints()
        {
            HubEndpoint = null;
            PanelEndpoint = null;
            LedEndpoint = null;
            DmxEndpoint = null;
            BootEndpoint = null;
        }

        public void KeyPress(KeyValue value)
        {
            Match(VectorEvent.Key, value, value.Value);
        }

        public void FaderMoved(FaderValue value)
        {
            Match(VectorEvent.Fader, value, value.Value);
        }

        public void WheelMoved(WheelValue value)
        {
            Match(VectorEvent.Wheel, value, value.Value);
        }

        public void RollerMoved(RollerValue value)
        {
            Match(VectorEvent.Roller, value, value.Value);
        }

        private void Match(VectorEvent kind, UsbPanelItem item, int value)
        {
            lock (sync)
            {
                // Events are ignored when no step is waiting or a match is already held. An event
                // that does not match does not fail the step; only a timeout does.
                if (currentStep != null && matchedEvent == null && currentStep.Matches(kind, item.PanelId, item.ItemId, value))
                {
                    matchedEvent = item;
                    stepSignal.Set();
                }
            }
        }

        /// <summary>
        /// Starts the steps from the first, or carries on from the step a pause interrupted.
        /// </summary>
        public void Run(PublishResultHandler publishResult)
        {
            lock (sync)
            {
                // After a pause the run keeps StepNumber, failed and the earlier results, and
                // carries on from the interrupted step.
                if (!paused)
                {
                    StepNumber = 0;
                    failed = false;
                    // Locks the same list object that SaveResults locks, so a save never reads the
                    // list while it is being cleared.
                    lock (Results)
                    {
                        Results.Clear();
                    }
                }

                paused = false;
                publish = publishResult;
                Status = TestBenchStatus.Running;
                // Drops a signal left over from Pause or Stop that would otherwise end the first
                // wait at once.
                stepSignal.Reset();
                // Any earlier thread stops at its next check, because runThread now refers to this
                // new one.
                runThread = new Thread(RunSteps) { IsBackground = true, Name = "Test Bench" };
                runThread.Start();
            }
        }

        public void Pause()
        {
            lock (sync)
            {
                if (runThread != null)
                {
                    // The woken runner returns without publishing the step, and StepNumber stays
                    // the same, so Run waits for that step again with a fresh timeout.
                    paused = true;
                    stepSignal.Set();
                }
            }
        }

        /// <summary>
        /// Ends a running or paused test; Finished is raised here, on the caller's thread.
        /// </summary>
        public void Stop()
        {
            lock (sync)
            {
                // Returns without raising Finished when nothing is running or paused, for example
                // after the steps have already completed.
                if (runThread == null && !paused)
                {
                    return;
                }

                paused = false;
                runThread = null;
                Status = failed ? TestBenchStatus.Failed : TestBenchStatus.Ready;
                stepSignal.Set();
            }

            Finished?.Invoke(this, EventArgs.Empty);
        }

        private void RunSteps()
        {
            // Kept so each check can tell whether Run or Stop has replaced this thread.
            Thread self = Thread.CurrentThread;
            while (true)
            {
                VectorStep step;
                lock (sync)
                {
                    if (runThread != self || paused)
                    {
                        return;
                    }

                    // Example: with 3 steps, the loop ends once StepNumber reaches 3.
                    if (StepNumber >= steps.Count)
                    {
                        runThread = null;
                        Status = failed ? TestBenchStatus.Failed : TestBenchStatus.Passed;
                        break;
                    }

                    step = steps[StepNumber];
                    matchedEvent = null;
                    currentStep = step;
                }

                NewStep?.Invoke(this, EventArgs.Empty);

                DateTime start = DateTime.Now;
                // Timeout is in milliseconds; the wait also ends early when Match, Pause or Stop
                // sets the signal.
                stepSignal.WaitOne(step.Timeout);
                UsbPanelItem result;
                lock (sync)
                {
                    // Cleared before the state check so that events arriving after the wait cannot
                    // match.
                    currentStep = null;
                    if (runThread != self || paused)
                    {
                        return;
                    }

                    result = matchedEvent;
                    // A single timed-out step marks the whole run as failed until Run starts again
                    // from the first step.
                    failed |= result == null;
                }

                // Called outside the lock on the test thread. StepNumber is shown counting from 1,
                // so index 0 is reported as step 1, and TimeStamp is 0 for a timeout.
                publish(new VectorResult
                {
                    StepNumber = StepNumber + 1,
                    State = result != null ? TestBenchStatus.Passed : TestBenchStatus.Failed,
                    PanelId = step.PanelId,
                    ItemId = step.ItemId,
                    ItemName = step.ItemName,
                    Value = step.Value,
                    Result = result,
                    StartTime = start,
                    EndTime = DateTime.Now,
                    TimeStamp = result != null ? result.TimeStamp : 0,
                });

                lock (sync)
                {
                    // Advanced only after publishing, so a pause during publish does not skip the
                    // step.
                    StepNumber++;
                }
            }

            // Raised once more so listeners see the final step count, then Finished, both on the
            // test thread.
            NewStep?.Invoke(this, EventArgs.Empty);
            Finished?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Writes the results as comma separated lines under a heading line.
        /// </summary>
        public void SaveResults(string fileName)
        {
            using (StreamWriter writer = new StreamWriter(fileName))
            {
                writer.WriteLine("Step,State,Panel,Item,Item Name,Value,Start,End,Duration,Time Stamp");
                lock (Results)
                {
                    foreach (VectorResult result in Results)
                    {
                        // Duration is written in seconds with three decimals in the invariant
                        // culture; for example, 1.5 seconds is written as 1.500.
                        writer.WriteLine(string.Join(",", result.StepNumber, result.State, result.PanelId, result.ItemId, result.ItemName, result.Value,
                            result.StartTime.ToString("HH:mm:ss.fff"), result.EndTime.ToString("HH:mm:ss.fff"), result.Duration.TotalSeconds.ToString("0.000", CultureInfo.InvariantCulture),
                            result.TimeStamp.ToString(CultureInfo.InvariantCulture)));
                    }
                }
            }
        }
    }
}
