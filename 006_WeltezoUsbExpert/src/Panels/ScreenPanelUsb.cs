/*
 * Drives a USB display panel that holds three 1-bpp image layers. Callers write images and
 * visibility under a lock on DisplayLayers, then set ChangesPending and signal BufferUpdateEvent.
 * A background thread started in the constructor runs UpdateScreen, which builds a layer mask and
 * sends show-screen and cursor packets for one updated layer per pass. When a 0x4f/0x46 packet
 * arrives, ProcessPacket maps its offset to a layer, and SendScreenBuffer streams that layer's
 * first 9600 bytes over the isochronous pipe, clears its Updated flag and wakes the thread.
 * Contrast, brightness, lamp and strobe setters send short packets, and 0x5b packets refresh
 * CurrentState, which CurrentProperties exposes.
 */
using Weltezo.UsbExpert.AbstractPanels;
using System;
using System.Collections.Generic;
using System.Linq;
using Weltezo.Branolia.UsbExpert;
using System.Threading;
using System.Drawing;
using System.IO;

namespace Weltezo.UsbExpert.Panels {
    internal class ScreenPanelUsb : PanelBase, IScreenPanel, ILampControl {

        public enum LayerVisability { None, Halftone, Full };

        public const ushort PanelPid = 304;


        /// <summary>
        /// Per-layer data shared with the update thread; DrawScreen, SetLayerVisability and
        /// SendScreenBuffer write it under lock(DisplayLayers), while UpdateScreen reads it without
        /// that lock.
        /// </summary>
        private class LayerState {

            public byte[] BitBuffer;

            public bool Updated;
            public LayerVisability Visability;

            public LayerState() {
                // Sized at 20000 bytes, though SendScreenBuffer transmits only the first 9600;
                // DrawScreen's CopyTo throws if a caller passes more than 20000 bytes.
                BitBuffer = new byte[20000];
            }
        }

        /// <summary>
        /// Last known contrast, brightness and lamp levels; ProcessPacket updates it and
        /// CurrentProperties reads it under lock(CurrentState), and the setters store the requested
        /// level here before sending it.
        /// </summary>
        ScreenProperties CurrentState = new ScreenProperties();

        Thread ScreenUpdateThread;
        /// <summary>
        /// Cleared by Dispose so the ScreenUpdate loop exits once BufferUpdateEvent wakes it.
        /// </summary>
        bool ThreadCanRun = false;

        /// <summary>
        /// Signalled on every layer or visibility change and after each buffer transfer, waking
        /// ScreenUpdate when it is blocked with nothing pending.
        /// </summary>
        AutoResetEvent BufferUpdateEvent = new AutoResetEvent(false);


        AutoResetEvent WaitSyncInEndpointInterupt = new AutoResetEvent(false) ;


        /// <summary>
        /// Set by callers when a layer changes; UpdateScreen clears it and sets it again when more
        /// updated layers remain, so the loop keeps running instead of blocking.
        /// </summary>
        bool ChangesPending = false;


        LayerState[] DisplayLayers = new LayerState[3];

        /// <summary>
        /// Last mask sent with ScreenShowScreen; an unchanged mask with no updated layer means
        /// UpdateScreen sends nothing.
        /// </summary>
        byte CurrentScreenMask = 0;


        public ScreenPanelUsb()
            : base() {
            Name = "Screen";

            for (int i = 0; i < DisplayLayers.Length; i++) {
                DisplayLayers[i] = new LayerState();
            }
            CurrentState.Height = 320;
            CurrentState.Width = 240;
            CurrentState.Roles = Roles;

            // The thread runs from construction until Dispose clears ThreadCanRun.
            ScreenUpdateThread = new Thread(ScreenUpdate);
            ScreenUpdateThread.Name = "ScreenUpdate";
            ThreadCanRun = true;
            ScreenUpdateThread.Start();
        }

        public override Weltezo.Branolia.UsbExpert.PanelRoles Roles { get { return Weltezo.Branolia.UsbExpert.PanelRoles.UtilityDisplay | Weltezo.Branolia.UsbExpert.PanelRoles.CalibraitionFunctions; } }

        public override void Dispose() {

            // Clearing the flag alone would leave a thread blocked in WaitOne, so the event is set
            // to let it re-check ThreadCanRun and leave the loop.
            if (ScreenUpdateThread.IsAlive) {
                ThreadCanRun = false;
                BufferUpdateEvent.Set();
            }
            base.Dispose();
        }

        public override int PanelType { get { return 0x50; } }


        public override int InEndpoint { get { return 0x82; } }

        public override int OutEndpoint { get { return 0x02; } }

