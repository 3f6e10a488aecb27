/*
 * On load, creates one list group per port from 1 to PortCount, then subscribes to the Dmx
 * endpoint's NewRdmDeviceFound. It unsubscribes when the form closes. Each batch of found devices
 * is passed to the UI thread, filtered to PanelId, and added as rows keyed by port, manufacturer
 * and device id, so repeated discoveries add no duplicate rows. DmxEndpoint, PanelId, PanelName
 * and PortCount must be set before the form loads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Weltezo.Branolia.UsbExpert.Dmx;

namespace UsbExpertConsole
{
    /// <summary>
    /// Lists the RDM devices that discovery finds on one panel's DMX ports, grouped by port.
    /// </summary>
    public class RDMWatcher : Form
    {
        private ListView deviceList;

        public RDMWatcher()
        {
            InitializeComponent();
        }

        public Weltezo.Branolia.UsbExpert.Dmx.Dmx DmxEndpoint { get; set; }

        public int PanelId { get; set; }

        public string PanelName { get; set; }

        public int PortCount { get; set; }

        private void RDMWatcher_Load(object sender, EventArgs e)
        {
            Text = "RDM Devices - " + PanelName;
            for (int port = 1; port <= PortCount; port++)
            {
                // Group keys are the port number as text, and AddDevices uses them to look up the
                // group for device.ItemId.
                deviceList.Groups.Add(port.ToString(), "Port " + port);
            }

            DmxEndpoint.NewRdmDeviceFound += DmxEndpoint_NewRdmDeviceFound;
        }

        private void RDMWatcher_FormClosed(object sender, FormClosedEventArgs e)
        {
            DmxEndpoint.NewRdmDeviceFound -= DmxEndpoint_NewRdmDeviceFound;
        }

        private void DmxEndpoint_NewRdmDeviceFound(List<RdmDeviceValue> devices)
        {
            // Batches that arrive before the window handle exists are dropped, because BeginInvoke
            // needs a handle.
            if (IsHandleCreated)
            {
                BeginInvoke(new Action<List<RdmDeviceValue>>(AddDevices), devices);
            }
        }

        private void AddDevices(List<RdmDeviceValue> devices)
        {
            foreach (RdmDeviceValue device in devices)
            {
                if (device.PanelId != PanelId)
                {
                    continue;
                }

                // A device found again keeps its one row.
                string key = string.Format("{0}:{1:X4}:{2:X8}", device.ItemId, device.RdmDeviceManufacturer, device.RdmDeviceId);
                if (!deviceList.Items.ContainsKey(key))
                {
                    // Manufacturer and device id are shown as 4 and 8 hex digits, the same format
                    // the key uses. For example, manufacturer 0x1A2B reads 1A2B.
                    ListViewItem item = new ListViewItem(new string[] { device.ItemId.ToString(), device.RdmDeviceManufacturer.ToString("X4"), device.RdmDeviceId.ToString("X8") });
                    item.Name = key;
                    item.Group = deviceList.Groups[device.ItemId.ToString()];
                    deviceList.Items.Add(item);
                }
            }
        }

        private void InitializeComponent()
        {
            deviceList = new ListView();
            SuspendLayout();
            deviceList.Dock = DockStyle.Fill;
            deviceList.View = View.Details;
            deviceList.FullRowSelect = true;
            deviceList.Columns.Add("Port", 50);
            deviceList.Columns.Add("Manufacturer", 100);
            deviceList.Columns.Add("Device Id", 100);
            ClientSize = new Size(300, 360);
            Controls.Add(deviceList);
            Text = "RDM Devices";
            Load += RDMWatcher_Load;
            FormClosed += RDMWatcher_FormClosed;
            ResumeLayout(false);
        }
    }
}
