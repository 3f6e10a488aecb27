/*
 * Holds the WCF contracts of the DMX, MIDI, boot, UPS, EDID and audio publishers. Each publisher
 * interface names its callback interface through CallbackContract, so the DuplexChannelFactory in
 * AcwSubscriberBase needs an object that implements those callbacks, as Audio and Boot do.
 * Requests are ordinary two-way operations, so the caller blocks until the service replies or
 * faults. Callbacks are one-way, so the service sends them without waiting for an answer.
 * Subscribe, inherited from IAcwSubscription, has to run on the session before its callbacks are
 * delivered.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Weltezo.Branolia.UsbExpert.Audio;
using Weltezo.Branolia.UsbExpert.Boot;
using Weltezo.Branolia.UsbExpert.Dmx;
using Weltezo.Branolia.UsbExpert.Midi;
using Weltezo.Branolia.UsbExpert.Ups;

namespace Weltezo.Branolia.UsbExpert.Contracts
{
    /// <summary>
    /// DMX and RDM input, as the DMX publisher tells its subscribers.
    /// </summary>
    [ServiceContract]
    public interface IDmxEvents
    {
        /// <summary>
        /// One-way means there is no reply message: an exception in the client's handler is not
        /// sent back to the service, and the service does not wait for the handler to finish.
        /// </summary>
        [OperationContract(IsOneWay = true, Name = "NewDmxInputEvent")]
        void NewDmxInput(DmxData data);

        [OperationContract(IsOneWay = true, Name = "NewDmxOutputEvent")]
        void NewDmxOutput(DmxData data);

        [OperationContract(IsOneWay = true, Name = "NewRdmDataEvent")]
        void NewRdmData(DmxData data);

        /// <summary>
        /// Several found devices can arrive together as one list in a single callback.
        /// </summary>
        [OperationContract(IsOneWay = true, Name = "NewRdmDeviceFoundEvent")]
        void NewRdmDeviceFound(List<RdmDeviceValue> devices);
    }

    /// <summary>
    /// The DMX service: output, port set-up and RDM of the DMX panels.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IDmxEvents))]
    public interface IDmxPublisher : IAcwSubscription
    {
        [OperationContract]
        void SendDmx(int panelId, int portId, int startAddress, byte[] dmxData);

        [OperationContract]
        void MergeDmx(int panelId, int portId, Guid streamId, int startAddress, byte[] dmxData, int priority);

        [OperationContract]
        void PulseDmx(int panelId, int portId, Guid streamId);

        [OperationContract]
        void SetPortStateTx(int panelId, int portId, byte frameCount, short frameSize, short listenTime);

        [OperationContract]
        void SetBreakLength(int panelId, int portId, short value);

        [OperationContract]
        void SetMarkAfterBreakLength(int panelId, int portId, short value);

        [OperationContract]
        void SetExtraStopBit(int panelId, int portId, short value);

        [OperationContract]
        void SetMergeMethod(int panelId, int portId, DmxMergeMethod type);

        /// <summary>
        /// With OperationContract on its getter, the property becomes a WCF operation. Each read of
        /// DmxPorts is a round trip that returns a newly deserialized list, so keep the result
        /// rather than reading the property again inside a loop.
        /// </summary>
        List<DmxPortInformation> DmxPorts { [OperationContract] get; }

        [OperationContract]
        DmxPortInformation GetDmxPort(int panelId, int portId);

        [OperationContract]
        void IdentifyPort(int panelId, int portId, bool identifyOn);

        [OperationContract]
        void EnableRdm(int panelId, int portId, bool enabled);

        /// <summary>
        /// The call returns nothing, so whatever discovery finds can reach the client only through
        /// the one-way callbacks of IDmxEvents.
        /// </summary>
        [OperationContract]
        void StartRdmDiscovery(int panelId, int portId, ushort manufacturerId, uint deviceId, byte endpointId, bool fullDiscovery);

        [OperationContract]
        void SendRdm(int panelId, int portId, byte[] data);

        [OperationContract]
        void SetRdmBreak(int panelId, int portId, short value);

        [OperationContract]
        void SetRdmTimeout(int panelId, int portId, short value);

        [OperationContract]
        void SetRdmMaxResponseWindow(int panelId, int portId, short value);
    }

    /// <summary>
    /// MIDI input and timecode, as the MIDI publisher tells its subscribers.
    /// </summary>
    [ServiceContract]
    public interface IMidiEvents
    {
        [OperationContract(IsOneWay = true, Name = "NewMidiDataEvent")]
        void NewMidiData(MidiData data);

        [OperationContract(IsOneWay = true, Name = "NewMidiCommandEvent")]
        void NewMidiCommand(MidiCommand command);

        [OperationContract(IsOneWay = true, Name = "NewMidiTimecodeEvent")]
        void NewMidiTimecode(MidiTimeInformation timecode);

        [OperationContract(IsOneWay = true, Name = "NewGeneratorTimecodeEvent")]
        void NewGeneratorTimecode(MidiTimeInformation timecode);
    }

    /// <summary>
    /// The MIDI service: MIDI output and the panels' timecode generators.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IMidiEvents))]
    public interface IMidiPublisher : IAcwSubscription
    {
        [OperationContract]
        void SendMidiData(int panelId, int portId, byte[] data);

        [OperationContract]
        void SendMidiCommand(int panelId, int portId, byte channel, MidiCommands command, byte data1, byte data2);

        /// <summary>
        /// Takes the command as one MidiCommand object instead of the separate channel, command and
        /// data fields that SendMidiCommand takes.
        /// </summary>
        [OperationContract]
        void SendMidiCommandMessage(MidiCommand command);

        [OperationContract]
        void StartTimecode(int panelId, int portId);

        [OperationContract]
        void StopTimecode(int panelId, int portId);

        [OperationContract]
        void SetTimecode(int panelId, int portId, MidiTime time);

        [OperationContract]
        void SetStartTimecode(int panelId, int portId, MidiTime startTime);

        [OperationContract]
        void SetStopTimecode(int panelId, int portId, MidiTime stopTime);

        [OperationContract]
        void SetLoopTimecode(int panelId, int portId, bool loop);

        [OperationContract]
        void SetTimecodeFrameRate(int panelId, int portId, int frameRate);
    }

    /// <summary>
    /// Programming progress, as the boot publisher tells its subscribers.
    /// </summary>
    [ServiceContract]
    public interface IBootEvents
    {
        [OperationContract(IsOneWay = true, Name = "ProgramSoftwareProgressEvent")]
        void ProgramSoftwareProgress(ProgramSoftwareProgress progress);

        [OperationContract(IsOneWay = true, Name = "ProgramSoftwareCompleteEvent")]
        void ProgramSoftwareComplete(ProgramSoftwareProgress progress);
    }

    /// <summary>
    /// The boot service: programs panels in boot mode.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IBootEvents))]
    public interface IBootPublisher : IAcwSubscription
    {
        [OperationContract]
        void EraseSoftware(int deviceId);

        /// <summary>
        /// EraseSoftware and AssignPanelIndex take a deviceId, while ProgramSoftware identifies its
        /// panel through the panel id held in ProgramInformation.
        /// </summary>
        [OperationContract]
        void ProgramSoftware(ProgramInformation software);

        [OperationContract]
        void AssignPanelIndex(int deviceId, int index);
    }

    /// <summary>
    /// Battery reports, as the UPS publisher tells its subscribers.
    /// </summary>
    [ServiceContract]
    public interface IUpsEvents
    {
        [OperationContract(IsOneWay = true, Name = "BatteryStatusChangedEvent")]
        void BatteryStatusChanged(UpsBatteryInformation status);
    }

    /// <summary>
    /// The UPS service.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IUpsEvents))]
    public interface IUpsPublisher : IAcwSubscription
    {
        /// <summary>
        /// Unlike the other publishers' requests, this one takes the panel as a UsbPanelItem rather
        /// than an int id, and it returns the battery state as its reply.
        /// </summary>
        [OperationContract]
        UpsBatteryInformation BatteryInformation(UsbPanelItem panelId);
    }

    /// <summary>
    /// The EDID service tells its subscribers nothing.
    /// </summary>
    [ServiceContract]
    public interface IEdid
    {
    }

    /// <summary>
    /// The EDID service: the EDID memories of the EDID panels.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IEdid))]
    public interface IEdidPublisher : IAcwSubscription
    {
        /// <summary>
        /// IEdid has no operations, but CallbackContract still needs a type, so a subscriber can
        /// open the duplex session and Subscribe even though nothing comes back over it. EDID data
        /// moves as whole byte arrays, and a download blocks until the array arrives as the reply.
        /// </summary>
        [OperationContract]
        void UploadEdid(int panelId, int edidId, byte[] edidData);

        [OperationContract]
        byte[] DownloadInternalEdid(int panelId, int edidId);

        [OperationContract]
        byte[] DownloadExternalEdid(int panelId, int edidId);
    }

    /// <summary>
    /// Audio levels and triggers, as the audio publisher tells its subscribers.
    /// </summary>
    [ServiceContract]
    public interface IAudioEvents
    {
        /// <summary>
        /// Levels arrive batched, so one callback can carry several readings, and Audio passes the
        /// list on unchanged.
        /// </summary>
        [OperationContract(IsOneWay = true, Name = "NewAudioLevelEvent")]
        void NewAudioLevel(List<AudioLevel> levels);

        [OperationContract(IsOneWay = true, Name = "NewAudioTriggerEvent")]
        void NewAudioTrigger(List<AudioLevel> triggers);
    }

    /// <summary>
    /// The audio service: level metering and triggers of the audio panels.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IAudioEvents))]
    public interface IAudioPublisher : IAcwSubscription
    {
        [OperationContract]
        void StartLevels(int panelId, float sampleRate);

        [OperationContract]
        void StopLevels(int panelId);

        /// <summary>
        /// A trigger is identified by panelId and band, the only arguments RemoveTrigger takes.
        /// </summary>
        [OperationContract]
        void CreateTrigger(int panelId, byte band, bool auto, float level, float sampleRate);

        [OperationContract]
        void RemoveTrigger(int panelId, byte band);

        [OperationContract]
        void SetGain(int panelId, bool autoGain, float gain);
    }
}