        public override int InEndpointBulk { get { return 0x81; } }

        public override int OutEndpointBulk { get { return 0x01; } }


        protected override void ProcessPacket(PanelDefs.PanelPacketHeader Header, BinaryReader Data) {
            byte Command;
            int Value;


            switch (Header.CommandType) {
                case 0x4f:
                    Command = Data.ReadByte();
                    if (Command == 0x46) {
                        // Low byte first, because C# evaluates the left ReadByte first; e.g. bytes
                        // 0x80, 0x25 give 9600, which selects layer 1, matching the offsets
                        // UpdateScreen sends as cursor positions.
                        Value = Data.ReadByte() + (Data.ReadByte() << 8);

                        // Integer division maps any offset 0..65535 to 0..6; SendScreenBuffer
                        // ignores indices of 3 and above.
                        SendScreenBuffer(Value / 9600);
                    }
                    break;
                case 0x5b:
                    lock (CurrentState) {
                        // Contrast is one byte scaled by 255; brightness and lamp follow as 16-bit
                        // values sent high byte first and scaled by 1023, e.g. 0x03, 0xFF gives
                        // 1.0.
                        CurrentState.Contrast = Data.ReadByte() / 255.0f;


                        Value = (Data.ReadByte() << 8) + Data.ReadByte();
                        CurrentState.Brightness = Value / 1023.0f;


                        Value = (Data.ReadByte() << 8) + Data.ReadByte();
                        CurrentState.LampIntensity = Value / 1023.0f;
                    }
                    break;
                default:
                    // Other command types are left to PanelBase.
                    base.ProcessPacket(Header, Data);
                    break;

            }
        }

        #region IScreenPanel Members

        public void DrawScreen(int screenId, int layerId, Bitmap screenImage) {

            // RotateFlip changes the caller's Bitmap in place, so the passed image stays rotated
            // after the call.
            screenImage.RotateFlip(RotateFlipType.Rotate270FlipX);

            // convert the bitmap to 1bpp
            BppBitmap bmp = new BppBitmap(screenImage);

            bmp.InvertColour = true;

            // Goes through the byte-array overload below, so the layer check and update signalling
            // are shared.
            DrawScreen(screenId, layerId, bmp.BppData(40));
        }

        public void DrawScreen(int screenId, int layerId, byte[] BitBuffer) {

            // Locked so SendScreenBuffer never copies a layer while it is half-written.
            lock (DisplayLayers) {

                // Out-of-range layer ids are ignored and nothing is flagged.
                if (layerId >= 0 && layerId < DisplayLayers.Length) {
                    BitBuffer.CopyTo(DisplayLayers[layerId].BitBuffer, 0);

                    DisplayLayers[layerId].Updated = true;
                    ChangesPending = true;

                    BufferUpdateEvent.Set();
                }
            }
        }

        /// <summary>
        /// Value 0, 1 or 2 selects None, Halftone or Full; any other value keeps the current
        /// visibility but still wakes the update thread.
        /// </summary>
        public void SetLayerVisability(int LayerId, int Value) {

            lock (DisplayLayers) {

                if (LayerId >= 0 && LayerId < DisplayLayers.Length) {
                    switch (Value) {
                        case 0:
                            DisplayLayers[LayerId].Visability = LayerVisability.None;
                            break;
                        case 1:
                            DisplayLayers[LayerId].Visability = LayerVisability.Halftone;
                            break;
                        case 2:
                            DisplayLayers[LayerId].Visability = LayerVisability.Full;
                            break;

                    }

                    ChangesPending = true;
                    BufferUpdateEvent.Set();

                }
            }
        }

        /// <summary>
        /// Sets the backlight intensity using the CFL power commands
        /// </summary>
        /// <param name="level">value ranging from 0 to 1</param>
        public void SetLampIntensity(float level) {

            // Levels outside 0..1 are dropped without storing or sending anything.
            if (level >= 0.0 && level <= 1.0) {
                int tmp;

                MemoryStream MemStream = new MemoryStream(64);
                BinaryWriter Data = new BinaryWriter(MemStream);


                CurrentState.LampIntensity = level;
                // Scaled to 0..1023 and sent high byte first; e.g. 0.5 gives 511, written as 0x01
                // then 0xFF.
                tmp = (int)(level * 1023.0);
                // Load the packet the write it to the output stream for the unit
                
                ConstructPacketHeader(Data, 0x51, 0x02);
                Data.Write((byte)(tmp >> 8));
                Data.Write((byte)tmp);
                WriteToPipe(MemStream);
            }

        }

