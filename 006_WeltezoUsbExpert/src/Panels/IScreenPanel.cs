/*
 * Declares screen panel operations keyed by screen id: drawing a layer from raw bytes or a Bitmap,
 * setting contrast, brightness and backlight strobe state, and reading the current properties.
 */
using System.Collections.Generic;
using System.Drawing;
using Weltezo.Branolia.UsbExpert;

namespace Weltezo.UsbExpert.Panels;

internal interface IScreenPanel
{
	List<ScreenProperties> CurrentProperties { get; }

	void DrawScreen(int screenId, int LayerId, byte[] BitBuffer);

	void DrawScreen(int screenId, int LayerId, Bitmap BitBuffer);

	void SetContrast(int screenId, float percentageValue);

	void SetBrightness(int screenId, float percentageValue);

	void SetBacklightStrobe(int screenId, StrobeStates state);
}
