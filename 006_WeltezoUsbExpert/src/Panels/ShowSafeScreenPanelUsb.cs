/*
 * Drives a USB panel screen made of three overlay layers, each held in memory as a 9600-byte
 * buffer. DrawScreen fills a layer and SetLayerVisability sets how it is shown; both mark the
 * panel dirty and wake a background thread started in the constructor. On each pass that thread
 * runs UpdateScreen, which sends a visibility mask, a cursor position and at most one changed
 * layer, blocking on _TransferCompleted until each transfer ends. It keeps looping until nothing
 * is dirty. Replies arrive in ProcessPacket, which can resend a layer after a cursor reply and
 * stores the contrast, brightness and lamp values that RequestVersion asks for.
 */
using Weltezo.Branolia.UsbExpert;
using System;
using System.Drawing;
using System.IO;

namespace Weltezo.UsbExpert.Panels
{
    internal class ShowSafeScreenPanelUsb : FaderKeyPanelUsb, IScreenPanel
    {
        /// <summary>
        /// Per-layer display mode. UpdateScreen turns None into 0, Halftone into 3 and Full into 1,
        /// written into the two-bit field each layer has in the ShowScreen mask.
        /// </summary>
        public enum LayerVisability
        {
            None,
            Halftone,
            Full
        }

        /// <summary>
        /// One screen layer. Data holds the bytes sent row by row. Changed means Data has not been
        /// sent since the last DrawScreen. Visability selects the layer's field in the mask.
        /// </summary>
        private class OverlayInterface
        {
            public byte[] Data;

            public bool Changed;

            public LayerVisability Visability;

            public OverlayInterface()
            {
                this.Data = new byte[9600];
            }
        }

        public const ushort PanelPid = 544;

        /// <summary>
        /// Also used as the lock object that guards layer buffers and flags between callers and the
        /// update thread.
        /// </summary>
        private OverlayInterface[] Overlays;

        private ScreenProperties _ScreenProperties;

        private System.Threading.Thread ScreenPulseThread;

        /// <summary>
        /// Cleared by Dispose so the update loop exits after its next wake-up.
        /// </summary>
        private bool Active;

        /// <summary>
        /// Wakes the update thread. DrawScreen, SetLayerVisability, SendScreenBuffer and Dispose
        /// all set it.
        /// </summary>
        private System.Threading.AutoResetEvent ScreenSignal;

        private System.Threading.AutoResetEvent ScreenFPSCountDown;

        /// <summary>
        /// Last mask sent with ScreenShowScreen. UpdateScreen sends again only when the new mask
        /// differs or a layer is waiting. It starts at 0, which is the mask for all layers set to
        /// None.
        /// </summary>
        private byte LastOverlayVisability;

        /// <summary>
        /// Set whenever a layer or its visibility changes. The update thread blocks on ScreenSignal
        /// only while this is false.
        /// </summary>
        private bool Dirty;

        public ShowSafeScreenPanelUsb()
        {
            this._ScreenProperties = new ScreenProperties();
            this.ScreenSignal = new System.Threading.AutoResetEvent(initialState: false);
            this.ScreenFPSCountDown = new System.Threading.AutoResetEvent(initialState: false);
            this.Overlays = new OverlayInterface[3];
            this.Name = "Show-safe Screen";
            for (int i = 0; i < this.Overlays.Length; i++)
            {
                this.Overlays[i] = new OverlayInterface();
            }
            // SendScreenBuffer sends Height rows, 65 here, of 32 data bytes each.
            this._ScreenProperties.Height = 65;
            this._ScreenProperties.Width = 256;
            // The thread starts at construction and runs until Dispose. Active must already be
            // true before Start, or the loop would exit at once.
            this.ScreenPulseThread = new System.Threading.Thread(ScreenUpdate);
            this.ScreenPulseThread.Name = "Fdr ScreenUpdate";
            this.Active = true;
            this.ScreenPulseThread.Start();
        }

        public override void Dispose()
        {
            // Clearing Active alone would leave a waiting thread blocked on ScreenSignal. Setting
            // the signal lets it see the flag and leave the loop.
            if (this.ScreenPulseThread.IsAlive)
            {
                this.Active = false;
                this.ScreenSignal.Set();
            }
            base.Dispose();
        }

        public override PanelRoles Roles
        {
            get
            {
                // Adds the screen role to whatever the fader-key base reports.
                return base.Roles | PanelRoles.Screen;
            }

        }

        public override int PanelType
        {
            get
            {
                return 112;
            }

        }

        public override int InEndpoint
        {
            get
            {
                // These are USB endpoint addresses. 130 is 0x82, endpoint 2 with the IN direction
                // bit set, paired with OUT endpoint 2. The bulk pair below follows the same
                // pattern for endpoint 1 (129 = 0x81).
                return 130;
            }
        }

