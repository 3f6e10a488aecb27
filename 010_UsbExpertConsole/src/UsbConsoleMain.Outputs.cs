namespace UsbExpertConsole
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Windows.Forms;
    using Weltezo.Branolia.UsbExpert;
    using Weltezo.Branolia.UsbExpert.Audio;
    using Weltezo.Branolia.UsbExpert.Dmx;
    using Weltezo.Branolia.UsbExpert.Edid;
    using Weltezo.Branolia.UsbExpert.Ups;
    using Weltezo.UsbExpert;
    using UsbExpertConsole.Test;
    /// <summary>
    /// USB Expert Console.
    /// </summary>
    public partial class UsbConsoleMain : Form
    {
        /// <summary>
        /// LED test range start value changed event handler.
        /// </summary>
        /// <param name="sender">
        /// Sending object.
        /// </param>
        /// <param name="e">
        /// Event args.
        /// </param>
        private void LedTestStart_ValueChanged(object sender, EventArgs e)
        {
            // Raising the start above the end drags the end up with it, so the range never
            // inverts. Setting the end fires its own handler, which then sees no conflict.
            if (this.LedTestStart.Value > this.LedTestEnd.Value)
            {
                this.LedTestEnd.Value = this.LedTestStart.Value;
            }
        }

        /// <summary>
        /// LED test range end value changed event handler.
        /// </summary>
        /// <param name="sender">
        /// Sending object.
        /// </param>
        /// <param name="e">
        /// Event args.
        /// </param>
        private void LedTestEnd_ValueChanged(object sender, EventArgs e)
        {
            // Lowering the end below the start drags the start down with it.
            if (this.LedTestEnd.Value < this.LedTestStart.Value)
            {
                this.LedTestStart.Value = this.LedTestEnd.Value;
            }
        }

        /// <summary>
        /// Set a range of LEDs to a given level on selected panels.
        /// </summary>
        /// <param name="startLed">
        /// First LED in range.
        /// </param>
        /// <param name="endLed">
        /// Last LED in range.
        /// </param>
        /// <param name="value">
        /// Level to set.
        /// </param>
        private void SetLedRangeLevel(int startLed, int endLed, int value)
        {
            if (this.ledService.Connected)
            {
                bool selected;
                List<LedValue> values = new List<LedValue>();
                foreach (PanelInformation panel in this.hubService.GetPanels())
                {
                    // A panel takes part only when it has an entry in _SelectedPanels and that
                    // entry is true. Panels missing from the dictionary are skipped.
                    if (this._SelectedPanels.TryGetValue(panel.PanelId, out selected) && selected)
                    {
                        for (int led = startLed; led <= endLed; led++)
                        {
                            values.Add(new LedValue(panel.PanelId, led, value));
                        }
                    }
                }

                // All selected panels go out in one batched call. When no panel is selected, an
                // empty list is still sent.
                this.ledService.LedLevel(values);
            }
        }

        /// <summary>
        /// Set a range of LEDs to a on or off on selected panels.
        /// </summary>
        /// <param name="startLed">
        /// First LED in range.
        /// </param>
        /// <param name="endLed">
        /// Last LED in range.
        /// </param>
        /// <param name="value">
        /// True or false LED state.
        /// </param>
        private void SetLedRangeBinary(int startLed, int endLed, bool value, bool halfBrightness)
        {
            if (this.ledService.Connected)
            {
                bool selected;
                List<LedValue> values = new List<LedValue>();
                foreach (PanelInformation panel in this.hubService.GetPanels())
                {
                    if (this._SelectedPanels.TryGetValue(panel.PanelId, out selected) && selected)
                    {
                        for (int led = startLed; led <= endLed; led++)
                        {
                            int state = 0;
                            if (value)
                            {
                                // On-states are 1 for full and 2 for half brightness, and off is
                                // 0.
                                state = halfBrightness ? 2 : 1;
                            }

                            values.Add(new LedValue(panel.PanelId, led, state));
                        }
                    }
                }

                this.ledService.LedOnOff(values);
            }
        }

        /// <summary>
        /// Set a range of LEDs to a given level and colour on selected panels.
        /// </summary>
        /// <param name="startLed">
        /// First LED in range.
        /// </param>
        /// <param name="endLed">
        /// Last LED in range.
        /// </param>
        /// <param name="level">
        /// Level to set.
        /// </param>
        /// <param name="value">
        /// Colour state.
        /// </param>
        private void SetLedRangeColour(int startLed, int endLed, byte level, Color value)
        {
            bool selected;
            // Each colour channel is scaled by level / 255. With level 128, a red of 200 becomes
            // (byte)(200 * 0.502) = 100, truncated rather than rounded.
            float lerp = (float)level / 255f;
            if (this.ledService.Connected)
            {
                List<LedColour> values = new List<LedColour>();
                foreach (PanelInformation panel in this.hubService.GetPanels())
                {
                    if (this._SelectedPanels.TryGetValue(panel.PanelId, out selected) && selected)
                    {
                        for (int led = startLed; led <= endLed; led++)
                        {
                            // The LED also receives the raw level alongside the pre-scaled RGB, so
                            // at level 0 every channel is 0 whatever colour was chosen.
                            values.Add(new LedColour(panel.PanelId, led, level, (byte)((float)value.R * lerp), (byte)((float)value.G * lerp), (byte)((float)value.B * lerp)));
                        }
                    }
                }

                this.ledService.LedColour(values);
            }
        }

        /// <summary>
        /// Colour selection dialog.
        /// </summary>
        /// <param name="sender">
        /// Sending object.
        /// </param>
        /// <param name="e">
        /// Event args.
        /// </param>
        private void ledColourSelect_Click(object sender, EventArgs e)
        {
            ColorDialog colourDialog = new ColorDialog();
            if (colourDialog.ShowDialog() == DialogResult.OK)
            {
                this.SetLedRangeColour((int)this.LedTestStart.Value, (int)this.LedTestEnd.Value, (byte)this.LedLevelTb.Value, colourDialog.Color);
                this.ledColourSwatch.BackColor = colourDialog.Color;
                this.ledColourSwatch.Text = colourDialog.Color.ToString();
            }
        }

        /// <summary>
        /// Gets or sets the LED solo steping index.
        /// </summary>
        /// <value>
        /// The current index of the LED solo steping.
        /// </value>
        public int LedSoloIndex
        {
            get
            {
                return this.ledSoloIndex;
            }

            set
            {
                if (this.ledSoloIndex != value)
                {
                    this.ledSoloIndex = value;
                    this.ledStepIndex.Text = value.ToString();
                }
            }
        }

        /// <summary>
        /// Step backwards through the LED Range.
        /// </summary>
        /// <param name="sender">
        /// Sending object.
        /// </param>
        /// <param name="e">
        /// Event args.
        /// </param>
        private void ledPrevious_Click(object sender, EventArgs e)
        {
            // When the index is 0 the click does nothing. Otherwise the step down is clamped to
            // the range start.
            if (this.LedSoloIndex > 0)
            {
                this.LedSoloIndex = Math.Max(this.LedSoloIndex - 1, (int)this.LedTestStart.Value);
                switch (this.SelectedLedType)
                {
                    case LedTypes.Level:
                        this.SoloLedLevel((int)this.LedTestStart.Value, (int)this.LedTestEnd.Value, this.ledSoloIndex);
                        break;
                    case LedTypes.Binary:
                        this.SoloLedRange((int)this.LedTestStart.Value, (int)this.LedTestEnd.Value, this.ledSoloIndex);
                        break;
                    case LedTypes.Colour:
                        this.SoloLedColour((int)this.LedTestStart.Value, (int)this.LedTestEnd.Value, this.ledSoloIndex, this.ledColourSwatch.BackColor);
                        break;
                }
            }
        }

        /// <summary>
        /// Step forwards through the LED Range.
        /// </summary>
        /// <param name="sender">
        /// Sending object.
        /// </param>
        /// <param name="e">
        /// Event args.
        /// </param>
        private void ledNext_Click(object sender, EventArgs e)
        {
            // The index is clamped to the range end, so repeated clicks stay on the last LED.
            this.LedSoloIndex = Math.Min(this.LedSoloIndex + 1, (int)this.LedTestEnd.Value);
            switch (this.SelectedLedType)
            {
                case LedTypes.Level:
                    this.SoloLedLevel((int)this.LedTestStart.Value, (int)this.LedTestEnd.Value, this.ledSoloIndex);
                    break;
                case LedTypes.Binary:
                    this.SoloLedRange((int)this.LedTestStart.Value, (int)this.LedTestEnd.Value, this.ledSoloIndex);
                    break;
                case LedTypes.Colour:
                    this.SoloLedColour((int)this.LedTestStart.Value, (int)this.LedTestEnd.Value, this.ledSoloIndex, this.ledColourSwatch.BackColor);
                    break;
            }
        }

        /// <summary>
        /// Reset solo stepping to start.
        /// </summary>
        /// <param name="sender">
        /// Sending object.
        /// </param>
        /// <param name="e">
        /// Event args.
        /// </param>
        private void ledStepIndex_DoubleClick(object sender, EventArgs e)
        {
            this.LedSoloIndex = (int)this.LedTestStart.Value;
            // The reset always uses the on/off solo, whatever LED type is selected.
            this.SoloLedRange((int)this.LedTestStart.Value, (int)this.LedTestEnd.Value, this.ledSoloIndex);
        }

        /// <summary>
        /// Solo set a range of LEDs to a given level on selected panels.
        /// </summary>
        /// <param name="startLed">
        /// First LED in range.
        /// </param>
        /// <param name="endLed">
        /// Last LED in range.
        /// </param>
        /// <param name="soloLed">
        /// LED to light.
        /// </param>
        private void SoloLedLevel(int startLed, int endLed, int soloLed)
        {
            if (this.ledService.Connected)
            {
                bool selected;
                foreach (PanelInformation panel in this.hubService.GetPanels())
                {
                    if (this._SelectedPanels.TryGetValue(panel.PanelId, out selected) && selected)
                    {
                        // Unlike the range setters, the solo methods send one batch per panel.
                        // Every LED in the range is sent, with all except the solo LED set to 0.
                        List<LedValue> values = new List<LedValue>();
                        for (int led = startLed; led <= endLed; led++)
                        {
                            values.Add(new LedValue(panel.PanelId, led, led == soloLed ? 255 : 0));
                        }

                        this.ledService.LedLevel(values);
                    }
                }
            }
        }

        /// <summary>
        /// Solo On/Off a range of LEDs to a given level on selected panels.
        /// </summary>
        /// <param name="startLed">
        /// First LED in range.
        /// </param>
        /// <param name="endLed">
        /// Last LED in range.
        /// </param>
        /// <param name="soloLed">
        /// LED to light.
        /// </param>
        private void SoloLedRange(int startLed, int endLed, int soloLed)
        {
            if (this.ledService.Connected)
            {
                bool selected;
                foreach (PanelInformation panel in this.hubService.GetPanels())
                {
                    if (this._SelectedPanels.TryGetValue(panel.PanelId, out selected) && selected)
                    {
                        List<LedValue> values = new List<LedValue>();
                        for (int led = startLed; led <= endLed; led++)
                        {
                            values.Add(new LedValue(panel.PanelId, led, led == soloLed ? 1 : 0));
                        }

                        this.ledService.LedOnOff(values);
                    }
                }
            }
        }

        /// <summary>
        /// Solo set a range of LEDs to a given colour on selected panels.
        /// </summary>
        /// <param name="startLed">
        /// First LED in range.
        /// </param>
        /// <param name="endLed">
        /// Last LED in range.
        /// </param>
        /// <param name="soloLed">
        /// LED to light.
        /// </param>
        /// <param name="colour">
        /// Colour to set.
        /// </param>
        private void SoloLedColour(int startLed, int endLed, int soloLed, Color colour)
        {
            if (this.ledService.Connected)
            {
                bool selected;
                foreach (PanelInformation panel in this.hubService.GetPanels())
                {
                    if (this._SelectedPanels.TryGetValue(panel.PanelId, out selected) && selected)
                    {
                        List<LedColour> values = new List<LedColour>();
                        for (int led = startLed; led <= endLed; led++)
                        {
                            // The solo LED gets the colour at full level 255 and every other LED
                            // gets black.
                            values.Add(new LedColour(panel.PanelId, led, 255, (byte)(led == soloLed ? colour.R : 0), (byte)(led == soloLed ? colour.G : 0), (byte)(led == soloLed ? colour.B : 0)));
                        }

                        this.ledService.LedColour(values);
                    }
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether Motor faders lock.
        /// </summary>
        public bool MotorFadersLocked
        {
            get { return this.lockFaderMovesChk.Checked; }
        }

        /// <summary>
        /// Update motor faders with new fader count.
        /// </summary>
        private void UpdateMotorFaders()
        {
            this.motorFaders.Clear();
            this.motorFaderPanel.Controls.Clear();
            // Faders are added from the highest number down with Dock Top. Each added control is
            // placed above the previous one, so fader 1 ends at the top. The motorFaders list is
            // therefore in descending order.
            for (int f = (int)this.motorFaderCount.Value - 1; f >= 0; f--)
            {
                MotorFader newFader = new MotorFader(f + 1);
                newFader.Dock = DockStyle.Top;
                newFader.BackColor = this.motorFaderPanel.BackColor;
                newFader.MotorFaderMoved += this.newFader_MotorFaderMoved;
                this.motorFaderPanel.Controls.Add(newFader);
                this.motorFaders.Add(newFader);
            }
        }

        /// <summary>
        /// Handle a motor faders moving event from the user.
        /// </summary>
        /// <param name="sender">
        /// Sending object.
        /// </param>
        /// <param name="e">
        /// Event arguments.
        /// </param>
        private void newFader_MotorFaderMoved(object sender, EventArgs e)
        {
            MotorFader fader = sender as MotorFader;
            if (fader != null)
            {
                this.MoveMotorFader(fader);
            }
        }

        /// <summary>
        /// Move motor faders. Linked faders move together.
        /// </summary>
        /// <param name="fader">
        /// Lead fader.
        /// </param>
        private void MoveMotorFader(MotorFader fader)
        {
            // Linked faders take the new level on screen even when moves are locked, so unlocking
            // later sends the matching positions.
            this.UpdateLinkedFaders(fader.Level);
            if (!this.MotorFadersLocked)
            {
                if (this.linkMotorFadersChk.Checked)
                {
                    this.MoveAllMotorFaders();
                }
                else
                {
                    List<MotorFader> movedFaders = new List<MotorFader>();
                    movedFaders.Add(fader);
                    this.MoveFaderRange(movedFaders);
                }
            }
        }

        /// <summary>
        /// Move all motor faders.
        /// </summary>
        private void MoveAllMotorFaders()
        {
            if (!this.MotorFadersLocked)
            {
                this.MoveFaderRange(this.motorFaders);
            }
        }

        /// <summary>
        /// Update all linked faders
        /// </summary>
        /// <param name="level">
        /// Fader level to match.
        /// </param>
        private void UpdateLinkedFaders(int level)
        {
            if (this.linkMotorFadersChk.Checked)
            {
                foreach (MotorFader fader in this.motorFaders)
                {
                    fader.Level = level;
                }
            }
        }

        /// <summary>
        /// Move a range of faders.
        /// </summary>
        /// <param name="faders">
        /// Faders to move.
        /// </param>
        private void MoveFaderRange(List<MotorFader> faders)
        {
            // This checks the LED service's connection even though the moves go through
            // panelService.
            if (this.ledService.Connected)
            {
                bool selected;
                List<FaderValue> values = new List<FaderValue>();
                foreach (PanelInformation panel in this.hubService.GetPanels())
                {
                    if (this._SelectedPanels.TryGetValue(panel.PanelId, out selected) && selected)
                    {
                        foreach (MotorFader fader in faders)
                        {
                            FaderValue newValue = new FaderValue(panel.PanelId, fader.ItemId, fader.Level);
                            // Speed is the inverse of the speed control scaled to 0..5000. With
                            // faderSpeed 100 it gives 0, with 0 it gives 5000, and with 75 it
                            // gives (25 / 100) * 5000 = 1250.
                            newValue.Speed = (int)(((100f - (float)this.faderSpeed.Value) / ((float)100)) * ((float)5000));
                            values.Add(newValue);
                        }
                    }
                }

                this.panelService.MoveFader(values);
            }
        }

        /// <summary>
        /// Motor Fader count changed.
        /// </summary>
        /// <param name="sender">
        /// Sending object.
        /// </param>
        /// <param name="e">
        /// Event args.
        /// </param>
        private void motorFaderCount_ValueChanged(object sender, EventArgs e)
        {
            this.UpdateMotorFaders();
        }

        /// <summary>
        /// Faders lock checkbox changed.
        /// </summary>
        /// <param name="sender">
        /// Sending object.
        /// </param>
        /// <param name="e">
        /// Event args.
        /// </param>
        private void lockFaderMovesChk_CheckedChanged(object sender, EventArgs e)
        {
            // Unchecking the lock sends every fader's current level. Checking it sends nothing,
            // because MoveAllMotorFaders tests the lock first.
            this.MoveAllMotorFaders();
        }

        /// <summary>
        /// Play a log file through the console.
        /// </summary>
        /// <param name="sender">
        /// Sending object.
        /// </param>
        /// <param name="e">
        /// Event args.
        /// </param>
        private void playMenu_Click(object sender, EventArgs e)
        {
            // The log folder is used as the starting folder only when it exists.
            string defaultLoggingFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Weltezo", "UsbExpertService");
            if (Directory.Exists(defaultLoggingFolder))
            {
                this.OpenLogDialog.InitialDirectory = defaultLoggingFolder;
            }

            this.OpenLogDialog.RestoreDirectory = false;
            if (this.OpenLogDialog.ShowDialog() == DialogResult.OK)
            {
                this.PlayLog(this.OpenLogDialog.FileName);
            }
        }

        /// <summary>
        /// Play an event log file.
        /// </summary>
        /// <param name="fileName">
        /// Log file name.
        /// </param>
        private void PlayLog(string fileName)
        {
            try
            {
                this.logReader = new BinaryLogReader();
                this.logReader.Open(fileName);
                // The open flag is set before CloseLog so that CloseLog treats this reader as
                // open; the playback handlers are attached only after that call.
                this.logOpen = true;
                this.CloseLog();
                this.logReader.KeyPressRead += this.logReader_PlayKeyPress;
                this.logReader.FaderRead += this.logReader_PlayFader;
                this.panelEventLimit = 0;
                this._statusListLimit = 0;
                this.logProgressDlg = new LoadLogDialog();
                this.logProgressDlg.LoadCanceled += this.logProgressDlg_LoadCanceled;
                this.logProgressDlg.LogFile = new FileInfo(fileName).Name;
                this.logProgressDlg.Show();
                this.loadLogWorker = new BackgroundWorker();
                this.loadLogWorker.DoWork += this.loadLogWorker_DoWork;
                this.loadLogWorker.ProgressChanged += this.loadLogWorker_ProgressChanged;
                this.loadLogWorker.RunWorkerCompleted += this.loadLogWorker_RunWorkerCompleted;
                this.loadLogWorker.WorkerReportsProgress = true;
                this.loadLogWorker.WorkerSupportsCancellation = true;
                this.loadLogWorker.RunWorkerAsync();
            }
            catch (IOException ioError)
            {
                MessageBox.Show(ioError.Message, "USB Expert Console", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Play KeyPress event.
        /// </summary>
        /// <param name="values">
        /// Key press event value.
        /// </param>
        private void logReader_PlayKeyPress(List<KeyValue> values)
        {
            if (this.panelService != null)
            {
                this.panelService.KeyPress(values);
            }
        }

        /// <summary>
        /// Play Fader move event.
        /// </summary>
        /// <param name="values">
        /// Motor fader event value.
        /// </param>
        private void logReader_PlayFader(List<FaderValue> values)
        {
            if (this.panelService != null)
            {
                this.panelService.FaderMoved(values);
            }
        }

        /// <summary>
        /// Gets or sets the Selected UPS panel.
        /// </summary>
        public PanelInformation SelectedUpsPanel
        {
            get
            {
                return this.selectedUpsPanel;
            }

            set
            {
                // A panel is accepted only if it has the BatteryMonitor role. Any other panel, or
                // null, clears the selection.
                if (value != null && (value.Roles & PanelRoles.BatteryMonitor) == PanelRoles.BatteryMonitor)
                {
                    this.selectedUpsPanel = value;
                    this.upsTitle.Text = value.ToString();
                }
                else
                {
                    this.selectedUpsPanel = null;
                    this.upsTitle.Text = "No UPS Panel Selected";
                }

                // Refresh runs after the field is set, so it reads the new selection. With no
                // selection it leaves the old figures on screen.
                this.RefreshBatteryStatus();
                if (this.selectedUpsPanel == null)
                {
                    // With no UPS panel the tab is removed, and with one it is added. Selecting
                    // twice in a row calls Add twice.
                    this.panelTabs.TabPages.Remove(this.upsTab);
                }
                else
                {
                    this.panelTabs.TabPages.Add(this.upsTab);
                }

                this.upsBatteryGroup.Enabled = this.selectedUpsPanel != null;
                // Polling only runs while a UPS panel is selected.
                this.upsRefreshTimer.Enabled = this.selectedUpsPanel != null;
            }
        }

        /// <summary>
        /// Gets or sets the Selected EDID panel.
        /// </summary>
        public PanelInformation SelectedEdidPanel
        {
            get
            {
                return this.selectedEdidPanel;
            }

            set
            {
                // Only panels with the MonitorIdentification role are accepted. Anything else
                // leaves no EDID panel selected.
                if (value != null && (value.Roles & PanelRoles.MonitorIdentification) == PanelRoles.MonitorIdentification)
                {
                    this.selectedEdidPanel = value;
                    this.edidTitle.Text = value.ToString();
                }
                else
                {
                    this.selectedEdidPanel = null;
                    this.edidTitle.Text = "No EDID Panel Selected";
                }
            }
        }

        /// <summary>
        /// Refresh the battery status.
        /// </summary>
        protected void RefreshBatteryStatus()
        {
            if (this.SelectedUpsPanel != null)
            {
                UpsBatteryInformation batteryInfo = this.upsService.BatteryInformation(new UsbPanelItem(this.SelectedUpsPanel.PanelId, 0));
                if (batteryInfo != null)
                {
                    // BatteryLevel is a fraction, so 0.87 shows as 87. The cast truncates the
                    // value.
                    this.batteryLevelBar.Value = (int)(batteryInfo.BatteryLevel * 100);
                    this.batteryLevel.Text = string.Format("{0}%", (int)(batteryInfo.BatteryLevel * 100));
                    this.batteryTime.Text = string.Format("{0} min", batteryInfo.BatteryTime);
                    this.batteryVoltage.Text = string.Format("{0}V", batteryInfo.Voltage);
                    this.batteryCurrent.Text = string.Format("{0}A", batteryInfo.Current);
                    this.batteryPower.Text = string.Format("{0}W", batteryInfo.PowerUsage);
                    this.batteryStatus.Text = batteryInfo.BatteryStatus.ToString();
                    switch (batteryInfo.BatteryStatus)
                    {
                        case UpsBatteryState.FullyCharged: this.batteryStatus.BackColor = Color.Green; break;
                        case UpsBatteryState.FullyCharging: this.batteryStatus.BackColor = Color.Orange; break;
                        case UpsBatteryState.RapidCharging: this.batteryStatus.BackColor = Color.Yellow; break;
                        // Any state other than the three charging or charged states is shown red.
                        default: this.batteryStatus.BackColor = Color.Red; break;
                    }

                    this.upsTime.Text = batteryInfo.CurrentTime.ToString();
                    this.upsPowerOnTime.Text = batteryInfo.PowerOnTime.ToString();
                    this.upsPowerOffTime.Text = batteryInfo.PowerOffTime.ToString();
                    this.upsWarningLevel.Text = string.Format("{0}%", (int)(batteryInfo.WarningLevel * 100));
                    this.upsCriticalLevel.Text = string.Format("{0}%", (int)(batteryInfo.CriticalLevel * 100));
                    this.upsExpiryDate.Text = batteryInfo.BatteryExpiryDate.ToString();
                    this.upsBatteryCapacity.Text = batteryInfo.BatteryCapacity.ToString();
                    this.upsAmbientTemperature.Text = batteryInfo.AmbientTemperature.ToString();
                    this.upsBattery1Temperature.Text = batteryInfo.Battery1Temperature.ToString();
                    this.upsBattery2Temperature.Text = batteryInfo.Battery2Temperature.ToString();
                    this.upsVSB.Text = batteryInfo.VSb.ToString();
                    this.ups3V3.Text = batteryInfo.Rail3V3.ToString();
                    this.ups5V1.Text = batteryInfo.Rail5V1.ToString();
                    this.ups12V1.Text = batteryInfo.Rail12V1.ToString();
                    this.ups5V2.Text = batteryInfo.Rail5V2.ToString();
                    this.ups12V2.Text = batteryInfo.Rail12V2.ToString();
                }
            }
        }

        /// <summary>
        /// UPS Battery status timer handler.
        /// </summary>
        /// <param name="sender">
        /// Sending object.
        /// </param>
        /// <param name="e">
        /// Event args.
        /// </param>
        private void upsRefreshTimer_Tick(object sender, EventArgs e)
        {
            this.RefreshBatteryStatus();
        }

        /// <summary>
        /// Select all panel events emanating from the given panel.
        /// </summary>
        ///<param name="select">
        /// Selected panel.
        /// </param>
        private void SelectPanelEvent(UsbPanelItem select)
        {
            List<PanelEventData> selectEvents = new List<PanelEventData>();
            // Matching is by reference, so only events holding the same UsbPanelItem instance as
            // the test result are selected.
            foreach (PanelEventData item in this.KeyList.Items)
            {
                if (object.ReferenceEquals(item.Source, select))
                {
                    selectEvents.Add(item);
                }
            }

            // Matches are gathered first and added to SelectedItems afterwards, so that collection
            // is not changed while Items is being looped over.
            foreach (PanelEventData item in selectEvents)
            {
                this.KeyList.SelectedItems.Add(item);
            }
        }

        /// <summary>
        /// Panel test result selection changed.
        /// </summary>
        /// <param name="sender">
        /// Sending object.
        /// </param>
        /// <param name="e">
        /// Event args.
        /// </param>
        private void TestResultsGrd_SelectionChanged(object sender, EventArgs e)
        {
            this.KeyList.SelectedItems.Clear();
            foreach (DataGridViewRow row in this.TestResultsGrd.SelectedRows)
            {
                this.SelectPanelEvent(((VectorResult)row.DataBoundItem).Result);
            }
        }

        /// <summary>
        /// Handle click for upload EDID button.
        /// </summary>
        /// <param name="sender">
        /// Sending object.
        /// </param>
        /// <param name="e">
        /// Event args.
        /// </param>
        private void button1_Click(object sender, EventArgs e)
        {
            if (this.SelectedEdidPanel != null)
            {
                OpenFileDialog openEdidDialog = new OpenFileDialog();
                openEdidDialog.Filter = "EDID File (*.bin)|*.bin";
                if (openEdidDialog.ShowDialog() == DialogResult.OK)
                {
                    // The EDID slot is the selected index of edidSelect. With nothing selected
                    // this passes -1.
                    this.edidService.UploadEdid(this.SelectedEdidPanel.PanelId, this.edidSelect.SelectedIndex, File.ReadAllBytes(openEdidDialog.FileName));
                }
            }
        }

        /// <summary>
        /// Initiate EDID data download.
        /// </summary>
        /// <param name="sender">
        /// Sending object.
        /// </param>
        /// <param name="e">
        /// Event args.
        /// </param>
        private void edidDownload_Click(object sender, EventArgs e)
        {
            if (this.SelectedEdidPanel != null)
            {
                // A negative index means nothing is chosen, so the download is refused.
                if (this.edidDownloadSelect.SelectedIndex < 0)
                {
                    MessageBox.Show("Please select the EDID to download from?");
                    return;
                }

                // Entries 0..7 map to internal ports 1..8 and entries 8 and up to external ports,
                // wrapping every 8. Index 10 gives port (10 % 8) + 1 = 3, external.
                int port = (this.edidDownloadSelect.SelectedIndex % 8) + 1;
                if (this.edidDownloadSelect.SelectedIndex > 7)
                {
                    this.ContextEdidData = this.edidService.DownloadExternalEdid(this.SelectedEdidPanel.PanelId, port);
                }
                else
                {
                    this.ContextEdidData = this.edidService.DownloadInternalEdid(this.SelectedEdidPanel.PanelId, port);
                }
            }
        }

        /// <summary>
        /// Gets or sets The Context EDID data.
        /// </summary>
        public byte[] ContextEdidData
        {
            get
            {
                return this.contextEdidData;
            }

            set
            {
                // The comparison is by array reference, so assigning the same array again does not
                // redraw the text.
                if (this.contextEdidData != value)
                {
                    this.contextEdidData = value;
                    this.saveEdid.Enabled = this.contextEdidData != null;
                    this.edidDataText.Text = this.FormatEdidData(this.contextEdidData);
                }
            }
        }

        /// <summary>
        /// Format EDID data for display.
        /// </summary>
        /// <param name="data">
        /// EDID data.
        /// </param>
        /// <returns>
        /// Formatted EDID data.
        /// </returns>
        private string FormatEdidData(byte[] data)
        {
            string formatted = string.Empty;
            if (data != null)
            {
                // This setter call comes from inside the ContextEdidData setter with the same
                // array, so its inequality check stops it from recursing.
                this.ContextEdidData = data;
                BinaryReader stream = new BinaryReader(new MemoryStream(data));
                // Bytes are read 16 per row, so the last row is shorter when the length is not a
                // multiple of 16. A 128-byte block gives 8 full rows.
                while (stream.BaseStream.Position < stream.BaseStream.Length)
                {
                    byte[] row = stream.ReadBytes(16);
                    // Each row shows hex pairs followed by an ASCII view in which anything other
                    // than letters, digits, space and '-' becomes a space.
                    formatted += string.Format("{0}    {1}\r\n", BitConverter.ToString(row).Replace("-", " "), Regex.Replace(Encoding.ASCII.GetString(row), "[^a-zA-Z0-9 -]", " "));
                }
            }
            else
            {
                formatted = "No Data";
            }

            return formatted;
        }

        /// <summary>
        /// Save downloaded EDID data.
        /// </summary>
        /// <param name="sender">
        /// Sending object.
        /// </param>
        /// <param name="e">
        /// Event args.
        /// </param>
        private void saveEdid_Click(object sender, EventArgs e)
        {
            if (this.contextEdidData == null)
            {
                MessageBox.Show("Please download some EDID data.");
                return;
            }

            SaveFileDialog saveEdidDialog = new SaveFileDialog();
            saveEdidDialog.DefaultExt = ".bin";
            saveEdidDialog.Filter = "EDID Display Settings (.bin)|*.bin";
            saveEdidDialog.AddExtension = true;
            if (saveEdidDialog.ShowDialog() == DialogResult.OK)
            {
                // The file is created, or overwritten if it exists, with exactly the downloaded
                // bytes.
                var file = File.Create(saveEdidDialog.FileName);
                file.Write(this.contextEdidData, 0, this.contextEdidData.Length);
                file.Close();
            }
        }

        /// <summary>
        /// Calibrate screen.
        /// </summary>
        /// <param name="sender">
        /// Sending object.
        /// </param>
        /// <param name="e">
        /// Event args.
        /// </param>
        private void calibrateScreen_Click(object sender, EventArgs e)
        {
            this.StartTouchCalibration();
        }

        /// <summary>
        /// Starts the touch calibration.
        /// </summary>
        private void StartTouchCalibration()
        {
            if (this.SelectedScreenPanel != null)
            {
                this.calibrateScreen.Enabled = false;
                this.touchCalibrationStatus.Text = "Calibration in progress...\nPlease do not touch the screen!";
                // A new timer is made each time. The Enabled flag on the button is cleared just
                // above, which keeps a second calibration from starting while this timer runs.
                this.calibrationTimer = new System.Windows.Forms.Timer();
                this.calibrationTimer.Interval = 100;
                this.calibrationTimer.Tick += this.calibrationTimer_Tick;
                this.calibrationTimeout = 0;
                this.calibrationTimer.Start();
                // The command is sent after the timer starts, so the timeout covers the whole
                // calibration.
                this.hubService.ControlCommand(this.SelectedScreenPanel.PanelId, ControlCommands.CalibrateScreen, 1);
            }
        }

        /// <summary>
        /// Updates the state when the calibration has ended.
        /// </summary>
        /// <param name="success">
        /// Calibration success status.
        /// </param>
        private void EndTouchCalibration(bool success)
        {
            if (this.calibrationTimer != null)
            {
                // After disposal the field is cleared, so a later end call skips disposal while
                // still updating the status display.
                this.calibrationTimer.Dispose();
                this.calibrationTimer = null;
            }

            if (success)
            {
                this.touchCalibrationStatus.Text = "Touch calibration complete.";
            }
            else
            {
                this.touchCalibrationStatus.Text = "CALIBRATION FAILED!";
            }

            this.calibrateScreen.Enabled = true;
            this.calibrationProgress.Value = 100;
        }

        /// <summary>
        /// Calibration timer tick.
        /// </summary>
        /// <param name="sender">
        /// Sending object.
        /// </param>
        /// <param name="e">
        /// Event args.
        /// </param>
        private void calibrationTimer_Tick(object sender, EventArgs e)
        {
            // The timer ticks every 100 ms, so reaching 100 ticks ends calibration as failed after
            // about 10 seconds. The count also drives the 0..100 progress bar.
            if (this.calibrationTimeout == 100)
            {
                this.EndTouchCalibration(false);
            }
            else
            {
                ++this.calibrationTimeout;
                this.calibrationProgress.Value = this.calibrationTimeout;
            }
        }

        /// <summary>
        /// Reset all panels.
        /// </summary>
        /// <param name="sender">
        /// Sending object.
        /// </param>
        /// <param name="e">
        /// Event args.
        /// </param>
        private void resetSelect_Click(object sender, EventArgs e)
        {
            // Every panel is reset, not just the selected ones, and by DeviceId rather than
            // PanelId.
            if (!this.hubService.Connected)
                return;

            foreach (PanelInformation panel in this.hubService.GetPanels())
            {
                this.hubService.ResetPanel(panel.DeviceId);
            }
        }

        /// <summary>
        /// Suspend select panels.
        /// </summary>
        /// <param name="sender">
        /// Sending object.
        /// </param>
        /// <param name="e">
        /// Event args.
        /// </param>
        private void suspendSelect_Click(object sender, EventArgs e)
        {
            if (this.SelectedPanel != null)
            {
                this.hubService.SuspendPanel(this.SelectedPanel.DeviceId);
            }
        }

        /// <summary>
        /// Enumerate the checked DMX ports.
        /// </summary>
        /// <returns>
        /// The checked DMX ports.
        /// </returns>
        private IEnumerable<DmxPortInformation> CheckedDmxPorts(bool state = true)
        {
            List<DmxPortInformation> ports = new List<DmxPortInformation>();
            foreach (ListViewItem item in this.dmxPortsList.Items)
            {
                // Only items carrying a port Tag are returned. Passing false returns the unchecked
                // ports.
                if (item.Checked == state && item.Tag != null)
                {
                    ports.Add((DmxPortInformation)item.Tag);
                }
            }

            return ports;
        }

        /// <summary>
        /// Switch selected ports to RDM.
        /// </summary>
        /// <param name="sender">
        /// Sending object.
        /// </param>
        /// <param name="e">
        /// Event args.
        /// </param>
        private void rdmOn_Click(object sender, EventArgs e)
        {
            if (this.dmxService != null && this.SelectedDmxPanel != null)
            {
                foreach (DmxPortInformation port in this.CheckedDmxPorts(true))
                {
                    this.dmxService.EnableRdm(this.SelectedDmxPanel.PanelId, port.ItemId, true);
                }

                this.RefreshDmxPorts();
            }
        }

        /// <summary>
        /// Turn off RDM on selected ports.
        /// </summary>
        /// <param name="sender">
        /// Sending object.
        /// </param>
        /// <param name="e">
        /// Event args.
        /// </param>
        private void rdmOff_Click(object sender, EventArgs e)
        {
            if (this.dmxService != null && this.SelectedDmxPanel != null)
            {
                foreach (DmxPortInformation port in this.CheckedDmxPorts(true))
                {
                    this.dmxService.EnableRdm(this.SelectedDmxPanel.PanelId, port.ItemId, false);
                }

                this.RefreshDmxPorts();
            }
        }

        /// <summary>
        /// Run a Full discovery on the selected ports.
        /// </summary>
        /// <param name="sender">
        /// Sending object.
        /// </param>
        /// <param name="e">
        /// Event args.
        /// </param>
        private void rdmFullDiscovery_Click(object sender, EventArgs e)
        {
            if (this.dmxService != null && this.SelectedDmxPanel != null)
            {
                // The same fixed manufacturer and device id are used for every port. The fifth
                // argument is 1 here and the port's item id in the find handler.
                ushort manufacturerId = 0x4D56;
                uint deviceId = 1;
                foreach (DmxPortInformation port in this.CheckedDmxPorts(true))
                {
                    // The final true marks this as a full discovery. The find handler passes
                    // false.
                    this.dmxService.StartRdmDiscovery(this.SelectedDmxPanel.PanelId, port.ItemId, manufacturerId, deviceId, 1, true);
                }

                this.RefreshDmxPorts();
            }
        }

        /// <summary>
        /// View RDM devices.
        /// </summary>
        /// <param name="sender">
        /// Sending object.
        /// </param>
        /// <param name="e">
        /// Event args.
        /// </param>
        private void viewRDM_Click(object sender, EventArgs e)
        {
            if (this.SelectedDmxPanel != null)
            {
                new RDMWatcher() { DmxEndpoint = this.dmxService, PanelId = this.SelectedDmxPanel.PanelId, PanelName = this.SelectedDmxPanel.ToString(), PortCount = this.selectedDmxPanel.DmxPorts }.Show();
            }
        }

        /// <summary>
        /// Find this device on selected ports
        /// </summary>
        /// <param name="sender">
        /// Sending object.
        /// </param>
        /// <param name="e">
        /// Event args.
        /// </param>
        private void button2_Click_1(object sender, EventArgs e)
        {
            if (this.dmxService != null && this.SelectedDmxPanel != null)
            {
                ushort manufacturerId = 0x4D56;
                uint deviceId = 1;
                foreach (DmxPortInformation port in this.CheckedDmxPorts(true))
                {
                    // The port's ItemId is truncated to a byte for this argument.
                    this.dmxService.StartRdmDiscovery(this.SelectedDmxPanel.PanelId, port.ItemId, manufacturerId, deviceId, (byte)port.ItemId, false);
                }
            }
        }

        /// <summary>
        /// Indentify selected ports checkbox changed.
        /// </summary>
        /// <param name="sender">
        /// Sending object.
        /// </param>
        /// <param name="e">
        /// Event args.
        /// </param>
        private void identifySelect_CheckedChanged(object sender, EventArgs e)
        {
            if (this.dmxService != null && this.SelectedDmxPanel != null)
            {
                foreach (DmxPortInformation port in this.CheckedDmxPorts(true))
                {
                    this.dmxService.IdentifyPort(this.SelectedDmxPanel.PanelId, port.ItemId, this.identifySelect.Checked);
                }

                this.RefreshDmxPorts();
            }
        }

        /// <summary>
        /// Apply RDM parameter settings.
        /// </summary>
        /// <param name="sender">
        /// Sending object.
        /// </param>
        /// <param name="e">
        /// Event args.
        /// </param>
        private void applyRdmParameters_Click(object sender, EventArgs e)
        {
            if (this.dmxService != null)
            {
                foreach (PanelInformation panel in this.hubService.GetPanels())
                {
                    bool selected;
                    if (this._SelectedPanels.TryGetValue(panel.PanelId, out selected) && selected)
                    {
                        // The checked ports belong to the list for the selected DMX panel, yet the
                        // same port ids are applied to every selected panel.
                        foreach (DmxPortInformation port in this.CheckedDmxPorts(true))
                        {
                            // The numeric controls are cast to short, so their ranges must fit
                            // within a short.
                            this.dmxService.SetRdmBreak(panel.PanelId, port.ItemId, (short)this.rdmBreak.Value);
                            this.dmxService.SetRdmTimeout(panel.PanelId, port.ItemId, (short)this.rdmTimeout.Value);
                            this.dmxService.SetRdmMaxResponseWindow(panel.PanelId, port.ItemId, (short)this.rdmMaxResponseWindow.Value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the Audio panel.
        /// </summary>
        public PanelInformation SelectedAudioPanel
        {
            get
            {
                return this.selectedAudioPanel;
            }

            set
            {
                // Level streaming for the previous panel is stopped before the new selection is
                // applied, including when the new value is rejected.
                if (this.selectedAudioPanel != null)
                {
                    this.audioService.StopLevels(this.selectedAudioPanel.PanelId);
                }

                // Only panels with the AudioVideoController role are accepted, and they start
                // level streaming with 50.0f as the argument.
                if (value != null && (value.Roles & PanelRoles.AudioVideoController) == PanelRoles.AudioVideoController)
                {
                    this.selectedAudioPanel = value;
                    this.audioPanelLegend.Text = value.ToString();
                    this.audioService.StartLevels(this.selectedAudioPanel.PanelId, 50.0f);
                }
                else
                {
                    this.selectedAudioPanel = null;
                    this.audioPanelLegend.Text = "No Audio Panel Selected";
                }
            }
        }
    }
}