        private void RequestBacklightState() {
            MemoryStream MemStream = new MemoryStream(64);
            BinaryWriter Data = new BinaryWriter(MemStream);

            // Uses command 0x5B, the same type ProcessPacket parses into CurrentState's contrast,
            // brightness and lamp values.
            ConstructPacketHeader(Data, 0x5B, 0x02);

            WriteToPipe(MemStream);
        }

        public List<ScreenProperties> CurrentProperties {

            get {
                // The lock keeps a 0x5b packet from changing CurrentState while the result is
                // built, and the list always holds one entry built from it.
                lock (CurrentState) {

                    List<ScreenProperties> Result = new List<ScreenProperties>();

                    Result.Add( new ScreenProperties(CurrentState));

                    
                    return Result;
                }
            }
        }

        #endregion


        /// <summary>
        /// Runs UpdateScreen about every 200 ms while changes are pending and otherwise blocks on
        /// BufferUpdateEvent; the event is auto-reset, so a signal set during the sleep stays set
        /// until the next WaitOne.
        /// </summary>
        protected void ScreenUpdate() {


            while (ThreadCanRun) {

                UpdateScreen();

                Thread.Sleep(200);
                if (!ChangesPending) {
                    BufferUpdateEvent.WaitOne();
                }
            }

        }

        /// <summary>
        /// Handles one layer transfer per pass: the first layer with Updated set picks the cursor
        /// offset, and later updated layers re-raise ChangesPending so a following pass sends them
        /// once SendScreenBuffer has cleared the first one's flag.
        /// </summary>
        protected void UpdateScreen() {
            int NewCursorPosition = -1;
            byte LayerId = 0;
            byte mask = 0;
            byte Patern = 0;

            if (ChangesPending) {

                // Cleared before the scan, so a change flagged by a caller during the scan
                // survives to the next pass.
                ChangesPending = false;


                foreach (LayerState Layer in DisplayLayers) {


                    if (Layer.Updated) {

                        // below code deals with reading / writing to the cursor to prevent bad signalling conditions.
                        if (NewCursorPosition == -1) {
                            // The offset is the layer index times 9600, the same step
                            // ProcessPacket divides by.
                            switch (LayerId) {
                                case 0:
                                    NewCursorPosition = 0;
                                    break;
                                case 1:
                                    NewCursorPosition = 9600;
                                    break;
                                case 2:
                                    NewCursorPosition = 19200;
                                    break;
                            }
                        } else {
                            ChangesPending = true;
                        }
                    }

                    Patern = 0;

                    // None leaves Patern at 0, so that layer adds no bits to the mask.
                    switch (Layer.Visability) {
                        case LayerVisability.Halftone:
                            Patern = 3;
                            break;
                        case LayerVisability.Full:
                            Patern = 1;
                            break;

                    }

                    // half tone pattern for high high light.
                    Patern <<= 2;

                    // Each layer gets its own two-bit field: after the shift by 2, Full gives 4
                    // and Halftone 12, then each layer moves up two more bits, e.g. layer 0 Full
                    // and layer 1 Halftone give 4 | 48 = 52.
                    mask |= (byte)(Patern << LayerId * 2);

                    LayerId++;
                }

                // Packets go out only when the mask changed or a layer needs sending, with the
                // show-screen packet before the cursor packet.
                if (mask != CurrentScreenMask || NewCursorPosition != -1) {
                    CurrentScreenMask = mask;

                    ScreenShowScreen(CurrentScreenMask);
                    ScreenSetCursor((ushort)NewCursorPosition);

                }

            }
        }


        protected void SendScreenBuffer(int LayerId) {

            // The index comes from ProcessPacket's unsigned 16-bit offset, so it is never negative
            // and only the upper bound is checked.
            if (LayerId < DisplayLayers.Length) {

                MemoryStream MemStream;

                lock (DisplayLayers) {       // need to make sure that nothing can write to the buffer we're sending,
                    // because its running in a different thread.

                    MemStream = new MemoryStream(9600);

                    // Copying into a new stream under the lock gives the transfer a snapshot, so
                    // DrawScreen can refill the layer as soon as the lock is released.
                    MemStream.Write(DisplayLayers[LayerId].BitBuffer, 0, 9600);

                    // Clearing Updated is what lets UpdateScreen move on to the next updated
                    // layer.
                    DisplayLayers[LayerId].Updated = false; 
                }

                WriteToIsochronousPipe(MemStream);

                // Waits with no timeout for the transfer to finish before waking the update
                // thread, so the next cursor request follows the completed transfer.
                _TransferCompleted.WaitOne();

                BufferUpdateEvent.Set();

            }


        }

