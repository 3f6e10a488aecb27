/*
 * Master Panel variant of FaderKeyPanelUsb, with panel type 96 and PanelPid 0x140.
 */
using Weltezo.UsbExpert.Panels;

namespace Weltezo.UsbExpert
{
	internal class MasterPanelUsb : FaderKeyPanelUsb
	{
		public const ushort PanelPid = 0x140;

		public MasterPanelUsb()
		{
			this.Name = "Master Panel";
		}

		public override int PanelType
		{
			get
			{
				return 96;
			}
		}
	}
}
