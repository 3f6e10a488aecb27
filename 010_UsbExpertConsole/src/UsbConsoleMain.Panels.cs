/*
 * Runs the console form's panel-facing side. Setting SelectedPanel passes the same panel to
 * several role-specific selection properties; each keeps the panel only if it has the matching
 * role or status, then enables its controls and refreshes its view. Hub, DMX and screen callbacks
 * can arrive off the UI thread, so they hand their work to the form through BeginInvoke, Invoke or
 * the worker before touching controls. UpdatePanelList rebuilds the connected-panel list from the
 * hub and also fills per-panel caches: the screen properties in _screenInfo and the DMX views in
 * dmxInput. Timers drive the LED and screen tests, and the test bench handlers collect results and
 * show them once a run finishes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Weltezo.Branolia.UsbExpert;
using Weltezo.Branolia.UsbExpert.Dmx;
using Weltezo.General.Utilities;
using Weltezo.General.ExceptionHandling;
using Weltezo.UsbExpert;
using UsbExpertConsole.Test;

namespace UsbExpertConsole
{
    public partial class UsbConsoleMain : Form
    {

        // Panel properties

        private void UpdateVisibleTabs()
        {
            // A tab is shown only when the selected panel's Roles include the matching flag; with
            // no panel selected, every role tab is removed. The screen tab accepts either Screen
            // or VideoDisplay.
            DisplayTab(FaderTab, SelectedPanel != null && (SelectedPanel.Roles & Weltezo.Branolia.UsbExpert.PanelRoles.Fader) != 0);
            DisplayTab(motorTab, SelectedPanel != null && (SelectedPanel.Roles & Weltezo.Branolia.UsbExpert.PanelRoles.Motor) != 0);
            DisplayTab(ledTab, SelectedPanel != null && (SelectedPanel.Roles & Weltezo.Branolia.UsbExpert.PanelRoles.LED) != 0);
            DisplayTab(wheelsTab, SelectedPanel != null && (SelectedPanel.Roles & Weltezo.Branolia.UsbExpert.PanelRoles.Wheels) != 0);
            DisplayTab(screenTab, SelectedPanel != null && ((SelectedPanel.Roles & Weltezo.Branolia.UsbExpert.PanelRoles.Screen) != 0 || (SelectedPanel.Roles & Weltezo.Branolia.UsbExpert.PanelRoles.VideoDisplay) != 0));
            DisplayTab(dmxTab, SelectedPanel != null && (SelectedPanel.Roles & Weltezo.Branolia.UsbExpert.PanelRoles.Dmx) != 0);
            DisplayTab(midiTab, SelectedPanel != null && (SelectedPanel.Roles & Weltezo.Branolia.UsbExpert.PanelRoles.Midi) != 0);
            DisplayTab(timecodeTab, SelectedPanel != null && (SelectedPanel.Roles & Weltezo.Branolia.UsbExpert.PanelRoles.Timecode) != 0);
            DisplayTab(upsTab, SelectedPanel != null && (SelectedPanel.Roles & Weltezo.Branolia.UsbExpert.PanelRoles.Ups) != 0);
            DisplayTab(edidTab, SelectedPanel != null && (SelectedPanel.Roles & Weltezo.Branolia.UsbExpert.PanelRoles.Edid) != 0);
            DisplayTab(audioTab, SelectedPanel != null && (SelectedPanel.Roles & Weltezo.Branolia.UsbExpert.PanelRoles.Audio) != 0);

            // The IP address menu item is usable only for a selected panel that reports
            // HasIpAddress.
            changeIPAddressToolStripMenuItem.Enabled = SelectedPanel != null && SelectedPanel.HasIpAddress;

        }

        /// <summary>
        /// Adds a missing tab to the end of TabPages, so repeated calls never duplicate it. A tab
        /// that is hidden and shown again lands after the tabs already present, not at its designer
        /// position.
        /// </summary>
        private void DisplayTab(TabPage tab, bool visible)
        {
            if (visible)
            {
                if (!panelTabs.TabPages.Contains(tab))
                {
                    panelTabs.TabPages.Add(tab);
                }
            }
            else
            {
                panelTabs.TabPages.Remove(tab);
            }
        }



        /// <summary>
        /// Assigning the same panel again does nothing, so the tabs, title and property grid
        /// refresh only when the selection really changes.
        /// </summary>
        public PanelInformation SelectedPanel
        {
            get => selectedPanel;
            set
            {
                if (SelectedPanel != value)
                {
                    selectedPanel = value;

                    // Each role-specific property gets the same panel and filters it by role
                    // itself. A non-DMX panel, for example, leaves SelectedDmxPanel null even
                    // though SelectedPanel is set.
                    SelectedScreenPanel = value;
                    SelectedDmxPanel = value;
                    SelectedTimecodePanel = value;
                    SelectedBootPanel = value;
                    SelectedUpsPanel = value;
                    SelectedEdidPanel = value;
                    SelectedAudioPanel = value;

                    // On deselection _SelectedPanelId keeps the previous id, so the screen test
                    // buttons and ScreenTimer still address the last panel that was selected.
                    if (value != null)
                    {
                        _SelectedPanelId = value.PanelId;
                    }

                    UpdateVisibleTabs();

                    if (selectedPanel != null)
                    {
                        panelInfoTitle.Text = selectedPanel.ToString();
                        PanelInfoGrid.SelectedObject = selectedPanel;
                    }
                    else
                    {
                        panelInfoTitle.Text = string.Empty;
                        PanelInfoGrid.SelectedObject = null;
                    }
                }
            }
        }

        /// <summary>
        /// Unlike SelectedPanel, this setter runs its full body on every assignment, even with the
        /// same value, and always finishes by reloading the sliders from the cached screen
        /// properties.
        /// </summary>
        public PanelInformation SelectedScreenPanel
        {
            get => selectedScreenPanel;
            set
            {
                // A panel qualifies if either the Screen or the VideoDisplay bit is set; anything
                // else, including null, clears the selection and shows the placeholder title.
                if (value != null && ((value.Roles & Weltezo.Branolia.UsbExpert.PanelRoles.Screen) > 0 || (value.Roles & Weltezo.Branolia.UsbExpert.PanelRoles.VideoDisplay) > 0))
                {
                    selectedScreenPanel = value;
                    screenTitle.Text = value.ToString();
                }
                else
                {
                    selectedScreenPanel = null;
                    screenTitle.Text = "No Screen Panel Selected";
                }
                // All three screen groups are enabled only while a screen panel is held, so the
                // drawing and strobe controls cannot be used without one.
                screenDrawingGroup.Enabled = selectedScreenPanel != null;
                screenControlGroup.Enabled = selectedScreenPanel != null;
                screenStrobeGroup.Enabled = selectedScreenPanel != null;

                LoadScreenProperties();
            }
        }


        /// <summary>
        /// The MIDI title and groups follow this DMX selection as well, so they are enabled only
        /// for a panel with the Dmx role.
        /// </summary>
        public PanelInformation SelectedDmxPanel
        {
            get => selectedDmxPanel;
            set
            {
                if (value != null && (value.Roles & Weltezo.Branolia.UsbExpert.PanelRoles.Dmx) > 0)
                {
                    selectedDmxPanel = value;
                    midiTitle.Text = value.ToString();
                    dmxTitle.Text = value.ToString();
                }
                else
                {
                    selectedDmxPanel = null;
                    midiTitle.Text = "No Dmx Panel Selected";
                    dmxTitle.Text = "No Dmx Panel Selected";
                }
                midiWatcherGroup.Enabled = selectedDmxPanel != null;
                sendMidiGroup.Enabled = selectedDmxPanel != null;
                channelLevelGroup.Enabled = selectedDmxPanel != null;
                addressSelectGroup.Enabled = selectedDmxPanel != null;
                dmxTestsGroup.Enabled = selectedDmxPanel != null;

                // Rebuilds the port list for the new panel, or empties it when the selection was
                // cleared.
                RefreshDmxPorts();
            }
        }

        /// <summary>
        /// Syncs dmxPortsList with the service's ports for the selected DMX panel. Existing rows
        /// are reused by position and overwritten, rows are added as needed, and surplus rows are
        /// removed afterwards. For example, with 5 rows and a panel with 3 ports, rows 0 to 2 are
        /// rewritten and rows 4 then 3 are removed.
        /// </summary>
        private void RefreshDmxPorts()
        {
            int portCount = 0;

            if (SelectedDmxPanel != null)
            {
                // The ItemIds from CheckedDmxPorts(false) decide the tick boxes below: a port is
                // ticked only when its ItemId is not among them.
                var checkedDmx = CheckedDmxPorts(false).Select(item => item.ItemId);
                foreach (DmxPortInformation port in dmxService.DmxPorts)
                {
                    if (port.PanelId == SelectedDmxPanel.PanelId)
                    {
                        ListViewItem item;
                        if (dmxPortsList.Items.Count > portCount)
                        {
                            item = dmxPortsList.Items[portCount];
                        }
                        else
                        {
                            item = new ListViewItem();
                            dmxPortsList.Items.Add(item);
                        }
                        item.Text = port.ToString();
                        item.Checked = !checkedDmx.Contains(port.ItemId);
                        item.Tag = port;
                        portCount++;
                    }
                }
            }


            // Removes rows from the end until the count matches. With no DMX panel, portCount
            // stays 0 and the list is emptied.
            while (portCount < dmxPortsList.Items.Count)
            {
                dmxPortsList.Items.RemoveAt(dmxPortsList.Items.Count - 1);
            }

            // Runs after the rows are final, so the selected-port view sees the rebuilt list.
            RefreshSelectedDmxPort();

        }

        /// <summary>
        /// On every assignment, with or without a valid panel, the in and out readouts go back to a
        /// zero timecode and an unknown frame rate until new data arrives.
        /// </summary>
        public PanelInformation SelectedTimecodePanel
        {
            get => selectedTimecodePanel;
            set
            {
                if (value != null && (value.Roles & Weltezo.Branolia.UsbExpert.PanelRoles.Timecode) > 0)
                {
                    selectedTimecodePanel = value;
                    timecodeTitle.Text = value.ToString();
                }
                else
                {
                    selectedTimecodePanel = null;
                    timecodeTitle.Text = "No Timecode Panel Selected";
                }
                timecodeInGroup.Enabled = selectedTimecodePanel != null;
                timecodeOutGroup.Enabled = selectedTimecodePanel != null;
                timecodeControlGroup.Enabled = selectedTimecodePanel != null;

                timecodeInLbl.Text = "00:00:00:00";
                inFrameRate.Text = "...";
                timecodeOutLbl.Text = "00:00:00:00";
                outFrameRate.Text = "...";
            }
        }


        /// <summary>
        /// The boot panel is chosen by the Service status flag, not by a role, so any panel
        /// currently in service mode qualifies.
        /// </summary>
        public PanelInformation SelectedBootPanel
        {
            get => selectedBootPanel;
            set
            {
                if (value != null && (value.Status & Weltezo.Branolia.UsbExpert.PanelStatus.Service) != 0)
                {
                    selectedBootPanel = value;
                    serviceTitle.Text = value.ToString();
                    PanelIndexLbl.Text = value.Index.ToString();

                    // Raises the index to the control's Minimum when it is below it, because a
                    // NumericUpDown throws on a value outside its range. For example, Index 0 with
                    // Minimum 1 sets 1.
                    NewPanelIndexUd.Value = Math.Max(value.Index, NewPanelIndexUd.Minimum);
                }
                else
                {
                    selectedBootPanel = null;
                    serviceTitle.Text = "No Boot Panel Selected";
                }
                programPanelGroup.Enabled = selectedBootPanel != null;
                setPanelIndexGroup.Enabled = selectedBootPanel != null;
            }
        }


        /// <summary>
        /// 0 means no LED test, 1 the fader ramp, 2 the on/off toggle and 3 the echo test. The
        /// setter paints the matching button red and the others transparent, so exactly one or none
        /// is highlighted.
        /// </summary>
        protected int CurrentLedTest
        {
            get => currentLedTest;
            set
            {
                currentLedTest = value;
                onOffTestSelect.BackColor = (currentLedTest == 2) ? Color.Red : Color.Transparent;
                FaderLedTest.BackColor = (currentLedTest == 1) ? Color.Red : Color.Transparent;
                echoTestSelect.BackColor = (currentLedTest == 3) ? Color.Red : Color.Transparent;
            }
        }



        /// <summary>
        /// Does nothing unless the selected screen panel has properties cached in _screenInfo.
        /// Otherwise it copies one entry's values to the sliders, scaled by 1000 and truncated: a
        /// brightness of 0.75 becomes 750.
        /// </summary>
        private void LoadScreenProperties()
        {

            if (SelectedScreenPanel != null && _screenInfo.TryGetValue(SelectedScreenPanel.PanelId, out List<ScreenProperties> properties))
            {
                // SelectedScreenId indexes the panel's property list, so it must be a valid
                // position in that list.
                var currentProp = properties[SelectedScreenId];

                BrightnessSlider.Value = (int)(currentProp.Brightness * 1000.0F);
                ContrastSlider.Value = (int)(currentProp.Contrast * 1000.0F);
                LampSlider.Value = (int)(currentProp.LampIntensity * 1000.0F);
            }
        }

        /// <summary>
        /// Caches the list under the PanelId of its first entry, replacing any earlier list. An
        /// empty list makes First throw, which is caught and written to the console. The slider
        /// reload is queued on the UI thread only once the window handle exists.
        /// </summary>
        private void _ScreenPanelEndpoint_OnProperties(List<ScreenProperties> value)
        {
            try
            {
                _screenInfo[value.First().PanelId] = value;
                if (this.IsHandleCreated)
                {
                    this.BeginInvoke(new UpdateDelegate(LoadScreenProperties));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Writes incoming DMX into the panel's view universe. Data for a panel with no entry in
        /// dmxInput (created in UpdatePanelList) is dropped.
        /// </summary>
        private void Dmx_NewDmxInput(DmxData data)
        {
            try
            {
                if (dmxInput.TryGetValue(data.PanelId, out DmxViewUniverse inUniverse))
                {
                    inUniverse.SetDmx(data.ItemId, data.StartAddress, data.Data);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Looks up the panel in the same dmxInput map and writes the data there; panels without a
        /// view are ignored.
        /// </summary>
        private void Dmx_NewDmxOutput(DmxData data)
        {
            try
            {
                if (dmxInput.TryGetValue(data.PanelId, out DmxViewUniverse inUniverse))
                {
                    inUniverse.SetDmx(data.ItemId, data.StartAddress, data.Data);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }



        /// <summary>
        /// Hands the list rebuild to worker.UniqueInvoke with 100 instead of invoking it directly.
        /// Nothing is queued until the form's handle exists.
        /// </summary>
        private void OnInformationChanged(Weltezo.Branolia.UsbExpert.PanelInformation info)
        {
            try
            {
                if (this.IsHandleCreated)
                {
                    worker.UniqueInvoke(100, new UpdateDelegate(UpdateConnectedPanelsList));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Any control response ends touch calibration with true. The call is posted to the UI
        /// thread, and failures are logged through ExceptionManager.
        /// </summary>
        private void hubService_OnControlResponse(PanelItemValue value)
        {
            try
            {
                BeginInvoke(new EndTouchCalibrationHandler(EndTouchCalibration), true);
            }
            catch (Exception ex)
            {
                ExceptionManager.LogException(ex, System.Diagnostics.TraceEventType.Error);
            }
        }

        ~UsbConsoleMain()
        {

        }

        /// <summary>
        /// The refresh of item 0 on the new panel is sent even before the form's handle exists.
        /// Only the list rebuild waits for the handle and runs asynchronously on the UI thread.
        /// </summary>
        private void OnPanelConnected(Weltezo.Branolia.UsbExpert.PanelInformation panel)
        {
            try
            {
                hubService.RefreshPanel(new UsbPanelItem(panel.PanelId, 0));

                if (this.IsHandleCreated)
                {
                    BeginInvoke(new UpdateDelegate(UpdateConnectedPanelsList));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

        }
        /// <summary>
        /// Panels are matched by DeviceId. The deselect is posted before the list rebuild, so the
        /// selection is cleared ahead of the refreshed list.
        /// </summary>
        private void OnPanelDisconnected(Weltezo.Branolia.UsbExpert.PanelInformation panel)
        {
            try
            {
                if (this.IsHandleCreated)
                {
                    if (selectedPanel != null && selectedPanel.DeviceId == panel.DeviceId)
                    {
                        BeginInvoke(new Action(() => { SelectedPanel = null; })); //Deselect when disconnected
                    }
                    BeginInvoke(new UpdateDelegate(UpdateConnectedPanelsList));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Passes the status to worker.Invoke with panelStatusCallback rather than processing it on
        /// the calling thread.
        /// </summary>
        private void OnPanelStatus(PanelStatus status)
        {
            worker.Invoke(panelStatusCallback, new object[] { status });
        }

        /// <summary>
        /// Builds one log line per status and adds it to the status list through a synchronous
        /// Invoke, so the calling thread waits for the UI thread. With PanelName "Desk", ItemId 3
        /// and Message "Ready", the line is the long time, then "(Desk 3) Ready". Without a panel
        /// name, only the time and message are logged.
        /// </summary>
        private void ProcessPanelStatus(PanelStatus status)
        {
            try
            {
                if (this.IsHandleCreated)
                {
                    string log;
                    if (!string.IsNullOrEmpty(status.PanelName))
                    {
                        log = $"{DateTime.Now.ToLongTimeString()} ({status.PanelName} {status.ItemId}) {status.Message}";
                        // Only the Normal and FaultNormal states refresh the panel's list icon.
                        // Other states are logged without touching the list.
                        if (status.State == PanelState.FaultNormal || status.State == PanelState.Normal)
                        {
                            var panel = hubService.GetPanel(status.PanelId);
                            if (panel != null)
                            {
                                // The panel is fetched again from the hub so the icon reflects its
                                // current Status. A panel the hub no longer knows is skipped.
                                Invoke(new UpdateStatusDelegate(UpdatePanelStatus), panel);
                            }
                        }
                    }
                    else
                    {
                        log = DateTime.Now.ToLongTimeString() + " " + status.Message;
                    }
                    Invoke(new KeyListAddDelegate(AddStatus), new object[] { new PanelEventData(log) });
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Fader numbers are 1-based, so fader 1 drives FaderBars[0]. Numbers above 20 are ignored.
        /// </summary>
        private void MoveFader(int Fader, int Value)
        {
            if (Fader <= 20)
            {
                FaderBars[Fader - 1].Value = Value;
            }
        }

        #region Wheel Panels
        /// <summary>
        /// Wheel numbers are 1-based. Each move adds its signed delta to that wheel's running
        /// count, which never drops below 0. The shown value is the count modulo 65, so the bar
        /// cycles through 0 to 64: a count of 60 moved by +10 gives 70 and shows 5, and a later
        /// move of -80 floors the count at 0.
        /// </summary>
        private void WheelMoved(int Wheel, int Value)
        {
            if (Wheel <= WheelCount.Length)
            {

                WheelCount[Wheel - 1] += Value;
                if (WheelCount[Wheel - 1] < 0)
                {
                    WheelCount[Wheel - 1] = 0;
                }
                var newWheelValue = WheelCount[Wheel - 1] % 65;
                // Only wheels 1 to 3 have labels and bars. A higher wheel number within WheelCount
                // updates its count without any display.
                switch (Wheel)
                {
                    case 1:
                        Wheel1ValueLbl.Text = newWheelValue.ToString();
                        Wheel1CountLbl.Text = WheelCount[0].ToString();
                        Wheel1Progress.Value = newWheelValue;
                        break;
                    case 2:
                        Wheel2ValueLbl.Text = newWheelValue.ToString();
                        Wheel2CountLbl.Text = WheelCount[1].ToString();
                        Wheel2Progress.Value = newWheelValue;
                        break;
                    case 3:
                        Wheel3ValueLbl.Text = newWheelValue.ToString();
                        Wheel3CountLbl.Text = WheelCount[2].ToString();
                        Wheel3Progress.Value = newWheelValue;
                        break;
                }

            }
        }
        #endregion

        /// <summary>
        /// The newest event goes to the top. Rows are then trimmed at index PanelEventLimit, which
        /// drops the oldest ones: with a limit of 100 and 101 rows, row 100 is removed. A limit of
        /// 0 or less keeps everything.
        /// </summary>
        private void KeyListAdd(PanelEventData newItem)
        {
            KeyList.Items.Insert(0, newItem);
            if (PanelEventLimit > 0)
            {
                while (KeyList.Items.Count > PanelEventLimit)
                {
                    KeyList.Items.RemoveAt(PanelEventLimit);
                }
            }
        }

        /// <summary>
        /// Same newest-first trimming as KeyListAdd, applied to statusMessages with
        /// _statusListLimit, followed by a redraw of the message view.
        /// </summary>
        private void AddStatus(PanelEventData newItem)
        {
            statusMessages.Insert(0, newItem);
            if (_statusListLimit > 0)
            {
                while (statusMessages.Count > _statusListLimit)
                {
                    statusMessages.RemoveAt(_statusListLimit);
                }
            }
            UpdateStatusMessages();
        }


        /// <summary>
        /// Update the connected panels display list from the hub service
        /// </summary>
        private void UpdateConnectedPanelsList()
        {
            // A call from another thread re-enters itself on the UI thread with a synchronous
            // Invoke and returns, so the rest always runs on the UI thread.
            if (this.InvokeRequired)
            {
                this.Invoke(new UpdateDelegate(UpdateConnectedPanelsList));
                return;
            }

            try
            {
                // While the hub is disconnected, the existing list is left as it is.
                if (hubService.Connected)
                {
                    var connectedPanels = hubService.GetPanels();
                    UpdatePanelList(connectedPanels, true);
                }
            }
            catch (Exception ex)
            {
                ExceptionManager.LogException(ex, System.Diagnostics.TraceEventType.Error);
            }
        }

        /// <summary>
        /// Clears both lists and rebuilds connectedPanelList from the given panels, with every row
        /// ticked. Along the way it signals bootPanelConnected for service-mode panels, runs
        /// CheckAutoUpdate, marks each panel in _SelectedPanels, requests screen properties, and
        /// creates DMX views.
        /// </summary>
        private void UpdatePanelList(List<PanelInformation> connectedPanels, bool refreshScreen)
        {
            bool serviceConnected = false;
            connectedPanelList.Items.Clear();
            panelUpdateLst.Items.Clear();

            foreach (var panel in connectedPanels)
            {
                if ((panel.Status & PanelStatus.Service) != 0 )
                {
                    // Service panel connected
                    bootPanelConnected.Set();
                    serviceConnected = true;
                }
                CheckAutoUpdate(panel);

                ListViewItem item = new ListViewItem(panel.ToString());
                item.Checked = true;
                item.Tag = panel;
                item.ImageIndex = PanelIconIndex(panel);
                connectedPanelList.Items.Add(item);

                // Every listed panel is marked true. Entries for panels that have since gone are
                // not removed here.
                _SelectedPanels[panel.PanelId] = true;

                // LCD panels also have their properties requested, although the screen tab itself
                // only accepts Screen and VideoDisplay.
                if ((panel.Roles & PanelRoles.Screen) == PanelRoles.Screen || (panel.Roles & PanelRoles.VideoDisplay) == PanelRoles.VideoDisplay || (panel.Roles & Weltezo.Branolia.UsbExpert.PanelRoles.LCD) == Weltezo.Branolia.UsbExpert.PanelRoles.LCD)
                {
                    if (screenService != null)
                    {
                        // Requests the properties of item 0 on the panel. This is skipped when
                        // screenService is null.
                        screenService.RequestProperties(new UsbPanelItem( panel.PanelId, 0, 0));
                    }
                }

                if ((panel.Roles & PanelRoles.Dmx) > 0)
                {
                    // A DMX view is built from the panel's ports the first time its PanelId is
                    // seen. Later rebuilds keep that view instead of replacing it.
                    if ( !dmxInput.ContainsKey(panel.PanelId))
                    {
                        dmxInput.Add(panel.PanelId, new DmxViewUniverse( panel.DmxPorts ));
                    }
                }
            }

            // The service group is enabled only if at least one listed panel was in service mode.
            ServiceGrp.Enabled = serviceConnected;
        }

        /// <summary>
        /// Finds the row by DeviceId and replaces its Tag and icon; the row text is not changed. A
        /// panel that is not in the list is ignored.
        /// </summary>
        private void UpdatePanelStatus(PanelInformation information)
        {
            ListViewItem existingPanel = null;
            foreach (ListViewItem item in connectedPanelList.Items)
            {
                if (((PanelInformation)item.Tag).DeviceId == information.DeviceId)
                {
                    existingPanel = item;
                    break;
                }
            }

            if (existingPanel != null)
            {
                existingPanel.Tag = information;
                existingPanel.ImageIndex = PanelIconIndex( information);
            }

            
        }

        /// <summary>
        /// Determine the status icon to Display for a panel item
        /// </summary>
        /// <param name="panelInfo">Panel Information</param>
        /// <returns>Icon Index</returns>
        private int PanelIconIndex(PanelInformation panelInfo)
        {
            // The catalogue is checked with only bits 0xF0 of the PanelId, so PanelId 0x37 is
            // looked up as 0x30. The checks below run in priority order: an unknown version beats
            // any fault; Fault, Overheat and Warning all give the Fault icon; Service gives index
            // 2; anything else gives Ok.
            var checkStatus = _panelSoftware.CheckVersion(panelInfo.ProductId, panelInfo.PanelId & 0xF0, panelInfo.SoftwareVersion);

            if (checkStatus == PanelSoftwareCatalogue.Age.Missing || checkStatus == PanelSoftwareCatalogue.Age.NotFound)
            {
                return (int)PanelIcon.Unknown;
            }
            if ((panelInfo.Status & PanelStatus.Fault) != 0)
            {
                return (int)PanelIcon.Fault;
            }
            if ((panelInfo.Status & PanelStatus.Overheat) != 0)
            {
                return (int)PanelIcon.Fault ;
            }
            if ((panelInfo.Status & PanelStatus.Warning) != 0)
            {
                return (int)PanelIcon.Fault;
            }
            if ((panelInfo.Status & PanelStatus.Service) != 0)
            {
                return 2;
            }
            return (int)PanelIcon.Ok; ;
        }

        #region Form Events


        /// <summary>
        /// Form close event.
        /// Stop the test bench, disconnect the panels and stop the worker.
        /// </summary>
        private void Form_Close(object sender, FormClosingEventArgs e)
        {
            // The bench is stopped before its handlers are detached, and the worker is stopped
            // last, after the panels are disconnected.
            _TestBench.Stop();
            _TestBench.Finished -= TestBench_Finished;
            _TestBench.NewStep -= TestBench_NewStep;

            DisconnectPanels();
            worker.Stop();
        }

        #endregion




        #region Online and connection status indicators

        /// <summary>
        /// Gets or sets whether the console is online and connected to the service
        /// </summary>
        private bool Online
        {
            get { return _online; }
            // Acts only on a real change. Going online closes any open log before connecting, and
            // going offline disconnects the panels.
            set
            {
                if (_online != value)
                {
                    _online = value;
                    OnlineMnu.Checked = value;

                    // Close the log when going online
                    if (_online && logOpen)
                    {
                        CloseLog();
                    }

                    if (_online)
                    {
                        ConnectToService();
                    }
                    else
                    {
                        DisconnectPanels();
                    }

                }
            }
        }

        #endregion



        /// <summary>
        /// Toggles test 1, the fader ramp. The timer interval is read from TestSpeedUD on every
        /// click, and the ramp restarts from 0 each time it is started.
        /// </summary>
        private void FaderLedTest_Click(object sender, EventArgs e)
        {
            TestTimer.Interval = (int)TestSpeedUD.Value;
            if (CurrentLedTest == 1)
            {
                TestTimer.Enabled = false;
                CurrentLedTest = 0;
            }
            else
            {
                CurrentLedTest = 1;
                TestLedValue = 0;
                TestTimer.Enabled = true;
            }
        }

        /// <summary>
        /// Test 1 ramps the level across the LedTestStart to LedTestEnd range. Any other mode
        /// toggles that range according to SelectedLedType: between 0 and 1 for Binary, and between
        /// 0 and 255 for Level and Colour.
        /// </summary>
        private void TestTimer_Tick(object state, EventArgs e)
        {
            if (CurrentLedTest == 1)
            {
                // Starting from 0, the level steps 4, 8, up to 248 and 252. Then, because 252 lies
                // between 250 and 255, it snaps to exactly 255.
                if( TestLedValue > 250 && TestLedValue < 255)
                {
                    TestLedValue = 255;
                }
                else
                {
                    TestLedValue += 4;
                }

                SetLedRangeLevel((int)LedTestStart.Value, (int)LedTestEnd.Value, TestLedValue);
            }
            else
            {

                // Test 3 reaches this branch only if the timer is already running, because its
                // button does not start the timer.
                switch (SelectedLedType)
                {
                    case LedTypes.Binary:
                        TestLedValue = (TestLedValue == 0) ? 1 : 0;
                        SetLedRangeBinary((int)LedTestStart.Value, (int)LedTestEnd.Value, TestLedValue != 0 , false);
                        break;
                    case LedTypes.Level:
                        TestLedValue = (TestLedValue == 0) ? 255 : 0;
                        SetLedRangeLevel((int)LedTestStart.Value, (int)LedTestEnd.Value, TestLedValue );
                        break;
                    case LedTypes.Colour:
                        TestLedValue = (TestLedValue == 0) ? 255 : 0;
                        SetLedRangeColour((int)LedTestStart.Value, (int)LedTestEnd.Value, (byte)TestLedValue, ledColourSwatch.BackColor );
                        break;
                }
            }
        }




        private void button1_Click_2(object sender, EventArgs e)
        {
        }

        private void button2_Click(object sender, EventArgs e)
        {
        }


        
           
        /// <summary>
        /// Fills a white frame the size of the first cached screen entry for _SelectedPanelId and
        /// draws it to layer 0. Nothing happens when that panel has no cached properties.
        /// </summary>
        private void button3_Click(object sender, EventArgs e)
        {
            if (_screenInfo.ContainsKey(_SelectedPanelId))
            {
                ScreenProperties properties = _screenInfo[_SelectedPanelId].First();
                Bitmap image = new Bitmap(properties.Width, properties.Height);
                Graphics g = Graphics.FromImage(image);
                g.FillRectangle(Brushes.White, new Rectangle(0, 0, properties.Width, properties.Height));
                screenService.DrawScreen(new ScreenImage(_SelectedPanelId, 0, new AcwBitmap(image)));
            }
        }

        /// <summary>
        /// Same as the white fill, but the frame is black.
        /// </summary>
        private void button4_Click(object sender, EventArgs e)
        {
            if (_screenInfo.ContainsKey(_SelectedPanelId))
            {
                ScreenProperties properties = _screenInfo[_SelectedPanelId].First();
                Bitmap image = new Bitmap(properties.Width, properties.Height);
                Graphics g = Graphics.FromImage(image);
                g.FillRectangle(Brushes.Black, new Rectangle(0, 0, properties.Width, properties.Height));
                screenService.DrawScreen(new ScreenImage(_SelectedPanelId, 0, new AcwBitmap(image)));
            }
        }



        private void button5_Click(object sender, EventArgs e)
        {
        }





        /// <summary>
        /// Toggles test 2, the on/off toggle, with the same interval handling as the fader ramp.
        /// </summary>
        private void button6_Click(object sender, EventArgs e)
        {
            TestTimer.Interval = (int)TestSpeedUD.Value;
            if (CurrentLedTest == 2)
            {
                TestTimer.Enabled = false;
                CurrentLedTest = 0;
            }
            else
            {
                CurrentLedTest = 2;
                TestLedValue = 0;
                TestTimer.Enabled = true;
            }
        }



        /// <summary>
        /// Only switches mode 3 and its highlight on or off. It changes neither the timer nor its
        /// interval.
        /// </summary>
        private void button7_Click(object sender, EventArgs e)
        {
            if (CurrentLedTest == 3)
            {
                CurrentLedTest = 0;
            }
            else
            {
                CurrentLedTest = 3;
            }
        }

        /// <summary>
        /// Each click resets the vertical line to the left edge, but the horizontal line keeps its
        /// position. Starting the timer first makes the Strobe layer visible and reads the refresh
        /// interval.
        /// </summary>
        private void button5_Click_1(object sender, EventArgs e)
        {
            ScreenLineX = 0;
            if (ScreenTimer.Enabled == true)
            {
                ScreenTimer.Enabled = false;
            }
            else
            {
                screenService.LayerVisibility(new PanelItemValue(_SelectedPanelId, 0, ScreenLayer.Strobe));
                ScreenTimer.Interval = (int)ScreenRefreshUD.Value;
                ScreenTimer.Enabled = true;
            }
        }

        /// <summary>
        /// Each tick draws a white frame with an 8-pixel black vertical line at ScreenLineX and a
        /// horizontal line at ScreenLineY. Both advance by 8 and wrap: with a width of 64, X runs
        /// 0, 8, up to 56, then back to 0. The same image is sent to the Static, Scale and Strobe
        /// layers.
        /// </summary>
        private void ScreenTimer_Tick(object sender, EventArgs e)
        {


            if (_screenInfo.ContainsKey(_SelectedPanelId))
            {
                ScreenProperties properties = _screenInfo[_SelectedPanelId].First();
                Bitmap image = new Bitmap(properties.Width, properties.Height);
                Graphics g = Graphics.FromImage(image);
                g.FillRectangle(Brushes.White, new Rectangle(0, 0, properties.Width, properties.Height));

                int Height = properties.Height;
                int Width = properties.Width;

                g.DrawLine(new Pen(new SolidBrush(Color.Black), 8), ScreenLineX, 0, ScreenLineX, properties.Height);

                ScreenLineX += 8;
                if (ScreenLineX >= Width)
                {
                    ScreenLineX = 0;
                }


                g.DrawLine(new Pen(new SolidBrush(Color.Black), 8), 0, ScreenLineY, properties.Width, ScreenLineY);

                ScreenLineY += 8;
                if (ScreenLineY >= Height)
                {
                    ScreenLineY = 0;
                }

                screenService.DrawScreen(new ScreenImage(_SelectedPanelId, ScreenLayer.Static, new AcwBitmap(image)));
                screenService.DrawScreen(new ScreenImage(_SelectedPanelId, ScreenLayer.Scale, new AcwBitmap(image)));
                screenService.DrawScreen(new ScreenImage(_SelectedPanelId, ScreenLayer.Strobe, new AcwBitmap(image)));
            }
        }

   

        private void tabPage4_Click(object sender, EventArgs e)
        {
        }


        #region Wheel panels

        /// <summary>
        /// Resets wheel 1's running count and display to zero. The next two handlers do the same
        /// for wheels 2 and 3.
        /// </summary>
        private void button8_Click(object sender, EventArgs e)
        {
            WheelCount[0] = 0;
            Wheel1ValueLbl.Text = "0";
            Wheel1CountLbl.Text = "0";
            Wheel1Progress.Value = 0;
        }

        private void button9_Click(object sender, EventArgs e)
        {
            WheelCount[1] = 0;
            Wheel2ValueLbl.Text = "0";
            Wheel2CountLbl.Text = "0";
            Wheel2Progress.Value = 0;
        }

        private void button10_Click(object sender, EventArgs e)
        {
            WheelCount[2] = 0;
            Wheel3ValueLbl.Text = "0";
            Wheel3CountLbl.Text = "0";
            Wheel3Progress.Value = 0;
        }

        #endregion



        #region Test Bench

        /// <summary>
        /// Maps the bench status to the label's text and colour. Any status without a case leaves
        /// the label unchanged.
        /// </summary>
        private void TestBenchUpdateStatus()
        {
            switch (_TestBench.Status)
            {
                case TestBenchStatus.Ready:
                    testBenchStatusLbl.Text = "Test Bench Ready";
                    testBenchStatusLbl.BackColor = Color.Silver;
                    break;

                case TestBenchStatus.Failed:
                    testBenchStatusLbl.Text = "Test Failed!";
                    testBenchStatusLbl.BackColor = Color.Red;
                    break;

                case TestBenchStatus.Passed:
                    testBenchStatusLbl.Text = "Test Passed";
                    testBenchStatusLbl.BackColor = Color.LightGreen;
                    break;

                case TestBenchStatus.Running:
                    testBenchStatusLbl.Text = "Test Running...";
                    testBenchStatusLbl.BackColor = Color.LightBlue;
                    break;
            }
        }

        /// <summary>
        /// The dialog's FileName is assigned to VectorFile whatever the dialog returned. Afterwards
        /// the text box shows whatever VectorFile then holds.
        /// </summary>
        private void TestVectorFileBut_Click(object sender, EventArgs e)
        {
            OpenTestFileDlg.ShowDialog();
            try
            {
                _TestBench.VectorFile = OpenTestFileDlg.FileName;
            }
            catch (FormatException badLine)
            {
                // The bench keeps no steps from a file with a malformed line.
                _TestBench.VectorFile = null;
                MessageBox.Show(badLine.Message, "USB Expert Console", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            TestVectorFileTxt.Text = _TestBench.VectorFile;
            TestBenchUpdateStatus();
        }

        /// <summary>
        /// Clears the result grid and sizes the progress bar to StepCount before starting, with
        /// PublishTestResult as the result callback. Run stays disabled until TestStoped re-enables
        /// it.
        /// </summary>
        private void RunBut_Click(object sender, EventArgs e)
        {
            TestResultsGrd.DataSource = null;
            TestProgress.Maximum = _TestBench.StepCount;
            TestProgress.Value = 0;
            _TestBench.Run(PublishTestResult);
            RunBut.Enabled = false;
            PauseBut.Enabled = true;
            StopBut.Enabled = true;
            TestBenchUpdateStatus();
        }

        private void PublishTestResult(VectorResult result)
        {
            // Results found in the async operation happen on the test bench thread.
            // Need to marshall the calls back to the UI thread.

            if( this.InvokeRequired)
            {
                this.BeginInvoke( new TestBench.PublishResultHandler(PublishTestResult), new object[] { result });
                return;
            }

            // Results is locked while adding because the same list becomes the grid's DataSource
            // once the run finishes.
            lock( _TestBench.Results )
            {
                _TestBench.Results.Add(result);
            }
        }

        /// <summary>
        /// The bench may raise Finished on its own thread. Invoke runs TestStoped on the UI thread
        /// and blocks the raising thread until it completes.
        /// </summary>
        public void TestBench_Finished(object sender, EventArgs e)
        {
            this.Invoke(new EventHandler(TestStoped));
        }

        /// <summary>
        /// Restores the buttons, binds the collected results to the grid, applies the grid style
        /// and refreshes the status label.
        /// </summary>
        private void TestStoped(object sender, EventArgs e)
        {
            RunBut.Enabled = true;
            PauseBut.Enabled = false;
            StopBut.Enabled = false;
            TestResultsGrd.DataSource = _TestBench.Results;
            ResultsGrdStyle(ref TestResultsGrd);
            TestBenchUpdateStatus();
        }

        #endregion


    }
}
