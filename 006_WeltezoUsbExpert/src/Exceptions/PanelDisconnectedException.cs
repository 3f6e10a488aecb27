/*
 * Defines exceptions that carry panel events and status reports. PanelException copies the
 * descriptive fields of a PanelInformation into the exception's Data dictionary under fixed string
 * keys, so handlers can read them without the panel object. The connected and disconnected
 * variants add only a message naming the panel. The two status types build their message from a
 * status object.
 */
using System;

using Weltezo.Branolia.UsbExpert;

namespace Weltezo.UsbExpert.Exceptions
{
    abstract class PanelException : Exception
    {
        public PanelException(PanelInformation panel, string message)
            :
            base(message)
        {
            // The panel must not be null; the derived constructors already read panel.Name before
            // this body runs.
            this.Data["Name"] = panel.Name;
            this.Data["PanelId"] = panel.PanelId;
            this.Data["Index"] = panel.Index;
            this.Data["DeviceId"] = panel.DeviceId;
            this.Data["Status"] = panel.Status;
            this.Data["Revision"] = panel.RevisionNumber;
            this.Data["Software Version"] = panel.SoftwareVersion;
            this.Data["Boot Version"] = panel.BootVersion;
            // Readers must look up keys exactly as written here.
            this.Data["Chip Revsion"] = panel.ChipRevision;
            this.Data["Serial Number"] = panel.SerialNumber;
            this.Data["MAC Address"] = panel.MACAddress;
            this.Data["CAN Bus Devices"] = panel.CANBusDevices;
        }
    }

    class PanelDisconnectedException : PanelException
    {
        public PanelDisconnectedException(PanelInformation panel)
            : base(panel, "Panel disconnected: " + panel.Name)
        {
        }
    }


    class PanelConnectedException : PanelException
    {
        public PanelConnectedException(PanelInformation panel)
            : base(panel, "Panel connected: " + panel.Name)
        {
        }
    }

    public class PanelStatusException : Exception
    {
        public PanelStatusException(PanelStatus status)
            : base(status.PanelName + " " + status.Message)
        {
            // Stores the device id and state alongside the text so handlers can act on them
            // without parsing the message.
            this.Data["DeviceId"] = status.DeviceId;
            this.Data["State"] = status.State;
        }
    }

    public class UpsStatusReport : ApplicationException
    {
        /// <summary>
        /// P0 shows BatteryLevel as a whole percentage, so a level of 0.85 appears as 85 percent.
        /// </summary>
        public UpsStatusReport(Weltezo.Branolia.UsbExpert.Ups.UpsBatteryInformation status)
            : base(string.Format("UPS panel {0}: {1}, {2:P0}, {3} min", status.PanelId, status.BatteryStatus, status.BatteryLevel, status.BatteryTime))
        {
        }
    }
}
