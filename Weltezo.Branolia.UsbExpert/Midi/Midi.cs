/*
 * Drives MIDI output and a panel's timecode generator through the service's MIDI publisher, and
 * relays what the service reports back. The constructor hands the MIDI endpoint suffix to
 * Initialise, and the public methods pass their arguments to ConnectedChannel. The IMidiEvents
 * callbacks are passed to Raise with the matching event.
 */
using Weltezo.Branolia.UsbExpert.Contracts;

namespace Weltezo.Branolia.UsbExpert.Midi
{
    /// <summary>
    /// Client of the service's MIDI publisher (AcwMidi).
    /// </summary>
    public class Midi : AcwSubscriberBase<IMidiPublisher>, IMidiEvents
    {
        public Midi()
        {
            Initialise(Constants.ContractMidiEndpointSuffix);
        }

        public event PanelItemEventHandler<MidiCommand> NewMidiCommand;
        public event PanelItemEventHandler<MidiTimeInformation> NewMidiTimecode;
        public event PanelItemEventHandler<MidiTimeInformation> NewGeneratorTimecode;

        /// <summary>
        /// channel, command and the two data bytes travel as given; nothing here checks them
        /// against MIDI ranges.
        /// </summary>
        public void SendMidiCommand(int panelId, int portId, byte channel, MidiCommands command, byte data1, byte data2)
        {
            ConnectedChannel.SendMidiCommand(panelId, portId, channel, command, data1, data2);
        }

        public void StartTimecode(int panelId, int portId)
        {
            ConnectedChannel.StartTimecode(panelId, portId);
        }

        public void StopTimecode(int panelId, int portId)
        {
            ConnectedChannel.StopTimecode(panelId, portId);
        }

        public void SetTimecode(int panelId, int portId, MidiTime time)
        {
            ConnectedChannel.SetTimecode(panelId, portId, time);
        }

        /// <summary>
        /// Start and stop points are MidiTime values. MidiTime.Infinite compares later than any
        /// finite time, which gives a stop point with no end.
        /// </summary>
        public void SetStartTimecode(int panelId, int portId, MidiTime startTime)
        {
            ConnectedChannel.SetStartTimecode(panelId, portId, startTime);
        }

        public void SetStopTimecode(int panelId, int portId, MidiTime stopTime)
        {
            ConnectedChannel.SetStopTimecode(panelId, portId, stopTime);
        }

        public void SetLoopTimecode(int panelId, int portId, bool loop)
        {
            ConnectedChannel.SetLoopTimecode(panelId, portId, loop);
        }

        public void SetTimecodeFrameRate(int panelId, int portId, int frameRate)
        {
            ConnectedChannel.SetTimecodeFrameRate(panelId, portId, frameRate);
        }

        #region IMidiEvents

        void IMidiEvents.NewMidiData(MidiData data)
        {
        }

        void IMidiEvents.NewMidiCommand(MidiCommand command)
        {
            Raise(NewMidiCommand, command);
        }

        /// <summary>
        /// Received timecode and generated timecode arrive as the same MidiTimeInformation type, on
        /// separate events.
        /// </summary>
        void IMidiEvents.NewMidiTimecode(MidiTimeInformation timecode)
        {
            Raise(NewMidiTimecode, timecode);
        }

        void IMidiEvents.NewGeneratorTimecode(MidiTimeInformation timecode)
        {
            Raise(NewGeneratorTimecode, timecode);
        }

        #endregion
    }
}
