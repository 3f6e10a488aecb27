/*
 * Specializes HidBootPanel for panels that keep a board id in EE data. SetPanelIndex writes a new
 * index there and resets the panel. GetPanelName picks a name from the revision number, and
 * HidBootPanel.SetPanelId applies it whenever the id changes.
 */
namespace Weltezo.UsbExpert.UsbPanels
{
	using System;
	using Weltezo.Branolia.UsbExpert;
	using Weltezo.Branolia.UsbExpert.Boot;
	using Weltezo.UsbExpert.Panels;

	//
	// a boot loader for HID USBVision panels
	// 
	// Variable PID - 0xE0 to 0xE7
	//
	// b-xx-------------- - bootloader status
	// x-bb-------------- - bootloader build low
	// -x--bb------------ - bootloader build high
	// ------xx.xx------- - firmware version
	// ------x-------bb-- - build high-low
	// xxxxx---------b---bb - firmware revision
	// xxxxx-------------- - high address
	//

	internal class SapphireBootPanel : HidBootPanel
    {
		/// <summary>
		/// The EE-data address that SetPanelIndex writes.
		/// </summary>
		public override int		BoardIdAddress		{ get { using (new CompressedCode()) return 0x0001; } }

		public override void SetPanelIndex(int Index)
		{
			using (new CompressedCode())
			{
				byte[] index = new byte[1];

				if (!IsProgramming)
				{
					// Only the low 8 bits are kept; e.g. 300 becomes 44.
					index[0] = (byte)Index;

					// The index is written first, then the panel is reset; both are skipped during
					// programming.
					SendCommand(PanelDefs.BootCommands.WriteEEData, BoardIdAddress, 1, index);
					SendSimpleCommand(PanelDefs.BootCommands.Reset);
				}
			}
		}

		protected override string GetPanelName()
		{
			using (new CompressedCode())
			{
				// Revisions not listed fall back to HidBootPanel's name.
				switch ((PanelDefs.UsbExpertPids) RevisionNumber) {
                    case PanelDefs.UsbExpertPids.SapphireMotorPanel:    return 12740.AGT7PZUW();
									
                    case PanelDefs.UsbExpertPids.SapphireProgramPanel:  return 9278.AGT7PZUW();
									
                    case PanelDefs.UsbExpertPids.SapphireDmxPanel:      return 11926.AGT7PZUW();
									
                    case PanelDefs.UsbExpertPids.UpsPanel:              return 11570.AGT7PZUW();
									
                    case PanelDefs.UsbExpertPids.DCUps:                 return 11542.AGT7PZUW();
									
                    case PanelDefs.UsbExpertPids.ArenaAuxiliary:        return 8838.AGT7PZUW();
									
                    case PanelDefs.UsbExpertPids.QuartzAuxiliary:       return 8884.AGT7PZUW();

                    case PanelDefs.UsbExpertPids.QuartzPanel: return 12784.AGT7PZUW();
									
                    default:                                            return base.GetPanelName();
				}
			}
		}

        /// <summary>
        /// 705 is 0x2C1, inside the PID range given in HidBootPanel's header.
        /// </summary>
        public const ushort PanelPid = 705;
    }
}
