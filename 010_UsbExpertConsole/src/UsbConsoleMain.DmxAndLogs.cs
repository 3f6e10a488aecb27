/*
 * Drives the console form's test-bench, DMX, screen, boot-mode, firmware and log-replay controls
 * by passing user actions to the hub, DMX, screen and boot services. DMX output writes one level
 * across the start-to-end channel range of each checked port. It is sent once from the level
 * fader, or repeatedly from a dedicated test thread that alternates or ramps the level until the
 * selected test changes. Opening a log clears the panel, key and status views, then a
 * BackgroundWorker reads items while reader events are marshalled to the UI thread to fill them.
 * Boot-mode and firmware requests are handed to worker, and CheckAutoUpdate queues panels whose
 * software the catalogue reports as older.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.Remoting;
using Weltezo.Branolia.UsbExpert;
using Weltezo.UsbExpert;
using Weltezo.General.ExceptionHandling;
using System.Collections;
using Weltezo.Branolia.UsbExpert.Dmx;
using System.IO;
using Weltezo.General.Utilities;

namespace UsbExpertConsole
{
    public partial class UsbConsoleMain : Form
    {
        /// <summary>
        /// Replaces every column of Grid with eleven read-only, auto-sorting text columns bound by
        /// DataPropertyName, so the bound rows must expose properties named StepNumber through
        /// TimeStamp for the cells to fill; Grid is never reassigned, so the ref only passes the
        /// same reference.
        /// </summary>
        private void ResultsGrdStyle(ref DataGridView Grid)
        {
            // Clearing first keeps repeated calls from appending a second set of columns.
            Grid.Columns.Clear();

            {
                DataGridViewTextBoxColumn withBlock = new DataGridViewTextBoxColumn();
                withBlock.DataPropertyName = "StepNumber";
                withBlock.HeaderText = "Step";
                withBlock.Width = 40;
                withBlock.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                withBlock.ReadOnly = true;
                withBlock.SortMode = DataGridViewColumnSortMode.Automatic;
                Grid.Columns.Add(withBlock);

                withBlock = new DataGridViewTextBoxColumn();
                withBlock.DataPropertyName = "State";
                withBlock.HeaderText = "State";
                withBlock.Width = 70;
                withBlock.ReadOnly = true;
                withBlock.SortMode = DataGridViewColumnSortMode.Automatic;
                Grid.Columns.Add(withBlock);

                withBlock = new DataGridViewTextBoxColumn();
                withBlock.DataPropertyName = "PanelId";
                withBlock.HeaderText = "Panel";
                withBlock.Width = 40;
                withBlock.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                withBlock.ReadOnly = true;
                withBlock.SortMode = DataGridViewColumnSortMode.Automatic;
                Grid.Columns.Add(withBlock);

                withBlock = new DataGridViewTextBoxColumn();
                withBlock.DataPropertyName = "ItemId";
                withBlock.HeaderText = "Item";
                withBlock.Width = 40;
                withBlock.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                withBlock.ReadOnly = true;
                withBlock.SortMode = DataGridViewColumnSortMode.Automatic;
                Grid.Columns.Add(withBlock);

                withBlock = new DataGridViewTextBoxColumn();
                withBlock.DataPropertyName = "ItemName";
                withBlock.HeaderText = "Item Name";
                withBlock.Width = 100;
                withBlock.ReadOnly = true;
                withBlock.SortMode = DataGridViewColumnSortMode.Automatic;
                Grid.Columns.Add(withBlock);

                withBlock = new DataGridViewTextBoxColumn();
                withBlock.DataPropertyName = "Value";
                withBlock.HeaderText = "Value";
                withBlock.Width = 40;
                withBlock.ReadOnly = true;
                withBlock.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                withBlock.SortMode = DataGridViewColumnSortMode.Automatic;
                Grid.Columns.Add(withBlock);

                withBlock = new DataGridViewTextBoxColumn();
                withBlock.DataPropertyName = "Result";
                withBlock.HeaderText = "Result";
                withBlock.Width = 80;
                withBlock.ReadOnly = true;
                withBlock.SortMode = DataGridViewColumnSortMode.Automatic;
                Grid.Columns.Add(withBlock);

                withBlock = new DataGridViewTextBoxColumn();
                withBlock.DataPropertyName = "StartTime";
                withBlock.HeaderText = "Start";
                withBlock.Width = 60;
                withBlock.ReadOnly = true;
                withBlock.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                withBlock.SortMode = DataGridViewColumnSortMode.Automatic;
                Grid.Columns.Add(withBlock);

                withBlock = new DataGridViewTextBoxColumn();
                withBlock.DataPropertyName = "EndTime";
                withBlock.HeaderText = "End";
                withBlock.Width = 60;
                withBlock.ReadOnly = true;
                withBlock.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                withBlock.SortMode = DataGridViewColumnSortMode.Automatic;
                Grid.Columns.Add(withBlock);

                withBlock = new DataGridViewTextBoxColumn();
                withBlock.DataPropertyName = "Duration";
                withBlock.HeaderText = "Duration";
                withBlock.Width = 60;
                withBlock.ReadOnly = true;
                withBlock.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                withBlock.SortMode = DataGridViewColumnSortMode.Automatic;
                Grid.Columns.Add(withBlock);

                withBlock = new DataGridViewTextBoxColumn();
                withBlock.DataPropertyName = "TimeStamp";
                withBlock.HeaderText = "Time Stamp";
                withBlock.Width = 90;
                withBlock.ReadOnly = true;
                withBlock.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                withBlock.SortMode = DataGridViewColumnSortMode.Automatic;
                Grid.Columns.Add(withBlock);
            }

        }
        /// <summary>
        /// Invoke runs NewStep on the thread that owns the form and blocks the caller until it
        /// finishes, so the progress bar is only touched from that thread.
        /// </summary>
        public void TestBench_NewStep(object sender, EventArgs e)
        {
            this.Invoke(new EventHandler(NewStep));
        }
        private void NewStep(object sender, EventArgs e)
        {
            // The progress bar tracks the bench's current step number directly, one unit per step.
            TestProgress.Value = _TestBench.StepNumber;
        }
        /// <summary>
        /// After pausing, Run can resume and Stop stays available, while Pause is disabled.
        /// </summary>
        private void PauseBut_Click(object sender, EventArgs e)
        {
            _TestBench.Pause();
            RunBut.Enabled = true;
            PauseBut.Enabled = false;
            StopBut.Enabled = true;
        }
        /// <summary>
        /// Stopping leaves only Run enabled.
        /// </summary>
        private void StopBut_Click(object sender, EventArgs e)
        {
            _TestBench.Stop();
            RunBut.Enabled = true;
            PauseBut.Enabled = false;
            StopBut.Enabled = false;
        }
        private void UsbConsoleMain_Load(object sender, EventArgs e)
        {
            bool createdAsFirst;

            // A named mutex in the Local namespace is shared by every instance in the same
            // session; createdAsFirst is false when another instance already created it, and the
            // form then asks to close. Keeping the mutex in _singleInstance holds the name for as
            // long as the form keeps that reference.
            _singleInstance = new Mutex(false, @"Local\UsbExpertConsole", out createdAsFirst);

            if (!createdAsFirst)
            {
                Close();
            }

            // Created with only a callback, the threading timer does not fire until Change gives
            // it a due time.
            dmxTestTimer = new System.Threading.Timer(this.DmxTestTimer_Tick);
            LoadTriggerSettings();
            UpdateMotorFaders();
        }
        private void SaveBut_Click(object sender, EventArgs e)
        {
            if (SaveTestFileDlg.ShowDialog() == DialogResult.OK)
            {
                _TestBench.SaveResults(SaveTestFileDlg.FileName);
            }
        }
        private void ScreenRefreshUD_ValueChanged(object sender, EventArgs e)
        {
            // The up-down value is used as the timer interval in milliseconds.
            ScreenTimer.Interval = (int)ScreenRefreshUD.Value;
        }
        /// <summary>
        /// Sends the fader level to every checked port and mirrors it in the text box.
        /// </summary>
        private void DmxLevelFdr_Scroll(object sender, EventArgs e)
        {
            SetDmxRange(DmxLevelFdr.Value);
            DmxLevelTxt.Text = DmxLevelFdr.Value.ToString();
        }
        private void SetDmxRange(int value)
        {
            SetDmxRange(CheckedDmxPorts(true), value);
        }
        /// <summary>
        /// Fills a buffer with the same byte for each channel from DmxStartUD to DmxEndUD
        /// inclusive, and for each port sends it from the start channel and then calls PulseDmx.
        /// For example, start 1, end 4 and Value 128 give four bytes of 128 sent from channel 1.
        /// Nothing is sent when dmxService or SelectedDmxPanel is null, and each send uses the
        /// port's own PanelId.
        /// </summary>
        private void SetDmxRange(IEnumerable<DmxPortInformation> ports, int Value)
        {
            if (dmxService != null)
            {
                int start = (int)DmxStartUD.Value;

                byte[] data = new byte[(int)(DmxEndUD.Value - start + 1)];

                for (int n = 0; n <= (int)DmxEndUD.Value - start; n++)
                {
                    // Value is narrowed to a byte; the test loop keeps it within 0 to 255.
                    data[n] = (byte)Value;
                }

                if (SelectedDmxPanel != null)
                {
                    foreach (DmxPortInformation port in ports)
                    {


                        dmxService.SendDmx(port.PanelId, port.ItemId, start, data);
                        dmxService.PulseDmx(port.PanelId, port.ItemId, Guid.Empty);
                    }
                }
            }
        }
        private void DmxTestSpeedUD_ValueChanged(object sender, EventArgs e)
        {
            // Halts the threading timer; a running test keeps the interval it read when it
            // started, so a new speed applies from the next StartDmxTest.
            dmxTestTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }
        /// <summary>
        /// Pressing the button of the test already running sets None, which the loop's default
        /// branch sees and ends on. Otherwise the level restarts at 0 and a new test thread
        /// replaces the old one, which leaves its loop at its next check.
        /// </summary>
        private void DmxOnOffBut_Click(object sender, System.EventArgs e)
        {

            if (CurrentDmxTest == DmxTest.OnOff)
            {
                CurrentDmxTest = DmxTest.None;
                return;
            }

            CurrentDmxTest = DmxTest.OnOff;

            DmxTestLevel = 0;

            StartDmxTest();
        }

        /// <summary>
        /// Same toggle as the on/off button, for the fade test.
        /// </summary>
        private void DmxFadeBut_Click(object sender, System.EventArgs e)
        {
            if (CurrentDmxTest == DmxTest.Fade)
            {
                CurrentDmxTest = DmxTest.None;
                return;
            }

            CurrentDmxTest = DmxTest.Fade;

            DmxTestLevel = 0;

            StartDmxTest();
        }

        /// <summary>
        /// Volatile so each pass of a running loop reads the latest value; only the thread stored
        /// here keeps looping, and a replaced thread stops.
        /// </summary>
        private volatile Thread dmxTestThread;

        void StartDmxTest()
        {
            // Ports and interval are captured once, so later changes to the checkboxes or speed do
            // not affect a running test.
            testPorts = CheckedDmxPorts(true);
            dmxTestInterval = TimeSpan.FromMilliseconds((int)DmxTestSpeedUD.Value);

            // A background thread does not keep the process alive after the form closes; it runs
            // at the highest priority.
            dmxTestThread = new Thread(new ThreadStart(DmxTestTimer_Tick)) { Priority = ThreadPriority.Highest, IsBackground = true };
            dmxTestThread.Start();
        }

        /// <summary>
        /// Matches the TimerCallback signature so the threading timer created in
        /// UsbConsoleMain_Load can call the loop.
        /// </summary>
        void DmxTestTimer_Tick(object state)
        {
            DmxTestTimer_Tick();
        }
        /// <summary>
        /// Loops until CurrentDmxTest is neither OnOff nor Fade, then stops the threading timer and
        /// returns. A thread that is no longer the current test thread also returns.
        /// </summary>
        void DmxTestTimer_Tick()
        {
            // Each pass checks that this thread is still the current test thread, so starting a
            // new test retires the old loop after its current sleep.
            while (Thread.CurrentThread == dmxTestThread)
            {
                // Timing each pass from here lets the sleep below subtract the send time.
                this.processingDelay.Restart();

                switch (this.CurrentDmxTest)
                {
                    case DmxTest.OnOff:
                        // On/off alternates between 0 and 255 on each pass, starting at 255
                        // because the buttons reset the level to 0.
                        if (DmxTestLevel == 0)
                        {
                            DmxTestLevel = 255;
                        }
                        else
                        {
                            DmxTestLevel = 0;
                        }

                        SetDmxRange(testPorts, DmxTestLevel);

                        break;

                    case DmxTest.Fade:
                        // Fade steps the level up by 1 per pass and wraps from 255 back to 0, so
                        // with a 40 ms interval a full ramp takes 256 passes, about 10.2 seconds.
                        DmxTestLevel += 1;

                        if (DmxTestLevel > 255)
                            DmxTestLevel = 0;

                        SetDmxRange(testPorts, DmxTestLevel);

                        break;

                    default:
                        this.dmxTestTimer.Change(-1, -1);
                        return;
                }

                // The time spent sending is subtracted from the sleep, so each pass starts one
                // interval after the last. For example, a 40 ms interval with a 15 ms send sleeps
                // 25 ms; a send longer than the interval does not sleep.
                this.processingDelay.Stop();

                Thread.Sleep(this.processingDelay.Elapsed < this.dmxTestInterval ? this.dmxTestInterval - this.processingDelay.Elapsed : TimeSpan.Zero);
            }
        }

        /// <summary>
        /// Empties the stored status messages and redraws the status display.
        /// </summary>
        private void button11_Click_1(object sender, EventArgs e)
        {
            statusMessages.Clear();
            UpdateStatusMessages();
        }

        private void RefreshBut_Click(object sender, EventArgs e)
        {
            RefreshAllPanels();
        }

        private void ResetBut_Click(object sender, EventArgs e)
        {
            // Does nothing when the hub is not connected; otherwise every panel the hub reports is
            // reset by its DeviceId.
            if (!hubService.Connected)
                return;

            foreach (PanelInformation panel in hubService.GetPanels())
                hubService.ResetPanel(panel.DeviceId);
        }

        /// <summary>
        /// SelectedIndex is -1 when nothing is selected, so this falls back to screen 0.
        /// </summary>
        public int SelectedScreenId
        {
            get { return Math.Max(screenSelect.SelectedIndex, 0); }
        }

        /// <summary>
        /// Slider positions are divided by 1000 into a fraction, so 500 sends 0.5, for the selected
        /// panel and screen.
        /// </summary>
        private void BrightnessSlider_Scroll(object sender, EventArgs e)
        {
            screenService.Brightness(new PanelItemLevel(_SelectedPanelId, this.SelectedScreenId, BrightnessSlider.Value / 1000f));
        }

        private void ContrastSlider_Scroll(object sender, EventArgs e)
        {
            screenService.Contrast(new PanelItemLevel(_SelectedPanelId, this.SelectedScreenId, ContrastSlider.Value / 1000f));
        }

        /// <summary>
        /// Unlike brightness and contrast, lamp intensity always targets item 0 of the selected
        /// panel, not the selected screen.
        /// </summary>
        private void LampSlider_Scroll(object sender, EventArgs e)
        {
            screenService.LampIntensity(new PanelItemLevel(_SelectedPanelId, 0, LampSlider.Value / 1000f));
        }

        private void groupBox10_Enter(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// For each checked port, calls SetPortStateTx on the selected DMX panel with 255 as the
        /// third argument; the Rx button makes the same call with 0, and both then reload the port
        /// list.
        /// </summary>
        private void DmxTxStateBut_Click(object sender, EventArgs e)
        {
            if (dmxService != null && SelectedDmxPanel != null)
            {

                foreach (DmxPortInformation port in CheckedDmxPorts(true))
                {
                    dmxService.SetPortStateTx(SelectedDmxPanel.PanelId, port.ItemId, 255, 512, 0);
                }

                RefreshDmxPorts();
            }
        }

        private void DmxRxStateBut_Click(object sender, EventArgs e)
        {
            if (dmxService != null && SelectedDmxPanel != null)
            {
                foreach (DmxPortInformation port in CheckedDmxPorts(true))
                    dmxService.SetPortStateTx(SelectedDmxPanel.PanelId, port.ItemId, 0, 512, 0);

                RefreshDmxPorts();
            }
        }

        private void DmxParamsBreakNum_ValueChanged(object sender, EventArgs e)
        {
            UpdateDmxParamsCaption();
        }
        /// <summary>
        /// Shows both up-down values as whole numbers, for example "Break = 100 us, MAB = 20 us".
        /// </summary>
        void UpdateDmxParamsCaption()
        {
            int bn = (int)DmxParamsBreakNum.Value;
            int mn = (int)DmxParamsMABNum.Value;
            DmxParamsLbl.Text = string.Format("Break = {0:D} us, MAB = {1:D} us", bn, mn);
        }

        private void DmxParamsMABNum_ValueChanged(object sender, EventArgs e)
        {
            UpdateDmxParamsCaption();
        }

        /// <summary>
        /// Applies break length, mark-after-break length and the extra-stop-bit flag (1 when
        /// StopBitChk is checked, else 0) to each checked port. This is done on every hub panel
        /// whose entry in _SelectedPanels is true; panels missing from that dictionary are skipped.
        /// The up-down values are narrowed to short.
        /// </summary>
        private void DmxParamsSetBut_Click(object sender, EventArgs e)
        {
            if (dmxService != null)
            {
                foreach (PanelInformation panel in hubService.GetPanels())
                {
                    bool selected;
                    if (_SelectedPanels.TryGetValue(panel.PanelId, out selected) && selected)
                    {
                        foreach (DmxPortInformation port in CheckedDmxPorts(true))
                        {
                            dmxService.SetBreakLength(panel.PanelId, port.ItemId, (short)DmxParamsBreakNum.Value);
                            dmxService.SetMarkAfterBreakLength(panel.PanelId, port.ItemId, (short)DmxParamsMABNum.Value);

                            if (StopBitChk.Checked)
                            {
                                dmxService.SetExtraStopBit(panel.PanelId, port.ItemId, (short)1);
                            }
                            else
                            {
                                dmxService.SetExtraStopBit(panel.PanelId, port.ItemId, 0);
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
        /// With no list selection, every panel the hub reports is used; otherwise only the selected
        /// items are used, and each Tag must hold a PanelInformation.
        /// </summary>
        private void EnterBootBut_Click(object sender, System.EventArgs e)
        {

            List<PanelInformation> panelsToEnterBoot = new List<PanelInformation>();

            if (this.connectedPanelList.SelectedItems.Count == 0) panelsToEnterBoot = hubService.GetPanels();

            foreach (ListViewItem item in connectedPanelList.SelectedItems)
            {
                panelsToEnterBoot.Add((PanelInformation)item.Tag);
            }

            // The collected list is passed to EnterBoot through worker.
            worker.Invoke(new EnterBootHandler(EnterBoot), panelsToEnterBoot);

        }

        /// <summary>
        /// Sends the boot-mode request panel by panel, 200 ms apart, and only while the hub is
        /// connected. A RemotingException stops the remaining panels, is logged as an error and is
        /// reported in a message box.
        /// </summary>
        private void EnterBoot(List<PanelInformation> panelsToEnterBoot)
        {
            try
            {
                if (hubService.Connected)
                {
                    foreach (PanelInformation panel in panelsToEnterBoot)
                    {
                        hubService.EnterBootMode(panel.DeviceId);
                        Thread.Sleep(200);
                    }
                }
            }
            catch (RemotingException rex)
            {
                ExceptionManager.LogException(rex, TraceEventType.Error);
                MessageBox.Show("A connection error has prevented boot mode being entered correctly. Please try again, a panel reset might be required.", "Enter Boot Mode", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }

        }

        private void ExitBootBut_Click(object sender, System.EventArgs e)
        {
            worker.Invoke(new ExitBootHandler(ExitBootOnAllPanels));
        }

        /// <summary>
        /// Unlike EnterBoot, this ignores the selection and targets every panel the hub reports;
        /// errors are handled the same way.
        /// </summary>
        private void ExitBootOnAllPanels()
        {
            try
            {
                if (hubService.Connected)
                {
                    foreach (PanelInformation panel in hubService.GetPanels())
                    {
                        hubService.ExitBootMode(panel.DeviceId);
                    }
                }
            }
            catch (RemotingException rex)
            {
                ExceptionManager.LogException(rex, TraceEventType.Error);
                MessageBox.Show("A connection error has prevented boot mode being exited correctly. Please try again, a panel reset might be required.", "Exit Boot Mode", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }

        }

        /// <summary>
        /// Only records the chosen file in the label and resets the status text; ProgramBut_Click
        /// shows its own dialog and uses the file chosen there.
        /// </summary>
        private void browseProgramBut_Click(object sender, System.EventArgs e)
        {
            if (openHexFileDlg.ShowDialog() == DialogResult.OK)
            {
                hexFileLbl.Text = openHexFileDlg.FileName;
                ProgramStatusLbl.Text = "Ready";
            }
        }
        /// <summary>
        /// Assigns the up-down index to the selected boot panel only when it differs from the
        /// current index and the boot service is connected. An unchanged index shows a prompt, and
        /// a disconnected service does nothing.
        /// </summary>
        private void PanelIndexApplyBut_Click(object sender, System.EventArgs e)
        {
            if (SelectedBootPanel != null)
            {
                int index = (int)NewPanelIndexUd.Value;

                if (SelectedBootPanel.Index != index)
                {
                    if (bootService.Connected)
                    {
                        bootService.AssignPanelIndex(SelectedBootPanel.DeviceId, index);
                    }

                }
                else
                {
                    MessageBox.Show("You must specify an index to set the panel to?", "USB Expert Console", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            else
            {
                MessageBox.Show("Please select a panel to set the index for?", "USB Expert Console", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        private void OnlineMnu_Click(object sender, System.EventArgs e)
        {
            Online = !Online;
        }
        private void OpenMnu_Click(object sender, System.EventArgs e)
        {
            // Points the dialog at a Weltezo\UsbExpertService folder under the common application
            // data directory when that folder exists; otherwise the dialog's own start folder is
            // used.
            string defaultLogLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Weltezo", "UsbExpertService");

            if (Directory.Exists(defaultLogLocation))
            {
                OpenLogDialog.InitialDirectory = defaultLogLocation;
            }

            // With RestoreDirectory false, the process current directory stays wherever the user
            // browsed to.
            OpenLogDialog.RestoreDirectory = false;

            if (OpenLogDialog.ShowDialog() == DialogResult.OK)
            {
                OpenLog(OpenLogDialog.FileName);
            }
        }

        /// <summary>
        /// The reader is opened before the views are touched, so an IOException from Open leaves
        /// them as they were. Live mode is then turned off, the views are cleared, reader handlers
        /// are attached and both limits are reset to 0, all before RunWorkerAsync starts reading.
        /// </summary>
        private void OpenLog(string filename)
        {
            try
            {
                logReader = new BinaryLogReader();
                logReader.Open(filename);
                this.Online = false;
                logOpen = true;
                CloseLog();
                logReader.KeyPressRead += logReader_KeyPressRead;
                logReader.StatusMessageRead += logReader_StatusMessageRead;
                logReader.FaderRead += logReader_FaderRead;
                panelEventLimit = 0;
                _statusListLimit = 0;
                this.logProgressDlg = new LoadLogDialog();
                logProgressDlg.LoadCanceled += logProgressDlg_LoadCanceled;
                // The dialog shows only the file name, not its folder.
                logProgressDlg.LogFile = new FileInfo(filename).Name;
                logProgressDlg.Show();
                // A new worker is created for each log; cancellation comes from the dialog's
                // LoadCanceled event.
                loadLogWorker = new BackgroundWorker();
                loadLogWorker.DoWork += loadLogWorker_DoWork;
                loadLogWorker.ProgressChanged += loadLogWorker_ProgressChanged;
                loadLogWorker.RunWorkerCompleted += loadLogWorker_RunWorkerCompleted;
                loadLogWorker.WorkerReportsProgress = true;
                loadLogWorker.WorkerSupportsCancellation = true;
                loadLogWorker.RunWorkerAsync();
            }
            catch (System.IO.IOException ioex)
            {
                MessageBox.Show(ioex.Message, "USB Expert Console", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Removes the panel and passes a copied list of the remaining log panels to
        /// UpdatePanelList through BeginInvoke, so the UI thread gets a snapshot and the caller
        /// does not wait.
        /// </summary>
        void logReader_PanelDisconnected(object sender, PanelInformation eventArgs)
        {
            this.connectedLogPanels.Remove(eventArgs.PanelId);

            this.BeginInvoke(new UpdatePanelListHandler(UpdatePanelList), new List<PanelInformation>(this.connectedLogPanels.Values), false);
        }

        /// <summary>
        /// A panel arriving again with the same PanelId overwrites its earlier entry instead of
        /// adding a second one.
        /// </summary>
        void logReader_PanelConnected(object sender, PanelInformation eventArgs)
        {
            this.connectedLogPanels[eventArgs.PanelId] = eventArgs;

            this.BeginInvoke(new UpdatePanelListHandler(UpdatePanelList), new List<PanelInformation>(this.connectedLogPanels.Values), false);
        }
        void logProgressDlg_LoadCanceled(object sender, EventArgs e)
        {
            loadLogWorker.CancelAsync();
        }
        /// <summary>
        /// Runs after reading ends, fails or is canceled. A cancel leaves Error null, so the dialog
        /// closes as it does on success. In every case the reader handlers are detached and the
        /// reader is closed.
        /// </summary>
        void loadLogWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                MessageBox.Show("The following error occurred while trying to read the log file: " + e.Error.Message, "USB Expert Console", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else
            {
                logProgressDlg.Close();
            }

            logReader.KeyPressRead -= logReader_KeyPressRead;
            logReader.FaderRead -= logReader_FaderRead;
            logReader.StatusMessageRead -= logReader_StatusMessageRead;
            logReader.KeyPressRead -= logReader_PlayKeyPress;
            logReader.Close();
        }
        void loadLogWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Runs on the thread that started the worker, here the UI thread via OpenLog, so the
            // dialog controls can be set directly.
            logProgressDlg.Date = logReader.CurrentLogTime.ToLongDateString();
            logProgressDlg.Time = logReader.CurrentLogTime.ToLongTimeString();
            logProgressDlg.Progress = e.ProgressPercentage;
        }


        /// <summary>
        /// ReadItem is evaluated before the cancel flag, so one more item is read after a cancel is
        /// requested, and the loop ends when ReadItem returns false. Progress is scaled by 100,
        /// truncated and clamped, so 0.437 reports 43 and anything above 1 reports 100.
        /// </summary>
        void loadLogWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            while (logReader.ReadItem()  &&  !loadLogWorker.CancellationPending)
            {
                loadLogWorker.ReportProgress(Math.Min((int)(logReader.Progress * 100), 100));
            }
        }

        /// <summary>
        /// Reader events arrive on the worker thread; Invoke reruns the handler on the UI thread
        /// and blocks reading until it returns. Each fader becomes one key-list line with the log
        /// time, PanelId, Fader and Value, added only while FadersFilterChk is checked.
        /// </summary>
        void logReader_FaderRead(List<FaderValue> faderLevels)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new PanelItemsEventHandler<FaderValue>(logReader_FaderRead), faderLevels);
                return;
            }

            if (FadersFilterChk.Checked)
            {
                foreach (FaderValue fader in faderLevels)
                {
                    KeyListAdd(new PanelEventData(fader,
                                                  logReader.CurrentLogTime.ToLongTimeString()
                                                  + " PanelId: "
                                                  + fader.PanelId
                                                  + " Fader: "
                                                  + fader.ItemId
                                                  + " Value: "
                                                  + fader.Value));
                }
            }
        }

        /// <summary>
        /// Same path as faders, gated by KeysFilterChk, with the item id shown as KeyCode and the
        /// value as KeyState.
        /// </summary>
        void logReader_KeyPressRead(List<KeyValue> keyPresses)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new PanelItemsEventHandler<KeyValue>(logReader_KeyPressRead), keyPresses);
                return;
            }

            if (KeysFilterChk.Checked)
            {
                foreach (KeyValue key in keyPresses)
                {
                    KeyListAdd(new PanelEventData(key,
                                                  logReader.CurrentLogTime.ToLongTimeString()
                                                  + " PanelId: "
                                                  + key.PanelId
                                                  + " KeyCode: "
                                                  + key.ItemId
                                                  + " KeyState: "
                                                  + key.Value));
                }
            }
        }

        /// <summary>
        /// Status messages are not filtered; each one is prefixed with the log time and added to
        /// the status list.
        /// </summary>
        void logReader_StatusMessageRead(PanelStatus status)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new PanelItemEventHandler<PanelStatus>(logReader_StatusMessageRead), status);
                return;
            }

            string dateRead = logReader.CurrentLogTime.ToLongTimeString();

            string message = dateRead + " " + status.Message;

            AddStatus(new PanelEventData(message));
        }

        /// <summary>
        /// Clears the panel list, key list, status messages and the log panel dictionary; it does
        /// not close the reader.
        /// </summary>
        private void CloseLog()
        {
            this.connectedPanelList.Items.Clear();
            this.KeyList.Items.Clear();

            statusMessages.Clear();
            UpdateStatusMessages();

            this.connectedLogPanels.Clear();
        }

        private void closeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            CloseLog();
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Close();
        }


        /// <summary>
        /// The setter refreshes the program status display only when the value actually changes, so
        /// assigning the same status again does nothing.
        /// </summary>
        FirmwareUpdate FirmwareUpdateStatus
        {
            get
            {
                return firmwareUpdateStatus;
            }
            set
            {
                if (firmwareUpdateStatus != value)
                {
                    firmwareUpdateStatus = value;
                    UpdateProgramStatus();
                }
            }
        }
        /// <summary>
        /// Same change-only refresh, for the progress display.
        /// </summary>
        public int FirmwareUpdateProgress
        {
            get
            {
                return firmwareUpdateProgress;
            }
            set
            {
                if (firmwareUpdateProgress != value)
                {
                    firmwareUpdateProgress = value;
                    UpdateProgramProgress();
                }
            }
        }

        public string FirmwareUpdateMessage { get; set; }

        /// <summary>
        /// Holds the panel last auto-updated; CheckAutoUpdate skips any panel with the same
        /// ProductId and Index.
        /// </summary>
        public PanelInformation AutoUpdatePanel
        {
            get
            {
                return autoUpdatePanel;
            }
            set
            {
                autoUpdatePanel = value;
            }
        }

        /// <summary>
        /// Requires a boot panel before showing the file dialog. A canceled dialog sends nothing;
        /// otherwise the panel and file name go to UpdateSoftware through worker.
        /// </summary>
        private void ProgramBut_Click(object sender, EventArgs e)
        {
            if (SelectedBootPanel != null)
            {
                if (openHexFileDlg.ShowDialog() != DialogResult.OK)
                {
                    return;
                }

                worker.Invoke(new UpdateSoftwareHandler(UpdateSoftware), SelectedBootPanel, openHexFileDlg.FileName);

            }
            else
            {
                MessageBox.Show("Please select a panel to update the software on?", "Update Panel Software", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void AutoUpdateBut_Click(object sender, EventArgs e)
        {
            RunAutoUpdate();
        }

        /// <summary>
        /// Queues the panel as a checked entry when the catalogue reports its software as older,
        /// and leaves other results alone. An Unknown result is thrown, caught below and logged as
        /// a warning, so the group's enabled state is not recalculated in that case.
        /// </summary>
        private void CheckAutoUpdate(PanelInformation item)
        {
            try
            {
                if (this.AutoUpdatePanel != null  &&  item.ProductId == this.AutoUpdatePanel.ProductId  &&  item.Index == this.AutoUpdatePanel.Index)
                {
                    // We have just updated this panel -- don't need to do so again!
                    return;
                }

                // The type passed keeps only the upper four bits of PanelId, so 0x37 becomes 0x30.
                var updateAge = _panelSoftware.CheckVersion(item.ProductId, item.PanelId & 0xf0, item.SoftwareVersion);

                switch (updateAge)
                {
                    case PanelSoftwareCatalogue.Age.Older:
                        this.panelUpdateLst.Items.Add(item, true);
                        break;
                    case PanelSoftwareCatalogue.Age.Unknown:
                        throw new ApplicationException(string.Format("Failed to check software version of panel: PID {0}, Type {1}, Current version: \"{2}\"", item.ProductId, item.PanelId & 0xf0, item.SoftwareVersion));
                    default:
                        break;
                }

                // The auto-update controls are enabled only while at least one panel is queued.
                this.autoUpdateGroup.Enabled = this.panelUpdateLst.Items.Count > 0;
            }
            catch (Exception ex)
            {
                ExceptionManager.LogException(ex, TraceEventType.Warning);
            }
        }
    }
}
