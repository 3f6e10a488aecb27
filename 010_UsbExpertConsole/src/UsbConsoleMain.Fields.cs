/*
 * Holds the main window's state: a selected panel per tab plus LED, screen, DMX test, timecode,
 * firmware update, log and calibration fields, and delegate types matching the window's handler
 * methods. Audio level and trigger events are posted with BeginInvoke to handlers that act only on
 * the selected audio panel. A trigger latches its band and records its level. A level update moves
 * the band's bar and clears the latch once the scaled level falls below that record. Both paths
 * redraw the band's label through ShowAudioTrigger.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Weltezo.Branolia.UsbExpert;
using Weltezo.Branolia.UsbExpert.Audio;
using Weltezo.Branolia.UsbExpert.Dmx;
using Weltezo.UsbExpert;

namespace UsbExpertConsole
{
    /// <summary>
    /// The window's state fields, the delegates its cross-thread calls use and its enums.
    /// </summary>
    public partial class UsbConsoleMain : Form
    {
        private delegate void UpdateDelegate();
        private delegate void KeyListAddDelegate(PanelEventData newItem);
        private delegate void MoveFaderDelegate(int fader, int value);
        private delegate void PanelStatusHandler(PanelStatus status);
        private delegate void UpdateStatusDelegate(PanelInformation information);
        private delegate void UpdatePanelListHandler(List<PanelInformation> connectedPanels, bool refreshScreen);
        private delegate void EnterBootHandler(List<PanelInformation> panelsToEnterBoot);
        private delegate void ExitBootHandler();
        private delegate void EndTouchCalibrationHandler(bool success);
        private delegate void UpdateSoftwareHandler(PanelInformation panel, string filename);
        private delegate void UpdateSoftwareNameHandler(string fileName);
        private delegate void UpdateProgramStatusHandler();

        private enum LedTypes { Level, Binary, Colour }

        private enum FirmwareUpdate { Ready, EnterBootMode, ErasingFirmware, Programming, Failed, Complete }

        private enum DmxTest { None, OnOff, Fade }

        /// <summary>
        /// Image indexes of the connected panel list; PanelIconIndex returns 2 for Service.
        /// </summary>
        private enum PanelIcon { Ok, Fault, Service, Unknown }

        Mutex _singleInstance;
        System.Windows.Forms.Timer connectionPoll;
        PanelStatusHandler panelStatusCallback;

        PanelInformation selectedPanel;
        PanelInformation selectedScreenPanel;
        PanelInformation selectedDmxPanel;
        PanelInformation selectedTimecodePanel;
        PanelInformation selectedBootPanel;
        PanelInformation selectedUpsPanel;
        PanelInformation selectedEdidPanel;
        PanelInformation selectedAudioPanel;
        int _SelectedPanelId;

        int currentLedTest;
        int TestLedValue;
        int ledSoloIndex;
        LedTypes selectedLedType;
        int ScreenLineX;
        int ScreenLineY;

        /// <summary>
        /// Marked volatile so a value written on one thread is seen by reads on another, such as a
        /// System.Threading.Timer callback, which runs on a thread-pool thread.
        /// </summary>
        volatile DmxTest CurrentDmxTest;
        int DmxTestLevel;
        IEnumerable<DmxPortInformation> testPorts;
        System.Threading.Timer dmxTestTimer;

        long lastTimecode;
        long lastTimecodeReverse;
        ListViewItem currentTriggerItem;

        bool _autoUpdateActive;
        PanelInformation autoUpdatePanel;
        FirmwareUpdate firmwareUpdateStatus;
        int firmwareUpdateProgress;
        bool quiteMode;

        BinaryLogReader logReader;
        bool logOpen;
        LoadLogDialog logProgressDlg;
        BackgroundWorker loadLogWorker;

        System.Windows.Forms.Timer calibrationTimer;
        int calibrationTimeout;
        byte[] contextEdidData;

        /// <summary>
        /// Shows the port selected in the DMX port list, as the last refresh of the list read it.
        /// </summary>
        private void RefreshSelectedDmxPort()
        {
            // The item's Tag is passed as is; with no selected item null is assigned instead.
            dmxPortInfo.SelectedObject = dmxPortsList.SelectedItems.Count > 0 ? dmxPortsList.SelectedItems[0].Tag : null;
        }

        /// <summary>
        /// Levels arrive 0 to 1 for bands numbered from 1; a band's trigger stays lit while its
        /// level is at or above the level it last triggered at.
        /// </summary>
        private void audioService_NewAudioLevel(List<AudioLevel> levels)
        {
            // BeginInvoke throws when the window has no handle, so events arriving before it is
            // created are dropped.
            if (IsHandleCreated)
            {
                // BeginInvoke returns without waiting for the UI thread, so the audio service is
                // not held up while the bars are drawn.
                BeginInvoke(new PanelItemsEventHandler<AudioLevel>(ShowAudioLevels), levels);
            }
        }

        private void ShowAudioLevels(List<AudioLevel> levels)
        {
            foreach (AudioLevel level in levels)
            {
                // ItemId 1 maps to index 0; ids outside the bar array fail the bounds check and
                // are ignored.
                int band = level.ItemId - 1;
                if (selectedAudioPanel != null && level.PanelId == selectedAudioPanel.PanelId && band >= 0 && band < audioLevelBars.Length)
                {
                    // The level is clamped to 0 to 1 before scaling, so 0.42 gives 42, 1.3 gives
                    // 100 and -0.1 gives 0.
                    audioLevelBars[band].Value = (int)(Math.Min(Math.Max(level.Level, 0f), 1f) * 100);
                    // Trigger levels are kept on a 0 to 255 scale, so the level is scaled by 255
                    // before comparing: with a trigger at 200, a level of 0.75 gives 191.25 and
                    // clears the latch, while 0.8 gives 204 and keeps it lit.
                    if (bandTriggerState[band] && level.Level * 255f < bandTriggerLevel[band])
                    {
                        bandTriggerState[band] = false;
                        ShowAudioTrigger(band);
                    }
                }
            }
        }

        /// <summary>
        /// A trigger carries its band and the level (0 to 255) it fired at.
        /// </summary>
        private void audioService_NewAudioTrigger(List<AudioLevel> triggers)
        {
            if (IsHandleCreated)
            {
                BeginInvoke(new PanelItemsEventHandler<AudioLevel>(ShowAudioTriggers), triggers);
            }
        }

        private void ShowAudioTriggers(List<AudioLevel> triggers)
        {
            foreach (AudioLevel trigger in triggers)
            {
                int band = trigger.ItemId - 1;
                // The bounds check here uses the trigger state array rather than the bar array.
                if (selectedAudioPanel != null && trigger.PanelId == selectedAudioPanel.PanelId && band >= 0 && band < bandTriggerState.Length)
                {
                    // The latch and level are stored before redrawing, so the label shows the new
                    // level in red until a lower level clears it.
                    bandTriggerState[band] = true;
                    bandTriggerLevel[band] = trigger.Level;
                    ShowAudioTrigger(band);
                }
            }
        }

        private void ShowAudioTrigger(int band)
        {
            // A stored level of 200 with auto set shows "200 auto"; without auto it shows "200".
            audioTriggerLbls[band].Text = string.Format("{0:0}{1}", bandTriggerLevel[band], bandAutoState[band] ? " auto" : string.Empty);
            audioTriggerLbls[band].BackColor = bandTriggerState[band] ? Color.Red : SystemColors.Control;
        }
    }
}
