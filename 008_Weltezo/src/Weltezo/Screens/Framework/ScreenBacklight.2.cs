using System;
using Weltezo.Branolia;
using Weltezo.Branolia.UsbExpert;

namespace Weltezo.Screens.Framework
{
	/// <summary>
	/// Screen Backlight class to wrap the interaction with the underlying user experience backlights
	/// Provides access to the backlights that are above Screen Gadots
	/// </summary>
	public class ScreenBacklight : IDisposable
	{
		private AcwProvider acw = new AcwProvider();
		private ScreenPanel acwScreen;

		private int screenId;

		/// <summary>
		/// Brightness and contrast are refreshed from property replies. Strobe changes only through
		/// its setter.
		/// </summary>
		private ScreenPanel.StrobeStates strobe;
		private int brightness;
		private int contrast;
		
		/// <summary>
		/// Gets or sets the AcwService to be used internally to access the User Experience Screens Panel.
		/// </summary>
		private ScreenPanel AcwScreen
		{
			get { return acwScreen; }
			set { acwScreen = value; }
		}

		/// <summary>
		/// Gets the AcwProvider used to manage the AcwService
		/// </summary>
		private AcwProvider Acw
		{
			get { return acw; }
		}

		/// <summary>
		/// Gets or sets the current ScreenId.
		/// </summary>
		public int ScreenId
		{
			get { return screenId; }
			set
			{
				screenId = value;

				// When connected, changing the id requests the properties of the new screen.
				if (acwScreen != null)
				{
					acwScreen.GetProperties(screenId);
				}
			}
		}

		/// <summary>
		/// Gets or sets the light strobe setting
		/// </summary>
		public ScreenPanel.StrobeStates Strobe
		{
			get { return strobe; }
			set
			{
				// While not connected, the value is dropped and the getter keeps returning the old
				// one.
				if (AcwScreen != null)
				{
					strobe = value;
					AcwScreen.SetStrobe(screenId, (int)strobe);
				}
			}
		}

		/// <summary>
		/// Gets or sets the light brightness setting
		/// </summary>
		public int Brightness
		{
			get { return brightness; }
			set
			{
				if (AcwScreen != null)
				{
					brightness = value;
					AcwScreen.SetBrightness(screenId, brightness);
				}
			}
		}

		/// <summary>
		/// Gets or sets the light contrast setting
		/// </summary>
		public int Contrast
		{
			get { return contrast; }
			set
			{
				if (AcwScreen != null)
				{
					contrast = value;
					AcwScreen.SetContrast(screenId, contrast);
				}
			}
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="screenId"></param>
		public ScreenBacklight(int screenId)
		{
			// ConnectToAcw runs while screenId is still 0, so its first property request is for
			// screen 0. Setting ScreenId afterwards requests the real screen.
			ConnectToAcw();

			ScreenId = screenId;
		}
		
		/// <summary>
		/// Disonnect from User Experience service
		/// </summary>
		protected void DisconnectAcw()
		{
			acwScreen = null; // use the AcwProvider to close all the service connections.
			acw.CloseAllConnections();
		}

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

					AcwScreen.GetProperties(screenId);
				}
			}
		}

		private void AcwScreen_OnProperties(ScreenPanel sender, ScreenPropertiesArgs eventArgs)
		{
			// Replies for other screens are ignored, and only brightness and contrast are taken
			// from them.
			if (eventArgs.PanelId == screenId)
			{
				brightness = eventArgs.Brightness;
				contrast = eventArgs.Contrast;
			}
		}

		public void Dispose()
		{
			DisconnectAcw();
		}
	}
}
