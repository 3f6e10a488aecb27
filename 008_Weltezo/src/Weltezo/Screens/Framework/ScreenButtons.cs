using System;
using System.Collections.Generic;
using Weltezo.Branolia.UsbExpert;

namespace Weltezo.Screens.Framework
{
	/// <summary>
	/// Screen Buttons class to wrap the interaction with the underlying user experience buttons
	/// Provides access to the buttons that are alongside Screen Gadots
	/// </summary>
	public class ScreenButtons : IDisposable
	{
		#region ButtonA

		/// <summary>
		/// Event raised when user interaction button A is pressed
		/// </summary>
		public event EventHandler ButtonADown;

		/// <summary>
		/// Event raised when user interaction button A is released
		/// </summary>
		public event EventHandler ButtonAUp;

		/// <summary>
		/// The setter raises ButtonADown or ButtonAUp only when the state changes, so repeated
		/// reports of the same state raise nothing.
		/// </summary>
		private bool buttonAPressed;
		/// <summary>
		/// Gets the pressed state for user interaction button A
		/// </summary>
		public bool ButtonAPressed
		{
			get { return buttonAPressed; }
			private set
			{
				if (buttonAPressed != value)
				{
					buttonAPressed = value;
				
					if (buttonAPressed)
					{
						if (ButtonADown != null)
							ButtonADown(this, EventArgs.Empty);
					}
					else
					{
						if (ButtonAUp != null)
							ButtonAUp(this, EventArgs.Empty);
					}
				}
			}
		}


		#endregion
		#region ButtonB

		/// <summary>
		/// Event raised when user interaction button B is pressed
		/// </summary>
		public event EventHandler ButtonBDown;

		/// <summary>
		/// Event raised when user interaction button B is released
		/// </summary>
		public event EventHandler ButtonBUp;

		private bool buttonBPressed;
		/// <summary>
		/// Gets the pressed state for user interaction button B
		/// </summary>
		public bool ButtonBPressed
		{
			get { return buttonBPressed; }
			private set
			{
				if (buttonBPressed != value)
				{
					buttonBPressed = value;

					if (buttonBPressed)
					{
						if (ButtonBDown != null)
							ButtonBDown(this, EventArgs.Empty);
					}
					else
					{
						if (ButtonBUp != null)
							ButtonBUp(this, EventArgs.Empty);
					}
				}
			}
		}


		#endregion
		#region ButtonC

		/// <summary>
		/// Event raised when user interaction button C is pressed
		/// </summary>
		public event EventHandler ButtonCDown;

		/// <summary>
		/// Event raised when user interaction button C is released
		/// </summary>
		public event EventHandler ButtonCUp;

		private bool buttonCPressed;
		/// <summary>
		/// Gets the pressed state for user interaction button C
		/// </summary>
		public bool ButtonCPressed
		{
			get { return buttonCPressed; }
			private set
			{
				if (buttonCPressed != value)
				{
					buttonCPressed = value;

					if (ButtonCPressed)
					{
						if (ButtonCDown != null)
							ButtonCDown(this, EventArgs.Empty);
					}
					else
					{
						if (ButtonCUp != null)
							ButtonCUp(this, EventArgs.Empty);
					}
				}
			}
		}


		#endregion

		private Panels acwPanel;
		/// <summary>
		/// Gets or sets the Panels client used internally to access the User Experience Panel.
		/// </summary>
		private Panels AcwPanel
		{
			get { return acwPanel; }
			set { acwPanel = value; }
		}

		private int panelId;
		/// <summary>
		/// Gets or sets the current Panel Id.
		/// </summary>
		public int PanelId
		{
			get { return panelId; }
			set { panelId = value; }
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public ScreenButtons()
		{
			// Connects at construction, before PanelId can be set, so key events that arrive first
			// are compared against the default PanelId of 0.
			Connect();
		}
		
		/// <summary>
		/// Connect to the User Experience service
		/// </summary>
		public void Connect()
		{
			ConnectToAcw();
		}

		/// <summary>
		/// Disonnect from User Experience service
		/// </summary>
		public void DisconnectAcw()
		{
			AcwPanel?.Disconnect();
			AcwPanel = null;
		}

		/// <summary>
		/// Make the required connections to the User Experience service and event handlers
		/// </summary>
		protected void ConnectToAcw()
		{
			// Connects only while no panel is held, so calling Connect twice does nothing. After
			// DisconnectAcw clears the panel, Connect opens a new connection.
			if (AcwPanel == null)
			{
				AcwPanel = new Panels();
				AcwPanel.OnKeyPress += AcwPanel_OnKeyPress;
				AcwPanel.Connect();
			}
		}

		private void AcwPanel_OnKeyPress(List<KeyValue> values)
		{
			// Exceptions thrown by ButtonX handlers are written to the console rather than
			// escaping into the service callback.
			try
			{
				foreach (KeyValue eventArgs in values)
				// Key presses from other panels are ignored.
				if (eventArgs.PanelId == PanelId)
				{
					// Key codes run opposite to the letters: 3 is A and 1 is C. Other codes are
					// ignored. A Value of 1 means pressed, and any other value means released.
					switch (eventArgs.ItemId)
					{
						case 3: // Button A
							ButtonAPressed = (eventArgs.Value == 1);
							break;

						case 2: // Button B
							ButtonBPressed = (eventArgs.Value == 1);
							break;

						case 1: // Button C
							ButtonCPressed = (eventArgs.Value == 1);
							break;
					}
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex);
			}
		}


		public void Dispose()
		{
			DisconnectAcw();
		}
	}
}
