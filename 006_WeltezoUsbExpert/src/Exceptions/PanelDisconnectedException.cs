using System;

using Weltezo.Branolia.UsbExpert;

namespace Weltezo.UsbExpert.Exceptions
{
    abstract class PanelException : Exception
    {
        /// <summary>
        /// Copies panel details into Data so they travel with the exception; panel must not be
        /// null.
        /// </summary>
        public PanelException(PanelInformation panel, string message)
            :
            base(message)
        {
            this.Data["Name"] = panel.Name;
            this.Data["PanelId"] = panel.PanelId;
            this.Data["Index"] = panel.Index;
            this.Data["DeviceId"] = panel.DeviceId;
            this.Data["Status"] = panel.Status;
            this.Data["Revision"] = panel.RevisionNumber;
            this.Data["Software Version"] = panel.SoftwareVersion;
            this.Data["Boot Version"] = panel.BootVersion;
            this.Data["Chip Revsion"] = panel.ChipRevision;
            this.Data["Serial Number"] = panel.SerialNumber;
            this.Data["MAC Address"] = panel.MACAddress;
            this.Data["CAN Bus Devices"] = panel.CANBusDevices;
        }
    }

    class PanelDisconnectedException : PanelException
    {
    }


    class PanelConnectedException : PanelException
    {
    }

    public class PanelStatusException : Exception
    {
    }

    public class UpsStatusReport : ApplicationException
    {
    }
}
