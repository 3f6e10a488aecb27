/*
 * Drives a USB UPS power-supply panel built on the screen panel base. A UpsMessageFilter
 * registered for the UpsBatteryStatus command handles battery replies. BatteryStatus reads its
 * value from that filter, and the filter's events are re-raised to this panel's
 * BatteryStatusChanged subscribers. Pulse polls for battery status periodically, and a change of
 * panel id triggers a clock synchronisation.
 */
using Weltezo.Branolia.UsbExpert;
using Weltezo.Branolia.UsbExpert.Ups;
using Weltezo.UsbExpert.AbstractPanels;
using Weltezo.UsbExpert.MessageFilters;
using System;
using System.IO;

namespace Weltezo.UsbExpert.Panels
{
    internal class UpsDCPanel : ScreenPanelUsb, IUpsPanel
    {
        public event PanelItemEventHandler<UpsBatteryInformation> BatteryStatusChanged;
        private UpsMessageFilter UpsFilter;
        public const ushort PanelPid = 912;

        public const uint InterfaceNumber = 0u;

        private int HeartbeatCounter;

        public UpsDCPanel()
        {
            this.HeartbeatCounter = 100;
            this.Name = "Power Supply";
            this.HardwareLock = null;

            // Whenever the panel's id changes, its clock is synchronised again through
            // SynchronisePanelTime.
            this.IdChanged += new EventHandler<EventArgs>(OnIdChanged);

            this.UpsFilter = new UpsMessageFilter(this);
            this.UpsFilter.BatteryStatusChanged += BatteryStatusEvent;
            // Replies carrying the UpsBatteryStatus command are registered to go to the filter.
            this.RegisterMessageFilter((PanelDefs.PanelCommands.UpsBatteryStatus), this.UpsFilter);
        }
        

        private void BatteryStatusEvent(UpsBatteryInformation info)
        {
            // Forwards the filter's information unchanged; with no subscriber, the update is not
            // passed on.
            if (this.BatteryStatusChanged != null)

            {
                this.BatteryStatusChanged(info);
            }
        }

        private void OnIdChanged(object sender, EventArgs e)
        {
            this.SynchronisePanelTime();
        }

        public override int PanelType
        {
            get
            {
                return 193;
            }

        }

        public override PanelRoles Roles
        {
            get
            {
                return PanelRoles.PowerOverNetwork | PanelRoles.Network | PanelRoles.PowerSupply;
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
                return 595;
            }
        }

        public override void Pulse()
        {
            base.Pulse();
            // Because of the post-decrement, the request fires every 102nd pulse: the counter is
            // checked at 100 down to -1 before it is reset to 100.
            if (this.HeartbeatCounter-- < 0)
            {
                this.UpsFilter.RequestBatteryStatus();
                this.HeartbeatCounter = 100;
            }
        }

        protected override void ProcessPacket(PanelDefs.PanelPacketHeader Header, BinaryReader Data)
        {
            // No command is handled here, so every packet not taken by a registered filter reaches
            // the base class.
            switch (Header.CommandType)
            {
            }
            base.ProcessPacket(Header, Data);
        }

        public UpsBatteryInformation BatteryStatus
        {
            get
            {
                // Returns the filter's value directly; the panel keeps no copy of its own.
                return this.UpsFilter.BatteryStatus;
            }

        }



    }
}
