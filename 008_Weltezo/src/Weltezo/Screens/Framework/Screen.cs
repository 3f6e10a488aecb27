/*
 * Renders a WinForms control tree into an off-screen bitmap and hands a copy of each frame to an
 * external display through an AcwScreenConnector. Repaint requests from Invalidate, RedrawScreen
 * and connection events go through BeginRender, which queues BackgroundRender on a background
 * InvokeQueue. That worker waits briefly and then runs PaintScreen synchronously on the UI
 * SynchronizationContext captured at construction. The size comes from the device: property
 * replies are posted to the UI thread, set ScreenWidth and ScreenHeight, and rebuild the back
 * buffer under bufferLock, which PaintScreen also takes. The object must be created on the UI
 * thread, because the marshalling calls are skipped when no context was current then.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;
using Weltezo.Branolia.UsbExpert;
using Weltezo.General.ExceptionHandling;
using Weltezo.General.Utilities;

namespace Weltezo.Screens.Framework
{
    public  class Screen : ScreenBase
    {
        /// <summary>
        /// Stays -1 until assigned; property replies and panel-connected events are matched against
        /// this id.
        /// </summary>
        private int screenId = -1;
        private Bitmap backBuffer;
        /// <summary>
        /// Captured in the constructor; when it is null, BackgroundRender, the size handlers and
        /// the Invoke helpers skip their work.
        /// </summary>
        protected SynchronizationContext    uiThread;
        private int                         uiThreadId;

        private int             hardwareIndex;
        private int             screenWidth;
        private int             screenHeight;

        private AcwScreenConnector acwConnector;
        private Delegate           backgroundRenderDelegate;
        private SendOrPostCallback paintScreenDelegate;
        private object             bufferLock = new object();
        private InvokeQueue         renderQueue = new InvokeQueue();
        /// <summary>
        /// True only during the 20 ms wait in BackgroundRender; while it is set, BeginRender queues
        /// nothing, because the paint about to run will pick up the change anyway.
        /// </summary>
        private bool                pending;

        public Screen()
        {
            uiThread                = SynchronizationContext.Current;
            uiThreadId              = Thread.CurrentThread.ManagedThreadId;

            paintScreenDelegate     = PaintScreen;
            backgroundRenderDelegate= new VoidHandler(BackgroundRender);

            // Exceptions raised by queued renders are passed to ExceptionManager and logged as
            // errors.
            renderQueue.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e)
                  {
                      ExceptionManager.LogException( (Exception)e.ExceptionObject, TraceEventType.Error );
                  };
        }

        /// <summary>
        /// Blocks until the action has run on the UI context; with no captured context the action
        /// is dropped.
        /// </summary>
        public void InvokeOnUiSynchronizationContext(Action action)
        {
            if(uiThread != null)
            {
                uiThread.Send(delegate
                                      {
                                          action();
                                      }, null);
            }
        }

        /// <summary>
        /// Queues the action and returns at once; with no captured context the action is dropped.
        /// </summary>
        public void BeginInvokeOnUiSynchronizationContext(Action action)
        {
            if(uiThread != null)
            {
                uiThread.Post(delegate
                                      {
                                          action();
                                      }, null);
            }
        }

        /// <summary>
        /// Runs the action inline on the thread that constructed the screen and posts it from any
        /// other thread, where it is dropped if no context was captured.
        /// </summary>
        public void BeginInvokeOnUiSynchronizationContextIfRequired(Action action)
        {
            if(Thread.CurrentThread.ManagedThreadId != uiThreadId)
            {
                if(uiThread != null)
                {
                    uiThread.Post(delegate
                                          {
                                              action();
                                          }, null);
                }
            }
            else
            {
                action();
            }
        }

        public int ScreenId
        {
            get { return screenId; }
            // With a live device, asks for the new panel's properties; the reply arrives through
            // AcwScreen_OnNewProperties and sets the size.
            set
            {
                screenId = value;

                if (AcwConnector != null && AcwConnector.AcwScreen.IsAlive())
                {
                    AcwConnector.AcwScreen.RequestProperties(new UsbPanelItem(screenId));    
                }
            }
        }

        public int HardwareIndex
        {
            get { return hardwareIndex; }
            set { hardwareIndex = value; }
        }

        public int ScreenWidth
        {
            get { return screenWidth; }
            // Only a real change calls OnScreenSizeChanged, so repeated replies with the same
            // width do not rebuild the buffer.
            set
            {
                if (screenWidth != value)
                {
                    screenWidth = value;
                    OnScreenSizeChanged();
                }
            }
        }

        public int ScreenHeight
        {
            get { return screenHeight; }
            set
            {
                if (screenHeight != value)
                {
                    screenHeight = value;
                    OnScreenSizeChanged();
                }
            }
        }

        public AcwScreenConnector AcwConnector
        {
            get { return acwConnector; }
            set
            {
                // Handlers move from the old connector to the new one, so events from a replaced
                // connector no longer reach this screen; InitialiseScreen then runs and does
                // nothing when the new value is null.
                if (acwConnector != value)
                {
                    if (acwConnector != null)
                    {
                        acwConnector.Connected                                 -= acwConnector_Connected;
                        acwConnector.AcwHub.ChannelConnected                   -= AcwHub_ChannelConnected;
                        acwConnector.AcwHub.OnPanelConnected                   -= AcwHub_OnPanelConnected;
                        acwConnector.AcwScreen.OnNewProperties                 -= AcwScreen_OnNewProperties;
                    }

                    acwConnector = value;

                    if (acwConnector != null)
                    {
                        acwConnector.Connected                             += acwConnector_Connected;
                        acwConnector.AcwHub.ChannelConnected               += AcwHub_ChannelConnected;
                        acwConnector.AcwHub.OnPanelConnected               += AcwHub_OnPanelConnected;
                        acwConnector.AcwScreen.OnNewProperties             += AcwScreen_OnNewProperties;
                    }

                    InitialiseScreen();
                }
            }
        }

        private void acwConnector_Connected(object sender, EventArgs e)
        {
            this.InitialiseScreen();
        }

        /// <summary>
        /// Only creates the window handle; Visible is left unchanged.
        /// </summary>
        public void Show()
        {
            CreateHandle();
        }

        /// <summary>
        /// After the Invalidated event is raised, base-class invalidations are fed into the same
        /// background render.
        /// </summary>
        protected override void OnInvalidated( InvalidateEventArgs e )
        {
            base.OnInvalidated( e );
            Invalidate();
        }

        /// <summary>
        /// Hides Control.Invalidate, so calls made through a Screen reference queue a render
        /// instead of invalidating the window; in the designer nothing is rendered.
        /// </summary>
        public new void Invalidate()
        {
            if (!DesignMode)
            {
                BeginRender();
            }
        }

        /// <summary>
        /// Every request passes the same key 1 to UniqueInvoke, and requests made while pending is
        /// set stop here.
        /// </summary>
        private void BeginRender()
        {
            if (!this.pending)
            {
                renderQueue.UniqueInvoke(
                    1,
                    this.BackgroundRenderDelegate);
            }
        }

        private delegate void VoidHandler();
        private Delegate BackgroundRenderDelegate
        {
            get { return backgroundRenderDelegate; }
        }

        private SendOrPostCallback PaintScreenDelegate
        {
            get { return paintScreenDelegate; }
        }

        /// <summary>
        /// Runs on the render queue's thread. The 20 ms wait gathers a burst of requests into one
        /// frame, and pending is cleared before painting so that a change made during the paint
        /// queues another frame. Send blocks this worker until PaintScreen has finished on the UI
        /// thread, and the trailing sleep adds another 80 ms before the work item returns.
        /// </summary>
        private void BackgroundRender()
        {
            pending = true;
            Thread.Sleep(20);
            pending = false;

            if (uiThread != null)
            {
                uiThread.Send(PaintScreenDelegate, null);
            }

            Thread.Sleep(80);
        }

        public void RedrawScreen()
        {
            if (!DesignMode)
            {
                BeginRender();
            }
        }

        /// <summary>
        /// Disposing and nulling renderQueue makes a second call do nothing; one last synchronous
        /// PaintScreen follows.
        /// </summary>
        private void StopDrawing()
        {
            if (this.renderQueue != null)
            {
                this.renderQueue.Dispose();
                this.renderQueue = null;

                // A few Application.DoEvents - just to try to get the screen image to get uptodate.
                Application.DoEvents();
                uiThread.Send(PaintScreenDelegate, null);
            }
        }

        /// <summary>
        /// Posts the list to the UI context, so the size setters and the buffer rebuild they
        /// trigger run there.
        /// </summary>
        private void AcwScreen_OnNewProperties( List<ScreenProperties> value )
        {
            if (uiThread != null)
            {
                uiThread.Post(UpdateScreenSize, value);
            }
        }

        /// <summary>
        /// Null entries and entries for other panels are skipped; if several entries match, the
        /// size from the last one stays.
        /// </summary>
        private void UpdateScreenSize(object state)
        {
            foreach (ScreenProperties p in (List<ScreenProperties>)state)
            {
                if (p != null)
                {
                    if (ScreenId == p.PanelId)
                    {
                        ScreenWidth = p.Width;
                        ScreenHeight = p.Height;
                    }
                }
            }
        }

        private void AcwHub_ChannelConnected( object sender, EventArgs e )
        {
            InitialiseScreen();
        }

        /// <summary>
        /// Only a panel whose id matches this screen re-initialises it.
        /// </summary>
        private void AcwHub_OnPanelConnected( PanelInformation value )
        {
            if (value.PanelId == ScreenId)
            {
                InitialiseScreen();
            }
        }

        /// <summary>
        /// Runs on every connection event and on every connector change. With a live device it sets
        /// layer visibility, requests this screen's properties so that the size, and with it the
        /// back buffer, gets set, and queues a first render.
        /// </summary>
        private void InitialiseScreen()
        {
            if (AcwConnector != null )
            {
                if ( AcwConnector.AcwScreen.IsAlive() )
                {
                    AcwConnector.AcwScreen.LayerVisibility(new PanelItemValue(screenId, 0, 2));

                    // Make sure we Initialise our screen size
                    AcwConnector.AcwScreen.RequestProperties(new UsbPanelItem(screenId));

                    BeginRender();
                }
            }
        }

        /// <summary>
        /// Send makes the caller wait until the size change has been processed on the UI thread.
        /// </summary>
        protected virtual void OnScreenSizeChanged()
        {
            if (uiThread != null)
            {
                uiThread.Send(ProcessScreenSizeChanged, null);
            }
        }

        /// <summary>
        /// Nothing is built until both sides are positive: a width of 128 arriving while the height
        /// is still 0 is skipped, and a later height of 64 builds a 128x64 buffer. When both sides
        /// change, each setter rebuilds the buffer in turn. The lock stops PaintScreen from drawing
        /// into a bitmap that is being disposed.
        /// </summary>
        private void ProcessScreenSizeChanged(object state)
        {
            if ((ScreenWidth > 0) && (ScreenHeight > 0))
            {
                lock ( this.bufferLock )
                {
                    if (this.backBuffer != null)
                    {
                        this.backBuffer.Dispose();
                    }

                    this.backBuffer = new Bitmap(screenWidth, screenHeight, CreateGraphics());
                }
              this.RedrawScreen();
            }

        }

        /// <summary>
        /// Runs on the UI thread through Send, from BackgroundRender or StopDrawing, and does
        /// nothing until a size reply has created the back buffer.
        /// </summary>
        private void PaintScreen(object state)
        {
            // Prevent concurrent reads and writes of the Buffer
            lock ( this.bufferLock )
            {
                // Check that we have buffer to draw ontop of
                if (backBuffer != null)
                {
                    using (Graphics g = Graphics.FromImage(backBuffer))
                    {
                        // Cause all controls to be drawn on the backbuffer
                        DrawToBitmap(backBuffer, new Rectangle(0, 0, ScreenWidth, ScreenHeight));
                        // Under Mono DrawToBitmap paints this control alone, so its children are
                        // painted over it here.
                        DrawChildren(this, g);

                        // Post the result to the ACW subsystems
                        if (AcwConnector != null)
                        {
                            if (AcwConnector.AcwScreen.IsAlive())
                            {
                                // The device receives a separate copy, so later frames and buffer
                                // rebuilds do not change the bitmap already handed over.
                                Bitmap b = new Bitmap(backBuffer);

                                AcwConnector.AcwScreen.DrawScreen(new ScreenImage(screenId, hardwareIndex, new AcwBitmap(b)));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Paints each visible child at its place in the parent's client area, and then that
        /// child's own children. As DrawToBitmap on Windows, it goes in Controls order, so the
        /// last child of the collection comes out on top.
        /// </summary>
        private void DrawChildren(Control parent, Graphics g)
        {
            // Half the difference between outer and client width is taken as the border: a Width
            // of 100 with a client width of 96 gives 2, so a child at Left 10 is drawn from x 12.
            // The same value is also used as the top offset.
            int border = (parent.Width - parent.ClientSize.Width) / 2;
            for (int i = 0; i < parent.Controls.Count; i++)
            {
                Control child = parent.Controls[i];
                if (child.Visible)
                {
                    // Save and Restore undo the offset and clip after each child, so every sibling
                    // starts from the parent's origin, while grandchildren add their own offsets
                    // on top of their parent's.
                    GraphicsState state = g.Save();
                    g.TranslateTransform(border + child.Left, border + child.Top);
                    g.IntersectClip(new Rectangle(0, 0, child.Width, child.Height));
                    PaintEventArgs e = new PaintEventArgs(g, child.ClientRectangle);
                    InvokePaintBackground(child, e);
                    InvokePaint(child, e);
                    DrawChildren(child, g);
                    g.Restore(state);
                }
            }
        }

        /// <summary>
        /// Wraps the frame in a BppBitmap with inverted colour and returns its byte data.
        /// </summary>
        private byte[] BitmapToBpp(Bitmap canvas)
        {
            BppBitmap btp = new BppBitmap(canvas);
            btp.InvertColour = true;
            return btp.BppData();
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();

            // Screen
            //
            this.BackColor = System.Drawing.Color.White;
            this.Name = "Screen";

            this.ResumeLayout(false);
        }
        /// <summary>
        /// The buffer is released before StopDrawing runs, and clearing AcwConnector unhooks all
        /// four connector events before the base control is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // A few Application.DoEvents - just to try to get the screen image to get uptodate.
            Application.DoEvents();

            if (backBuffer != null)
            {
                backBuffer.Dispose();
                backBuffer = null;
            }

            StopDrawing();

            AcwConnector = null;
            base.Dispose(disposing);
        }
    }
}
