/*
 * Describes the security key panel for the panel framework: its fixed pid and interface number,
 * its panel type, its in and out pipes, no hardware lock and no roles.
 */
using System;
using Weltezo.WinUsb;
using Weltezo.Branolia.UsbExpert;

namespace Weltezo.UsbExpert.UsbPanels
{
    class SecurityKeyPanel : Panels.PanelBase
    {
        public const UInt16 PanelPid = 736; //Panel pid:0x2E0
        public const uint InterfaceNumber = 1;

        public SecurityKeyPanel()
        {
            Name = "SecurityKey";
            HardwareLock = null;
        }

        public override int PanelType
        {
            get { return (int)PanelTypes.SECURITY_KEY; }
        }

        public override int InEndpoint
        {
            get { return (int)PipeIds.SK_T3_CH0; }
        }

        public override int OutEndpoint
        {
            get { return (int)PipeIds.OUT2; }
        }

        public override PanelRoles Roles
        {
            get
            {
                // Zero converts to PanelRoles without a cast, so this panel reports no roles.
                return 0;
            }
        }
    }
}
