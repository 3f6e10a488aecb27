/*
 * Wraps the service's DMX publisher for a client. The constructor hands the DMX endpoint suffix to
 * Initialise, and each public method passes its arguments unchanged to ConnectedChannel. The
 * service's IDmxEvents callbacks come back through the explicit members at the end, which hand the
 * data to Raise with the matching public event. Every call names a port by panel id and port id,
 * and DmxPortInformation numbers ports from 1.
 */
using System;
using System.Collections.Generic;
using Weltezo.Branolia.UsbExpert.Contracts;

namespace Weltezo.Branolia.UsbExpert.Dmx
{
    /// <summary>
    /// Client of the service's DMX publisher (AcwDmx).
    /// </summary>
    public class Dmx : AcwSubscriberBase<IDmxPublisher>, IDmxEvents
    {
        public Dmx()
        {
            Initialise(Constants.ContractDmxEndpointSuffix);
        }

        public event PanelItemEventHandler<DmxData> NewDmxInput;
        public event PanelItemEventHandler<DmxData> NewDmxOutput;
        public event PanelItemsEventHandler<RdmDeviceValue> NewRdmDeviceFound;

        /// <summary>
        /// Each read asks the service for the list again through ConnectedChannel; nothing is
        /// cached here.
        /// </summary>
        public List<DmxPortInformation> DmxPorts
        {
            get { return ConnectedChannel.DmxPorts; }
        }

        /// <summary>
        /// startAddress and dmxData mean the same as DmxData.StartAddress and DmxData.Data, the
        /// form in which NewDmxInput and NewDmxOutput report blocks.
        /// </summary>
        public void SendDmx(int panelId, int portId, int startAddress, byte[] dmxData)
        {
            ConnectedChannel.SendDmx(panelId, portId, startAddress, dmxData);
        }

        public void PulseDmx(int panelId, int portId, Guid streamId)
        {
            ConnectedChannel.PulseDmx(panelId, portId, streamId);
        }

        public void SetPortStateTx(int panelId, int portId, byte frameCount, short frameSize, short listenTime)
        {
            ConnectedChannel.SetPortStateTx(panelId, portId, frameCount, frameSize, listenTime);
        }

        public void SetBreakLength(int panelId, int portId, short value)
        {
            ConnectedChannel.SetBreakLength(panelId, portId, value);
        }

        public void SetMarkAfterBreakLength(int panelId, int portId, short value)
        {
            ConnectedChannel.SetMarkAfterBreakLength(panelId, portId, value);
        }

        public void SetExtraStopBit(int panelId, int portId, short value)
        {
            ConnectedChannel.SetExtraStopBit(panelId, portId, value);
        }

        public void IdentifyPort(int panelId, int portId, bool identifyOn)
        {
            ConnectedChannel.IdentifyPort(panelId, portId, identifyOn);
        }

        public void EnableRdm(int panelId, int portId, bool enabled)
        {
            ConnectedChannel.EnableRdm(panelId, portId, enabled);
        }

        /// <summary>
        /// manufacturerId and deviceId have the ushort and uint widths of RdmDeviceValue's
        /// RdmDeviceManufacturer and RdmDeviceId, the list form in which NewRdmDeviceFound reports
        /// devices.
        /// </summary>
        public void StartRdmDiscovery(int panelId, int portId, ushort manufacturerId, uint deviceId, byte endpointId, bool fullDiscovery)
        {
            ConnectedChannel.StartRdmDiscovery(panelId, portId, manufacturerId, deviceId, endpointId, fullDiscovery);
        }

        public void SetRdmBreak(int panelId, int portId, short value)
        {
            ConnectedChannel.SetRdmBreak(panelId, portId, value);
        }

        public void SetRdmTimeout(int panelId, int portId, short value)
        {
            ConnectedChannel.SetRdmTimeout(panelId, portId, value);
        }

        public void SetRdmMaxResponseWindow(int panelId, int portId, short value)
        {
            ConnectedChannel.SetRdmMaxResponseWindow(panelId, portId, value);
        }

        #region IDmxEvents

        /// <summary>
        /// The service calls these members. Implementing them explicitly keeps them off the class's
        /// public surface, so clients subscribe to the events instead.
        /// </summary>
        void IDmxEvents.NewDmxInput(DmxData data)
        {
            Raise(NewDmxInput, data);
        }

        void IDmxEvents.NewDmxOutput(DmxData data)
        {
            Raise(NewDmxOutput, data);
        }

        void IDmxEvents.NewRdmData(DmxData data)
        {
        }

        void IDmxEvents.NewRdmDeviceFound(List<RdmDeviceValue> devices)
        {
            Raise(NewRdmDeviceFound, devices);
        }

        #endregion
    }
}
