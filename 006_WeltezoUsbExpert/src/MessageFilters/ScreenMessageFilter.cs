using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

using Weltezo.Branolia.UsbExpert;

using Weltezo.UsbExpert.Panels;

using Weltezo.General.ExceptionHandling;

namespace Weltezo.UsbExpert.MessageFilters
{
    /// <summary>
    /// <para>Message filter to handle the tasks of panels with screens that need to be rendered.</para>
    /// </summary>
    internal class ScreenMessageFilter : IMessageFilter, IScreenPanel
    {
        // The parent of the filter
        private PanelBase parent;
        private List<Byte[]> screenImageBuffers;
        private Thread drawThread;
        private ManualResetEvent finishedEvent;
        private AutoResetEvent nextFrameEvent;
        private List<ScreenProperties> currentProperties;
        /// <summary>
        /// Every screen starts with the same roles and size; StartDraw later sizes all image
        /// buffers from the first screen.
        /// </summary>
        public ScreenMessageFilter(PanelBase parent, PanelRoles roles, int screenCount, int width, int height)
        { 
            this.parent = parent;
            screenImageBuffers = new List<byte[]>();
            finishedEvent = new ManualResetEvent(false);
            nextFrameEvent = new AutoResetEvent(false);
            currentProperties = new List<ScreenProperties>();

            for (int i = 0; i < screenCount; i++)
            {
                ScreenProperties prop = new ScreenProperties() {
                    Index = i,
                    Roles = roles,
                    Width = width,
                    Height = height,
                };
                currentProperties.Add(prop);
            }
        }

        /// <summary>
        /// Start a thread to update the displays of the panel
        /// on a regular basis.
        /// </summary>
        public void StartDraw(int screenCount)
        {
            screenImageBuffers.Clear();
            for (int i = 0; i < screenCount; i++)
            {
                // One byte per pixel, matching the 8bpp buffers that DrawScreen supplies.
                screenImageBuffers.Add(new byte[currentProperties[0].Width * currentProperties[0].Height]);
            }

            drawThread = new Thread(DrawThread);
            drawThread.Name = "Screen Draw";

            // The finish event must be cleared before the thread starts, or a Set left by an
            // earlier StopDraw would end the new thread at once.
            finishedEvent.Reset();
            drawThread.Start();
            // Signalling a frame right away makes the first image go out without waiting for a
            // DrawScreen call.
            nextFrameEvent.Set();
        }

        /// <summary>
        /// Stop the thread updating the displays
        /// </summary>
        public void StopDraw()
        {
            finishedEvent.Set();
            // The thread may sleep for up to about 200 ms per frame plus transfer time, so it is
            // given 5 seconds to see the finish event before it is aborted.
            if (!drawThread.Join(5000))
            {
                drawThread.Abort();
            }
        }

