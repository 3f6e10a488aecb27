/*
 * Drives a UPS-role screen panel over USB. Every 102 calls to Pulse it sends a battery status
 * request. When the panel replies, ProcessPacket routes that command to ProcessBatteryStatus, and
 * every other command falls through to the base class. The reply is decoded into a new
 * UpsBatteryInformation and stored in BatteryStatus. BatteryStatusChanged fires only on the first
 * reply or when the battery state or remaining time differs from the previous one, and a change of
 * panel id triggers a time synchronisation with the panel.
 */
using Weltezo.Branolia.UsbExpert;
using Weltezo.Branolia.UsbExpert.Ups;
using System;
using System.IO;
using System.Net;

namespace Weltezo.UsbExpert.Panels
{
    internal class UpsPanelUsb : ScreenPanelUsb, AbstractPanels.IUpsPanel
    {
        /// <summary>
        /// Countdown of Pulse calls until the next battery request; it is reset to 100 after each
        /// request.
        /// </summary>
        private int updateBatteryCount = 100;
        private UpsBatteryInformation BatteryStatusInternal;

        public event PanelItemEventHandler<UpsBatteryInformation> BatteryStatusChanged;

        public const ushort PanelPid = 720;
        public const uint InterfaceNumber = 0;

        /// <summary>
        /// Constructor
        /// </summary>
        public UpsPanelUsb()
        {
            Name = "Remote Fader";
            HardwareLock = null;

            // Subscribed in the constructor so that every id change after construction
            // resynchronises the panel clock.
            IdChanged += new EventHandler<EventArgs>(UpsPanelUsb_IdChanged);
        }

        /// <summary>
        /// The panel ID changed, synchronise the panel time
        /// </summary>
        private void UpsPanelUsb_IdChanged(object sender, EventArgs e)
        {
            // Force update of time
            SynchronisePanelTime();
        }

        public override int PanelType
        {
            get
            {
                return 192;
            }
        }

        public override PanelRoles Roles
        {
            get
            {
                return PanelRoles.UPS;
            }
        }

        /// <summary>
        /// 130 is 0x82: the USB IN direction bit 0x80 plus endpoint number 2, which pairs with
        /// OutEndpoint 2.
        /// </summary>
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

        /// <summary>
        /// Processing loop
        /// </summary>
        public override void Pulse()
        {
            base.Pulse();

            // The post-decrement means the test passes only when the count was already -1.
            // Starting from 100, the counter passes 100 through 0 over 101 calls and fires on the
            // 102nd, so a request goes out every 102 pulses.
            if (updateBatteryCount-- < 0)
            {
                RequestBatteryStatus();

                updateBatteryCount = 100;
            }
        }

        /// <summary>
        /// Process packets
        /// </summary>
        protected override void ProcessPacket(PanelDefs.PanelPacketHeader Header, BinaryReader Data)
        {
            PanelDefs.PanelCommands cmd = (PanelDefs.PanelCommands)Header.CommandType;

            if (cmd == PanelDefs.PanelCommands.UpsBatteryStatus)
            {
                ProcessBatteryStatus(Data);
            }
            else
            {
                base.ProcessPacket(Header, Data);
            }
        }

        /// <summary>
        /// Battery status
        /// </summary>
        public UpsBatteryInformation BatteryStatus
        {
            get { return this.BatteryStatusInternal; }
            protected set
            {
                if (this.BatteryStatusInternal != value)
                {
                    this.BatteryStatusInternal = value;
                }
            }
        }

        /// <summary>
        /// Request battery status
        /// </summary>
        protected void RequestBatteryStatus()
        {
            // Send request
            SendSimpleCommand(PanelDefs.PanelCommands.UpsBatteryStatus);
        }

        /// <summary>
        /// Process the battery status from the panel
        /// </summary>
        protected void ProcessBatteryStatus(BinaryReader Data)
        {
            // Read
            bool changed = false;
            // Fields are read in the fixed order the panel sends them, and a short packet makes
            // BinaryReader throw before anything is stored or raised.
            UpsBatteryInformation information = new UpsBatteryInformation(PanelId);

            information.BatteryStatus = (UpsBatteryState)Data.ReadByte();
            // Level-style bytes become fractions, so 85 gives 0.85; the discharge rate is in
            // tenths, so 25 gives 2.5.
            information.BatteryLevel = (float)Data.ReadByte() / 100;
            information.BatteryTime = Data.ReadByte();
            information.DischargeRate = (float)Data.ReadByte() / 10;
            information.WarningLevel = (float)Data.ReadByte() / 100;
            information.CriticalLevel = (float)Data.ReadByte() / 100;
            // The 16-bit fields arrive big-endian, and NetworkToHostOrder swaps them to host
            // order. Voltage and current are in thousandths, so 12000 gives 12.0, and power usage
            // is in hundredths.
            information.Voltage = (float)IPAddress.NetworkToHostOrder(Data.ReadInt16()) / 1000;
            information.Current = (float)IPAddress.NetworkToHostOrder(Data.ReadInt16()) / 1000;
            information.PowerUsage = (float)IPAddress.NetworkToHostOrder(Data.ReadInt16()) / 100;
            information.CurrentTime = this.ReadPanelTime(Data);
            information.PowerOffTime = this.ReadPanelTime(Data);
            information.PowerOnTime = this.ReadPanelTime(Data);

            // Validate changed
            if (this.BatteryStatus == null)
            {
                changed = true;
            }
            else
            {
                changed |= (information.BatteryStatus != this.BatteryStatus.BatteryStatus);
                changed |= (information.BatteryTime != this.BatteryStatus.BatteryTime);
            }

            this.BatteryStatus = information;

            if (changed && BatteryStatusChanged != null)
            {
                BatteryStatusChanged(information);
            }
        }
    }
}
