/*
 * Describes a USB network switch panel that reports network, power-over-network and power-supply
 * roles. It returns fixed endpoints and chip configuration values, reports an IP address, and uses
 * no hardware lock. Every incoming packet is passed to the base class. Its message filter is
 * constructed with the panel itself and kept in a field.
 */
using Weltezo.UsbExpert.MessageFilters;
using System.IO;

namespace Weltezo.UsbExpert.Panels
{
    internal class TitanNetSwitchPanel : PanelBase
    {
        private NetworkSwitchMessageFilter _NetworkSwitchFilter;

        public const ushort PanelPid = 1040;

        public const uint InterfaceNumber = 0u;

        /// <summary>
        /// Counted down once per Pulse and reset to 100 after it goes below zero. Because of the
        /// post-decrement, the checked values run from 100 down to -1, so the reset comes every
        /// 102nd pulse. Nothing else happens on reset.
        /// </summary>
        private int HeartbeatCounter;

        public TitanNetSwitchPanel()
        {
            this.HeartbeatCounter = 100;
            this.Name = "Network Switch";
            // Null means this panel is set up without an encryption object.
            this.HardwareLock = null;
            this._NetworkSwitchFilter = new NetworkSwitchMessageFilter(this);
        }

        public override int PanelType
        {
            get
            {
                return 114;
            }


        }

        public override Weltezo.Branolia.UsbExpert.PanelRoles Roles
        {
            get
            {
                return Weltezo.Branolia.UsbExpert.PanelRoles.PowerOverNetwork | Weltezo.Branolia.UsbExpert.PanelRoles.Network | Weltezo.Branolia.UsbExpert.PanelRoles.PowerSupply;
            }

        }

        public override int InEndpoint
        {
            get
            {
                return 130;
            }
        }

        public override int OutEndpoint
        {
            get
            {
                return 2;
            }
        }

        public override int ChipConfigurationOffset
        {
            get
            {
                return 12;
            }
        }

        public override int ChipConfigurationLength
        {
            get
            {
                return 16;
            }
        }

        public override int ChipConfigurationChecksum
        {
            get
            {
                return 597;
            }
        }

        public override bool HasIpAddress
        {
            get
            {
                return true;
            }
 
        }


        public override void Pulse()
        {
            base.Pulse();
            if (this.HeartbeatCounter-- < 0)
            {
                this.HeartbeatCounter = 100;
            }
        }

        protected override void ProcessPacket(PanelDefs.PanelPacketHeader Header, BinaryReader Data)
        {
            // No command is handled here, so every packet falls through to the base class.
            switch (Header.CommandType)
            {
            }
            base.ProcessPacket(Header, Data);
        }
    }
}
