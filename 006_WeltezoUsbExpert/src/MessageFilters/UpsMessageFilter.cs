/*
 * Decodes UPS battery status packets for a panel. ProcessPacket accepts only the UpsBatteryStatus
 * command and passes its body to ProcessBatteryStatus. That method parses a fixed layout into a
 * new UpsBatteryInformation and stores it in BatteryStatus. It raises BatteryStatusChanged on the
 * first report, or when the battery state or remaining time differs from the previous one.
 * RequestBatteryStatus sends the same command through the parent panel.
 */
using System;
using System.Net;

using Weltezo.Branolia.UsbExpert;
using Weltezo.Branolia.UsbExpert.Ups;
using Weltezo.UsbExpert.AbstractPanels;
using Weltezo.UsbExpert.Panels;

using static Weltezo.UsbExpert.PanelDefs;

namespace Weltezo.UsbExpert.MessageFilters
{
    public class UpsMessageFilter : IMessageFilter, IUpsPanel
    {
        #region Private members

        PanelBase _Parent;
        UpsBatteryInformation _BatteryStatus;

        #endregion

        #region Constructors

        internal UpsMessageFilter(PanelBase parent)
        {
            _Parent = parent;
        }

        #endregion

        #region IMessageFilter Members

        public bool ProcessPacket(PanelPacketHeader header, System.IO.BinaryReader data)
        {
            // The header's raw command value is cast to PanelCommands; any value without a
            // matching case falls to default and is reported as unhandled.
            PanelCommands cmd = (PanelCommands)header.CommandType;

            switch (cmd)
            {
                case PanelCommands.UpsBatteryStatus:
                    ProcessBatteryStatus(data);
                    return true;

                default:
                    return false;
            }
        }

        #endregion

        #region IUpsPanel Members

        public event PanelItemEventHandler<UpsBatteryInformation> BatteryStatusChanged;

        #endregion

        #region Public members

        public UpsBatteryInformation BatteryStatus
        {
            get { return _BatteryStatus; }
            protected set
            {
                if (_BatteryStatus != value)
                {
                    _BatteryStatus = value;
                }
            }
        }

        #endregion

        #region Internal methods

        /// <summary>
        /// Sends the command with no payload through the parent panel.
        /// </summary>
        internal void RequestBatteryStatus()
        {
            _Parent.SendSimpleCommand(PanelCommands.UpsBatteryStatus);
        }

        #endregion

        #region Protected methods

        protected void ProcessBatteryStatus(System.IO.BinaryReader Data)
        {
            bool changed = false;
            // A new object is built for each packet, so the previous BatteryStatus is never
            // modified and stays available for comparison below.
            UpsBatteryInformation batteryStatus = new UpsBatteryInformation(_Parent.PanelId);

            batteryStatus.BatteryStatus = (UpsBatteryState)Data.ReadByte();
            // Percentages arrive as whole numbers: a byte of 85 becomes 0.85.
            batteryStatus.BatteryLevel = Data.ReadByte() / 100f;
            batteryStatus.BatteryTime = Data.ReadByte();
            // The discharge rate is in tenths, so 25 becomes 2.5.
            batteryStatus.DischargeRate = Data.ReadByte() / 10f;
            batteryStatus.WarningLevel = Data.ReadByte() / 100f;
            batteryStatus.CriticalLevel = Data.ReadByte() / 100f;
            // BinaryReader reads little-endian, and NetworkToHostOrder swaps it on a little-endian
            // host. The field is therefore taken as big-endian millivolts: bytes 0x2E 0xE0 give
            // 12000, which becomes 12.0.
            batteryStatus.Voltage = System.Net.IPAddress.NetworkToHostOrder(Data.ReadInt16()) / 1000f;
            batteryStatus.Current = System.Net.IPAddress.NetworkToHostOrder(Data.ReadInt16()) / 1000f;
            batteryStatus.PowerUsage = System.Net.IPAddress.NetworkToHostOrder(Data.ReadInt16()) / 100f;
            batteryStatus.CurrentTime = _Parent.ReadPanelTime(Data);
            batteryStatus.PowerOffTime = _Parent.ReadPanelTime(Data);
            batteryStatus.PowerOnTime = _Parent.ReadPanelTime(Data);

            // The extended block is optional and exactly 20 bytes long: 8 single bytes followed by
            // 6 16-bit values. It is parsed only when that many bytes remain, which requires a
            // stream whose Length can be read.
            if (Data.BaseStream.Length - Data.BaseStream.Position >= 20)
            {
                byte year = Data.ReadByte();
                byte month = Data.ReadByte();
                // The year is an offset from 1999, so 25 gives 2024. A month byte of 0 or above 12
                // makes the DateTime constructor throw.
                batteryStatus.BatteryExpiryDate = new DateTime(1999 + year, month, 1);

                // Capacity is a whole part plus tenths: bytes 7 and 5 give 7.5.
                batteryStatus.BatteryCapacity = Data.ReadByte() + (Data.ReadByte() / 10f);
                // The sbyte cast keeps below-zero temperatures: 0xF6 becomes -10.
                batteryStatus.AmbientTemperature = (sbyte)Data.ReadByte();
                batteryStatus.Battery1Temperature = (sbyte)Data.ReadByte();
                batteryStatus.Battery2Temperature = (sbyte)Data.ReadByte();
                // Reads and discards one byte to keep the following fields aligned.
                Data.ReadByte();
                batteryStatus.VSb = System.Net.IPAddress.NetworkToHostOrder(Data.ReadInt16()) / 1000f;
                batteryStatus.Rail3V3 = System.Net.IPAddress.NetworkToHostOrder(Data.ReadInt16()) / 1000f;
                batteryStatus.Rail5V1 = System.Net.IPAddress.NetworkToHostOrder(Data.ReadInt16()) / 1000f;
                batteryStatus.Rail12V1 = System.Net.IPAddress.NetworkToHostOrder(Data.ReadInt16()) / 1000f;
                batteryStatus.Rail5V2 = System.Net.IPAddress.NetworkToHostOrder(Data.ReadInt16()) / 1000f;
                batteryStatus.Rail12V2 = System.Net.IPAddress.NetworkToHostOrder(Data.ReadInt16()) / 1000f;
            }

            // Only the battery state and remaining time count as changes, so a new level or
            // voltage alone does not raise the event.
            if (BatteryStatus != null)
            {
                changed |= (batteryStatus.BatteryStatus != BatteryStatus.BatteryStatus);
                changed |= (batteryStatus.BatteryTime != BatteryStatus.BatteryTime);
            }
            else
            {
                changed = true;
            }

            // BatteryStatus is updated before the event fires, so handlers reading BatteryStatus
            // see the new report.
            BatteryStatus = batteryStatus;

            if (changed && BatteryStatusChanged != null) BatteryStatusChanged(batteryStatus);
        }

        #endregion
    }
}
