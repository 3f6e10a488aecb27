/*
 * Preset Panel variant of FaderKeyPanelUsb, with panel type 16 and PanelPid 0x100.
 */
using Weltezo.UsbExpert.Panels;

namespace Weltezo.UsbExpert
{
	internal class PresetPanelUsb : FaderKeyPanelUsb
	{
		public const ushort PanelPid = 0x100;

		public PresetPanelUsb()
		{
			this.Name = "Preset Panel";
		}

		public override int PanelType
		{
			get
			{
				return 16;
			}
		}
	}
}
