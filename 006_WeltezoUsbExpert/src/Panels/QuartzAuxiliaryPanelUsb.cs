/*
 * Models one USB panel that adds screen, lamp and audio features on top of FaderKeyPanelUsb's
 * fader and key handling. The constructor sets the name and installs a hardware lock built from a
 * fixed key whose Pid equals PanelPid. It then creates three message filters, registering the
 * screen filter for GetParameters and the audio filter for Audio commands. IScreenPanel,
 * ILampControl and IAudioPanel calls are passed straight to those filters, so the screen, lamp and
 * audio state lives in them. Poll replies are parsed first by the base class, then this class
 * reads two more bytes.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using Weltezo.Branolia.UsbExpert;
using Weltezo.UsbExpert.AbstractPanels;
using Weltezo.UsbExpert.MessageFilters;
using Weltezo.UsbExpert.PanelEncryption;

namespace Weltezo.UsbExpert.Panels
{
    internal class QuartzAuxiliaryPanelUsb : FaderKeyPanelUsb, IScreenPanel, ILampControl, IAudioPanel
    {
        /// <summary>
        /// Product ID; the lock key in the constructor repeats the same value in key.Pid.
        /// </summary>
        public const ushort PanelPid = 0x0350;

        /// <summary>
        /// Set in the constructor and used by the screen calls, RequestVersion and SetLampIntensity
        /// without null checks, so those calls rely on the constructor having run.
        /// </summary>
        private ScreenMessageFilter mScreenMessageFilter;
        /// <summary>
        /// No command is registered for this filter here; this class uses it only in
        /// SetLampIntensity.
        /// </summary>
        private LampMessageFilter mLampMessageFilter;
        /// <summary>
        /// Receives Audio commands through the constructor's registration and owns the NewLevel and
        /// NewTrigger events that this class exposes.
        /// </summary>
        private AudioMessageFilter mAudioMessageFilter;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public QuartzAuxiliaryPanelUsb()
          : base()
        {
            Name = "Quartz Auxiliary";
            // The key fields, with Pid, are passed to a new Encryption object that becomes this
            // panel's HardwareLock.
            Encryption.EncryptionKey key = new Encryption.EncryptionKey();
            key.x1 = 38; key.x2 = 17; key.x3 = 04; key.x4 = 58; key.x5 = 12; key.x6 = 22; key.x7 = 08;
            key.x8 = 51; key.x9 = 15; key.x10 = 07; key.x11 = 39; key.x12 = 44; key.x13 = 20; key.x14 = 43;
            key.x1B = BITS.BIT5; key.x2B = BITS.BIT6; key.x3B = BITS.BIT7; key.x4B = BITS.BIT7;
            key.x5B = BITS.BIT0; key.x6B = BITS.BIT0; key.x7B = BITS.BIT7;
            key.x8B = BITS.BIT1; key.x9B = BITS.BIT7; key.x12B = BITS.BIT2;
            key.m13 = 122; key.m14 = 183;
            key.CodeIndex = 0x04;
            key.Pid = 0x0350;
            HardwareLock = new Encryption(key);

            // Screen access
            this.mScreenMessageFilter = new ScreenMessageFilter(this, Roles, 1, 192, 64);
            // Roles is virtual, so the filter built above already received this class's override
            // with LampControl, AudioKeyboard and UsbExpert added. Registering for GetParameters
            // routes that command to the screen filter.
            RegisterMessageFilter(PanelDefs.PanelCommands.GetParameters, mScreenMessageFilter);

            // Lamp Control
            this.mLampMessageFilter = new LampMessageFilter(this);

            // Access to audio hw
            this.mAudioMessageFilter = new AudioMessageFilter(this);
            // Audio commands go to the audio filter; the lamp filter gets no registration.
            RegisterMessageFilter(PanelDefs.PanelCommands.Audio, mAudioMessageFilter);
        }

        public override int PanelType
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return 0xA6; }
        }

        /// <summary>
        /// One above the base index; a base index of 0 becomes 1.
        /// </summary>
        public override int PanelIndex
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return base.PanelIndex + 1; }
        }

        public override PanelRoles Roles
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // Adds three flags to whatever the base reports, so every base role is kept.
                return base.Roles |
                       PanelRoles.LampControl |
                       PanelRoles.AudioKeyboard |
                       PanelRoles.UsbExpert;
            }
        }

        /// IN Endpoint for Bulk commands
        public override int InEndpointBulk
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return 0x83; }
        }

        /// OUT Endpoint for Bulk commands
        public override int OutEndpointBulk
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return 0x03; }
        }

        /// <summary>
        /// The base class reads its fields from Data first; this override then reads one reserved
        /// byte and one CAN bus device count from where the base stopped.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void ProcessPollReply(BinaryReader Data)
        {
            base.ProcessPollReply(Data);

            // A reply too short for these bytes throws EndOfStreamException, which is swallowed;
            // CANBusDevices then keeps its previous value, even when the reserved byte was
            // present.
            try
            {
                Data.ReadByte();		// Skip reserved byte

                CANBusDevices = Data.ReadByte();	// Devices on CAN Bus
            }
            catch (EndOfStreamException)
            {
            }
        }

        // Ints in hexadecimals for debugging
        public override int ChipConfigurationOffset { [MethodImpl(MethodImplOptions.NoInlining)] get { return 0x0C; } }
        public override int ChipConfigurationLength { [MethodImpl(MethodImplOptions.NoInlining)] get { return 0x10; } }
        public override int ChipConfigurationChecksum { [MethodImpl(MethodImplOptions.NoInlining)] get { return 0x253; } }


        #region IScreenPanel interface

        /// <summary>
        /// After the base version request, asks the screen filter for the properties of screen 0,
        /// which are later read through CurrentProperties.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void RequestVersion()
        {
            base.RequestVersion();
            this.mScreenMessageFilter.RequestProperties(0);
        }

        /// <summary>
        /// Both DrawScreen overloads and SetContrast accept the call and send nothing, so this
        /// panel's screen gets no image or contrast; only brightness and strobe are forwarded.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DrawScreen(int screenId, int layerId, byte[] imageBuffer)
        {
            // do nothing
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DrawScreen(int screenId, int layerId, Bitmap screenImage)
        {
            // do nothing
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetContrast(int screenId, float percentageValue)
        {
            // do nothing
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetBrightness(int screenId, float percentageValue)
        {
            mScreenMessageFilter.SetBrightness(screenId, percentageValue);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetBacklightStrobe(int screenId, StrobeStates state)
        {
            this.mScreenMessageFilter.SetBacklightStrobe(screenId, state);
        }

        /// <summary>
        /// Reads through to the screen filter; this class keeps no properties of its own.
        /// </summary>
        public List<ScreenProperties> CurrentProperties
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.mScreenMessageFilter.CurrentProperties; }
        }
        #endregion


        #region ILampControl interface

        /// <summary>
        /// Sends the same level to the screen filter first and then to the lamp filter, so one call
        /// sets both.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetLampIntensity(float level)
        {
            mScreenMessageFilter.SetLampIntensity(level);
            mLampMessageFilter.SetLampIntensity(level);
        }
        #endregion


        #region IAudioPanel interface

        /// <summary>
        /// Handlers are attached to the audio filter's event, not to this object, so removal must
        /// go through this same property to reach them.
        /// </summary>
        public event PanelItemsEventHandler<Weltezo.Branolia.UsbExpert.Audio.AudioLevel> NewLevel
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            add
            {
                this.mAudioMessageFilter.NewLevel += value;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            remove
            {
                this.mAudioMessageFilter.NewLevel -= value;
            }
        }

        public event PanelItemsEventHandler<Weltezo.Branolia.UsbExpert.Audio.AudioLevel> NewTrigger
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            add
            {
                this.mAudioMessageFilter.NewTrigger += value;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            remove
            {
                this.mAudioMessageFilter.NewTrigger -= value;
            }
        }

        /// <summary>
        /// These audio calls are forwarded unchanged; this class does no checking of band, level,
        /// gain or sampleRate.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartLevels(float sampleRate)
        {
            this.mAudioMessageFilter.StartLevels(sampleRate);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StopLevels()
        {
            this.mAudioMessageFilter.StopLevels();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateTrigger(byte band, bool auto, float level, float sampleRate)
        {
            this.mAudioMessageFilter.CreateTrigger(band, auto, level, sampleRate);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveTrigger(byte band)
        {
            this.mAudioMessageFilter.RemoveTrigger(band);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetGain(bool autoGain, float gain)
        {
            this.mAudioMessageFilter.SetGain(autoGain, gain);
        }
        #endregion
    }
}