        protected bool ScreenSetCursor(ushort Position) {
            MemoryStream MemStream = new MemoryStream(64);
            BinaryWriter Data = new BinaryWriter(MemStream);

            ConstructPacketHeader(Data, 0x4f, 0x04);
            Data.Write((byte)0x46);
            // BinaryWriter writes the ushort little-endian, low byte first, the same order
            // ProcessPacket reads offsets back in.
            Data.Write(Position);
            Data.Write((byte)0x42); // turn on frame capture from Macs main buffer


            WriteToPipe(MemStream);

            // Returns false if _TransferCompleted is not signalled within TransferWait.
            return _TransferCompleted.WaitOne(TransferWait, false);

        }


        /// <summary>
        /// Sends the mask built by UpdateScreen under subcommand 0x59, with the same timed wait as
        /// ScreenSetCursor.
        /// </summary>
        protected bool ScreenShowScreen(byte Index) {
            MemoryStream MemStream = new MemoryStream(64);
            BinaryWriter Data = new BinaryWriter(MemStream);

            ConstructPacketHeader(Data, 0x4f, 0x02);
            Data.Write((byte)0x59);
            Data.Write(Index);

            WriteToPipe(MemStream);

            return _TransferCompleted.WaitOne(TransferWait, false);
        }

        public override void RequestVersion() {
            base.RequestVersion();
            // Also asks for the backlight state, so the 0x5b reply refreshes CurrentState.
            RequestBacklightState();

        }


        public void SetContrast(int screenId, float level) {
            if (level >= 0.0 && level <= 1.0) {
                int tmp;

                MemoryStream MemStream = new MemoryStream(64);
                BinaryWriter Data = new BinaryWriter(MemStream);


                CurrentState.Contrast = level;
                // Contrast is scaled to a single byte, 0..255; e.g. 0.5 gives 127.
                tmp = (int)(level * 255.0);
                // Load the packet the write it to the output stream for the unit
                
                ConstructPacketHeader(Data, 0x50, 0x01);
                Data.Write((byte)tmp);
                WriteToPipe(MemStream);
            }
        }

        public void SetBrightness(int screenId, float level) {
            if (level >= 0.0 && level <= 1.0) {
                int tmp;

                MemoryStream MemStream = new MemoryStream(64);
                BinaryWriter Data = new BinaryWriter(MemStream);


                CurrentState.Brightness = level;
                // Same 0..1023, high-byte-first encoding as SetLampIntensity, under command 0x52.
                tmp = (int)(level * 1023.0);
                // Load the packet the write it to the output stream for the unit
                
                ConstructPacketHeader(Data, 0x52, 0x02);
                Data.Write((byte)(tmp >> 8));
                Data.Write((byte)tmp);
                WriteToPipe(MemStream);
            }
        }

        public void SetBacklightStrobe(int screenId, Weltezo.Branolia.UsbExpert.StrobeStates state) {
            // The three states differ only in the high level and trigger value; any other
            // StrobeStates value sends nothing.
            switch (state) {
                case Weltezo.Branolia.UsbExpert.StrobeStates.BrightDark:
                    StrobeTrigger(PanelDefs.ScreenStrobeStates.StrobeLoHi, 0, 1023, 0x0100, 0xC000);
                    break;
                case Weltezo.Branolia.UsbExpert.StrobeStates.Flicker:
                    StrobeTrigger(PanelDefs.ScreenStrobeStates.StrobeLoHi, 0, 1, 0x0100, 0xC000);
                    break;
                case Weltezo.Branolia.UsbExpert.StrobeStates.BrightFlicker:
                    StrobeTrigger(PanelDefs.ScreenStrobeStates.StrobeLoHi, 0, 1023, 0xFFFF, 0xC000);
                    break;
            }
        }


        void StrobeTrigger(PanelDefs.ScreenStrobeStates mode, int low, int high, int trig, int phase) {
            MemoryStream MemStream = new MemoryStream(64);
            BinaryWriter Data = new BinaryWriter(MemStream);

            // The payload is the mode byte followed by low, high, trig and phase, each as two
            // bytes high first, nine bytes in all.
            ConstructPacketHeader(Data, 0x5D, 0x09);
            Data.Write((byte)mode);
            Data.Write((byte)(low >> 8));
            Data.Write((byte)low);
            Data.Write((byte)(high >> 8));
            Data.Write((byte)high);
            Data.Write((byte)(trig >> 8));
            Data.Write((byte)trig);

            Data.Write((byte)(phase >> 8));
            Data.Write((byte)phase);

            WriteToPipe(MemStream);
        }


    }
}
