/*
 * Runs queued panel firmware updates and the smaller service, diagnostic, MIDI, timecode and LED
 * controls of the main console form. RunAutoUpdate takes checked panels one at a time, checks each
 * against the software catalogue and passes an update file to UpdateSoftware, which switches the
 * panel into boot mode and asks the boot service to program it. The boot service callbacks write
 * FirmwareUpdateProgress, FirmwareUpdateStatus and FirmwareUpdateMessage, and UpdateProgramStatus
 * reads them back: on Complete at 100 percent or on Failed it calls RunAutoUpdate again while a
 * run is active. A run's state is shared through _autoUpdateActive, _autoUpdatePanels and
 * AutoUpdatePanel. Timecode triggers are stored in the settings as one '%'-separated string and
 * are rebuilt from it on load.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Linq;
using System.Diagnostics;
using Weltezo.Branolia.UsbExpert;
using Weltezo.Branolia.UsbExpert.Midi;
using System.ServiceProcess;
using Weltezo.General.ExceptionHandling;
using Weltezo.Branolia.UsbExpert.Boot;
using UsbExpertConsole.Properties;
using Weltezo.UsbExpert;
using System.IO;
using System.Threading;


namespace UsbExpertConsole
{
    public partial class UsbConsoleMain : Form
    {
        /// <summary>
        /// Steps the update queue by one panel per call. The first call of a run fills the queue;
        /// later calls come from UpdateProgramStatus after a panel finishes, or from this method
        /// itself when a panel needs nothing.
        /// </summary>
        private void RunAutoUpdate()
        {
            // The snapshot is only taken when no run is active, so re-entries during a run never
            // refill the queue or reset its status.
            if (!_autoUpdateActive)
            {
                _autoUpdatePanels.Clear();

                foreach (PanelInformation panel in panelUpdateLst.CheckedItems)
                {
                    _autoUpdatePanels.Add(panel);
                }

                // Resetting to Ready matters because a Failed status left by an earlier run would
                // otherwise end this new run at the check just below.
                FirmwareUpdateStatus = FirmwareUpdate.Ready;

                _autoUpdateActive = true;
            }

            // A failure ends the whole run. Panels still queued are neither attempted nor taken
            // out of panelUpdateLst, and ExitBootOnAllPanels is not called on this path.
            if (FirmwareUpdateStatus == FirmwareUpdate.Failed)
            {
                _autoUpdateActive = false;
                return;
            } 
            else if (_autoUpdatePanels.Count > 0)
            {
                AutoUpdatePanel = _autoUpdatePanels[0];

                // The panel leaves both the queue and the visible list before any work starts, so
                // a run attempts each panel at most once, even if its update fails.
                _autoUpdatePanels.Remove(AutoUpdatePanel);

                panelUpdateLst.Items.Remove(AutoUpdatePanel);

                // Only the upper four bits of PanelId are passed to the catalogue. For example, a
                // PanelId of 0x37 is looked up as 0x30.
                var softwareNeeded = _panelSoftware.CheckVersion(AutoUpdatePanel.ProductId, (AutoUpdatePanel.PanelId & 0xF0), AutoUpdatePanel.SoftwareVersion);

                // If the panel is current, or no update file is found, nothing is programmed and
                // no status change follows. RunAutoUpdate then calls itself to move on to the
                // next panel in the queue.
                if (softwareNeeded == PanelSoftwareCatalogue.Age.Old || softwareNeeded == PanelSoftwareCatalogue.Age.Invalid)
                {
                    var application = _panelSoftware.GetSoftwareUpdate(AutoUpdatePanel.ProductId, (AutoUpdatePanel.PanelId & 0xF0));

                    if (application != null)
                    {
                        // The return leaves the next step to the status path: the queue only moves
                        // on when UpdateProgramStatus sees Complete or Failed for this panel.
                        worker.Invoke(new UpdateSoftwareHandler(UpdateSoftware), AutoUpdatePanel, application.Filename);
                        return;
                    }
                }

                // Each panel skipped in a row adds one nested call, so the recursion depth equals
                // the number of consecutive panels that need no update.
                RunAutoUpdate();
            }
            else
            {
                // The queue is empty and no failure occurred, so the run ends and every panel is
                // told to leave boot mode.
                _autoUpdateActive = false;

                ExitBootOnAllPanels();
            }
            
        }

        /// <summary>
        /// Prepares and starts programming of one panel. It shows the file name on the UI thread
        /// without waiting, resets progress to 0 and status to Ready, enters boot mode if needed,
        /// then hands the job to bootService. Status moves from Ready to EnterBootMode, then to
        /// Programming or Failed.
        /// </summary>
        private void UpdateSoftware(PanelInformation panel, string filename)
        {
            this.BeginInvoke(new UpdateSoftwareNameHandler(UpdateSoftwareName), filename);

            FirmwareUpdateProgress = 0;

            FirmwareUpdateStatus = FirmwareUpdate.Ready;

            // The InBootMode bit of Status is tested as a flag, so a panel already in boot mode
            // goes straight to programming.
            if ((panel.Status & (int)PanelStatus.InBootMode) != (int)PanelStatus.InBootMode)
            {
                FirmwareUpdateStatus = FirmwareUpdate.EnterBootMode;

                // This blocks the calling thread for up to about 38 seconds (a 30 second wait plus
                // an 8 second pause).
                panel = PutPanelInBootMode(panel);

                if (panel == null)
                {
                    FirmwareUpdateStatus = FirmwareUpdate.Failed;
                }

                // AutoUpdatePanel now holds the boot-mode panel, or null if none was found.
                // Boot_ProgramSoftwareComplete later uses its DeviceId to take the panel out of
                // boot mode.
                AutoUpdatePanel = panel;
            }

            if (panel != null)
            {
                FirmwareUpdateStatus = FirmwareUpdate.Programming;

                if (bootService.Connected)
                {
                    // The boot-mode panel's DeviceId goes into the program request next to the
                    // PanelId and the file path.
                    ProgramInformation program = new ProgramInformation(panel.PanelId, filename)
                    {
                        DeviceId = panel.DeviceId
                    };

                    bootService.ProgramSoftware(program);
                }
                else
                {
                    FirmwareUpdateStatus = FirmwareUpdate.Failed;
                }
            }
        }

        /// <summary>
        /// Resets bootPanelConnected first, so a signal left over from an earlier panel cannot end
        /// the wait early. The result of WaitOne is ignored: after a 30 second timeout the 8 second
        /// pause and the search still run, and the search returns null if no matching boot panel
        /// has appeared.
        /// </summary>
        public PanelInformation PutPanelInBootMode(PanelInformation panel)
        {
            bootPanelConnected.Reset();

            hubService.BootMode(panel.PanelId, true);

            bootPanelConnected.WaitOne(30000);

            Thread.Sleep(8000);

            return FindBootPanelFromRunPanel(panel);
        }

        /// <summary>
        /// Only the file name is shown, without its folder. A path ending in "\fw\panel.hex" shows
        /// as "panel.hex".
        /// </summary>
        private void UpdateSoftwareName(string fileName)
        {
            FileInfo info = new FileInfo(fileName);

            hexFileLbl.Text = (info.Name);
        }

        /// <summary>
        /// When called off the UI thread it queues itself onto the form with BeginInvoke and
        /// returns. A negative progress means the length is unknown and switches the bar to
        /// marquee. Any other value must lie within the bar's Minimum and Maximum, or
        /// ProgressBar.Value throws.
        /// </summary>
        private void UpdateProgramProgress()
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new UpdateProgramStatusHandler(UpdateProgramProgress));
            }
            else
            {
                if (FirmwareUpdateProgress < 0)
                {
                    ProgramProgress.Style = ProgressBarStyle.Marquee;
                }
                else
                {
                    ProgramProgress.Value = FirmwareUpdateProgress;
                    ProgramProgress.Style = ProgressBarStyle.Continuous;
                }
            }
        }

        /// <summary>
        /// Translates FirmwareUpdateStatus into the status label. Off the UI thread it re-posts
        /// itself the same way UpdateProgramProgress does.
        /// </summary>
        private void UpdateProgramStatus()
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new UpdateProgramStatusHandler(UpdateProgramStatus));
            }
            else
            {
                switch(FirmwareUpdateStatus)
                {
                    case FirmwareUpdate.Ready:
                        ProgramStatusLbl.Text = "Ready";
                        break;

                    case FirmwareUpdate.EnterBootMode:
                        ProgramStatusLbl.Text = "Entering boot mode, please wait...";
                        break;

                    case FirmwareUpdate.ErasingFirmware:
                        ProgramStatusLbl.Text = "Erasing firmware, please wait...";
                        // Erasing reports no percentage, so progress is set to -1 and the next
                        // UpdateProgramProgress shows a marquee.
                        FirmwareUpdateProgress = -1;
                       break;

                    case FirmwareUpdate.Programming:
                        ProgramStatusLbl.Text = "Programming ...";
                        break;

                    case FirmwareUpdate.Failed:
                        ProgramStatusLbl.Text = "Programming Failed!";

                        if (_autoUpdateActive)
                        {
                            // Status is still Failed when RunAutoUpdate runs here, so that call
                            // only clears _autoUpdateActive and the run stops before the message
                            // box appears.
                            RunAutoUpdate();
                        }

                        // The message from the completion callback is added to the dialog text
                        // only when it is not empty.
                        if (String.IsNullOrEmpty(FirmwareUpdateMessage))
                        {
                            MessageBox.Show("Panel update has failed! Please resolve the problem and try again?", "Update Panel Software",
                                            MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        }
                        else
                        {
                            MessageBox.Show("Panel update has failed! " + FirmwareUpdateMessage, "Update Panel Software",
                                            MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        }

                        break;

                    case FirmwareUpdate.Complete:

                        // Complete only counts once progress is exactly 100, the value
                        // Boot_ProgramSoftwareComplete sets. Only then does the next queued panel
                        // start.
                        if (FirmwareUpdateProgress == 100)
                        {
                            ProgramStatusLbl.Text = "Completed";

                            if (_autoUpdateActive)
                            {
                                RunAutoUpdate();
                            }
                        }
                        
                        break;
                }
            }
        }

        /// <summary>
        /// Looks through the hub's panels for the boot-mode entry of a running panel. If the boot
        /// entry reports a ProductId above zero, it must match on ProductId and Index; otherwise,
        /// if its PanelId is above zero, it must match on PanelId. Entries where both are zero
        /// never match. Returns the first match, or null when nothing matches or hubService is
        /// null.
        /// </summary>
        private PanelInformation FindBootPanelFromRunPanel(PanelInformation runPanel)
        {
            if (hubService != null)
            {
                foreach (PanelInformation panel in hubService.GetPanels())
                {
                    if ((panel.Status & (int)PanelStatus.InBootMode) == (int)PanelStatus.InBootMode)
                    {
                        if (panel.ProductId > 0)
                        {
                            if (panel.ProductId == runPanel.ProductId && panel.Index == runPanel.Index)
                            {
                                return panel;
                            }
                        }
                        else if (panel.PanelId > 0)
                        {
                            if (panel.PanelId == runPanel.PanelId)
                            {
                                return panel;
                            }
                        }
                    } 
                }
            }
            return null;
        }

        private void Boot_ProgramSoftwareProgress(ProgramSoftwareProgress progress)
        {
            try
            {
                // Values of 99 and above are dropped, so the bar reaches 100 only through the
                // completion callback. That keeps the ==100 test in UpdateProgramStatus tied to a
                // real completion.
                if (progress.Progress < 99)
                {
                    FirmwareUpdateProgress = progress.Progress;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine((ex.Message));
            }
        }

        /// <summary>
        /// The Progress field of the completion carries the result: 0 means success, anything else
        /// means failure. Exceptions are written to the console and swallowed, so a throw part-way
        /// through leaves the status unchanged.
        /// </summary>
        private void Boot_ProgramSoftwareComplete(ProgramSoftwareProgress progress)
        {
            try
            {
                // Only a successful job takes the panel out of boot mode. It uses the DeviceId of
                // the boot-mode panel stored by UpdateSoftware.
                if (AutoUpdatePanel != null && progress.Progress == 0)
                {
                    hubService.ExitBootMode(AutoUpdatePanel.DeviceId);
                }

                // Progress is set to 100 before the status, so anything reacting to Complete
                // already finds progress at 100.
                FirmwareUpdateProgress = 100;
                FirmwareUpdateStatus = progress.Progress == 0 ? FirmwareUpdate.Complete : FirmwareUpdate.Failed;
                FirmwareUpdateMessage = progress.Message;
                
                // Clearing AutoUpdatePanel means a later completion cannot send ExitBootMode for a
                // panel that has already finished.
                AutoUpdatePanel = null;
            }
            catch (Exception ex)
            {
                Console.WriteLine((ex.Message));
            }
        }

        private void startAcwMnu_Click(object sender, EventArgs e)
        {
            StartAcwService();
        }

        /// <summary>
        /// Acts only when the service is Stopped. It waits up to 30 seconds for Running before
        /// connecting. A timeout shows a warning and skips the connection; an
        /// InvalidOperationException from Start shows its message instead.
        /// </summary>
        private void StartAcwService()
        {
            if (UsbExpertService.Status == ServiceControllerStatus.Stopped)
            {
                try
                {
                    UsbExpertService.Start();

                    try
                    {
                        UsbExpertService.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 30));
                        ConnectToService(true);
                    }
                    catch (System.ServiceProcess.TimeoutException)
                    {
                        MessageBox.Show("Failed to start USB Expert Service!", "Start Service", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    
                }
                catch (InvalidOperationException exp)
                {
                    MessageBox.Show("Failed to start USB Expert Service!\n" + exp.Message, "Start Service", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// A non-empty WindriverStatus counts as a driver problem. Its text is shown to the user,
        /// and answering Yes runs RepairDrivers.
        /// </summary>
        private void CheckWindriver()
        {
            if (hubService != null && !String.IsNullOrEmpty(hubService.WindriverStatus))
            {
                if (MessageBox.Show("A problem with your systems driver installation has been detected. Do you want to try and repair this problem?\n\n" +
                    " If this problem persists you will need to contact your local service facility.\n\n" +
                    "Additional Information:\n\n" + hubService.WindriverStatus,
                    "Usb Expert Driver Error", MessageBoxButtons.YesNo, MessageBoxIcon.Hand) == System.Windows.Forms.DialogResult.Yes)
                {
                    RepairDrivers();
                }
            }
        }

        private void pauseAcwMnu_Click(object sender, EventArgs e)
        {
            if (UsbExpertService.CanPauseAndContinue)
            {
                UsbExpertService.Pause();
                StatusLbl.Text = "Acw Usb Service Paused";
            }
        }

        /// <summary>
        /// Panels are disconnected before the service is stopped. Stop does not wait for the
        /// Stopped state, so the label and the cleared panel list may run ahead of the service.
        /// </summary>
        private void stopAcwMnu_Click(object sender, EventArgs e)
        {
            if (UsbExpertService.CanStop)
            {
                DisconnectPanels();

                UsbExpertService.Stop();

                StatusLbl.Text = "Acw Usb Service Not Running!";

                connectedPanelList.Items.Clear();

                SelectedPanel = null;
            }
        }

        private void pauseServiceMnu_DropDownOpened(object sender, EventArgs e)
        {
            // ServiceController caches its properties, so Refresh is needed before CanStop,
            // CanPauseAndContinue and Status are read to set the menu items.
            UsbExpertService.Refresh();

            pauseAcwMnu.Enabled = UsbExpertService.CanPauseAndContinue;
            stopAcwMnu.Enabled = UsbExpertService.CanStop;
            startAcwMnu.Enabled = UsbExpertService.Status == ServiceControllerStatus.Stopped;
        }

        private void viewDmxBut_Click(object sender, EventArgs e)
        {
            DmxView view = new DmxView();
            
            // The message below is shown when no DMX panel is selected or it has no DMX data.
            if (SelectedDmxPanel != null && dmxInput.ContainsKey(SelectedDmxPanel.PanelId))
            {
                // dmxInput is keyed by PanelId; the stored universe data is handed to the viewer
                // as it is.
                view.UniverseData = dmxInput[SelectedDmxPanel.PanelId];
                view.PanelName = SelectedDmxPanel.ToString();

                view.Show();
            }
            else
            {
                MessageBox.Show("No DMX available or you need to select a DMX Panel", "View Dmx");
            }
        }

        private void ScreenStrobeOffBut_Click(object sender, EventArgs e)
        {
            // The three strobe buttons differ only in the StrobeStates value sent to item 0 of the
            // selected panel.
            screenService.Backlight(new ScreenStrobe(_SelectedPanelId, 0, StrobeStates.StrobeDisabled));
        }

        private void ScreenStrobeFlashBut_Click(object sender, EventArgs e)
        {
            screenService.Backlight(new ScreenStrobe(_SelectedPanelId, 0, StrobeStates.StrobeFlash));
        }

        private void ScreenStrobePulseBut_Click(object sender, EventArgs e)
        {
            screenService.Backlight(new ScreenStrobe(_SelectedPanelId, 0, StrobeStates.StrobePulse));
        }

        private void MsgList_DoubleClick(object sender, EventArgs e)
        {
            if (MsgList.SelectedItem is string)
            {
                MessageBox.Show((string)MsgList.SelectedItem, "Status Message", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void button11_Click_2(object sender, EventArgs e)
        {
            statusFilterTxt.Text = "";
        }

        private void statusFilterTxt_TextChanged(object sender, EventArgs e)
        {
            UpdateStatusMessages();
        }

        /// <summary>
        /// Rebuilds the whole message list on each filter change. An empty filter shows every
        /// message; any other text keeps only messages whose text contains it.
        /// </summary>
        private void UpdateStatusMessages() 
        {
            List<PanelEventData> filteredData;

            if (statusFilterTxt.Text == null || statusFilterTxt.Text == "")
            {
                filteredData = statusMessages;
            }
            else
            {
                filteredData = statusMessages.FindAll(FilterMessages);
            }

            MsgList.Items.Clear();
            MsgList.Items.AddRange(filteredData.ToArray());
        }

        private bool FilterMessages(PanelEventData item)
        {
            // String.Contains compares ordinally, so the filter is case-sensitive: "Err" does not
            // match "error".
            return item.Message.Contains(statusFilterTxt.Text);
        }

        private void button13_Click(object sender, EventArgs e)
        {
            // The test image is sized from the first ScreenProperties entry stored for the
            // selected panel. Nothing is drawn if that panel has no entry.
            if (_screenInfo.ContainsKey(_SelectedPanelId))
            {
                ScreenProperties props = _screenInfo[_SelectedPanelId].First();

                System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(props.Width, props.Height);
                System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap);
                
                // A white field with both diagonals drawn corner to corner makes any offset or
                // scaling of the image easy to see.
                graphics.FillRectangle(System.Drawing.Brushes.White, new System.Drawing.Rectangle(0, 0, props.Width, props.Height));
                graphics.DrawLine(System.Drawing.Pens.Black, new System.Drawing.Point(0, 0), new System.Drawing.Point(bitmap.Width, bitmap.Height));
                graphics.DrawLine(System.Drawing.Pens.Black, new System.Drawing.Point(bitmap.Width, 0), new System.Drawing.Point(0, bitmap.Height));
                // The layer visibility value is set before the image is drawn to item 0.
                screenService.LayerVisibility(new PanelItemValue(_SelectedPanelId, 0, 2));
                screenService.DrawScreen(new ScreenImage(_SelectedPanelId, 0, new AcwBitmap(bitmap)));
            }
        }

        private void watchMIDIBut_Click(object sender, EventArgs e)
        {
            if (SelectedDmxPanel == null)
            {
                MessageBox.Show("Please select a Dmx Panel to watch the MIDI on.", "Usb Expert", MessageBoxButtons.OK, MessageBoxIcon.Information);
            } 
            else
            {
                MidiWatcher watcher = new MidiWatcher();

                watcher.MidiEndpoint = midiService;
                watcher.PanelId = SelectedDmxPanel.PanelId;
                watcher.PanelName = SelectedDmxPanel.ToString();
                watcher.Show();
            }
        }

        private void sendMidiCommand_Click(object sender, EventArgs e)
        {
            if (midiService != null && SelectedDmxPanel != null)
            {
                // The channel is the combo box's zero-based index cast to byte. The two data
                // values are cast to byte from the numeric controls.
                midiService.SendMidiCommand(SelectedDmxPanel.PanelId, 0, (byte)midiChannel.SelectedIndex, (MidiCommands)midiCommand.SelectedValue, (byte)midiData1.Value, (byte)midiData2.Value);
            }
        }


        private void addTriggerBut_Click(object sender, EventArgs e)
        {
            if (AddTimecodeTrigger())
            {
                timecodeTriggerPages.SelectedTab = timecodeTriggerListTab;
            }
            else
            {
                MessageBox.Show("You have entered an incorrect timecode trigger value. Please correct this and try again.", "Add Timecode Trigger", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Builds a trigger from the form fields. It returns false without adding or saving
        /// anything if the start time fails to parse, or if the stop time is enabled and fails to
        /// parse. On success the trigger is appended and the full list is saved.
        /// </summary>
        private bool AddTimecodeTrigger()
        {
            TimecodeTrigger trigger = new TimecodeTrigger();

            trigger.Legend = triggerNameTxt.Text;

            MidiTime mt;

            if (MidiTime.TryParse(triggerStartTimeTxt.Text, out mt))
            {
                trigger.StartTime = mt;
            }
            else
            {
                return false;
            }

            if (triggerStopChk.Checked)
            {
                if (MidiTime.TryParse(triggerStopTimeTxt.Text, out mt))
                {
                    trigger.StopTime = mt;
                }
                else
                {
                    return false;
                }
            }

            trigger.Loop = triggerLoopChk.Checked;

            AddToTimecodeTriggerList(trigger);

            SaveTriggerSettings();

            return true;
        }

        private void AddToTimecodeTriggerList(TimecodeTrigger item)
        {
            // The row holds legend, start, stop and loop ("On" or "Off"). The trigger object goes
            // in Tag, where playing and saving read it back.
            ListViewItem viewItem = new ListViewItem(new string [] { item.Legend, item.StartTime.ToString(), item.StopTime.ToString(), item.Loop ? "On":"Off" });

            viewItem.Tag = item;

            timecodeTriggerList.Items.Add(viewItem);
        }

        private void cancelTriggerBut_Click(object sender, EventArgs e)
        {
            timecodeTriggerPages.SelectedTab = timecodeTriggerListTab;
        }

        private void addTimecodeTrigger_Click(object sender, EventArgs e)
        {
            timecodeTriggerPages.SelectedTab = timecodeTriggerAddTab;
        }

        private void timecodeTriggerList_DoubleClick(object sender, EventArgs e)
        {
            PlaySelectedTimecodeTrigger();
        }

        /// <summary>
        /// Only the first selected row is used. Setting CurrentTimecodeTrigger sends the trigger to
        /// the MIDI service. The highlight then moves: the previous row goes back to white and the
        /// new one turns light blue.
        /// </summary>
        private void PlaySelectedTimecodeTrigger()
        {
            if (timecodeTriggerList.SelectedItems.Count > 0)
            {
                TimecodeTrigger tt = timecodeTriggerList.SelectedItems[0].Tag as TimecodeTrigger;

                if (tt != null)
                {
                    CurrentTimecodeTrigger = tt;

                    if (currentTriggerItem != null)
                    {
                        currentTriggerItem.BackColor = System.Drawing.Color.White;
                    }

                    currentTriggerItem = timecodeTriggerList.SelectedItems[0];

                    currentTriggerItem.BackColor = System.Drawing.Color.LightBlue;

                }
                
            }
        }

        private void deleteTimecodeTrigger_Click(object sender, EventArgs e)
        {
            if (timecodeTriggerList.SelectedItems.Count > 0)
            {
                // Only the first selected row is removed, and the settings string is rebuilt
                // straight away.
                timecodeTriggerList.Items.Remove(timecodeTriggerList.SelectedItems[0]);
                SaveTriggerSettings();
            }
        }

        private void toolStripButton1_Click(object sender, EventArgs e)
        {
            // With nothing selected, the message is shown and the call below does nothing, because
            // it needs at least one selected row.
            if (timecodeTriggerList.SelectedItems.Count == 0)
            {
                MessageBox.Show("Please select a timecode trigger to run before pressing go.", "Timecode Trigger Go", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            PlaySelectedTimecodeTrigger();
        }


        /// <summary>
        /// Writes every trigger row as '%' followed by the trigger's ToString text. Two triggers A
        /// and B are stored as "%A%B". LoadTriggerSettings splits on '%', so a trigger whose text
        /// contains '%' would not load back as one entry.
        /// </summary>
        private void SaveTriggerSettings()
        {
            Settings.Default.TimecodeTriggers = String.Empty;

            foreach (ListViewItem item in timecodeTriggerList.Items)
            {
                TimecodeTrigger tt = item.Tag as TimecodeTrigger;

                if (tt != null)
                {
                    Settings.Default.TimecodeTriggers += ('%' + tt.ToString()); 
                }
            }

            Settings.Default.Save();
        }

        private void LoadTriggerSettings()
        {
            timecodeTriggerList.Items.Clear();

            if (Settings.Default.TimecodeTriggers != null)
            {
                // Splitting "%A%B" gives an empty first piece, then "A" and "B"; the empty piece
                // is skipped below.
                string[] entries = Settings.Default.TimecodeTriggers.Split('%');
                
                foreach (string entry in entries)
                {
                    if (!String.IsNullOrEmpty(entry))
                    {
                        TimecodeTrigger tt = TimecodeTrigger.Parse(entry);

                        AddToTimecodeTriggerList(tt);
                    }
                }
            }
        }

        private void triggerStopChk_CheckedChanged(object sender, EventArgs e)
        {
            triggerStopTimeTxt.Enabled = triggerStopChk.Checked;
        }


        

        /// <summary>
        /// Only selection events are handled. Deselecting a row leaves SelectedPanel and the
        /// enabled groups as they were.
        /// </summary>
        private void connectedPanelList_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
        {
            PanelInformation panel = e.Item.Tag as PanelInformation;

            if (e.IsSelected && panel != null)
            {
                SelectedPanel = panel;  
                
                faderLevelsGroup.Enabled = true;
                
                faderLevelsTitle.Text = panel.ToString();

                UpdateLedType();

                ledTestsGroup.Enabled = true;

                ledRangeGroup.Enabled = true;

                ledTitle.Text = panel.ToString();
            }
        }

        private void connectedPanelList_ItemChecked(object sender, ItemCheckedEventArgs e)
        {
            PanelInformation panel = e.Item.Tag as PanelInformation;

            if (panel != null)
            {
                // The checked state is stored by PanelId, so a later check event for the same
                // panel overwrites the earlier value.
                _SelectedPanels[panel.PanelId] = e.Item.Checked;
            }
        }

        public bool QuiteMode
        {
            set
            {
                quiteMode = value;
            }

            get
            {
                return quiteMode;
            }
        }

        /// <summary>
        /// Starts the service if it is stopped, then switches to the service tab, where panel
        /// updates are handled.
        /// </summary>
        private void EnterPanelUpgradeMode()
        {
            StartAcwService();

            panelTabs.SelectTab(ServiceTab.Name);
        }

        private void helpMenu_Click(object sender, EventArgs e)
        {
            Help.ShowHelp(this, Settings.Default.HelpFileName);
        }


        private void outFrameRate_Click(object sender, EventArgs e)
        {
            // Cycles the frame rate index 0, 1, 2, 3 and back to 0; any value of 3 or more wraps
            // to 0. The new index is sent to the selected timecode panel, and the button shows the
            // rate with a "df" suffix when the timecode is drop frame.
            if (currentTimecodeTrigger.StartTime.FrameRateIndex >= 3)
            {
                currentTimecodeTrigger.StartTime.FrameRateIndex = 0;
            }
            else
            {
                currentTimecodeTrigger.StartTime.FrameRateIndex++;
            }

            midiService.SetTimecodeFrameRate(SelectedTimecodePanel.PanelId, 0, CurrentTimecodeTrigger.StartTime.FrameRateIndex);

            outFrameRate.Text = currentTimecodeTrigger.StartTime.DropFrame ? String.Format("{0}df", currentTimecodeTrigger.StartTime.FrameRate) : String.Format("{0}", currentTimecodeTrigger.StartTime.FrameRate);
        }


        private void openHexFileDlg_FileOk(object sender, CancelEventArgs e)
        {
            
        }


        private void repairDrivers_Click(object sender, EventArgs e)
        {
            RepairDrivers();
        }

        /// <summary>
        /// The setup program path is the application's startup folder combined with the file name
        /// from the settings. After the user confirms, it is started and not waited on.
        /// </summary>
        private void RepairDrivers()
        {
            string filePath = Path.Combine(Application.StartupPath, Settings.Default.DriverSetupFilename);

            if (File.Exists(filePath))
            {
                if (MessageBox.Show("Your USB Expert drivers will now be repaired. This should only be done if you are experiencing a problem with your hardware!", "Repair USB Drivers", 
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) == System.Windows.Forms.DialogResult.OK)
                {
                    ProcessStartInfo info = new ProcessStartInfo();

                    info.FileName = filePath;

                    Process proc = new Process();

                    proc.StartInfo = info;

                    proc.Start();
                }
            }
            else
            {
                MessageBox.Show("The driver setup could not be found. Please re-install this software and try again.", "Repair USB Drivers", 
                    MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        public TimecodeTrigger CurrentTimecodeTrigger
        {
            get
            {
                return currentTimecodeTrigger;
            }

            // Nothing is sent when the same trigger is set again. Otherwise loop, start and stop
            // times go to item 0 of the selected DMX panel, in that order.
            set
            {
                if (currentTimecodeTrigger != value)
                {
                    currentTimecodeTrigger = value;

                    if (midiService != null && SelectedDmxPanel != null)
                    {
                        midiService.SetLoopTimecode(SelectedDmxPanel.PanelId, 0, currentTimecodeTrigger.Loop);
                        midiService.SetStartTimecode(SelectedDmxPanel.PanelId, 0, currentTimecodeTrigger.StartTime);
                        midiService.SetStopTimecode(SelectedDmxPanel.PanelId, 0, currentTimecodeTrigger.StopTime);
                    }
                }
            }
        }


        /// <summary>
        /// This handler calls StartTimecode and disables the frame rate button; timecodeStopBut
        /// stops timecode and enables it again. The frame rate can therefore only be changed while
        /// timecode is stopped.
        /// </summary>
        private void stopTimecode_Click(object sender, EventArgs e)
        {
            if (midiService != null && SelectedDmxPanel != null)
            {
                midiService.StartTimecode(SelectedDmxPanel.PanelId, 0);
            }

            outFrameRate.Enabled = false;
        }

        private void timecodeStopBut_Click(object sender, EventArgs e)
        {
            if (midiService != null && SelectedDmxPanel != null)
            {
                midiService.StopTimecode(SelectedDmxPanel.PanelId, 0);
            }
            outFrameRate.Enabled = true;
        }

        private void timecodeResetBut_Click(object sender, EventArgs e)
        {
            if (midiService != null && SelectedDmxPanel != null)
            {
                // Reset moves the running timecode back to the current trigger's start time.
                midiService.SetTimecode(SelectedDmxPanel.PanelId, 0, currentTimecodeTrigger.StartTime);
            }
        }

        /// <summary>
        /// FileMode.Create overwrites an existing file. Panel data is written only while the hub is
        /// connected, so otherwise the file is left empty. The writer is closed in finally, so the
        /// file is released even after a logged remoting error.
        /// </summary>
        private void ExportStatusToFile()
        {
            SaveFileDialog dlg = new SaveFileDialog();

            dlg.AddExtension = true;
            dlg.DefaultExt = "info";
            dlg.Filter = "System Information (*.info)|*.info";

            if (dlg.ShowDialog() == DialogResult.OK)
            {
                StreamWriter writer = new StreamWriter(File.Open(dlg.FileName, System.IO.FileMode.Create, System.IO.FileAccess.Write));

                try
                {
                    if (hubService.Connected)
                    {
                        WritePanelsInformation(hubService.GetPanels(), writer);
                    }
                }
                catch (System.Runtime.Remoting.RemotingException exp)
                {
                    ExceptionManager.LogException(exp, TraceEventType.Error);
                }
                finally
                {
                    writer.Close();
                }
            }
            
        }

        /// <summary>
        /// Writes a header with the panel count, a one-line summary of each panel, then a detailed
        /// block for each panel in the same order.
        /// </summary>
        private void WritePanelsInformation(List<PanelInformation> panels, StreamWriter writer)
        {
            writer.WriteLine(String.Format("Contoso USB Expert {0} Panels Connected", panels.Count));
            writer.WriteLine("---------------------------------------------------------------");
            writer.WriteLine();

            foreach (var panel in panels)
            {
                writer.WriteLine(" - " + panel.ToString());
            }

            writer.WriteLine();
            writer.WriteLine();

            foreach (var panel in panels)
            {
                WritePanelInfo(panel, writer);
            }
        }

        private void WritePanelInfo(PanelInformation panel, StreamWriter writer)
        {
            writer.WriteLine(panel.ToString());
            writer.WriteLine("---------------------------------------------------------------");
            writer.WriteLine();
            writer.WriteLine("Name: " + panel.Name);
            writer.WriteLine("Panel Id: " + panel.PanelId);
            writer.WriteLine("Description: " + panel.Description);
            writer.WriteLine("Index: " + panel.Index);
            writer.WriteLine("Serial Number: " + panel.SerialNumber);
            writer.WriteLine("MAC Address: " + panel.MACAddress);
            writer.WriteLine("Status: " + panel.Status);
            writer.WriteLine("USB Id: " + panel.DeviceId);
            
            writer.WriteLine("Software Version: " + panel.SoftwareVersion);
            writer.WriteLine("Boot Version: " + panel.BootVersion);
            writer.WriteLine("Chip Revision: " + panel.ChipRevision);
            writer.WriteLine("CAN Bus Devices: " + panel.CANBusDevices.ToString()); 

            writer.WriteLine();
            writer.WriteLine();
        }

        private void exportPanelInformationToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ExportStatusToFile();
        }

        private LedTypes SelectedLedType
        {
            get
            {
                return selectedLedType;
            }

            // Assigning the type also refreshes which LED control groups are enabled.
            set
            {
                selectedLedType = value;
                
                UpdateLedType();
            }
        }

        /// <summary>
        /// The level slider is used by both Level and Colour, so its group is enabled for either.
        /// The binary and colour groups are each enabled for their own type only.
        /// </summary>
        private void UpdateLedType()
        {
            ledLevelGroup.Enabled = SelectedLedType == LedTypes.Level || SelectedLedType == LedTypes.Colour;
            binaryGroup.Enabled = SelectedLedType == LedTypes.Binary;
            colourGroup.Enabled = SelectedLedType == LedTypes.Colour;
        }

        /// <summary>
        /// The three checks are independent. If more than one button were checked, the last match
        /// (Colour) would win. Both the button being unchecked and the one being checked raise this
        /// handler; the unchecked one just sets the same type again.
        /// </summary>
        private void ledSelect_CheckedChanged(object sender, EventArgs e)
        {
            if (levelLedSelect.Checked)
            {
                SelectedLedType = LedTypes.Level;
            } 
            
            if (binaryLedSelect.Checked)
            {
                SelectedLedType = LedTypes.Binary;
            }
            
            if (colourLedSelect.Checked)
            {
                SelectedLedType = LedTypes.Colour;
            }
        }

        /// <summary>
        /// In Colour mode the slider level is sent together with the swatch colour. In the other
        /// modes only the level is sent. Both apply from LedTestStart to LedTestEnd.
        /// </summary>
        private void LedLevelTb_Scroll(object sender, EventArgs e)
        {
            if (SelectedLedType == LedTypes.Colour)
            {
                SetLedRangeColour((int)LedTestStart.Value, (int)LedTestEnd.Value, (byte)LedLevelTb.Value, ledColourSwatch.BackColor);
            }
            else
            {
                SetLedRangeLevel((int)LedTestStart.Value, (int)LedTestEnd.Value, LedLevelTb.Value);
            }

            LedLvlTxt.Text = LedLevelTb.Value.ToString();
        }

        private void ledOff_Click(object sender, EventArgs e)
        {
            // The off, on and half buttons differ only in the two flags: false/false, true/false
            // and true/true.
            SetLedRangeBinary((int)LedTestStart.Value, (int)LedTestEnd.Value, false, false);
        }

        private void ledOn_Click(object sender, EventArgs e)
        {
            SetLedRangeBinary((int)LedTestStart.Value, (int)LedTestEnd.Value, true, false);
        }

        private void ledHalf_Click(object sender, EventArgs e)
        {
            SetLedRangeBinary((int)LedTestStart.Value, (int)LedTestEnd.Value, true, true);
        }
    }
}
