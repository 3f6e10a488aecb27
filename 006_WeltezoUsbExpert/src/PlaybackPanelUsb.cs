/*
 * Playback Panel variant of FaderKeyPanelUsb, with panel type 48 and PanelPid 0x110.
 */
using Weltezo.UsbExpert.Panels;

namespace Weltezo.UsbExpert
{
	internal class PlaybackPanelUsb : FaderKeyPanelUsb
	{
		public const ushort PanelPid = 0x110;

		public PlaybackPanelUsb()
		{
			this.Name = "Playback Panel";
		}

		public override int PanelType
		{
			get
			{
				return 48;
			}
		}
	}
}