        public override int OutEndpoint
        {
            get
            {
                return 2;
            }

        }

        public override int InEndpointBulk
        {
            get
            {
                return 129;
            }

        }

        public override int OutEndpointBulk
        {
            get
            {
                return 1;
            }


        }

        protected override void ProcessPacket(PanelDefs.PanelPacketHeader Header, BinaryReader Data)
        {
            byte command = Header.CommandType;
            switch (command)
            {
                case (byte)PanelDefs.PanelCommands.ScreenCommand:
                    // Screen replies start with a subcommand byte. Only SetCursor is acted on, and
                    // its 16-bit position arrives low byte first.
                    command = Data.ReadByte();
                    if (command == (byte)PanelDefs.ScreenCommands.SetCursor)
                    {
                        int position = Data.ReadByte() + (Data.ReadByte() << 8);
                        // The position selects the layer: 19200 / 9600 = 2 resends layer 2.
                        // Positions of 28800 and up give 3, which SendScreenBuffer ignores.
                        this.SendScreenBuffer(position / 9600);
                    }
                    break;
                case (byte)PanelDefs.PanelCommands.GetParameters:
                    // Locked because CurrentProperties copies these values from another thread.
                    lock (this._ScreenProperties)
                    {
                        // Contrast is one byte scaled to 0–1 (255 → 1.0). Brightness and lamp
                        // intensity are 10-bit values sent high byte first, so 0x03 0xFF gives
                        // 1023 / 1023 = 1.0.
                        int value = Data.ReadByte();
                        this._ScreenProperties.Contrast = value / 255f;
                        value = (Data.ReadByte() << 8) + Data.ReadByte();
                        this._ScreenProperties.Brightness = value / 1023f;
                        value = (Data.ReadByte() << 8) + Data.ReadByte();
                        this._ScreenProperties.LampIntensity = value / 1023f;
                    }
                    break;
                default:
                    base.ProcessPacket(Header, Data);
                    break;
            }
        }

        public void DrawScreen(int screenId, int layerId, Bitmap screenImage)
        {
            // RotateFlip alters the caller's Bitmap itself, not a copy, so a caller that reuses
            // the image sees it flipped.
            screenImage.RotateFlip(RotateFlipType.Rotate180FlipX);
            BppBitmap bppBitmap = new BppBitmap(screenImage);
            bppBitmap.InvertColour = true;
            // Converts the image with inverted colour and passes the bytes to the buffer overload,
            // which also reverses them.
            this.DrawScreen(screenId, layerId, bppBitmap.BppData(0));
        }

        public void DrawScreen(int screenId, int layerId, byte[] BitBuffer)
        {
            lock (this.Overlays)
            {
                // Layer ids outside 0–2 are ignored without error.
                if (layerId >= 0 && layerId < this.Overlays.Length)
                {
                    // Array.Reverse works in place, so the caller's array is left reversed. CopyTo
                    // throws if BitBuffer is longer than 9600 bytes. A shorter buffer overwrites
                    // only the start of the layer and leaves the older bytes after it.
                    Array.Reverse(BitBuffer);
                    BitBuffer.CopyTo(this.Overlays[layerId].Data, 0);
                    this.Overlays[layerId].Changed = true;
                    this.Dirty = true;
                    // Wakes the update thread, which sends this layer on a later pass.
                    this.ScreenSignal.Set();
                }
            }
        }

        public void SetLayerVisability(int LayerId, int Value)
        {
            lock (this.Overlays)
            {
                if (LayerId >= 0 && LayerId < this.Overlays.Length)
                {
                    // Values other than 0, 1 and 2 keep the current visibility but still mark the
                    // panel dirty and wake the thread.
                    switch (Value)
                    {
                        case 0:
                            this.Overlays[LayerId].Visability = LayerVisability.None;
                            break;
                        case 1:
                            this.Overlays[LayerId].Visability = LayerVisability.Halftone;
                            break;
                        case 2:
                            this.Overlays[LayerId].Visability = LayerVisability.Full;
                            break;
                    }
                    this.Dirty = true;
                    this.ScreenSignal.Set();
                }
            }
        }

        private void RequestScreenProperties()
        {
            // Asks the panel for its screen parameters. The reply is handled in the GetParameters
            // case of ProcessPacket.
            MemoryStream memoryStream = new MemoryStream(64);
            BinaryWriter binaryWriter = new BinaryWriter(memoryStream);
            this.ConstructPacketHeader(binaryWriter, (byte)PanelDefs.PanelCommands.GetParameters, 2);
            this.WriteToPipe(memoryStream);
        }

