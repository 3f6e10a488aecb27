/*
 * Turns panel audio requests into command packets and turns incoming audio packets into lists of
 * levels raised through the NewLevel and NewTrigger events. Every outgoing command goes through
 * SendAudioCommand, which has the parent panel write a packet header for the audio command type,
 * then appends the audio command byte and the caller's payload and writes the result to the
 * parent's bulk pipe. Incoming packets reach ProcessPacket, which reads the audio command byte and
 * passes the same reader on to the levels or trigger parser. Packets of any other type, or with
 * any other audio command, return false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Weltezo.UsbExpert.Panels;
using Weltezo.UsbExpert.AbstractPanels;
using Weltezo.Branolia.UsbExpert;
using Weltezo.Branolia.UsbExpert.Audio;

namespace Weltezo.UsbExpert.MessageFilters
{
    public class AudioMessageFilter : IMessageFilter, IAudioPanel
    {
        // The parent of the filter
        private PanelBase parent;
        
        internal AudioMessageFilter(PanelBase parent)
        {
            this.parent = parent;
        }

        // IAudio Panel Events
        public event PanelItemsEventHandler<AudioLevel> NewLevel;
        public event PanelItemsEventHandler<AudioLevel> NewTrigger;

        // IAudio Panel Methods

        /// <summary>
        /// Request a capabilities descriptor from the device.
        /// </summary>
        public void RequestCapabilities()
        {
            SendAudioCommand(AudioCommands.Capabilities, 0, data => {});
        }

        /// <summary>
        /// Start the device sending audio levels at the source sample rate divided by the specified ratio.
        /// </summary>
        /// <param name="sampleRate">The sample rate at which audio levels are retrieved, in Hz.</param>
        public void StartLevels(float sampleRate)
        {
            // The interval is 50 divided by the rate, truncated. For example, 10 Hz gives 5 and
            // 0.5 Hz gives 100, and the result is sent as a single byte.
            int interval = (int)(50 / sampleRate);

            SendAudioCommand(AudioCommands.Levels,
                1, data => { data.Write((byte)interval); });
        }

        /// <summary>
        /// Stop the device sending audio levels,
        /// if it is currently doing so.
        /// </summary>
        public void StopLevels()
        {
            // A zero interval byte is what marks this levels command as a stop rather than a
            // start.
            SendAudioCommand(AudioCommands.Levels,
                1, data => data.Write((byte)0));
        }

        public void CreateTrigger(byte band, bool auto, float level, float sampleRate)
        {
            int intervalMs = (int)(50 / sampleRate);
            // A value of 0.1 Hz gives 500, which does not fit in a byte, so it is rejected here
            // before anything is sent.
            if (intervalMs > byte.MaxValue || intervalMs < 0)
            {
                throw new ArgumentException("Interval between samples is not representable within byte size", "sampleRate");
            }

            SendAudioCommand(AudioCommands.Triggers,
                5, data => {
                    data.Write(band);
                    // The level is scaled to 0–255 and truncated, so 0.5 gives 127.
                    data.Write((byte)(byte.MaxValue * level));
                    data.Write((byte)1);        // Port B strobe support
                    data.Write(auto);
                    data.Write((byte)intervalMs);
                });
        }

        public void RemoveTrigger(byte band)
        {
            SendAudioCommand(AudioCommands.Triggers,
                5, data => {
                    data.Write(band);
                    // Keeps the five-byte payload of CreateTrigger: the band is followed by four
                    // zero bytes where the level, strobe, auto and interval bytes would go.
                    data.Write(new byte[4]);
                });
        }

        public void SetGain(bool autoGain, float gain)
        {
            SendAudioCommand(AudioCommands.Gain,
                3, data => {
                    // The gain is scaled to 16 bits and sent high byte first. For example, 0.5
                    // gives 32767, which is written as 0x7F then 0xFF.
                    int raw = (int)(UInt16.MaxValue * gain);
                    data.Write(autoGain);
                    data.Write((byte)(raw >> 8));
                    data.Write((byte)raw);
                });
        }

        // IMessageFilter methods

        protected void SendAudioCommand(AudioCommands command, UInt16 size, Action<BinaryWriter> fillContent)
        {
            var ms = new MemoryStream(64);
            var data = new BinaryWriter(ms);

            // The length passed here counts the command byte as well as the payload, so callers
            // pass only the payload size.
            parent.ConstructPacketHeader(data, (byte)PanelDefs.PanelCommands.Audio, (UInt16)(size + 1));
            data.Write((byte)command);

            fillContent(data);

            parent.WriteToBulkPipe(ms);
        }

        public bool ProcessPacket(PanelDefs.PanelPacketHeader header, BinaryReader data)
        {
            if (header.CommandType == (byte)PanelDefs.PanelCommands.Audio)
            {
                switch ((AudioCommands)data.ReadByte())
                {
                    case (AudioCommands.Levels):
                        ProcessLevels(header, data);
                        return true;

                    case (AudioCommands.Triggers):
                        ProcessTrigger(header, data);
                        return true;
                }
            }

            return false;
        }

        private void ProcessLevels(PanelDefs.PanelPacketHeader header, BinaryReader data)
        {
            var _levels = new List<AudioLevel>();

            // The loop reads PacketSize minus one bytes, each scaled to 0–1 and numbered from band
            // 1. For example, a PacketSize of 4 yields levels for bands 1 to 3.
            for (int ix = 1; ix < header.PacketSize; ix++)
            {
                var level = new AudioLevel(parent.PanelId, ix, data.ReadByte() / 255.0f);
                _levels.Add(level);
            }

            if (NewLevel != null)
            {
                NewLevel(_levels);
            }
        }

        private void ProcessTrigger(PanelDefs.PanelPacketHeader header, BinaryReader data)
        {
            var _triggers = new List<AudioLevel>();

            byte band = data.ReadByte();
            byte level = data.ReadByte();
            byte type = data.ReadByte();

            // Unlike ProcessLevels, the level here is passed as the raw 0–255 byte and is not
            // scaled to 0–1.
            AudioLevel t = new AudioLevel(parent.PanelId, band, level);
            _triggers.Add(t);

            if (NewTrigger != null)
            {
                NewTrigger(_triggers);
            }
        }
    }
}
