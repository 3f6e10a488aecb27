/*
 * These are event handlers for a Windows Forms console that drives panels through remote
 * endpoints. They cover DMX output tests, DMX port state and timing, screen settings, boot mode,
 * software programming, panel index, log replay, status message filtering and control of the
 * Windows service. Most DMX handlers fetch the panel list from _PanelHubEndpoint and act only on
 * panels marked true in _SelectedPanels, and only on ports whose checkbox is ticked. DmxTestTimer
 * runs the on/off and fade tests by calling SetDmxRange again and again with a changing level.
 * Automatic update programs one queued panel per call of RunAutoUpdate, stops when _programStatus
 * becomes nonzero, and leaves boot mode once the queue is empty.
 */
using Weltezo.Branolia;
using Weltezo.Branolia.UsbExpert;
using System;
using System.Collections.Generic;
using System.Drawing.Text;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using Weltezo.General.ExceptionHandling;
using Weltezo.UsbExpert;
using System.IO;
using System.ServiceProcess;

namespace UsbExpertConsole
{
    public partial class Form1 : Form
    {
        private void DmxLevelFdr_Scroll(object sender, EventArgs e)
        {
            // The level goes out to the panels first, then the text box shows the same fader value
            // as a plain decimal.
            SetDmxRange(DmxLevelFdr.Value);
            DmxLevelTxt.Text = DmxLevelFdr.Value.ToString();
        }


        /// <summary>
        /// Fills every channel from DmxStartUD to DmxEndUD inclusive with one level and sends that
        /// block to each selected panel. For example, start 10 and end 12 give start = 9, an array
        /// of 3 bytes, and SetDmx called with first channel 10. The cast to byte keeps only the low
        /// 8 bits of Value. Nothing is sent while _DmxPanelEndpoint is null.
        /// </summary>
        private void SetDmxRange(int Value)
        {
            if( _DmxPanelEndpoint != null )
            {

                // The start is held zero-based here so the array length works out inclusive, and
                // it is made one-based again when passed to SetDmx.
                int start = ((int)DmxStartUD.Value) - 1;
                byte[] dmx = new byte[((int)DmxEndUD.Value)-start];                
                for( int i = 0; i < ((int)DmxEndUD.Value) - start; i++ )
                    dmx[i] = (byte) Value;

                List<PanelInfo> panels;
                // The panel list is fetched again on every call rather than cached.
                _PanelHubEndpoint.GetPanels(out panels);
 
                foreach (PanelInfo panelInfo in panels)
                {
                    bool Selected;

                    // A panel with no entry in _SelectedPanels is skipped, the same as one
                    // explicitly marked false.
                    if( _SelectedPanels.TryGetValue(panelInfo.Id, out Selected) )
                    {
                        if( Selected )
                        {
                            // The two port checks are independent, so ticking both sends the same
                            // block to port 1 and then to port 2.
                            if( DmxPort1Chk.Checked )
                                _DmxPanelEndpoint.SetDmx(panelInfo.Id, 1, start + 1, dmx);

                            if( DmxPort2Chk.Checked )
                                _DmxPanelEndpoint.SetDmx(panelInfo.Id, 2, start + 1, dmx);
                        }
                    }
                }
            }
        }

        private void DmxTestSpeedUD_ValueChanged(object sender, EventArgs e)
        {
            // Timer.Interval is in milliseconds, so a running test changes speed at once without
            // restarting.
            DmxTestTimer.Interval = (int)DmxTestSpeedUD.Value;
        }

        private void button11_Click(object sender, EventArgs e)
        {

        }

        private void DmxOnOffBut_Click(object sender, EventArgs e)
        {
            // The button toggles. Pressing it while this test runs sets Off, and the timer then
            // stops itself on its next tick. Switching over from the fade test restarts the level
            // at 0.
            if (CurrentDmxTest != (int) TestMode.OnOff)
            {
                CurrentDmxTest = (int)TestMode.OnOff;
                DmxTestLevel = 0;
                DmxTestTimer.Interval = (int)DmxTestSpeedUD.Value;
                DmxTestTimer.Enabled = true;
            }
            else
                CurrentDmxTest = (int)TestMode.Off;
        }

