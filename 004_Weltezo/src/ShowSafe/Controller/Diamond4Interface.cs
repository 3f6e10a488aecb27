/*
 * Mirrors a connection state stored under a LocalMachine registry key into static fields. Every
 * instance and caller therefore shares one TrackingState and one pair of TrackingInfo objects, one
 * for the local side and one for the remote side. Connect reads the key once, then starts a
 * RegistryMonitor whose RegChanged event repeats that read. SlaveModeEnabled writes back to the
 * same key.
 */
using System;
using Microsoft.Win32;
using Weltezo.Registry;
using System.Windows.Forms;
using System.Net;
using Weltezo.ShowSafe.Controller.Properties;

namespace Weltezo.ShowSafe.Controller
{
    public class Diamond4Interface : IDisposable
    {
        private const String connectionStateKey = "Software\\Weltezo\\Diamond\\TrackingBackup";

        private RegistryMonitor registryWatch;


        /// <summary>
        /// Static, so subscribers hear state changes whichever instance called Connect; it is
        /// invoked with a null sender.
        /// </summary>
        private static EventHandler trackingStateChangeHandler;
        public static event EventHandler TrackingStateChanged
        {
            add
            {
                trackingStateChangeHandler += value;
            }

            remove
            {
                trackingStateChangeHandler -= value;
            }
        }

        public void Connect()
        {
            RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(connectionStateKey);

            // Resetting Active raises InformationChanged on both shared objects before the first
            // read fills them in.
            remoteInfo.Active = false;
            localInfo.Active = false;

            UpdateInformation();

            // Created after the initial read, so values already present at Connect time are loaded
            // before monitoring begins.
            registryWatch = new RegistryMonitor(RegistryHive.LocalMachine, connectionStateKey);
            registryWatch.RegChanged += registryWatch_RegChanged;
            registryWatch.Start();
        }

        public void Disconnect()
        {
            if (registryWatch != null)
            {
                registryWatch.Dispose();
                registryWatch = null;
            }
        }


        private static TrackingInfo remoteInfo = new TrackingInfo();
        public static TrackingInfo RemoteInformation
        {
            get { return Diamond4Interface.remoteInfo; }
            set { Diamond4Interface.remoteInfo = value; }
        }

        private static TrackingInfo localInfo = new TrackingInfo();
        public static TrackingInfo LocalInformation
        {
            get { return Diamond4Interface.localInfo; }
            set { Diamond4Interface.localInfo = value; }
        }

        /// <summary>
        /// Exceptions from a monitor-triggered refresh, such as a failed DNS lookup, are written to
        /// the console instead of propagating; the same failure inside Connect is not caught.
        /// </summary>
        void registryWatch_RegChanged(object sender, EventArgs e)
        {
            try
            {
                UpdateInformation();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        public enum TrackingStates
        {
            NotConnected,
            Connecting,
            Error,
            Connected
        }

       

        /// <summary>
        /// If the key is missing, the registry-backed fields keep their previous values, but the
        /// local name and address are still refreshed from DNS.
        /// </summary>
        public static void UpdateInformation()
        {
            RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(connectionStateKey);
            if (key != null)
            {
                // ConnectionState is stored as an integer: 3 casts to Connected, and a missing
                // value defaults to 0, NotConnected; the property raises TrackingStateChanged only
                // when the value differs.
                TrackingState = (TrackingStates)key.GetValue("ConnectionState", 0);

                localInfo.SlaveMode = ((int)key.GetValue("SlaveMode", 0) == 0) ? false : true;
                // The partner always gets the opposite role: SlaveMode 1 makes the local side
                // Slave and the remote side Master.
                remoteInfo.SlaveMode = !localInfo.SlaveMode;

                if (TrackingState == TrackingStates.NotConnected)
                {
                    remoteInfo.Name = "No Connection";
                    remoteInfo.IPAddress = "";
                    remoteInfo.Type = "";
                }
                else
                {
                    remoteInfo.Name = (string)key.GetValue("PartnerName", "Not Connected");
                    remoteInfo.IPAddress = (string)key.GetValue("PartnerIP", "");
                    remoteInfo.Type = remoteInfo.SlaveMode ? "Slave" : "Master";
                }


                localInfo.Type = localInfo.SlaveMode ? "Slave" : "Master";

                // Mono serves an open key's values from memory; closing it lets the next read see
                // what another program wrote.
                key.Close();
            }

            
            localInfo.Name = Dns.GetHostName();
            // Takes the first address DNS returns for the host name; an empty result makes the
            // index throw.
            localInfo.IPAddress = Dns.GetHostAddresses(localInfo.Name)[0].ToString();

        }

        private static TrackingStates trackingState = TrackingStates.NotConnected;
        public static TrackingStates TrackingState
        {
            get { return trackingState; }
            set 
            {
                if (trackingState != value)
                {
                    trackingState = value;
                    if (trackingStateChangeHandler != null)
                    {
                        trackingStateChangeHandler(null, EventArgs.Empty);
                    }
                }
            }
        }


        /// <summary>
        /// The getter returns the cached local value, while the setter writes only the registry, so
        /// the getter reflects a new value after UpdateInformation runs again; if the key does not
        /// exist, the set is dropped.
        /// </summary>
        public static bool SlaveModeEnabled
        {
            get { return localInfo.SlaveMode; }
            set
            {
                RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(connectionStateKey,true);
                if (key != null)
                {
                    key.SetValue("SlaveMode", value ? 1 : 0);
                    key.Close();
                }
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            Disconnect();
        }

        #endregion
    }
}
