/*
 * Reads and writes network adapter IP settings through WMI's Win32_NetworkAdapterConfiguration
 * class. Every method runs its own enumeration of the instances. Each one uses the first
 * IP-enabled adapter whose Caption equals the given name, or the first IP-enabled adapter when the
 * name is empty. AssignIPAddress chains the parts: it reads that adapter's MAC address, builds a
 * static address from the MAC's last three bytes, and hands it to SetIP. SetIP then applies the
 * address, gateway and DNS as three separate WMI method calls.
 */
using System;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;

namespace Weltezo.ShowSafe.Controller
{
    class ArtNetIPAddress
    {        
        #region IP Address Configuration
        /// <summary>
        /// Returns the first address of the first IP-enabled adapter; if no adapter is IP-enabled
        /// the array stays null and indexing it throws.
        /// </summary>
        public static string CurrentIPAddress { 
            get
            {
                string[] ipAdresses, dnses, subnets, gateways;
                GetIP("", out ipAdresses, out subnets, out gateways, out dnses);
                return ipAdresses[0];
            }
        }

        /// <summary>
        /// Runs its own WMI query, separate from CurrentIPAddress, and returns the mask listed
        /// first for that adapter.
        /// </summary>
        public static string CurrentSubnetMask{ 
            get
            {
                string[] ipAdresses, dnses, subnets, gateways;
                GetIP("", out ipAdresses, out subnets, out gateways, out dnses);
                return subnets[0];
            }
        }

        /// <summary>
        /// All four outputs start as null and are filled only from the first matching adapter; the
        /// loop stops there, so later adapters with the same Caption are ignored.
        /// </summary>
        public static void GetIP(string nicName, out string[] ipAdresses, out string[] subnets, out string[] gateways, out string[] dnses)
        {
            ipAdresses = null;
            subnets = null;
            gateways = null;
            dnses = null;

            ManagementClass manager = new ManagementClass("Win32_NetworkAdapterConfiguration");
            ManagementObjectCollection adapters = manager.GetInstances();
            foreach (ManagementObject adapter in adapters)
            {
                if ((bool)adapter["ipEnabled"])
                {
                    if ((adapter["Caption"].Equals(nicName)) || (nicName==""))
                    {
                        ipAdresses = (string[])adapter["IPAddress"];
                        subnets = (string[])adapter["IPSubnet"];
                        gateways = (string[])adapter["DefaultIPGateway"];
                        dnses = (string[])adapter["DNSServerSearchOrder"];
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Leaves macAdresses null when no IP-enabled adapter matches; otherwise it holds the WMI
        /// MACAddress string of colon-separated hex byte pairs.
        /// </summary>
        public static void GetMacAddress(string nicName, out string macAdresses)
        {
            ManagementClass manager = new ManagementClass("Win32_NetworkAdapterConfiguration");
            ManagementObjectCollection adapters = manager.GetInstances();
            macAdresses =null;
            foreach (ManagementObject adapter in adapters)
            {
                if ((bool)adapter["ipEnabled"])
                {
                    if ((adapter["Caption"].Equals(nicName)) || (nicName == ""))
                    {
                        macAdresses = (string)adapter["MACAddress"];
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// IpAddresses and DnsSearchOrder are comma-separated lists split into arrays, while
        /// SubnetMask and Gateway each become a one-element array, so an empty string becomes an
        /// array holding one empty string.
        /// </summary>
        public static void SetIP(string nicName, string IpAddresses, string SubnetMask, string Gateway, string DnsSearchOrder)
        {
            ManagementClass manager = new ManagementClass("Win32_NetworkAdapterConfiguration");
            ManagementObjectCollection adapters = manager.GetInstances();
            foreach (ManagementObject adapter in adapters)
            {
                if ((bool)adapter["IPEnabled"])
                {
                    if ((adapter["Caption"].Equals(nicName)) || (nicName == ""))
                    {
                        ManagementBaseObject newIP = adapter.GetMethodParameters("EnableStatic");
                        ManagementBaseObject newGateway = adapter.GetMethodParameters("SetGateways");
                        ManagementBaseObject newDNS = adapter.GetMethodParameters("SetDNSServerSearchOrder");
                        
                        // Set new Gateway
                        newGateway["DefaultIPGateway"] = new string[] { Gateway };
                        // One cost metric for the single entry in the gateway array.
                        newGateway["GatewayCostMetric"] = new int[] { 1 };

                        // Set IP address and mask
                        newIP["IPAddress"] = IpAddresses.Split(',');
                        newIP["SubnetMask"] = new string[] { SubnetMask };

                        // Set DNS serach order
                        newDNS["DNSServerSearchOrder"] = DnsSearchOrder.Split(',');

                        ManagementBaseObject setIP;
                        ManagementBaseObject setGateway;
                        ManagementBaseObject setDNS;

                        // The three calls run in this order and their result objects are not
                        // checked, so a failure in one does not stop the others.
                        setIP = adapter.InvokeMethod("EnableStatic", newIP, null);
                        setGateway = adapter.InvokeMethod("SetGateways", newGateway, null);
                        setDNS = adapter.InvokeMethod("SetDNSServerSearchOrder", newDNS, null);
                        break;
                    }
                }
            }
        }

        public enum Subnets
        {
            Two,
            Ten,
            OneNineSix
        }

        public static void AssignIPAddress(Subnets subnet)
        {
            string ip,subnetmask;
            ip = "";
            subnetmask = "255.0.0.0";
            string mac;
            // Reads from the first IP-enabled adapter, the same one SetIP will change; if there is
            // none, mac stays null and the Split below throws.
            GetMacAddress("",out mac);

            string[] macBreakout = mac.Split(':');
            switch(subnet)
            {
                case Subnets.Ten:
                    {
                        // The sum is taken as a byte, so a MAC byte above 212 wraps round.
                        ip = string.Format("10.{0}.{1}.{2}", (int.Parse(macBreakout[3], System.Globalization.NumberStyles.HexNumber)+43) & 0xFF,
                            int.Parse(macBreakout[4], System.Globalization.NumberStyles.HexNumber),
                            int.Parse(macBreakout[5], System.Globalization.NumberStyles.HexNumber));
                        break;
                    }
                case Subnets.Two:
                    {
                        ip = string.Format("2.{0}.{1}.{2}", (int.Parse(macBreakout[3], System.Globalization.NumberStyles.HexNumber) + 43) & 0xFF,
                            int.Parse(macBreakout[4], System.Globalization.NumberStyles.HexNumber),
                            int.Parse(macBreakout[5], System.Globalization.NumberStyles.HexNumber));
                        break;
                    }
                // OneNineSix has no address scheme, so the adapter is left as it is.
                default:
                    return;
            }
            
            // Empty gateway and DNS strings are passed through, so SetIP sends a single empty
            // entry for each.
            SetIP("",ip,subnetmask,"","");
        }
        #endregion
    }
}