        private void DmxFadeBut_Click(object sender, EventArgs e)
        {
            if (CurrentDmxTest != (int)TestMode.Fade)
            {
                CurrentDmxTest = (int)TestMode.Fade;
                DmxTestLevel = 0;
                DmxTestTimer.Interval = (int)DmxTestSpeedUD.Value;
                DmxTestTimer.Enabled = true;
            }
            else
                CurrentDmxTest = (int)TestMode.Off;
        }

        /// <summary>
        /// On/off alternates 0 and 255 on each tick. Fade adds 1 per tick and wraps from 255 back
        /// to 0, so one full ramp takes 256 ticks, about 5.1 s at a 20 ms interval. Any other mode
        /// disables the timer, and the last level sent stays on the output.
        /// </summary>
        private void DmxTestTimer_Tick(object sender, EventArgs e)
        {
            switch (CurrentDmxTest)
            {
                case (int)TestMode.OnOff:
                    if (DmxTestLevel == 0)
                        DmxTestLevel = 255;
                    else
                        DmxTestLevel = 0;
                    SetDmxRange(DmxTestLevel);
                    break;

                case (int)TestMode.Fade:
                    DmxTestLevel++;
                    if (DmxTestLevel > 255)
                        DmxTestLevel = 0;
                    SetDmxRange(DmxTestLevel);
                    break;

                default:
                    DmxTestTimer.Enabled = false;
                    break;
            }
        }

        /// <summary>
        /// Clears the stored status messages and then redraws the list. The filter text is kept.
        /// </summary>
        private void button11_Click_1(object sender, EventArgs e)
        {
            statusMessages.Clear();
            UpdateStatusMessages();
        }
        /// <summary>
        /// Asks the hub to refresh every panel it reports. If the hub no longer answers, the
        /// reference is dropped to null, and null-checking handlers such as ResetBut_Click then do
        /// nothing.
        /// </summary>
        private void RefreshBut_Click(object sender, EventArgs e)
        {
            if (AcwProvider.IsAlive(_PanelHubEndpoint))
            {
                List<PanelInfo> panels;

                _PanelHubEndpoint.GetPanels(out panels);              

                foreach (PanelInfo panelInfo in panels)
                {
                    _PanelHubEndpoint.RefreshPanel(panelInfo.Id);
                }
            }
            else
            {
                _PanelHubEndpoint = null;
            }
        }

        /// <summary>
        /// Resets every panel the hub returns, whether or not it is selected in _SelectedPanels.
        /// </summary>
        private void ResetBut_Click(object sender, EventArgs e)
        {
            if (_PanelHubEndpoint == null)
                return;

            List<PanelInfo> panels;

            _PanelHubEndpoint.GetPanels(out panels);              

            foreach (PanelInfo panelInfo in panels)
            {
                _PanelHubEndpoint.ResetPanel(panelInfo.Id);
            }
        }

        /// <summary>
        /// Brightness, contrast and lamp intensity apply to the single panel in _SelectedPanelId. A
        /// new value is sent on every scroll event.
        /// </summary>
        private void BrightnessSlider_Scroll(object sender, EventArgs e)
        {
            _ScreenPanelEndpoint.SetBrightness(_SelectedPanelId, BrightnessSlider.Value);
        }

        private void ContrastSlider_Scroll(object sender, EventArgs e)
        {
            _ScreenPanelEndpoint.SetContrast(_SelectedPanelId, ContrastSlider.Value);
        }

        private void LampSlider_Scroll(object sender, EventArgs e)
        {
            _ScreenPanelEndpoint.SetLampIntensity(_SelectedPanelId, LampSlider.Value);
        }