        public System.Collections.Generic.List<ScreenProperties> CurrentProperties
        {
            get
            {
                lock (this._ScreenProperties)
                {
                    // Returns a new ScreenProperties copied under the lock, inside a one-item
                    // list, so callers do not receive the object that ProcessPacket writes to.
                    return new System.Collections.Generic.List<ScreenProperties> {
                        new ScreenProperties (this._ScreenProperties)
                    };
                }
            }

        }

        protected void ScreenUpdate()
        {
            // Each pass sends at most one layer, and the 10 ms sleep spaces the passes. The thread
            // blocks on ScreenSignal only once nothing is dirty. Because the event stays set until
            // a wait consumes it, a Set made while the thread is busy still wakes the next wait.
            while (this.Active)
            {
                this.UpdateScreen();
                System.Threading.Thread.Sleep(10);
                if (!this.Dirty)
                {
                    this.ScreenSignal.WaitOne();
                }
            }
        }

        protected void UpdateScreen()
        {
            int newCursorPosition = -1;
            byte layerId = 0;
            byte mask = 0;
            byte pattern = 0;
            if (this.Dirty)
            {
                // Dirty is cleared before the scan, so a change made during the scan sets it again
                // and is not lost.
                this.Dirty = false;
                OverlayInterface[] overlays = this.Overlays;
                foreach (OverlayInterface overlayInterface in overlays)
                {
                    if (overlayInterface.Changed)
                    {
                        // Only the first changed layer gets a cursor position, at layer × 9600
                        // (for example layer 1 → 9600). Any later changed layer sets Dirty again
                        // so that a following pass sends it.
                        if (newCursorPosition == -1)
                        {
                            switch (layerId)
                            {
                                case 0:
                                    newCursorPosition = 0;
                                    break;
                                case 1:
                                    newCursorPosition = 9600;
                                    break;
                                case 2:
                                    newCursorPosition = 19200;
                                    break;
                            }
                        }
                        else
                        {
                            this.Dirty = true;
                        }
                    }
                    // Each layer owns two mask bits, starting at bit 2. For example, layer 0 Full
                    // is 1 << 2 = 4, layer 1 Full is 4 << 2 = 16, and layer 2 Halftone is 12 << 4
                    // = 192, giving 212 together.
                    pattern = 0;
                    switch (overlayInterface.Visability)
                    {
                        case LayerVisability.Halftone:
                            pattern = 3;
                            break;
                        case LayerVisability.Full:
                            pattern = 1;
                            break;
                    }
                    pattern <<= 2;
                    mask |= (byte)(pattern << layerId*2);
                    layerId++;
                }
                // Nothing is sent when neither the mask nor any layer changed. Otherwise the order
                // is ShowScreen with the mask, then SetCursor, then the rows of one layer.
                if (mask != LastOverlayVisability || newCursorPosition != -1)
                {
                    LastOverlayVisability = mask;
                    this.ScreenShowScreen(LastOverlayVisability);
                    this.ScreenSetCursor((ushort)newCursorPosition);
                    this.SendScreenBuffer(newCursorPosition / 9600);
                }
            }
        }

        protected void SendScreenBuffer(int LayerId)
        {
            // Layer ids of 3 or more are skipped.
            if (LayerId < this.Overlays.Length)
            {
                // This is only the initial capacity, 59 × 65 = 3835 bytes; the stream grows if the
                // packets need more.
                int length = 59 * this._ScreenProperties.Height;
                MemoryStream memoryStream;
                lock (this.Overlays)
                {
                    memoryStream = new MemoryStream(length);
                    BinaryWriter binaryWriter = new BinaryWriter(memoryStream);
                    // One packet per row: a header, a 255 byte, the row's 32 bytes taken from
                    // offset i × 32, then the first 27 bytes of the layer.
                    for (int i = 0; i < this._ScreenProperties.Height; i++)
                    {
                        this.ConstructPacketHeader(binaryWriter, (byte)PanelDefs.PanelCommands.ScreenCommand, 33);
                        binaryWriter.Write((byte)255);
                        binaryWriter.Write(this.Overlays[LayerId].Data, i * 32, 32);
                        binaryWriter.Write(this.Overlays[LayerId].Data, 0, 27);
                    }
                    // Cleared under the same lock as the copy, so a DrawScreen that arrives after
                    // this point marks the layer changed again.
                    this.Overlays[LayerId].Changed = false;
                }
                this.WriteToPipe(memoryStream);
                // Waits without a timeout for the transfer to finish, then wakes the update thread
                // so another changed layer can follow.
                _TransferCompleted.WaitOne();
                this.ScreenSignal.Set();
            }
        }

