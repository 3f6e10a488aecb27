/*
 * Program Panel variant of FaderKeyPanelUsb, with panel type 64 and PanelPid 0x120.
 */
using Weltezo.UsbExpert.Panels;

namespace Weltezo.UsbExpert
{
	internal class ProgramPanelUsb : FaderKeyPanelUsb
	{
		public const ushort PanelPid = 0x120;

		public ProgramPanelUsb()
		{
			this.Name = "Program Panel";
		}

		public override int PanelType
		{
			get
			{
				return 64;
			}
		}
	}
}
