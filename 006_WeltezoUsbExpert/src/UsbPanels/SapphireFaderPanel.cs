/*
 * Sets up a motor-fader panel with a constant name, panel type 0xB0 (176) and PID 672 (0x2A0). The
 * panel is accepted only when the last four bytes of its 16-byte chip configuration match fixed
 * bit patterns.
 */
namespace Weltezo.UsbExpert.UsbPanels
{
	using Weltezo.Branolia.UsbExpert;
	using Weltezo.UsbExpert.Panels;

	//
	// a panel containing 30 62mm motorzied faders
	// 
	// PanelType 176
	// PID		 0x2A0
	//	

	internal class SapphireFaderPanel : MotorFaderPanel
	{
        public const ushort PanelPid = 672;

		public SapphireFaderPanel()
		{
			using (new CompressedCode())
			{
				this.Name = 12740.AGT7PZUW();
                HardwareLock = null;
			}
		}

		public override int			PanelType { get { using (new CompressedCode()) return 0xB0; } }
		public override int			ChipConfigurationLength { get { using (new CompressedCode()) return 16; } }

		/// <summary>
		/// True only when byte 15 has bits 0, 4 and 7 clear, byte 14's low nibble is all set, byte
		/// 13's high nibble is exactly 1001, and byte 12 has bit 0 set. E.g. bytes 15 to 12 of
		/// 0x06, 0x2F, 0x95, 0x01 pass.
		/// </summary>
		protected override bool		ValidateChipConfiguration(byte[] revisionData)
		{
			//
			// valid panels have:
			// --xxxx-1xxxxxxx1, --x-----x--x--x-, --x-----x---xxx, --xxxxxxxx-----x
			//
            //II0-XXXX.XXIXXXX1:II0-X---.X--X--X-:II0-X---.X---XXX:II0-XXXX.XXXX---X
            //
			// ex:
			// 0001 0000 1001 0001 - 1091   - 4
			// 0000 0001 0010 0000 - 0120   - 3
			// 0001 0000 1001 0001 - 1091   - 2
			// 1001 1000 1001 0001 - 9891   - 1
			//
			using (new CompressedCode())
			{
				// mask 14-13-12 as 10010 00001
                return ((revisionData[15] & (0x01 | 0x10 | 0x80)) == 0x00) &&
					    ((revisionData[14] & 0x0F) == 0x0F) &&
                        ((revisionData[13] & 0xF0) == (0x80 | 0x10)) &&
                        ((revisionData[12] & (0x01)) == (0x01));
            }
		}
	}
}
