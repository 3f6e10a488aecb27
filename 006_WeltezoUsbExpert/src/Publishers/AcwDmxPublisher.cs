/*
 * Runs a per-session WCF service for DMX and RDM. Client commands go unchanged to one static
 * PanelManager that every instance shares. Incoming data enters through NewDmxInput and the other
 * New* methods, which raise static events. Each live instance has a handler on those events and
 * passes the value on through the inherited Publish. The manager must be set through the
 * PanelManager constructor before any command runs, and each instance must be disposed to release
 * its handlers.
 */
using System;
using System.Collections.Generic;

using Weltezo.WinUSB;
using Weltezo.Branolia.UsbExpert;
using Weltezo.Branolia.UsbExpert.Dmx;
using Weltezo.Branolia.UsbExpert.Contracts;
using System.ServiceModel;

namespace Weltezo.UsbExpert.Publishers
{
    /// <summary>
    /// Multiple concurrency with no synchronization context lets calls in one session run at the
    /// same time on pool threads, so every member here may be entered in parallel.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession,
    ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    internal class AcwDmxPublisher : AcwPublisher<IDmxEvents>, IDmxPublisher, IDisposable
    {
        /// <summary>
        /// Static, so building any instance with the PanelManager constructor replaces it for all
        /// sessions. Until then it is null, and every command method would throw
        /// NullReferenceException.
        /// </summary>
        private static PanelManager panelManager;

        /// <summary>
        /// Each new instance adds its handlers to static events, so one raised event is published
        /// once by every live instance, each to its own subscribers; they are removed again in
        /// Dispose, when the session ends.
        /// </summary>
        public AcwDmxPublisher()
            : base()
        {
            OnNewDmxInput += AcwDmxPublisher_OnNewDmxInput;
            OnNewDmxOutput += AcwDmxPublisher_OnNewDmxOutput;
            OnNewRdmData += AcwDmxPublisher_OnNewRdmData;
            OnNewRdmDeviceFound += AcwDmxPublisher_OnNewRdmDeviceFound;
        }

        /// <summary>
        /// Removes this instance's handlers from the static events when the session ends
        /// </summary>
        public void Dispose()
        {
            // Removing a delegate drops one matching entry. A second Dispose call finds nothing
            // left to remove and has no effect.
            OnNewDmxInput -= AcwDmxPublisher_OnNewDmxInput;
            OnNewDmxOutput -= AcwDmxPublisher_OnNewDmxOutput;
            OnNewRdmData -= AcwDmxPublisher_OnNewRdmData;
            OnNewRdmDeviceFound -= AcwDmxPublisher_OnNewRdmDeviceFound;
        }

        /// <summary>
        /// Chains to the parameterless constructor, so the event handlers are attached before the
        /// shared manager is overwritten.
        /// </summary>
        public AcwDmxPublisher(PanelManager panelManager)
            : this()
        {
            AcwDmxPublisher.panelManager = panelManager;
        }

        #region IDmxEvents Publisher
        void AcwDmxPublisher_OnNewDmxInput(DmxData value)
        {
            // The lambda captures value, so Publish can call NewDmxInput on each subscriber
            // without knowing the argument.
            Publish((subscriber) => subscriber.NewDmxInput(value));
        }

        void AcwDmxPublisher_OnNewDmxOutput(DmxData value)
        {
            Publish((subscriber) => subscriber.NewDmxOutput(value));
        }

        void AcwDmxPublisher_OnNewRdmDeviceFound(List<RdmDeviceValue> values)
        {
            // The same list reference is handed to every subscriber of every instance.
            Publish((subscriber) => subscriber.NewRdmDeviceFound(values));
        }

        void AcwDmxPublisher_OnNewRdmData(DmxData value)
        {
            Publish((subscriber) => subscriber.NewRdmData(value));
        }
        #endregion

        #region IDmx Implementation
        public void SendDmx(int panelId, int portId, int startAddress, byte[] dmxData)
        {
            // This is MergeDmx with an empty stream id and priority 0. For example, SendDmx(1, 2,
            // 10, data) reaches the manager as SendDmx(1, 2, Guid.Empty, 10, data, 0).
            panelManager.SendDmx(panelId, portId, System.Guid.Empty ,startAddress, dmxData, 0);
        }

        public void MergeDmx(int panelId, int portId, System.Guid streamId, int startAddress, byte[] dmxData, int priority)
        {
            // streamId and priority are passed through unchecked. How streams are combined is left
            // to the manager and the port's merge method.
            panelManager.SendDmx(panelId, portId, streamId, startAddress, dmxData, priority);
        }

        public void PulseDmx(int panelId, int portId, System.Guid streamId)
        {
            panelManager.PulseDmx(panelId, portId, streamId);
        }

        public void SetPortStateTx(int panelId, int portId, byte frameCount, short frameSize, short listenTime)
        {
            panelManager.SetPortStateTx(panelId, portId, frameCount, frameSize, listenTime);
        }

        public void SetBreakLength(int panelId, int portId, short value)
        {
            panelManager.SetBreakLength(panelId, portId, value);
        }

        public void SetMarkAfterBreakLength(int panelId, int portId, short value)
        {
            panelManager.SetMarkAfterBreakLength(panelId, portId, value);
        }

        public void SetExtraStopBit(int panelId, int portId, short value)
        {
            panelManager.SetExtraStopBit(panelId, portId, value);
        }

        public void SetMergeMethod(int panelId, int portId, DmxMergeMethod type)
        {
            panelManager.SetMergeMethod(panelId, portId, type);
        }

        /// <summary>
        /// Each get reads the list from the shared manager at the time of the call, so every
        /// session sees the same ports.
        /// </summary>
        public List<DmxPortInformation> DmxPorts
        {
            get { return panelManager.DmxPorts; }
        }

        public DmxPortInformation GetDmxPort(int panelId, int portId)
        {
            return panelManager.GetDmxPort(panelId, portId);
        }

        public void IdentifyPort(int panelId, int portId, bool identifyOn)
        {
            panelManager.IdentifyPort(panelId, portId, identifyOn);
        }

        public void EnableRdm(int panelId, int portId, bool enabled)
        {
            panelManager.EnableRdm(panelId, portId, enabled);
        }

        public void StartRdmDiscovery(int panelId, int portId, ushort manufacturerId, uint deviceId, byte endpointId, bool fullDiscovery)
        {
            panelManager.StartRdmDiscovery(panelId, portId, manufacturerId, deviceId, endpointId, fullDiscovery);
        }

        public void SendRdm(int panelId, int portId, byte[] data)
        {
            panelManager.SendRdm(panelId, portId, data);
        }

        public void SetRdmBreak(int panelId, int portId, short value)
        {
            panelManager.SetRdmBreak(panelId, portId, value);
        }

        public void SetRdmTimeout(int panelId, int portId, short value)
        {
            panelManager.SetRdmTimeout(panelId, portId, value);
        }

        public void SetRdmMaxResponseWindow(int panelId, int portId, short value)
        {
            panelManager.SetRdmMaxResponseWindow(panelId, portId, value);
        }

        #endregion

        #region IDmxEvents Implementation
        /// <summary>
        /// Raising this static event from any instance reaches the handlers of all live instances.
        /// If none are attached it is null, and the check skips the call.
        /// </summary>
        protected static event PanelItemEventHandler<DmxData> OnNewDmxInput;
        public void NewDmxInput(DmxData data)
        {
            // Without this check, raising the event while no session is open would throw a
            // NullReferenceException.
            if (OnNewDmxInput != null)
                OnNewDmxInput(data);
        }

        protected static event PanelItemEventHandler<DmxData> OnNewDmxOutput;
        public void NewDmxOutput(DmxData data)
        {
            if (OnNewDmxOutput != null)
                OnNewDmxOutput(data);
        }

        protected static event PanelItemEventHandler<DmxData> OnNewRdmData;
        public void NewRdmData(DmxData data)
        {
            if (OnNewRdmData != null)
                OnNewRdmData(data);
        }

        /// <summary>
        /// Carries a whole list per raise rather than one item, unlike the three DmxData events
        /// above.
        /// </summary>
        protected static event PanelItemsEventHandler<RdmDeviceValue> OnNewRdmDeviceFound;
        public void NewRdmDeviceFound(List<RdmDeviceValue> devices)
        {
            // Each handler gets the same devices list as the caller passed, with no per-instance
            // filtering.
            if (OnNewRdmDeviceFound != null)
                OnNewRdmDeviceFound(devices);
        }

        #endregion
    }
}
