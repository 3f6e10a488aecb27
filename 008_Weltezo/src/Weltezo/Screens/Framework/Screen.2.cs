/*
 * Renders this control into an off-screen bitmap and sends that image to a remote ScreenPanel
 * service for the panel chosen by ScreenId. OnLoad connects, the service answers GetProperties
 * with the panel size, and the size setters marshal onto the UI thread to rebuild the back buffer
 * and repaint. Each invalidation ends in PaintScreen, which shares backBuffer with the resize path
 * under bufferLock.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using Weltezo.Branolia;
using Weltezo.Branolia.UsbExpert;

namespace Weltezo.Screens.Framework
{
	/// <summary>
	/// A ScreenBase derived class to wrap the underlying screen gadot monitor
	/// </summary>
	public class Screen : ScreenBase
	{
		#region Public properties

		private int screenId = -1;
		/// <summary>
		/// Gets or sets the current ScreenId.
		/// </summary>
		public int ScreenId
		{
			get { return screenId; }
			set
			{
				screenId = value;

				if (acwScreen != null)
				{
					acwScreen.GetProperties(screenId);
				}
			}
		}
		#endregion

		#region Private properties

		private Bitmap backBuffer;
		private int screenWidth;
		private int screenHeight;
		private AcwProvider acw = new AcwProvider();
		private ScreenPanel acwScreen;
		private Object bufferLock = new Object();

		public int ScreenWidth
		{
			get { return screenWidth; }
			set
			{
				// Only a real change triggers a rebuild: for a first 320x240 reply, setting width
				// leaves height at 0 so nothing is built, and setting height then creates the
				// 320x240 buffer.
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

		private ScreenPanel AcwScreen
		{
			get { return acwScreen; }
			set { acwScreen = value; }
		}

		private AcwProvider Acw
		{
			get { return acw; }
		}
		#endregion

		#region Overriden methods

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			if (!DesignMode)
			{
				ConnectToAcw();
			}
		}
		/// <summary>
		/// Force the screen to display itself, blank at this stage 
		/// </summary>
		public void Show()
		{
			// Creating the handle lets Invoke and BeginInvoke work before the control is shown.
			CreateHandle();
		}

		protected override void OnInvalidated(InvalidateEventArgs e)
		{
			base.OnInvalidated(e);
			// In this class the call resolves to the Invalidate declared below, not
			// Control.Invalidate, so it repaints and sends rather than raising another
			// invalidation.
			Invalidate();
		}

		public void Invalidate()
		{
			if (!DesignMode)
			{
				PaintScreen();
			}
		}
		#endregion
		#region Private methods
		/// <summary>
		/// Make the required connections to the User Experience service and event handlers
		/// </summary>
		protected void ConnectToAcw()
		{
			if (AcwScreen == null)
			{
				AcwService service = AcwScreen;
				Acw.ConnectToLocalService("localhost", "AcwExpertScreenPanel", typeof(ScreenPanel), ref service);
				AcwScreen = (ScreenPanel)service;

				if (AcwScreen != null)
				{
					AcwScreen.OnProperties += Acw.AttachAsyncEvent<ScreenPanel, ScreenPropertiesArgs>(
						new AcwEventHandler<ScreenPanel, ScreenPropertiesArgs>(
						AcwScreen_OnProperties), out service);
					Acw.Register(service);
					acwScreen.SetLayerVisability(ScreenId, 0, 2);
					acwScreen.GetProperties(screenId);
				}
			}
		}

		/// <summary>
		/// Disonnect from User Experience service
		/// </summary>
		protected void DisconnectAcw()
		{
			AcwScreen = null;
		}

		private void AcwScreen_OnProperties(ScreenPanel sender, ScreenPropertiesArgs eventArgs)
		{
			ScreenWidth = eventArgs.Width;
			ScreenHeight = eventArgs.Height;
		}

		protected void OnScreenSizeChanged()
		{
			// Invoke blocks until ProcessScreenSizeChanged has run on the UI thread.
			this.Invoke(new VoidHandler(ProcessScreenSizeChanged));
		}

		private void ProcessScreenSizeChanged()
		{
			if (ScreenWidth > 0 && ScreenHeight > 0)
			{
				lock (bufferLock)
				{
					if (backBuffer != null)
					{
						backBuffer.Dispose();
					}
					backBuffer = new Bitmap(screenWidth, screenHeight, CreateGraphics());
				}
				PaintScreen();
			}
		}

		public void PaintScreen()
		{
			// Calls from other threads are queued to the UI thread and return at once.
			if (InvokeRequired)
			{
				BeginInvoke(new VoidHandler(PaintScreen));
				return;
			}

			lock (bufferLock)
			{
				if (backBuffer != null)
				{
					Graphics.FromImage(backBuffer);
					DrawToBitmap(backBuffer, new Rectangle(0, 0, ScreenWidth, ScreenHeight));

					if (AcwScreen != null)
					{
						Bitmap image = new Bitmap(backBuffer);
						try
						{
							AcwScreen.DrawScreen(ScreenId, 0, new RemotableBitmap(image));
						}
						catch (System.Runtime.Remoting.RemotingException)
						{
							// With the service cleared, later paints skip sending until
							// ConnectToAcw connects again.
							DisconnectAcw();
						}
					}
				}
			}
		}

		/// <summary>
		/// Packs the canvas as 1bpp data with the inverted palette, so index 0 is white.
		/// </summary>
		private byte[] BitmapToBpp(Bitmap canvas)
		{
			BppBitmap bmp = new BppBitmap(canvas);
			bmp.InvertColour = true;
			return bmp.BppData();
		}

		private void InitializeComponent()
		{
			this.SuspendLayout();
			// 
			// Screen
			// 
			this.BackColor = System.Drawing.Color.White;
			this.Name = "Screen";
			this.ResumeLayout(false);
		}
		#endregion

		#region Inner declarations
		private delegate void VoidHandler();

		#endregion
	}
}