        private void groupBox10_Enter(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Applies to each ticked port of each selected panel. This call and the one in
        /// DmxRxStateBut_Click differ only in the third argument, 255 here against 0 there.
        /// </summary>
        private void DmxTxStateBut_Click(object sender, EventArgs e)
        {
            if( _DmxPanelEndpoint != null )
            {
                List<PanelInfo> panels;
                _PanelHubEndpoint.GetPanels(out panels);
 
                foreach (PanelInfo panelInfo in panels)
                {
                    bool Selected;

                    if( _SelectedPanels.TryGetValue(panelInfo.Id, out Selected) )
                    {
                        if( Selected )
                        {
                            if( DmxPort1Chk.Checked )
                                _DmxPanelEndpoint.SetPortStateTx(panelInfo.Id, 1, 255, 512, 0);

                            if( DmxPort2Chk.Checked )
                                _DmxPanelEndpoint.SetPortStateTx(panelInfo.Id, 2, 255, 512, 0);
                        }
                    }
                }
            }            
        }

        private void DmxRxStateBut_Click(object sender, EventArgs e)
        {
            if( _DmxPanelEndpoint != null )
            {
                List<PanelInfo> panels;
                _PanelHubEndpoint.GetPanels(out panels);
 
                foreach (PanelInfo panelInfo in panels)
                {
                    bool Selected;

                    if( _SelectedPanels.TryGetValue(panelInfo.Id, out Selected) )
                    {
                        if( Selected )
                        {
                            if( DmxPort1Chk.Checked )
                                _DmxPanelEndpoint.SetPortStateTx(panelInfo.Id, 1, 0, 512, 0);

                            if( DmxPort2Chk.Checked )
                                _DmxPanelEndpoint.SetPortStateTx(panelInfo.Id, 2, 0, 512, 0);
                        }
                    }
                }
            }
        }

        private void DmxParamsBreakNum_ValueChanged(object sender, EventArgs e)
        {
            UpdateDmxParamsCaption();
        }

        /// <summary>
        /// Formats both numeric values into the caption, so the label follows a change to either
        /// control. For example, break 176 and MAB 12 give "Break = 176 us, MAB = 12 us".
        /// </summary>
        private void UpdateDmxParamsCaption()
        {
            int b = (int)DmxParamsBreakNum.Value;
            int m = (int)DmxParamsMABNum.Value;

            DmxParamsLbl.Text = String.Format("Break = {0:D} us, MAB = {1:D} us", b, m);
        }

        private void DmxParamsMABNum_ValueChanged(object sender, EventArgs e)
        {
            UpdateDmxParamsCaption();
        }

        /// <summary>
        /// For each ticked port of each selected panel, three separate calls send the break length,
        /// the mark-after-break length and the extra stop bit flag, which is 1 when StopBitChk is
        /// ticked and 0 otherwise.
        /// </summary>
        private void DmxParamsSetBut_Click(object sender, EventArgs e)
        {
            if( _DmxPanelEndpoint != null )
            {
                List<PanelInfo> panels;
                _PanelHubEndpoint.GetPanels(out panels);
 
                foreach (PanelInfo panelInfo in panels)
                {
                    bool Selected;

                    if( _SelectedPanels.TryGetValue(panelInfo.Id, out Selected) )
                    {
                        if( Selected )
                        {
                            if( DmxPort1Chk.Checked )
                            {
                                _DmxPanelEndpoint.SetBreakLength(panelInfo.Id, 1, (int)DmxParamsBreakNum.Value);
                                _DmxPanelEndpoint.SetMarkAfterBreakLength(panelInfo.Id, 1, (int)DmxParamsMABNum.Value);

                                if (StopBitChk.Checked)
                                    _DmxPanelEndpoint.SetExtraStopBit(panelInfo.Id, 1, 1);
                                else
                                    _DmxPanelEndpoint.SetExtraStopBit(panelInfo.Id, 1, 0);
                            }

                            if( DmxPort2Chk.Checked )
                            {
                                _DmxPanelEndpoint.SetBreakLength(panelInfo.Id, 2, (int)DmxParamsBreakNum.Value);
                                _DmxPanelEndpoint.SetMarkAfterBreakLength(panelInfo.Id, 2, (int)DmxParamsMABNum.Value);

                                if (StopBitChk.Checked)
                                    _DmxPanelEndpoint.SetExtraStopBit(panelInfo.Id, 2, 1);
                                else
                                    _DmxPanelEndpoint.SetExtraStopBit(panelInfo.Id, 2, 0);
                            }
                        }
                    }
                }
            }
        }

        private void ClearKeysBut_Click(object sender, EventArgs e)
        {
            KeyList.Items.Clear();
        }

        private void BreakBitChk_CheckedChanged(object sender, EventArgs e)
        {
        }



        /// <summary>
        /// Puts every panel the hub reports into boot mode, not only the selected ones. If a
        /// RemotingException interrupts the loop, panels handled earlier stay in boot mode, which
        /// is why the warning suggests a retry or a reset.
        /// </summary>
        private void EnterBootBut_Click(object sender, EventArgs e)
        {
            
            try
            {
                if (AcwProvider.IsAlive(_PanelHubEndpoint))
                {
                    List<PanelInfo> panels;

                    _PanelHubEndpoint.GetPanels(out panels);                

                    foreach (PanelInfo panelInfo in panels)
                    {
                        _PanelHubEndpoint.BootMode(panelInfo.Id, true);
                    }
                }
                else
                {
                    _PanelHubEndpoint = null;
                }
            }
            catch(RemotingException ex)
            {
                ExceptionManager.ReportException(ex);
                MessageBox.Show("A connection error has prevented boot mode being entered correctly. Please try again, a panel reset might be required.", "Enter Boot Mode", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void ExitBootBut_Click(object sender, EventArgs e)
        {
            ExitBootOnAllPanels();
        }

        /// <summary>
        /// The exit button and RunAutoUpdate both use this, the second once its queue is empty.
        /// Like entry, it covers every panel and drops the hub reference to null when the hub is
        /// not alive.
        /// </summary>
        private void ExitBootOnAllPanels()
        {
            try
            {
                if(AcwProvider.IsAlive(_PanelHubEndpoint))
                {
                    List<PanelInfo> panels;

                    _PanelHubEndpoint.GetPanels(out panels);               

                    foreach (PanelInfo panelInfo in panels)
                    {
                        _PanelHubEndpoint.BootMode(panelInfo.Id, false);
                    }
                }
                else
                {
                    _PanelHubEndpoint = null;
                }
            }
            catch(RemotingException ex)
            {
                ExceptionManager.ReportException(ex);
                MessageBox.Show("A connection error has prevented boot mode being exited correctly. Please try again, a panel reset might be required.", "Exit Boot Mode", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Only records the chosen file and resets the status label; no programming starts here.
        /// </summary>
        private void browseProgramBut_Click(object sender, EventArgs e)
        {
            if (openHexFileDlg.ShowDialog() == DialogResult.OK)
            {
                hexFileLbl.Text = openHexFileDlg.FileName;
                ProgramStatusLbl.Text = "Ready";
            }
        }

        /// <summary>
        /// The cast yields null when no panel is selected. The file is asked for again through the
        /// same dialog rather than taken from hexFileLbl.
        /// </summary>
        private void ProgramBut_Click(object sender, EventArgs e)
        {
            PanelInfo panelInfo = (PanelInfo)servicePanelCmb.SelectedItem;

            if (panelInfo != null)
            {
                if (openHexFileDlg.ShowDialog() == DialogResult.OK)
                {
                    UpdateSoftware(panelInfo.Id, openHexFileDlg.FileName);            
                }
            }
            else
            {
                MessageBox.Show("Please select a panel to update the software on?",
                                "Update Panel Software", 
                                MessageBoxButtons.OK, 
                                MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Progress and status are reset to 0 before the job starts, and RunAutoUpdate reads a
        /// _programStatus of 0 as not yet finished. With no boot endpoint, only the label changes
        /// to "Failed!".
        /// </summary>
        private void UpdateSoftware(int panelId, string filename)
        {
            hexFileLbl.Text       = filename;
            _programPercentage    = 0;
            _programStatus        = 0;
            ProgramStatusLbl.Text = "Programming ...";
            UpdateProgramPercentage();

            if (_BootPanelEndpoint != null)
            {
                _BootPanelEndpoint.ProgramSoftware(panelId, filename);
            }
            else
            {
                ProgramStatusLbl.Text = "Failed!";
            }
        }

        /// <summary>
        /// Shows the current index and presets NewPanelIndexUd to it, so applying without changing
        /// the number hits the prompt in PanelIndexApplyBut_Click.
        /// </summary>
        private void servicePanelCmb_SelectedIndexChanged(object sender, EventArgs e)
        {
            PanelInfo panelInfo = (PanelInfo)servicePanelCmb.SelectedItem;

            PanelIndexLbl.Text    = panelInfo.Index.ToString();
            NewPanelIndexUd.Value = panelInfo.Index;
        }

        private void PanelIndexApplyBut_Click(object sender, EventArgs e)
        {
            PanelInfo panelInfo = (PanelInfo)servicePanelCmb.SelectedItem;

            if (panelInfo != null)
            {
                int newValue = (int)NewPanelIndexUd.Value;

                // A new index equal to the current one is rejected with a prompt. A different one
                // is sent only when _BootPanelEndpoint exists.
                if (panelInfo.Index != newValue)
                {
                    if (_BootPanelEndpoint != null)
                    {
                        _BootPanelEndpoint.SetPanelIndex(panelInfo.Id, newValue);
                    }
                }
                else
                    MessageBox.Show("You must specify an index to set the panel to?", "USB Expert Console", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
                MessageBox.Show("Please select a panel to set the index for?", "USB Expert Console", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void OnlineMnu_Click(object sender, EventArgs e)
        {
            // Flips the Online property each time the menu item is clicked.
            Online = !Online;

        }

        private void OpenMnu_Click(object sender, EventArgs e)
        {
            if (OpenLogDialog.ShowDialog() == DialogResult.OK)
            {
                OpenLog(OpenLogDialog.FileName);
            }
        }

        /// <summary>
        /// Replays a log file into the key list and the status list. Open runs first, so an
        /// IOException from opening skips everything below. The lists are cleared before the
        /// handlers are bound, so only entries from this file appear.
        /// </summary>
        private void OpenLog(string filename)
        {
            try
            {
                _logReader.Open(filename);
                Online = false;
                _logOpen = true;

                // Clear any previously shown log entries
                CloseLog();

                // Bind log reader events
                _logReader.KeyPressRead    += _logReader_KeyPressRead;
                _logReader.StatusMessageRead += _logReader_StatusMessageRead;
                _logReader.FaderRead += _logReader_FaderRead;

                _itemListLimit = 0;
                _statusListLimit = 0;

                // ReadItem is called until it throws EndOfStreamException, which marks the normal
                // end of the file. The reader's events fill the lists as items are read. A
                // LogReadException ends the loop early with an error box, and the handlers are
                // still unbound and the reader closed.
                try
                {
                    // Read message loop, the we wait for exception
                    while (true)
                    {
                        _logReader.ReadItem();
                    }
                }
                catch (EndOfStreamException)
                {
                    // EOF exception thrown whe we have processed all items
                }
                catch (LogReadException logReadException)
                {
                    MessageBox.Show("The following error occurred while trying to read the log file: " + logReadException.Message,
                                    "USB Expert Console",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Error);
                }

                // Unbind log reader events
                _logReader.KeyPressRead    -= _logReader_KeyPressRead;
                // Unbinding matters because OpenLog binds again on each open; leaving the handlers
                // bound would add every entry twice on the next file.
                _logReader.FaderRead -= _logReader_FaderRead;
                _logReader.StatusMessageRead -= _logReader_StatusMessageRead;

                _logReader.Close();
            }
            catch (IOException ex)
            {
                MessageBox.Show(ex.Message, "USB Expert Console", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Fader entries go to KeyList next to key presses, but only while FadersFilterChk is
        /// ticked. The time comes from the reader's LogTime for the item being read.
        /// </summary>
        void _logReader_FaderRead(object sender, PanelItemArgs eventArgs)
        {
            if (FadersFilterChk.Checked)
            {
                string
                   eventDisplayString = _logReader.LogTime.ToLongTimeString()
                                      + " PanelId: "
                                      + eventArgs.PanelId
                                      + " Fader: "
                                      + eventArgs.ItemId
                                      + " Value: "
                                      + eventArgs.Value;

                KeyListAdd(eventDisplayString);
            }
        }

        /// <summary>
        /// Key entries are shown only while KeysFilterChk is ticked. They use the same line layout
        /// as fader entries, with KeyCode and KeyState in place of Fader and Value.
        /// </summary>
        private void _logReader_KeyPressRead(object sender, PanelItemArgs eventArgs)
        {
            if (KeysFilterChk.Checked)
            {
                string
                   eventDisplayString = _logReader.LogTime.ToLongTimeString()
                                      + " PanelId: "
                                      + eventArgs.PanelId
                                      + " KeyCode: "
                                      + eventArgs.ItemId
                                      + " KeyState: "
                                      + eventArgs.Value;

                KeyListAdd(eventDisplayString);
            }
        }

        /// <summary>
        /// Status messages have no filter checkbox, so every one is added through AddStatus with
        /// its log time in front.
        /// </summary>
        void _logReader_StatusMessageRead(object sender, PanelStatusArgs eventArgs)
        {
            string
               eventDisplayString = _logReader.LogTime.ToLongTimeString()
                                  + " "
                                  + eventArgs.Message;

            AddStatus(eventDisplayString);
        }

        /// <summary>
        /// Clears only what is displayed; the reader and _logOpen are left unchanged.
        /// </summary>
        private void CloseLog()
        {
            KeyList.Items.Clear();
            statusMessages.Clear();
            UpdateStatusMessages();
        }

        private void closeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            CloseLog();
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void AutoUpdateBut_Click(object sender, EventArgs e)
        {
            RunAutoUpdate();
        }

        /// <summary>
        /// Each call starts at most one programming job, so another call is needed to move on to
        /// the next panel. The first call, made while inactive, snapshots the checked panels into
        /// _autoUpdatePanels and resets the status. A later call that finds a nonzero
        /// _programStatus ends the run without exiting boot mode.
        /// </summary>
        private void RunAutoUpdate()
        {

            if (!_autoUpdateActive)
            {
                _autoUpdatePanels.Clear();

                foreach (PanelInfo panelInfo in panelUpdateLst.CheckedItems)
                {
                    _autoUpdatePanels.Add(panelInfo);
                }

                _programStatus = 0;
                _autoUpdateActive = true;
            }

            // Have we finished ?
            if (_programStatus != 0)
            {
                _autoUpdateActive = false;
                return;
            }

            // Start the next one
            if (_autoUpdatePanels.Count > 0)
            {
                // Takes the first queued panel and removes it from both the queue and
                // panelUpdateLst, so a panel already programmed is not offered again.
                PanelInfo currentPanel = _autoUpdatePanels[0];

                _autoUpdatePanels.Remove(currentPanel);
                panelUpdateLst.Items.Remove(currentPanel);

                // The software file is looked up by the Id with its low four bits cleared; for
                // example, Id 0x23 gives 0x20.
                UpdateSoftware(currentPanel.Id, _panelSoftware.GetSoftwareUpdate(currentPanel.Id & 0xf0));
            }
            else
            {
                // We finished autoupdate exit from boot mode
                _autoUpdateActive = false;

                ExitBootOnAllPanels();
            }
        }

        private void serviceMnu_DropDownOpened(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Starts the service only from Stopped, waits up to 30 seconds for Running, and then
        /// connects. WaitForStatus throws the ServiceProcess TimeoutException if Running is not
        /// reached in time, and a warning is shown instead of connecting.
        /// </summary>
        private void startAcwMnu_Click(object sender, EventArgs e)
        {
            if (UsbExpertService.Status == ServiceControllerStatus.Stopped)
            {
                UsbExpertService.Start();

                try
                {
                    UsbExpertService.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 30));
                    ConnectToService();
                }
                catch (System.ServiceProcess.TimeoutException)
                {
                    MessageBox.Show("Failed to start USB Expert Service!", "Start Service", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

            }
        }

        /// <summary>
        /// The status label changes straight away, without waiting for the service to reach Paused.
        /// </summary>
        private void pauseAcwMnu_Click(object sender, EventArgs e)
        {
            if (UsbExpertService.CanPauseAndContinue)
            {
                UsbExpertService.Pause();
                StatusLbl.Text = "Acw Usb Service Paused";
            }
        }

        private void stopAcwMnu_Click(object sender, EventArgs e)
        {
            if (UsbExpertService.CanStop)
            {
                UsbExpertService.Stop();
                StatusLbl.Text = "Acw Usb Service Not Running!";
            }
        }

        /// <summary>
        /// Refresh is needed because ServiceController caches the service state; without it the
        /// menu items would be enabled from stale values.
        /// </summary>
        private void pauseServiceMnu_DropDownOpened(object sender, EventArgs e)
        {
            UsbExpertService.Refresh();
            pauseAcwMnu.Enabled = UsbExpertService.CanPauseAndContinue;
            stopAcwMnu.Enabled = UsbExpertService.CanStop;
            startAcwMnu.Enabled = (UsbExpertService.Status == ServiceControllerStatus.Stopped);
        }
        
        /// <summary>
        /// Opens a viewer on the DMX data stored in dmxInput for _SelectedPanelId. A message is
        /// shown instead when that panel has no entry.
        /// </summary>
        private void viewDmxBut_Click(object sender, EventArgs e)
        {
            DmxView dmxView = new DmxView();

            if(dmxInput.ContainsKey(_SelectedPanelId) )
            {
                dmxView.UniverseData = dmxInput[_SelectedPanelId];
                dmxView.Show();
            }
            else
                MessageBox.Show("No DMX available or you need to select a DMX Panel", "View Dmx");
        }

        /// <summary>
        /// The strobe buttons send 0, 1 and 2 respectively to the selected panel only.
        /// </summary>
        private void ScreenStrobeOffBut_Click(object sender, EventArgs e)
        {
            _ScreenPanelEndpoint.SetStrobe(_SelectedPanelId, 0);
        }

        private void ScreenStrobeFlashBut_Click(object sender, EventArgs e)
        {
            _ScreenPanelEndpoint.SetStrobe(_SelectedPanelId, 1);
        }

        private void ScreenStrobePulseBut_Click(object sender, EventArgs e)
        {
            _ScreenPanelEndpoint.SetStrobe(_SelectedPanelId, 2);
        }

        /// <summary>
        /// Shows the full text of the selected entry when it is a string.
        /// </summary>
        private void MsgList_DoubleClick(object sender, EventArgs e)
        {
            if (MsgList.SelectedItem is string)
            {
                MessageBox.Show((String)MsgList.SelectedItem, "Status Message", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Clearing the text raises TextChanged, which redraws the unfiltered list.
        /// </summary>
        private void button11_Click_2(object sender, EventArgs e)
        {
            statusFilterTxt.Text = "";
        }



        private void statusFilterTxt_TextChanged(object sender, EventArgs e)
        {
            UpdateStatusMessages();
        }

        /// <summary>
        /// Rebuilds MsgList from statusMessages on every call. An empty filter shows everything;
        /// otherwise only messages containing the filter text are kept. String.Contains is
        /// case-sensitive, so the filter "Panel" keeps "Panel reset" but drops "panel reset".
        /// </summary>
        private void UpdateStatusMessages()
        {
            List<string> items;

            if (statusFilterTxt.Text == "")
            {
                items = statusMessages;
            }
            else
            {
                items = statusMessages.FindAll(FilterMessages);
            }
            MsgList.Items.Clear();
            MsgList.Items.AddRange((Object[])items.ToArray());
        }

        private bool FilterMessages(string item)
        {
            return item.Contains(statusFilterTxt.Text);
        }

        private void openLogMnu_Click(object sender, EventArgs e)
        {
            // Shows the log selection dialog modally.
            SelectLogDialog selectDlg = new SelectLogDialog();

                selectDlg.ShowDialog();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // components holds the designer-created components. It is disposed only on an explicit
            // dispose, before the base form releases its own resources.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
