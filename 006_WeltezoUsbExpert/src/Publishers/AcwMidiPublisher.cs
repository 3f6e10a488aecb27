using System;
using System.ServiceModel;
using Weltezo.Branolia.UsbExpert;
using Weltezo.Branolia.UsbExpert.Contracts;
using Weltezo.Branolia.UsbExpert.Midi;

namespace Weltezo.UsbExpert.Publishers
{
    /// <summary>
    /// A 'publisher' component which can use WCF to allow software components to interface with
    /// the ACW USB Panel.
    /// Timings of data is different with a publisher in that there is no need to match timings between
    /// the sender and receiver. That is, the panel just outputs the data as soon as it has it
    /// without waiting to retreive or provide data.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    internal class AcwMidiPublisher : AcwPublisher<IMidiEvents>, IMidiPublisher, IMidiEvents, IDisposable
    {
        /// <summary>
        /// A local copy of the PanelManager
        /// </summary>
        private static PanelManager panelManager;

        /// <summary>
        /// Raised when new midi data arrives
        /// </summary>
        protected static event PanelItemEventHandler<MidiData> OnNewMidiData;

        /// <summary>
        /// Raised when a new midi command arrives
        /// </summary>
        protected static event PanelItemEventHandler<MidiCommand> OnNewMidiCommand;

        /// <summary>
        /// Raised when new midi timecode arrives
        /// </summary>
        protected static event PanelItemEventHandler<MidiTimeInformation> OnNewMidiTimecode;

        /// <summary>
        /// Raised when new generator timecode arrives
        /// </summary>
        protected static event PanelItemEventHandler<MidiTimeInformation> OnNewGeneratorTimecode;

        /// <summary>
        /// Default constructor
        /// </summary>
        public AcwMidiPublisher()
        {
            // subscribe to the events
            OnNewMidiData += new PanelItemEventHandler<MidiData>(AcwMidiPublisher_OnNewMidiData);
            // Each instance adds its handlers to these static events, so one raise reaches every
            // live session. Handlers are removed in Dispose when the session ends.
            OnNewMidiCommand += new PanelItemEventHandler<MidiCommand>(AcwMidiPublisher_OnNewMidiCommand);
            OnNewMidiTimecode += new PanelItemEventHandler<MidiTimeInformation>(AcwMidiPublisher_OnNewMidiTimecode);
            OnNewGeneratorTimecode += new PanelItemEventHandler<MidiTimeInformation>(AcwMidiPublisher_OnNewGeneratorTimecode);
        }

        /// <summary>
        /// Removes this instance's handlers from the static events when the session ends
        /// </summary>
        public void Dispose()
        {
            OnNewMidiData -= new PanelItemEventHandler<MidiData>(AcwMidiPublisher_OnNewMidiData);
            OnNewMidiCommand -= new PanelItemEventHandler<MidiCommand>(AcwMidiPublisher_OnNewMidiCommand);
            OnNewMidiTimecode -= new PanelItemEventHandler<MidiTimeInformation>(AcwMidiPublisher_OnNewMidiTimecode);
            OnNewGeneratorTimecode -= new PanelItemEventHandler<MidiTimeInformation>(AcwMidiPublisher_OnNewGeneratorTimecode);
        }

        /// <summary>
        /// Constructs a Publisher with a reference to the main panel manager
        /// </summary>
        /// <param name="panelManager"></param>
        public AcwMidiPublisher(PanelManager panelManager)
            : this()
        {
            // The manager is static and shared by every session; constructing with a new manager
            // replaces it for all instances. Sessions created by the parameterless constructor use
            // whatever was stored last, and fail on the send methods if none was stored yet.
            AcwMidiPublisher.panelManager = panelManager;
        }

        /// <summary>
        /// Ouputs new midi timestamp information to subcribers
        /// </summary>
        /// <param name="value"></param>
        private void AcwMidiPublisher_OnNewMidiTimecode(MidiTimeInformation value)
        {
            // The handler runs once per subscribed instance, and each instance publishes to its
            // own subscribers, so every session receives the update.
            this.Publish((subscriber) => subscriber.NewMidiTimecode(value));
        }

        /// <summary>
        /// Ouputs new midi timestamp information to subcribers
        /// </summary>
        /// <param name="value"></param>
        private void AcwMidiPublisher_OnNewGeneratorTimecode(MidiTimeInformation value)
        {
            // Generator timecode goes to its own callback, kept apart from incoming MIDI timecode
            // even though both carry MidiTimeInformation.
            this.Publish((subscriber) => subscriber.NewGeneratorTimecode(value));
        }

        /// <summary>
        /// Outputs new command data a subscribers
        /// </summary>
        /// <param name="value"></param>
        private void AcwMidiPublisher_OnNewMidiCommand(MidiCommand value)
        {
            this.Publish((subscriber) => subscriber.NewMidiCommand(value));
        }

        /// <summary>
        /// Outputs new midi data to subscribers
        /// </summary>
        /// <param name="value"></param>
        private void AcwMidiPublisher_OnNewMidiData(MidiData value)
        {
            // This runs on the thread that raised the event; with ConcurrencyMode.Multiple and no
            // synchronization context, calls from several threads may overlap.
            this.Publish((subscriber) => subscriber.NewMidiData(value));
        }

        /// <summary>
        /// Sends a block of digested midi data to the USB Panel
        /// </summary>
        /// <param name="panelId"></param>
        /// <param name="portId"></param>
        /// <param name="data"></param>
        public void SendMidiData(int panelId, int portId, byte[] data)
        {
            // The data array is handed on inside MidiData without any length or null check at this
            // point.
            panelManager.SendMidiData(new MidiData(panelId, portId, data));
        }

        /// <summary>
        /// Sends a single digested midi command to the USB Panel
        /// </summary>
        /// <param name="panelId"></param>
        /// <param name="portId"></param>
        /// <param name="channel"></param>
        /// <param name="command"></param>
        /// <param name="data1"></param>
        /// <param name="data2"></param>
        public void SendMidiCommand(int panelId, int portId, byte channel, MidiCommands command, byte data1, byte data2)
        {
            // portId is not copied into the command, so the target port is left to however
            // MidiCommand and the manager treat an unset port.
            MidiCommand midiCommand = new MidiCommand();
            midiCommand.PanelId = panelId;
            midiCommand.Channel = channel;
            midiCommand.Command = command;
            midiCommand.Data1 = data1;
            midiCommand.Data2 = data2;
            panelManager.SendMidiCommand(midiCommand);
        }

        /// <summary>
        /// Sends a single midi command to the USB Panel
        /// The command can the contain a channel, command, and 2 data bytes
        /// </summary>
        /// <param name="command"></param>
        public void SendMidiCommandMessage(MidiCommand command)
        {
            // The command goes to the manager as received from the caller, with no validation
            // here.
            panelManager.SendMidiCommand(command);
        }

        /// <summary>
        /// Starts the timecode in the specified USB panel
        /// </summary>
        /// <param name="panelId"></param>
        /// <param name="portId"></param>
        public void StartTimecode(int panelId, int portId)
        {
            // Only panelId reaches the manager; portId is accepted but not used by any of the
            // timecode methods.
            panelManager.StartTimecode(panelId);
        }

        /// <summary>
        /// Stops the timecode in the specified USB panel
        /// </summary>
        /// <param name="panelId"></param>
        /// <param name="portId"></param>
        public void StopTimecode(int panelId, int portId)
        {
            panelManager.StopTimecode(panelId);
        }

        /// <summary>
        /// Sets the current timecode of the specified USB Panel
        /// </summary>
        /// <param name="panelId"></param>
        /// <param name="portId"></param>
        /// <param name="time"></param>
        public void SetTimecode(int panelId, int portId, MidiTime time)
        {
            panelManager.SetTimecode(panelId, time);
        }

        /// <summary>
        /// Sets the start timecode of the specified USB panel
        /// </summary>
        /// <param name="panelId"></param>
        /// <param name="portId"></param>
        /// <param name="startTime"></param>
        public void SetStartTimecode(int panelId, int portId, MidiTime startTime)
        {
            panelManager.SetStartTimecode(panelId, startTime);
        }

        /// <summary>
        /// Sets the stop timecode of the specified USB panel
        /// </summary>
        /// <param name="panelId"></param>
        /// <param name="portId"></param>
        /// <param name="stopTime"></param>
        public void SetStopTimecode(int panelId, int portId, MidiTime stopTime)
        {
            panelManager.SetStopTimecode(panelId, stopTime);
        }

        /// <summary>
        /// Sets the timecode loop of the specified USB Panel
        /// </summary>
        /// <param name="panelId"></param>
        /// <param name="portId"></param>
        /// <param name="loop"></param>
        public void SetLoopTimecode(int panelId, int portId, bool loop)
        {
            panelManager.SetLoopTimecode(panelId, loop);
        }

        /// <summary>
        /// Sets the timecode frame rate of the specified USB Panel
        /// </summary>
        /// <param name="panelId"></param>
        /// <param name="portId"></param>
        /// <param name="frameRate"></param>
        public void SetTimecodeFrameRate(int panelId, int portId, int frameRate)
        {
            // The frame rate is passed through as a plain int with no range check at this point.
            panelManager.SetTimecodeFrameRate(panelId, frameRate);
        }

        /// <summary>
        /// Raises the new midi data event
        /// </summary>
        /// <param name="data"></param>
        public void NewMidiData(MidiData data)
        {
            // Testing for null first avoids a NullReferenceException when no instance has
            // subscribed yet. The field is read twice, so a change between the test and the call
            // is not guarded against.
            if (OnNewMidiData != null)
            {
                // This fans out to every instance constructed so far, not only to the one handling
                // this call.
                OnNewMidiData(data);
            }
        }

        /// <summary>
        /// Raises the new midi command event
        /// </summary>
        /// <param name="command"></param>
        public void NewMidiCommand(MidiCommand command)
        {
            // A command that arrives here is broadcast through the static event to the subscribers
            // of every session.
            if (OnNewMidiCommand != null)
            {
                OnNewMidiCommand(command);
            }
        }

        /// <summary>
        /// Raises the new midi timecode event
        /// </summary>
        /// <param name="timecode"></param>
        public void NewMidiTimecode(MidiTimeInformation timecode)
        {
            // Incoming timecode is kept separate from generator timecode, which is raised by
            // NewGeneratorTimecode.
            if (OnNewMidiTimecode != null)
            {
                OnNewMidiTimecode(timecode);
            }
        }

        /// <summary>
        /// Raises the new generator timecode event
        /// </summary>
        /// <param name="timecode"></param>
        public void NewGeneratorTimecode(MidiTimeInformation timecode)
        {
            if (OnNewGeneratorTimecode != null)
            {
                OnNewGeneratorTimecode(timecode);
            }
        }
    }
}
