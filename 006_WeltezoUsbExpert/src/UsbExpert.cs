/*
 * Declares the contract for screen panels and the callback signatures for panel input and state
 * changes; a panel draws a layer from raw bytes or a bitmap, takes contrast and brightness as
 * percentages, and reports its current properties.
 */
using System.Drawing;
using Jungo.wdapi_dotnet;
using weltezo=Weltezo.Branolia.UsbExpert;

namespace Weltezo.UsbExpert
{
	/// <summary>
	/// Screen panel interface. Exposes abilities for any screen panel to have.
	/// </summary>
	public interface IScreenPanel
	{
		/// <summary>
		/// Draws a layer from a raw byte buffer instead of a Bitmap.
		/// </summary>
		void DrawScreen(int LayerId, byte[] BitBuffer);
		void DrawScreen(int LayerId, Bitmap BitBuffer);
		void SetContrast(float percentageValue);
		void SetBrightness(float percentageValue);
		void SetBacklightStrobe(weltezo.ScreenPanel.StrobeStates state);
		ScreenProperties CurrentProperties{ get; }
	}

#region Event method declarations

	/// <summary>
	/// These handlers identify the panel by an integer id, while the fader and DMX handlers pass
	/// the panel object itself.
	/// </summary>
	public delegate void WheelMovedHandler(int PanelId, int WheelId, int WheelValue);
	public delegate void RollerMovedHandler(int PanelId, int RollerId, int RollerValue);
	public delegate void KeyPressHandler(int PanelId, int KeyId, int KeyState);
	public delegate void PercentageChangedHandler(int PanelId, int Percentage);
	public delegate void FaderMovedHandler(PanelBase sender, weltezo.FaderMovedArgs e);
	public delegate void DmxInputHandler(PanelBase sender, weltezo.DmxArgs e);
	public delegate void ScreenPropertiesHandler(int PanelId, ScreenProperties e);
#endregion

}