        /// <summary>
        /// Process an incoming packet
        /// </summary>
        /// <param name="header">The header detailing the decoded information received</param>
        /// <param name="data">A BinaryReader positioned after the information in the header</param>
        /// <returns>'true' if the method handled the message type, 'false' otherwise</returns>
        public bool ProcessPacket(PanelDefs.PanelPacketHeader header, BinaryReader data)
        {
            byte incomingCommandType = header.CommandType;
            switch (incomingCommandType)
            {
                case (byte)PanelDefs.PanelCommands.GetParameters:
                    lock (currentProperties)
                    {
                        byte screenId = 0;
                        float contrast = data.ReadByte() / 255.0f;
                        // Brightness and lamp intensity arrive as big-endian 16-bit values clamped
                        // to 1023 before scaling to 0.0 to 1.0.
                        float brightness = Math.Min((data.ReadByte() << 8) + data.ReadByte(), 1023) / 1023.0f;
                        float lampIntensity = Math.Min((data.ReadByte() << 8) + data.ReadByte(), 1023) / 1023.0f;
                        // The screen id byte is present only when the body is longer than five
                        // bytes; otherwise the values apply to screen 0.
                        if (header.PacketSize > 5)
                        {
                            screenId = data.ReadByte();
                        }

                        // Ids beyond the known screens are consumed but ignored.
                        if (screenId < currentProperties.Count)
                        {
                            currentProperties[screenId].Contrast = contrast;
                            currentProperties[screenId].Brightness = brightness;
                            currentProperties[screenId].LampIntensity = lampIntensity;
                        }
                    }
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Return the current properties.
        /// Use the corresponding lock to prevent simultaneous access.
        /// </summary>
        public List<ScreenProperties> CurrentProperties
        {
            get
            {
                lock (currentProperties)
                {
                    // The lock covers only the read of the reference; callers must lock the
                    // returned list themselves while they use it.
                    return currentProperties;
                }
            }
        }

        /// <summary>
        /// Request a DisplayProperties message back from the hardware.
        /// The DisplayProperties message will be parsed by the method above
        /// and processed into the currentProperties.
        /// </summary>
        public void RequestProperties(int screenId)
        {
            var memoryStream = new MemoryStream(64);
            var data = new BinaryWriter(memoryStream);

            parent.ConstructPacketHeader(data, (byte)PanelDefs.PanelCommands.GetParameters, 1);
            data.Write((Byte)screenId);

            // Send to the system pipe
            parent.WriteToPipe(memoryStream);
        }

        /// <summary>
        /// The thread that periodically updates the displays
        /// </summary>
        private void DrawThread()
        {
            try
            {
                WaitHandle[] handles = new WaitHandle[2]{
                        finishedEvent,
                        nextFrameEvent
                    };

                while (true)
                {
                    // Index 0 is the finish event, so a stop request takes priority when both
                    // events are signalled.
                    switch (WaitHandle.WaitAny(handles))
                    {
                        case 0:
                            return;
                        case 1:
                            break;
                        default:
                            continue;
                    }

                    // Frames are throttled: each update is followed by a pause, so at most about
                    // five frames a second are sent, and draws arriving meanwhile merge into the
                    // next one.
                    Thread.Sleep(40);

                    UpdateScreen();

                    Thread.Sleep(160);
                }
            }
            catch (Exception exception)
            {
                ExceptionManager.LogException(exception, TraceEventType.Critical);
            }
        }

        /// <summary>
        /// Send the screen buffers to the device.
        /// </summary>
        protected void UpdateScreen()
        {
            // The buffers are copied under the lock so DrawScreen can replace them while the slow
            // USB transfer runs.
            var imageBuffer = new MemoryStream();
            lock (screenImageBuffers)
            {
                foreach (var x in screenImageBuffers)
                {
                    imageBuffer.Write(x, 0, x.Length);
                }
            }

            var memoryStream = new MemoryStream(64);
            var data = new BinaryWriter(memoryStream);

            // Command 79 tells the device an image transfer follows on the bulk pipe; the short
            // sleep gives it time before the data arrives.
            parent.ConstructPacketHeader(data, (byte)PanelDefs.PanelCommands.ScreenCommand, 1);
            data.Write((Byte)PanelDefs.ScreenCommands.WriteImage);

            // Send to the system pipe
            parent.WriteToPipe(memoryStream);
            Thread.Sleep(20);
            parent.WriteToBulkPipe(imageBuffer);

        }

        /// <summary>
        /// Provide an Image as a Buffer to be drawn on to the target screen
        /// </summary>
        /// <param name="screenId">The index of the target screen</param>
        /// <param name="layerId">The layer to load the image to</param>
        /// <param name="imageBuffer">The image to draw as a byte buffer for 8bpp image format</param>
        public void DrawScreen(int screenId, int layerId, Byte[] imageBuffer)
        {
            lock (screenImageBuffers)
            {
                if (screenId >= 0 && screenId < screenImageBuffers.Count)
                {
                    screenImageBuffers[screenId] = imageBuffer;
                    nextFrameEvent.Set();
                }
            }
        }

        public void DrawScreen(int screenId, int layerId, Bitmap screenImage)
        {
            if (screenImage.PixelFormat != PixelFormat.Format8bppIndexed)
            {
                var TempImage = screenImage.Clone(new Rectangle(0, 0, screenImage.Width, screenImage.Height), PixelFormat.Format8bppIndexed);
                screenImage = TempImage;
            }
            // The image is flipped in place, so the caller's Bitmap is changed.
            screenImage.RotateFlip(RotateFlipType.Rotate180FlipX);
            BitmapData bmpdata = screenImage.LockBits(new Rectangle(0, 0, screenImage.Width, screenImage.Height), ImageLockMode.ReadOnly, PixelFormat.Format8bppIndexed);
            // Width times height assumes no row padding; the copy relies on the stride equalling
            // the width.
            var ImageBuffer = new Byte[bmpdata.Height * bmpdata.Width];
            Marshal.Copy(bmpdata.Scan0, ImageBuffer, 0, ImageBuffer.Length);
            screenImage.UnlockBits(bmpdata);
            this.DrawScreen(screenId, layerId, ImageBuffer);
        }

        /// <summary>
        /// Control the contrast level of the target screen
        /// The contrast level should be a value from 0.0 to 1.0
        /// Values outside that range are ignored.
        /// </summary>
        /// 
        /// <param name="screenId">The index of the target screen</param>
        /// <param name="level">Control value</param>
        public void SetContrast(int screenId, float level)
        {
            if (level >= 0.0f && level <= 1.0f)
            {
                var memoryStream = new MemoryStream(64);
                var data = new BinaryWriter(memoryStream);

                // Record the setting locally, even if the setting fails on the hardware
                currentProperties[screenId].Contrast = level;

                // Contrast is sent as one byte, 0 to 255; 0.5 gives 127.
                int raw = (int)(level * 255);
                parent.ConstructPacketHeader(data, (byte)PanelDefs.PanelCommands.ScreenContrast, 2);
                data.Write((Byte)(raw));
                data.Write((Byte)(screenId));

                // Send to the relevant control pipe
                parent.WriteToPipe(memoryStream);
            }
        }

        /// <summary>
        /// Control the brightness level of the target screen
        /// The brightness level should be a value from 0.0 to 1.0
        /// Values outside that range are ignored.
        /// </summary>
        /// 
        /// <param name="screenId">The index of the target screen</param>
        /// <param name="level">Control value</param>
        public void SetBrightness(int screenId, float level)
        {
            if (level >= 0.0f && level <= 1.0f)
            {
                var memoryStream = new MemoryStream(64);
                var data = new BinaryWriter(memoryStream);

                // Record the setting locally, even if the setting fails on the hardware
                currentProperties[screenId].Brightness = level;

                // Brightness uses the same 10-bit big-endian encoding as lamp intensity, followed
                // by the screen id.
                int raw = (int)(level * 1023);
                parent.ConstructPacketHeader(data, (byte)PanelDefs.PanelCommands.ScreenBacklight, 3);
                data.Write((Byte)(raw >> 8));
                data.Write((Byte)(raw));
                data.Write((Byte)(screenId));

                // Send to the relevant control pipe
                parent.WriteToPipe(memoryStream);
            }
        }


        /// <summary>
        /// Configure the strobing mode for the specified screen
        /// </summary>
        /// <param name="screenId">The ID of the screen to set this for</param>
        /// <param name="state">The desired output state</param>
        public void SetBacklightStrobe(int screenId, StrobeStates state)
        {
            switch (state)
            {
                case StrobeStates.StrobeSelected:
                    SetBacklightStrobeState(screenId, PanelDefs.ScreenStrobeStates.StrobeLoHi, 0, 1023, 256, 49152);
                    break;
                case StrobeStates.StrobeAllScreensLampOff:
                    SetBacklightStrobeState(screenId, PanelDefs.ScreenStrobeStates.StrobeLoHi, 0, 1, 256, 49152);
                    break;
                case StrobeStates.FlashLampOn:
                    SetBacklightStrobeState(screenId, PanelDefs.ScreenStrobeStates.StrobeLoHi, 0, 1023, 65535, 49152);
                    break;
                default:
                    break;
            }
        }

        private void SetBacklightStrobeState(int screenId, PanelDefs.ScreenStrobeStates updateType, int min, int max, int period, int frequency)
        {
            var memoryStream = new MemoryStream(64);
            var data = new BinaryWriter(memoryStream);

            // Ten-byte body: update type, four big-endian 16-bit values (min, max, period,
            // frequency), then the screen id.
            parent.ConstructPacketHeader(data, (byte)PanelDefs.PanelCommands.ScreenStrobe, 10);
            var updateMethod = (byte)updateType;
            data.Write(updateMethod);

            data.Write((Byte)(min >> 8));
            data.Write((Byte)(min));

            data.Write((Byte)(max >> 8));
            data.Write((Byte)(max));

            data.Write((Byte)(period >> 8));
            data.Write((Byte)(period));

            data.Write((Byte)(frequency >> 8));
            data.Write((Byte)(frequency));

            data.Write((Byte)screenId);

            // Send to the relevant control pipe
            parent.WriteToPipe(memoryStream);
        }

        /// <summary>
        /// Control the intensity level of the lamp that illuminates the screen.
        /// </summary>
        /// 
        /// <param name="level">Control value, subsumed into the 'first' display properties</param>
        public void SetLampIntensity(float level)
        {
            // Record the setting locally
            currentProperties[0].LampIntensity = level;
        }
    }
}