        protected bool ScreenSetCursor(ushort Position)
        {
            MemoryStream memoryStream = new MemoryStream(64);
            BinaryWriter binaryWriter = new BinaryWriter(memoryStream);
            this.ConstructPacketHeader(binaryWriter, (byte)PanelDefs.PanelCommands.ScreenCommand, 4);
            // The 4-byte payload is the subcommand, the position as a little-endian ushort
            // (BinaryWriter's byte order) and a trailing 66.
            binaryWriter.Write((byte)PanelDefs.ScreenCommands.SetCursor);
            binaryWriter.Write(Position);
            binaryWriter.Write((byte)66);
            this.WriteToPipe(memoryStream);
            // Returns false when the transfer does not complete within TransferTimeout.
            return this._TransferCompleted.WaitOne(TransferTimeout, exitContext: false);
        }

        protected bool ScreenShowScreen(byte Index)
        {
            MemoryStream memoryStream = new MemoryStream(64);
            BinaryWriter binaryWriter = new BinaryWriter(memoryStream);
            this.ConstructPacketHeader(binaryWriter, (byte)PanelDefs.PanelCommands.ScreenCommand, 2);
            // The 2-byte payload is the subcommand and the layer mask built in UpdateScreen.
            binaryWriter.Write((byte)PanelDefs.ScreenCommands.ShowScreen);
            binaryWriter.Write(Index);
            this.WriteToPipe(memoryStream);
            return this._TransferCompleted.WaitOne(TransferTimeout, exitContext: false);
        }

        public override void RequestVersion()
        {
            base.RequestVersion();
            // Screen parameters are fetched together with the version.
            this.RequestScreenProperties();
        }

        public void SetContrast(int screenId, float level)
        {
            // Levels outside 0–1 are ignored. The cached value changes before the packet is sent,
            // and 0.5 becomes (int)127.5 = 127.
            if (level >= 0f && level <= 1f)
            {
                MemoryStream memoryStream = new MemoryStream(64);
                BinaryWriter binaryWriter = new BinaryWriter(memoryStream);
                this._ScreenProperties.Contrast = level;
                int raw = (int)(level * 255f);
                this.ConstructPacketHeader(binaryWriter, (byte)PanelDefs.PanelCommands.ScreenContrast, 1);
                binaryWriter.Write((byte)raw);
                this.WriteToPipe(memoryStream);
            }
        }

        public void SetBrightness(int screenId, float level)
        {
            if (level >= 0f && level <= 1f)
            {
                MemoryStream memoryStream = new MemoryStream(64);
                BinaryWriter binaryWriter = new BinaryWriter(memoryStream);
                this._ScreenProperties.Brightness = level;
                // Scaled to 10 bits and sent high byte first: 0.5 → 511 → 0x01 0xFF. This is the
                // reverse of what ProcessPacket reads.
                int raw = (int)(level * 1023f);
                this.ConstructPacketHeader(binaryWriter, (byte)PanelDefs.PanelCommands.ScreenBacklight, 2);
                binaryWriter.Write((byte)(raw >> 8));
                binaryWriter.Write((byte)raw);
                this.WriteToPipe(memoryStream);
            }
        }

        public void SetBacklightStrobe(int screenId, StrobeStates state)
        {
            // Only Off, SlowBlink and VerySlowBlink send anything; any other state is ignored.
            switch (state)
            {
                case StrobeStates.Off:
                    this.SetBacklightStrobeState(PanelDefs.ScreenStrobeStates.StrobeLoHi, 0, 1023, 65535, 49152);
                    break;
                case StrobeStates.SlowBlink:
                    this.SetBacklightStrobeState(PanelDefs.ScreenStrobeStates.StrobeLoHi, 0, 1023, 256, 49152);
                    break;
                case StrobeStates.VerySlowBlink:
                    this.SetBacklightStrobeState(PanelDefs.ScreenStrobeStates.StrobeLoHi, 0, 1, 256, 49152);
                    break;
            }
        }

        private void SetBacklightStrobeState(PanelDefs.ScreenStrobeStates state, int UpTime, int DownTime, int UpFraction, int DownFraction)
        {
            MemoryStream memoryStream = new MemoryStream(64);
            BinaryWriter binaryWriter = new BinaryWriter(memoryStream);
            // Nine payload bytes: the state, then UpTime, DownTime, UpFraction and DownFraction as
            // 16-bit values, high byte first. Higher bits are dropped, so 65535 is sent as 0xFF
            // 0xFF.
            this.ConstructPacketHeader(binaryWriter, (byte)PanelDefs.PanelCommands.ScreenStrobe, 9);
            binaryWriter.Write((byte)state);
            binaryWriter.Write((byte)(UpTime >> 8));
            binaryWriter.Write((byte)UpTime);
            binaryWriter.Write((byte)(DownTime >> 8));
            binaryWriter.Write((byte)DownTime);
            binaryWriter.Write((byte)(UpFraction >> 8));
            binaryWriter.Write((byte)UpFraction);
            binaryWriter.Write((byte)(DownFraction >> 8));
            binaryWriter.Write((byte)DownFraction);
            this.WriteToPipe(memoryStream);
        }
    }
}
