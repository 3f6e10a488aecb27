using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.ServiceProcess;
using System.Windows.Forms;

namespace UsbExpertConsole
{
    partial class UsbConsoleMain
    {
        private IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets a control's text and bounds and adds it to its parent.
        /// </summary>
        private static T Put<T>(Control parent, T control, string text, int x, int y, int width, int height) where T : Control
        {
            control.Text = text;
            control.SetBounds(x, y, width, height);
            parent.Controls.Add(control);
            return control;
        }

        private static NumericUpDown PutNumber(Control parent, NumericUpDown control, int minimum, int maximum, int value, int x, int y, int width)
        {
            control.Minimum = minimum;
            control.Maximum = maximum;
            control.Value = value;
            control.SetBounds(x, y, width, 20);
            parent.Controls.Add(control);
            return control;
        }

        private static TrackBar PutSlider(Control parent, TrackBar control, int maximum, int x, int y, int width)
        {
            control.Maximum = maximum;
            control.TickFrequency = maximum / 10;
            control.SetBounds(x, y, width, 45);
            parent.Controls.Add(control);
            return control;
        }

        /// <summary>
        /// Adds a caption and the value label beside it to a group, on one of two columns.
        /// </summary>
        private static Label PutValue(Control parent, string caption, int column, int row)
        {
            Put(parent, new Label(), caption, 10 + column * 250, 20 + row * 22, 130, 20);
            return Put(parent, new Label(), "-", 140 + column * 250, 20 + row * 22, 110, 20);
        }

        private void InitializeComponent()
        {
            components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(UsbConsoleMain));
            SuspendLayout();

            // Components
            TestTimer = new Timer(components) { Interval = 100 };
            TestTimer.Tick += TestTimer_Tick;
            ScreenTimer = new Timer(components) { Interval = 100 };
            ScreenTimer.Tick += ScreenTimer_Tick;
            upsRefreshTimer = new Timer(components) { Interval = 1000 };
            upsRefreshTimer.Tick += upsRefreshTimer_Tick;
            OpenTestFileDlg = new OpenFileDialog { FileName = "", Filter = "Test Vectors (*.vec)|*.vec|All Files (*.*)|*.*" };
            SaveTestFileDlg = new SaveFileDialog { DefaultExt = "csv", Filter = "Test Results (*.csv)|*.csv" };
            openHexFileDlg = new OpenFileDialog { FileName = "", Filter = "Panel Software (*.hex;*.enc)|*.hex;*.enc" };
            openHexFileDlg.FileOk += openHexFileDlg_FileOk;
            OpenLogDialog = new OpenFileDialog { FileName = "", Filter = "Log Files (*.dlg)|*.dlg|All Files (*.*)|*.*" };
            UsbExpertService = new ServiceController("UsbExpertService");
            panelIcons = new ImageList(components) { ColorDepth = ColorDepth.Depth32Bit };
            panelIcons.Images.Add((Image)resources.GetObject("PanelOk"));
            panelIcons.Images.Add((Image)resources.GetObject("PanelFault"));
            panelIcons.Images.Add((Image)resources.GetObject("PanelService"));
            panelIcons.Images.Add((Image)resources.GetObject("PanelUnknown"));

            // Menu
            menuStrip1 = new MenuStrip();
            fileToolStripMenuItem = new ToolStripMenuItem("&File");
            fileToolStripMenuItem.DropDownItems.Add(OpenMnu = new ToolStripMenuItem("&Open Log...", null, OpenMnu_Click));
            fileToolStripMenuItem.DropDownItems.Add(playMenu = new ToolStripMenuItem("&Play Log...", null, playMenu_Click));
            fileToolStripMenuItem.DropDownItems.Add(closeToolStripMenuItem = new ToolStripMenuItem("&Close Log", null, closeToolStripMenuItem_Click));
            fileToolStripMenuItem.DropDownItems.Add(new ToolStripSeparator());
            fileToolStripMenuItem.DropDownItems.Add(OnlineMnu = new ToolStripMenuItem("O&nline", null, OnlineMnu_Click) { Checked = true });
            fileToolStripMenuItem.DropDownItems.Add(exportPanelInformationToolStripMenuItem = new ToolStripMenuItem("&Export Panel Information...", null, exportPanelInformationToolStripMenuItem_Click));
            fileToolStripMenuItem.DropDownItems.Add(new ToolStripSeparator());
            fileToolStripMenuItem.DropDownItems.Add(exitToolStripMenuItem = new ToolStripMenuItem("E&xit", null, exitToolStripMenuItem_Click));
            serviceMnu = new ToolStripMenuItem("&Service");
            serviceMnu.DropDownItems.Add(pauseServiceMnu = new ToolStripMenuItem("USB Expert &Service"));
            pauseServiceMnu.DropDownItems.Add(startAcwMnu = new ToolStripMenuItem("&Start", null, startAcwMnu_Click));
            pauseServiceMnu.DropDownItems.Add(pauseAcwMnu = new ToolStripMenuItem("&Pause", null, pauseAcwMnu_Click));
            pauseServiceMnu.DropDownItems.Add(stopAcwMnu = new ToolStripMenuItem("S&top", null, stopAcwMnu_Click));
            pauseServiceMnu.DropDownOpened += pauseServiceMnu_DropDownOpened;
            serviceMnu.DropDownItems.Add(repairDrivers = new ToolStripMenuItem("&Repair Drivers...", null, repairDrivers_Click));
            serviceMnu.DropDownItems.Add(changeIPAddressToolStripMenuItem = new ToolStripMenuItem("Change &IP Address...") { Enabled = false });
            helpToolStripMenuItem = new ToolStripMenuItem("&Help");
            helpToolStripMenuItem.DropDownItems.Add(helpMenu = new ToolStripMenuItem("&Help Topics", null, helpMenu_Click));
            menuStrip1.Items.AddRange(new ToolStripItem[] { fileToolStripMenuItem, serviceMnu, helpToolStripMenuItem });

            statusStrip = new StatusStrip();
            statusStrip.Items.Add(StatusLbl = new ToolStripStatusLabel("Acw Usb Service Not Running!"));

            // Layout: panel list | tabs over panel events and status messages
            mainSplit = new SplitContainer { Dock = DockStyle.Fill };
            rightSplit = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
            eventsSplit = new SplitContainer { Dock = DockStyle.Fill };
            mainSplit.Panel2.Controls.Add(rightSplit);
            rightSplit.Panel2.Controls.Add(eventsSplit);

            // Connected panels
            panelsGroup = new GroupBox { Text = "Connected Panels", Dock = DockStyle.Fill };
            connectedPanelList = new ListView { Dock = DockStyle.Fill, View = View.Details, CheckBoxes = true, FullRowSelect = true, HideSelection = false, SmallImageList = panelIcons };
            connectedPanelList.Columns.Add("Panel", 240);
            connectedPanelList.ItemChecked += connectedPanelList_ItemChecked;
            connectedPanelList.ItemSelectionChanged += connectedPanelList_ItemSelectionChanged;
            panelButtons = new Panel { Dock = DockStyle.Bottom, Height = 58 };
            Put(panelButtons, RefreshBut = new Button(), "Refresh", 3, 3, 80, 23).Click += RefreshBut_Click;
            Put(panelButtons, resetSelect = new Button(), "Reset", 88, 3, 80, 23).Click += resetSelect_Click;
            Put(panelButtons, ResetBut = new Button(), "Reset All", 173, 3, 80, 23).Click += ResetBut_Click;
            Put(panelButtons, suspendSelect = new Button(), "Suspend", 3, 30, 80, 23).Click += suspendSelect_Click;
            panelsGroup.Controls.Add(connectedPanelList);
            panelsGroup.Controls.Add(panelButtons);
            mainSplit.Panel1.Controls.Add(panelsGroup);

            // Panel events
            keysGroup = new GroupBox { Text = "Panel Events", Dock = DockStyle.Fill };
            KeyList = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, SelectionMode = SelectionMode.MultiExtended, HorizontalScrollbar = true };
            keyFilterPanel = new Panel { Dock = DockStyle.Top, Height = 50 };
            Put(keyFilterPanel, KeysFilterChk = new CheckBox { Checked = true }, "Keys", 3, 3, 60, 20);
            Put(keyFilterPanel, FadersFilterChk = new CheckBox { Checked = true }, "Faders", 66, 3, 65, 20);
            Put(keyFilterPanel, WheelsFilterChk = new CheckBox { Checked = true }, "Wheels", 134, 3, 70, 20);
            Put(keyFilterPanel, moveFaderFilter = new CheckBox { Checked = true }, "Fader Moves", 207, 3, 100, 20);
            Put(keyFilterPanel, limitChk = new CheckBox { Checked = true }, "Limit", 310, 3, 60, 20);
            Put(keyFilterPanel, wheelVelChk = new CheckBox(), "Times/Velocity", 3, 25, 115, 20);
            Put(keyFilterPanel, showVectorsChk = new CheckBox(), "Vectors", 121, 25, 75, 20);
            Put(keyFilterPanel, showReasonChk = new CheckBox(), "Reason", 199, 25, 70, 20);
            Put(keyFilterPanel, ClearKeysBut = new Button(), "Clear", 380, 3, 75, 23).Click += ClearKeysBut_Click;
            keysGroup.Controls.Add(KeyList);
            keysGroup.Controls.Add(keyFilterPanel);
            eventsSplit.Panel1.Controls.Add(keysGroup);

            // Status messages
            statusGroup = new GroupBox { Text = "Status Messages", Dock = DockStyle.Fill };
            MsgList = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = true };
            MsgList.DoubleClick += MsgList_DoubleClick;
            statusFilterPanel = new Panel { Dock = DockStyle.Top, Height = 28 };
            Put(statusFilterPanel, new Label(), "Filter", 3, 6, 35, 20);
            Put(statusFilterPanel, statusFilterTxt = new TextBox(), "", 40, 3, 200, 20).TextChanged += statusFilterTxt_TextChanged;
            Put(statusFilterPanel, button11 = new Button(), "X", 243, 2, 25, 23).Click += button11_Click_2;
            Put(statusFilterPanel, ClearMsgBut = new Button(), "Clear", 275, 2, 75, 23).Click += button11_Click_1;
            statusGroup.Controls.Add(MsgList);
            statusGroup.Controls.Add(statusFilterPanel);
            eventsSplit.Panel2.Controls.Add(statusGroup);

            // Tabs
            panelTabs = new TabControl { Dock = DockStyle.Fill };
            InfoTab = new TabPage("Information");
            FaderTab = new TabPage("Faders");
            motorTab = new TabPage("Motor Faders");
            ledTab = new TabPage("LEDs");
            wheelsTab = new TabPage("Wheels");
            screenTab = new TabPage("Screens");
            dmxTab = new TabPage("DMX");
            midiTab = new TabPage("MIDI");
            timecodeTab = new TabPage("Timecode");
            upsTab = new TabPage("UPS");
            edidTab = new TabPage("EDID");
            audioTab = new TabPage("Audio");
            ServiceTab = new TabPage("Service");
            testBenchTab = new TabPage("Test Bench");
            panelTabs.TabPages.AddRange(new TabPage[] { InfoTab, FaderTab, motorTab, ledTab, wheelsTab, screenTab, dmxTab, midiTab, timecodeTab, upsTab, edidTab, audioTab, ServiceTab, testBenchTab });
            rightSplit.Panel1.Controls.Add(panelTabs);

            // Information
            PanelInfoGrid = new PropertyGrid { Dock = DockStyle.Fill, ToolbarVisible = false };
            panelInfoTitle = new Label { Dock = DockStyle.Top, Height = 22, Font = new Font(Font, FontStyle.Bold) };
            InfoTab.Controls.Add(PanelInfoGrid);
            InfoTab.Controls.Add(panelInfoTitle);

            // Faders
            Put(FaderTab, faderLevelsTitle = new Label(), "No Panel Selected", 10, 8, 500, 20);
            Put(FaderTab, faderLevelsGroup = new GroupBox { Enabled = false }, "Fader Levels", 10, 30, 640, 255);
            ProgressBar[] faderBars = new ProgressBar[20];
            for (int f = 0; f < 20; f++)
            {
                Put(faderLevelsGroup, new Label(), (f + 1).ToString(), 10 + (f / 10) * 315, 22 + (f % 10) * 22, 25, 18);
                faderBars[f] = Put(faderLevelsGroup, new ProgressBar { Maximum = 255 }, null, 38 + (f / 10) * 315, 20 + (f % 10) * 22, 260, 18);
            }
            FaderBar1 = faderBars[0]; FaderBar2 = faderBars[1]; FaderBar3 = faderBars[2]; FaderBar4 = faderBars[3]; FaderBar5 = faderBars[4];
            FaderBar6 = faderBars[5]; FaderBar7 = faderBars[6]; FaderBar8 = faderBars[7]; FaderBar9 = faderBars[8]; FaderBar10 = faderBars[9];
            FaderBar11 = faderBars[10]; FaderBar12 = faderBars[11]; FaderBar13 = faderBars[12]; FaderBar14 = faderBars[13]; FaderBar15 = faderBars[14];
            FaderBar16 = faderBars[15]; FaderBar17 = faderBars[16]; FaderBar18 = faderBars[17]; FaderBar19 = faderBars[18]; FaderBar20 = faderBars[19];

            // Motor faders
            motorFaderPanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            motorOptionsPanel = new Panel { Dock = DockStyle.Top, Height = 32 };
            Put(motorOptionsPanel, new Label(), "Faders", 10, 8, 45, 20);
            PutNumber(motorOptionsPanel, motorFaderCount = new NumericUpDown(), 1, 32, 8, 58, 5, 50).ValueChanged += motorFaderCount_ValueChanged;
            Put(motorOptionsPanel, new Label(), "Speed %", 120, 8, 55, 20);
            PutNumber(motorOptionsPanel, faderSpeed = new NumericUpDown(), 0, 100, 100, 178, 5, 50);
            Put(motorOptionsPanel, linkMotorFadersChk = new CheckBox(), "Link faders", 245, 6, 90, 20);
            Put(motorOptionsPanel, lockFaderMovesChk = new CheckBox(), "Lock moves", 340, 6, 95, 20).CheckedChanged += lockFaderMovesChk_CheckedChanged;
            motorTab.Controls.Add(motorFaderPanel);
            motorTab.Controls.Add(motorOptionsPanel);

            // LEDs
            Put(ledTab, ledTitle = new Label(), "No Panel Selected", 10, 8, 500, 20);
            Put(ledTab, ledRangeGroup = new GroupBox { Enabled = false }, "LED Range", 10, 30, 300, 80);
            Put(ledRangeGroup, new Label(), "From", 10, 22, 40, 20);
            PutNumber(ledRangeGroup, LedTestStart = new NumericUpDown(), 0, 255, 1, 52, 20, 55).ValueChanged += LedTestStart_ValueChanged;
            Put(ledRangeGroup, new Label(), "To", 120, 22, 25, 20);
            PutNumber(ledRangeGroup, LedTestEnd = new NumericUpDown(), 0, 255, 16, 148, 20, 55).ValueChanged += LedTestEnd_ValueChanged;
            Put(ledRangeGroup, new Label(), "Solo", 10, 50, 40, 20);
            Put(ledRangeGroup, ledPrevious = new Button(), "<", 52, 46, 30, 23).Click += ledPrevious_Click;
            Put(ledRangeGroup, ledStepIndex = new Label { TextAlign = ContentAlignment.MiddleCenter }, "0", 86, 48, 40, 20).DoubleClick += ledStepIndex_DoubleClick;
            Put(ledRangeGroup, ledNext = new Button(), ">", 130, 46, 30, 23).Click += ledNext_Click;
            Put(ledTab, ledTypeGroup = new GroupBox(), "LED Type", 320, 30, 260, 80);
            Put(ledTypeGroup, levelLedSelect = new RadioButton { Checked = true }, "Level", 10, 22, 70, 20).CheckedChanged += ledSelect_CheckedChanged;
            Put(ledTypeGroup, binaryLedSelect = new RadioButton(), "On/Off", 85, 22, 75, 20).CheckedChanged += ledSelect_CheckedChanged;
            Put(ledTypeGroup, colourLedSelect = new RadioButton(), "Colour", 165, 22, 75, 20).CheckedChanged += ledSelect_CheckedChanged;
            Put(ledTab, ledLevelGroup = new GroupBox(), "Level", 10, 115, 300, 80);
            PutSlider(ledLevelGroup, LedLevelTb = new TrackBar(), 255, 10, 20, 220).Scroll += LedLevelTb_Scroll;
            Put(ledLevelGroup, LedLvlTxt = new TextBox { ReadOnly = true }, "0", 235, 22, 50, 20);
            Put(ledTab, binaryGroup = new GroupBox { Enabled = false }, "On/Off", 320, 115, 260, 80);
            Put(binaryGroup, ledOn = new Button(), "On", 10, 25, 70, 23).Click += ledOn_Click;
            Put(binaryGroup, ledHalf = new Button(), "Half", 90, 25, 70, 23).Click += ledHalf_Click;
            Put(binaryGroup, ledOff = new Button(), "Off", 170, 25, 70, 23).Click += ledOff_Click;
            Put(ledTab, colourGroup = new GroupBox { Enabled = false }, "Colour", 10, 200, 300, 60);
            Put(colourGroup, ledColourSelect = new Button(), "Colour...", 10, 22, 80, 23).Click += ledColourSelect_Click;
            Put(colourGroup, ledColourSwatch = new Label { BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle }, "", 100, 22, 185, 23);
            Put(ledTab, ledTestsGroup = new GroupBox { Enabled = false }, "LED Tests", 320, 200, 260, 85);
            Put(ledTestsGroup, FaderLedTest = new Button(), "Ramp", 10, 22, 70, 23).Click += FaderLedTest_Click;
            Put(ledTestsGroup, onOffTestSelect = new Button(), "Blink", 90, 22, 70, 23).Click += button6_Click;
            Put(ledTestsGroup, echoTestSelect = new Button(), "Echo", 170, 22, 70, 23).Click += button7_Click;
            Put(ledTestsGroup, new Label(), "Speed (ms)", 10, 55, 75, 20);
            PutNumber(ledTestsGroup, TestSpeedUD = new NumericUpDown(), 10, 5000, 100, 90, 53, 70);

            // Wheels
            Label[] wheelValues = new Label[3], wheelCounts = new Label[3];
            ProgressBar[] wheelBars = new ProgressBar[3];
            Button[] wheelResets = { button8 = new Button(), button9 = new Button(), button10 = new Button() };
            for (int w = 0; w < 3; w++)
            {
                GroupBox wheelGroup = Put(wheelsTab, new GroupBox(), "Wheel " + (w + 1), 10, 10 + w * 80, 500, 72);
                wheelBars[w] = Put(wheelGroup, new ProgressBar { Maximum = 64 }, null, 10, 20, 300, 20);
                Put(wheelGroup, new Label(), "Value", 10, 46, 40, 20);
                wheelValues[w] = Put(wheelGroup, new Label(), "0", 52, 46, 50, 20);
                Put(wheelGroup, new Label(), "Count", 110, 46, 40, 20);
                wheelCounts[w] = Put(wheelGroup, new Label(), "0", 152, 46, 80, 20);
                Put(wheelGroup, wheelResets[w], "Reset", 320, 18, 75, 23);
            }
            Wheel1Progress = wheelBars[0]; Wheel1ValueLbl = wheelValues[0]; Wheel1CountLbl = wheelCounts[0];
            Wheel2Progress = wheelBars[1]; Wheel2ValueLbl = wheelValues[1]; Wheel2CountLbl = wheelCounts[1];
            Wheel3Progress = wheelBars[2]; Wheel3ValueLbl = wheelValues[2]; Wheel3CountLbl = wheelCounts[2];
            button8.Click += button8_Click;
            button9.Click += button9_Click;
            button10.Click += button10_Click;

            // Screens
            Put(screenTab, screenTitle = new Label(), "No Screen Panel Selected", 10, 8, 400, 20);
            Put(screenTab, screenSelect = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, null, 420, 5, 120, 21);
            screenSelect.Items.AddRange(new object[] { "Screen 1", "Screen 2" });
            Put(screenTab, screenDrawingGroup = new GroupBox { Enabled = false }, "Drawing", 10, 30, 250, 110);
            Put(screenDrawingGroup, button3 = new Button(), "White", 10, 20, 70, 23).Click += button3_Click;
            Put(screenDrawingGroup, button4 = new Button(), "Black", 88, 20, 70, 23).Click += button4_Click;
            Put(screenDrawingGroup, button13 = new Button(), "Cross", 166, 20, 70, 23).Click += button13_Click;
            Put(screenDrawingGroup, button5 = new Button(), "Lines", 10, 50, 70, 23).Click += button5_Click_1;
            Put(screenDrawingGroup, new Label(), "Refresh (ms)", 10, 82, 80, 20);
            PutNumber(screenDrawingGroup, ScreenRefreshUD = new NumericUpDown(), 10, 5000, 100, 92, 80, 70).ValueChanged += ScreenRefreshUD_ValueChanged;
            Put(screenTab, screenStrobeGroup = new GroupBox { Enabled = false }, "Strobe", 10, 145, 250, 55);
            Put(screenStrobeGroup, ScreenStrobeOffBut = new Button(), "Off", 10, 20, 70, 23).Click += ScreenStrobeOffBut_Click;
            Put(screenStrobeGroup, ScreenStrobeFlashBut = new Button(), "Flash", 88, 20, 70, 23).Click += ScreenStrobeFlashBut_Click;
            Put(screenStrobeGroup, ScreenStrobePulseBut = new Button(), "Pulse", 166, 20, 70, 23).Click += ScreenStrobePulseBut_Click;
            Put(screenTab, screenControlGroup = new GroupBox { Enabled = false }, "Display", 270, 30, 380, 250);
            Put(screenControlGroup, new Label(), "Brightness", 10, 25, 70, 20);
            PutSlider(screenControlGroup, BrightnessSlider = new TrackBar(), 1000, 85, 20, 280).Scroll += BrightnessSlider_Scroll;
            Put(screenControlGroup, new Label(), "Contrast", 10, 75, 70, 20);
            PutSlider(screenControlGroup, ContrastSlider = new TrackBar(), 1000, 85, 70, 280).Scroll += ContrastSlider_Scroll;
            Put(screenControlGroup, new Label(), "Lamp", 10, 125, 70, 20);
            PutSlider(screenControlGroup, LampSlider = new TrackBar(), 1000, 85, 120, 280).Scroll += LampSlider_Scroll;
            Put(screenControlGroup, calibrateScreen = new Button(), "Calibrate Touch", 10, 172, 110, 23).Click += calibrateScreen_Click;
            Put(screenControlGroup, calibrationProgress = new ProgressBar(), null, 130, 174, 235, 20);
            Put(screenControlGroup, touchCalibrationStatus = new Label(), "", 10, 200, 355, 40);

            // DMX
            Put(dmxTab, dmxTitle = new Label(), "No Dmx Panel Selected", 10, 8, 400, 20);
            Put(dmxTab, dmxPortsList = new ListView { View = View.Details, CheckBoxes = true, FullRowSelect = true, HideSelection = false, MultiSelect = false }, null, 10, 30, 230, 120);
            dmxPortsList.Columns.Add("Port", 210);
            dmxPortsList.SelectedIndexChanged += (sender, e) => RefreshSelectedDmxPort();
            Put(dmxTab, dmxPortInfo = new PropertyGrid { ToolbarVisible = false, HelpVisible = false }, null, 10, 155, 230, 250);
            Put(dmxTab, channelLevelGroup = new GroupBox { Enabled = false }, "Channel Level", 250, 30, 200, 75);
            PutSlider(channelLevelGroup, DmxLevelFdr = new TrackBar(), 255, 5, 20, 140).Scroll += DmxLevelFdr_Scroll;
            Put(channelLevelGroup, DmxLevelTxt = new TextBox { ReadOnly = true }, "0", 150, 22, 40, 20);
            Put(dmxTab, addressSelectGroup = new GroupBox { Enabled = false }, "Channels", 250, 110, 200, 50);
            PutNumber(addressSelectGroup, DmxStartUD = new NumericUpDown(), 1, 512, 1, 10, 20, 70);
            Put(addressSelectGroup, new Label(), "to", 88, 22, 20, 20);
            PutNumber(addressSelectGroup, DmxEndUD = new NumericUpDown(), 1, 512, 512, 112, 20, 70);
            Put(dmxTab, dmxTestsGroup = new GroupBox { Enabled = false }, "Tests", 250, 165, 200, 80);
            Put(dmxTestsGroup, DmxOnOffBut = new Button(), "On/Off", 10, 20, 55, 23).Click += DmxOnOffBut_Click;
            Put(dmxTestsGroup, DmxFadeBut = new Button(), "Fade", 70, 20, 55, 23).Click += DmxFadeBut_Click;
            Put(dmxTestsGroup, viewDmxBut = new Button(), "View...", 130, 20, 60, 23).Click += viewDmxBut_Click;
            Put(dmxTestsGroup, new Label(), "Speed (ms)", 10, 53, 70, 20);
            PutNumber(dmxTestsGroup, DmxTestSpeedUD = new NumericUpDown(), 1, 10000, 40, 85, 50, 70).ValueChanged += DmxTestSpeedUD_ValueChanged;
            Put(dmxTab, groupBox10 = new GroupBox(), "Port State", 250, 250, 200, 55).Enter += groupBox10_Enter;
            Put(groupBox10, DmxTxStateBut = new Button(), "Transmit", 10, 20, 85, 23).Click += DmxTxStateBut_Click;
            Put(groupBox10, DmxRxStateBut = new Button(), "Receive", 105, 20, 85, 23).Click += DmxRxStateBut_Click;
            Put(dmxTab, dmxParamsGroup = new GroupBox(), "Timing", 250, 310, 200, 125);
            Put(dmxParamsGroup, new Label(), "Break (us)", 10, 22, 80, 20);
            PutNumber(dmxParamsGroup, DmxParamsBreakNum = new NumericUpDown(), 88, 10000, 176, 95, 20, 70).ValueChanged += DmxParamsBreakNum_ValueChanged;
            Put(dmxParamsGroup, new Label(), "MAB (us)", 10, 46, 80, 20);
            PutNumber(dmxParamsGroup, DmxParamsMABNum = new NumericUpDown(), 8, 10000, 12, 95, 44, 70).ValueChanged += DmxParamsMABNum_ValueChanged;
            Put(dmxParamsGroup, StopBitChk = new CheckBox(), "Extra stop bit", 10, 68, 110, 20);
            Put(dmxParamsGroup, DmxParamsSetBut = new Button(), "Apply", 125, 66, 65, 23).Click += DmxParamsSetBut_Click;
            Put(dmxParamsGroup, DmxParamsLbl = new Label(), "Break = 176 us, MAB = 12 us", 10, 96, 185, 20);
            Put(dmxTab, rdmGroup = new GroupBox(), "RDM", 460, 30, 200, 270);
            Put(rdmGroup, rdmOn = new Button(), "RDM On", 10, 20, 85, 23).Click += rdmOn_Click;
            Put(rdmGroup, rdmOff = new Button(), "RDM Off", 105, 20, 85, 23).Click += rdmOff_Click;
            Put(rdmGroup, rdmFullDiscovery = new Button(), "Discover", 10, 48, 85, 23).Click += rdmFullDiscovery_Click;
            Put(rdmGroup, button2 = new Button(), "Find", 105, 48, 85, 23).Click += button2_Click_1;
            Put(rdmGroup, identifySelect = new CheckBox(), "Identify", 10, 78, 85, 20).CheckedChanged += identifySelect_CheckedChanged;
            Put(rdmGroup, viewRDM = new Button(), "Devices...", 105, 76, 85, 23).Click += viewRDM_Click;
            Put(rdmGroup, new Label(), "Break", 10, 112, 90, 20);
            PutNumber(rdmGroup, rdmBreak = new NumericUpDown(), 0, 32767, 176, 105, 110, 85);
            Put(rdmGroup, new Label(), "Timeout", 10, 138, 90, 20);
            PutNumber(rdmGroup, rdmTimeout = new NumericUpDown(), 0, 32767, 2800, 105, 136, 85);
            Put(rdmGroup, new Label(), "Response window", 10, 164, 95, 20);
            PutNumber(rdmGroup, rdmMaxResponseWindow = new NumericUpDown(), 0, 32767, 2000, 105, 162, 85);
            Put(rdmGroup, applyRdmParameters = new Button(), "Apply", 105, 190, 85, 23).Click += applyRdmParameters_Click;

            // MIDI
            Put(midiTab, midiTitle = new Label(), "No Dmx Panel Selected", 10, 8, 400, 20);
            Put(midiTab, midiWatcherGroup = new GroupBox { Enabled = false }, "MIDI Input", 10, 30, 200, 55);
            Put(midiWatcherGroup, watchMIDIBut = new Button(), "Watch MIDI...", 10, 20, 100, 23).Click += watchMIDIBut_Click;
            Put(midiTab, sendMidiGroup = new GroupBox { Enabled = false }, "Send MIDI", 10, 90, 400, 80);
            Put(sendMidiGroup, new Label(), "Channel", 10, 22, 60, 20);
            Put(sendMidiGroup, midiChannel = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, null, 75, 20, 50, 21);
            for (int channel = 1; channel <= 16; channel++)
            {
                midiChannel.Items.Add(channel.ToString());
            }
            Put(sendMidiGroup, midiCommand = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, null, 135, 20, 150, 21);
            Put(sendMidiGroup, new Label(), "Data", 10, 50, 60, 20);
            PutNumber(sendMidiGroup, midiData1 = new NumericUpDown(), 0, 127, 0, 75, 48, 55);
            PutNumber(sendMidiGroup, midiData2 = new NumericUpDown(), 0, 127, 0, 135, 48, 55);
            Put(sendMidiGroup, sendMidiCommand = new Button(), "Send", 300, 19, 75, 23).Click += sendMidiCommand_Click;

            // Timecode
            Put(timecodeTab, timecodeTitle = new Label(), "No Timecode Panel Selected", 10, 8, 400, 20);
            Put(timecodeTab, timecodeInGroup = new GroupBox { Enabled = false }, "Timecode In", 10, 30, 250, 70);
            Put(timecodeInGroup, timecodeInLbl = new Label { Font = new Font(FontFamily.GenericMonospace, 18F) }, "00:00:00:00", 10, 22, 180, 35);
            Put(timecodeInGroup, inFrameRate = new Label(), "...", 195, 30, 50, 20);
            Put(timecodeTab, timecodeOutGroup = new GroupBox { Enabled = false }, "Generator", 270, 30, 250, 70);
            Put(timecodeOutGroup, timecodeOutLbl = new Label { Font = new Font(FontFamily.GenericMonospace, 18F) }, "00:00:00:00", 10, 22, 180, 35);
            Put(timecodeOutGroup, outFrameRate = new Label { Cursor = Cursors.Hand, BorderStyle = BorderStyle.FixedSingle }, "...", 195, 30, 50, 20).Click += outFrameRate_Click;
            Put(timecodeTab, timecodeControlGroup = new GroupBox { Enabled = false }, "Generator Control", 10, 105, 510, 290);
            Put(timecodeControlGroup, stopTimecode = new Button(), "Start", 10, 20, 75, 23).Click += stopTimecode_Click;
            Put(timecodeControlGroup, timecodeStopBut = new Button(), "Stop", 90, 20, 75, 23).Click += timecodeStopBut_Click;
            Put(timecodeControlGroup, timecodeResetBut = new Button(), "Reset", 170, 20, 75, 23).Click += timecodeResetBut_Click;
            Put(timecodeControlGroup, timecodeTriggerPages = new TabControl(), null, 10, 50, 490, 230);
            timecodeTriggerListTab = new TabPage("Triggers");
            timecodeTriggerAddTab = new TabPage("Add Trigger");
            timecodeTriggerPages.TabPages.AddRange(new TabPage[] { timecodeTriggerListTab, timecodeTriggerAddTab });
            timecodeTriggerList = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false };
            timecodeTriggerList.Columns.Add("Trigger", 150);
            timecodeTriggerList.Columns.Add("Start", 100);
            timecodeTriggerList.Columns.Add("Stop", 100);
            timecodeTriggerList.Columns.Add("Loop", 50);
            timecodeTriggerList.DoubleClick += timecodeTriggerList_DoubleClick;
            triggerTools = new ToolStrip();
            triggerTools.Items.Add(toolStripButton1 = new ToolStripButton("Go", null, toolStripButton1_Click));
            triggerTools.Items.Add(addTimecodeTrigger = new ToolStripButton("Add", null, addTimecodeTrigger_Click));
            triggerTools.Items.Add(deleteTimecodeTrigger = new ToolStripButton("Delete", null, deleteTimecodeTrigger_Click));
            timecodeTriggerListTab.Controls.Add(timecodeTriggerList);
            timecodeTriggerListTab.Controls.Add(triggerTools);
            Put(timecodeTriggerAddTab, new Label(), "Name", 10, 12, 70, 20);
            Put(timecodeTriggerAddTab, triggerNameTxt = new TextBox(), "", 85, 10, 200, 20);
            Put(timecodeTriggerAddTab, new Label(), "Start", 10, 40, 70, 20);
            Put(timecodeTriggerAddTab, triggerStartTimeTxt = new TextBox(), "00:00:00:00", 85, 38, 100, 20);
            Put(timecodeTriggerAddTab, triggerStopChk = new CheckBox(), "Stop", 10, 66, 70, 20).CheckedChanged += triggerStopChk_CheckedChanged;
            Put(timecodeTriggerAddTab, triggerStopTimeTxt = new TextBox { Enabled = false }, "00:00:00:00", 85, 66, 100, 20);
            Put(timecodeTriggerAddTab, triggerLoopChk = new CheckBox(), "Loop", 10, 94, 70, 20);
            Put(timecodeTriggerAddTab, addTriggerBut = new Button(), "Add", 85, 125, 75, 23).Click += addTriggerBut_Click;
            Put(timecodeTriggerAddTab, cancelTriggerBut = new Button(), "Cancel", 170, 125, 75, 23).Click += cancelTriggerBut_Click;

            // UPS
            Put(upsTab, upsTitle = new Label(), "No UPS Panel Selected", 10, 8, 400, 20);
            Put(upsTab, upsBatteryGroup = new GroupBox { Enabled = false }, "Battery", 10, 30, 510, 290);
            Put(upsBatteryGroup, batteryLevelBar = new ProgressBar(), null, 10, 20, 490, 20);
            batteryLevel = PutValue(upsBatteryGroup, "Battery level", 0, 1);
            batteryTime = PutValue(upsBatteryGroup, "Battery time", 0, 2);
            batteryVoltage = PutValue(upsBatteryGroup, "Voltage", 0, 3);
            batteryCurrent = PutValue(upsBatteryGroup, "Current", 0, 4);
            batteryPower = PutValue(upsBatteryGroup, "Power", 0, 5);
            batteryStatus = PutValue(upsBatteryGroup, "Status", 0, 6);
            upsTime = PutValue(upsBatteryGroup, "Time", 0, 7);
            upsPowerOnTime = PutValue(upsBatteryGroup, "Power on time", 0, 8);
            upsPowerOffTime = PutValue(upsBatteryGroup, "Power off time", 0, 9);
            upsWarningLevel = PutValue(upsBatteryGroup, "Warning level", 0, 10);
            upsCriticalLevel = PutValue(upsBatteryGroup, "Critical level", 0, 11);
            upsExpiryDate = PutValue(upsBatteryGroup, "Battery expiry", 1, 1);
            upsBatteryCapacity = PutValue(upsBatteryGroup, "Battery capacity", 1, 2);
            upsAmbientTemperature = PutValue(upsBatteryGroup, "Ambient temperature", 1, 3);
            upsBattery1Temperature = PutValue(upsBatteryGroup, "Battery 1 temperature", 1, 4);
            upsBattery2Temperature = PutValue(upsBatteryGroup, "Battery 2 temperature", 1, 5);
            upsVSB = PutValue(upsBatteryGroup, "VSB", 1, 6);
            ups3V3 = PutValue(upsBatteryGroup, "3.3V", 1, 7);
            ups5V1 = PutValue(upsBatteryGroup, "5V (1)", 1, 8);
            ups12V1 = PutValue(upsBatteryGroup, "12V (1)", 1, 9);
            ups5V2 = PutValue(upsBatteryGroup, "5V (2)", 1, 10);
            ups12V2 = PutValue(upsBatteryGroup, "12V (2)", 1, 11);

            // EDID
            Put(edidTab, edidTitle = new Label(), "No EDID Panel Selected", 10, 8, 400, 20);
            Put(edidTab, new Label(), "Upload to", 10, 35, 70, 20);
            Put(edidTab, edidSelect = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, null, 85, 32, 120, 21);
            for (int edid = 0; edid <= 8; edid++)
            {
                edidSelect.Items.Add("EDID " + edid);
            }
            Put(edidTab, button1 = new Button(), "Upload...", 215, 31, 85, 23).Click += button1_Click;
            Put(edidTab, new Label(), "Download", 10, 63, 70, 20);
            Put(edidTab, edidDownloadSelect = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, null, 85, 60, 120, 21);
            for (int port = 1; port <= 16; port++)
            {
                edidDownloadSelect.Items.Add((port <= 8 ? "Internal " : "External ") + ((port - 1) % 8 + 1));
            }
            Put(edidTab, edidDownload = new Button(), "Download", 215, 59, 85, 23).Click += edidDownload_Click;
            Put(edidTab, saveEdid = new Button { Enabled = false }, "Save...", 305, 59, 85, 23).Click += saveEdid_Click;
            Put(edidTab, edidDataText = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font(FontFamily.GenericMonospace, 9F) }, "", 10, 90, 640, 300);

            // Audio
            Put(audioTab, audioPanelLegend = new Label(), "No Audio Panel Selected", 10, 8, 400, 20);
            Put(audioTab, audioBandsGroup = new GroupBox(), "Bands", 10, 30, 510, 200);
            for (int band = 0; band < 7; band++)
            {
                Put(audioBandsGroup, new Label(), "Band " + (band + 1), 10, 22 + band * 24, 60, 20);
                audioLevelBars[band] = Put(audioBandsGroup, new ProgressBar(), null, 75, 20 + band * 24, 300, 20);
                audioTriggerLbls[band] = Put(audioBandsGroup, new Label { BorderStyle = BorderStyle.FixedSingle, TextAlign = ContentAlignment.MiddleCenter }, "-", 385, 20 + band * 24, 110, 20);
            }

            // Service
            Put(ServiceTab, serviceTitle = new Label(), "No Boot Panel Selected", 10, 8, 400, 20);
            Put(ServiceTab, ServiceGrp = new GroupBox { Enabled = false }, "Boot Mode", 10, 30, 250, 55);
            Put(ServiceGrp, EnterBootBut = new Button(), "Enter Boot", 10, 20, 100, 23).Click += EnterBootBut_Click;
            Put(ServiceGrp, ExitBootBut = new Button(), "Exit Boot", 120, 20, 100, 23).Click += ExitBootBut_Click;
            Put(ServiceTab, programPanelGroup = new GroupBox { Enabled = false }, "Program Panel", 10, 90, 400, 110);
            Put(programPanelGroup, browseProgramBut = new Button(), "Browse...", 10, 20, 85, 23).Click += browseProgramBut_Click;
            Put(programPanelGroup, hexFileLbl = new Label(), "", 100, 24, 290, 20);
            Put(programPanelGroup, ProgramBut = new Button(), "Program...", 10, 50, 85, 23).Click += ProgramBut_Click;
            Put(programPanelGroup, ProgramProgress = new ProgressBar(), null, 100, 52, 290, 20);
            Put(programPanelGroup, ProgramStatusLbl = new Label(), "Ready", 100, 80, 290, 20);
            Put(ServiceTab, setPanelIndexGroup = new GroupBox { Enabled = false }, "Panel Index", 10, 205, 400, 55);
            Put(setPanelIndexGroup, new Label(), "Current", 10, 24, 50, 20);
            Put(setPanelIndexGroup, PanelIndexLbl = new Label(), "0", 65, 24, 40, 20);
            Put(setPanelIndexGroup, new Label(), "New", 110, 24, 35, 20);
            PutNumber(setPanelIndexGroup, NewPanelIndexUd = new NumericUpDown(), 0, 255, 0, 150, 22, 60);
            Put(setPanelIndexGroup, PanelIndexApplyBut = new Button(), "Apply", 220, 20, 75, 23).Click += PanelIndexApplyBut_Click;
            Put(ServiceTab, autoUpdateGroup = new GroupBox { Enabled = false }, "Panels Needing Update", 420, 30, 240, 230);
            Put(autoUpdateGroup, panelUpdateLst = new CheckedListBox { IntegralHeight = false }, null, 10, 20, 220, 170);
            Put(autoUpdateGroup, AutoUpdateBut = new Button(), "Update", 155, 197, 75, 23).Click += AutoUpdateBut_Click;

            // Test bench
            Put(testBenchTab, new Label(), "Vector file", 10, 11, 70, 20);
            Put(testBenchTab, TestVectorFileTxt = new TextBox { ReadOnly = true }, "", 85, 8, 400, 20);
            Put(testBenchTab, TestVectorFileBut = new Button(), "...", 490, 7, 30, 23).Click += TestVectorFileBut_Click;
            Put(testBenchTab, RunBut = new Button(), "Run", 10, 36, 75, 23).Click += RunBut_Click;
            Put(testBenchTab, PauseBut = new Button { Enabled = false }, "Pause", 90, 36, 75, 23).Click += PauseBut_Click;
            Put(testBenchTab, StopBut = new Button { Enabled = false }, "Stop", 170, 36, 75, 23).Click += StopBut_Click;
            Put(testBenchTab, SaveBut = new Button(), "Save...", 250, 36, 75, 23).Click += SaveBut_Click;
            Put(testBenchTab, testBenchStatusLbl = new Label { BackColor = Color.Silver, TextAlign = ContentAlignment.MiddleCenter }, "Test Bench Ready", 335, 37, 185, 21);
            Put(testBenchTab, TestProgress = new ProgressBar(), null, 10, 64, 510, 18);
            Put(testBenchTab, TestResultsGrd = new DataGridView { ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect }, null, 10, 88, 650, 300);
            TestResultsGrd.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            TestResultsGrd.SelectionChanged += TestResultsGrd_SelectionChanged;

            // Form
            ClientSize = new Size(1180, 800);
            Controls.Add(mainSplit);
            Controls.Add(statusStrip);
            Controls.Add(menuStrip1);
            MainMenuStrip = menuStrip1;
            Text = "USB Expert Console";
            Load += UsbConsoleMain_Load;
            FormClosing += Form_Close;

            // Every control and menu item is named after its field, so it can be found by name.
            foreach (FieldInfo field in typeof(UsbConsoleMain).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                object value = field.GetValue(this);
                if (value is Control)
                {
                    ((Control)value).Name = field.Name;
                }
                else if (value is ToolStripItem)
                {
                    ((ToolStripItem)value).Name = field.Name;
                }
            }

            ResumeLayout(false);
            PerformLayout();
            mainSplit.SplitterDistance = 270;
            rightSplit.SplitterDistance = 470;
            eventsSplit.SplitterDistance = 480;
        }

        private Timer TestTimer, ScreenTimer, upsRefreshTimer;
        private OpenFileDialog OpenTestFileDlg, openHexFileDlg, OpenLogDialog;
        private SaveFileDialog SaveTestFileDlg;
        private ServiceController UsbExpertService;
        private ImageList panelIcons;
        private MenuStrip menuStrip1;
        private ToolStripMenuItem fileToolStripMenuItem, OpenMnu, playMenu, closeToolStripMenuItem, OnlineMnu, exportPanelInformationToolStripMenuItem, exitToolStripMenuItem;
        private ToolStripMenuItem serviceMnu, pauseServiceMnu, startAcwMnu, pauseAcwMnu, stopAcwMnu, repairDrivers, changeIPAddressToolStripMenuItem, helpToolStripMenuItem, helpMenu;
        private StatusStrip statusStrip;
        private ToolStripStatusLabel StatusLbl;
        private SplitContainer mainSplit, rightSplit, eventsSplit;
        private GroupBox panelsGroup, keysGroup, statusGroup;
        private Panel panelButtons, keyFilterPanel, statusFilterPanel, motorOptionsPanel, motorFaderPanel;
        private ListView connectedPanelList, dmxPortsList, timecodeTriggerList;
        private ListBox KeyList, MsgList;
        private CheckBox KeysFilterChk, FadersFilterChk, WheelsFilterChk, moveFaderFilter, limitChk, wheelVelChk, showVectorsChk, showReasonChk;
        private TextBox statusFilterTxt;
        private Button RefreshBut, resetSelect, ResetBut, suspendSelect, ClearKeysBut, button11, ClearMsgBut;
        private TabControl panelTabs, timecodeTriggerPages;
        private TabPage InfoTab, FaderTab, motorTab, ledTab, wheelsTab, screenTab, dmxTab, midiTab, timecodeTab, upsTab, edidTab, audioTab, ServiceTab, testBenchTab;
        private TabPage timecodeTriggerListTab, timecodeTriggerAddTab;
        private PropertyGrid PanelInfoGrid, dmxPortInfo;
        private Label panelInfoTitle, faderLevelsTitle;
        private GroupBox faderLevelsGroup;
        private ProgressBar FaderBar1, FaderBar2, FaderBar3, FaderBar4, FaderBar5, FaderBar6, FaderBar7, FaderBar8, FaderBar9, FaderBar10;
        private ProgressBar FaderBar11, FaderBar12, FaderBar13, FaderBar14, FaderBar15, FaderBar16, FaderBar17, FaderBar18, FaderBar19, FaderBar20;
        private NumericUpDown motorFaderCount, faderSpeed;
        private CheckBox linkMotorFadersChk, lockFaderMovesChk;
        private Label ledTitle, ledStepIndex, ledColourSwatch;
        private GroupBox ledRangeGroup, ledTypeGroup, ledLevelGroup, binaryGroup, colourGroup, ledTestsGroup;
        private NumericUpDown LedTestStart, LedTestEnd, TestSpeedUD;
        private Button ledPrevious, ledNext, ledOn, ledHalf, ledOff, ledColourSelect, FaderLedTest, onOffTestSelect, echoTestSelect;
        private RadioButton levelLedSelect, binaryLedSelect, colourLedSelect;
        private TrackBar LedLevelTb;
        private TextBox LedLvlTxt;
        private ProgressBar Wheel1Progress, Wheel2Progress, Wheel3Progress;
        private Label Wheel1ValueLbl, Wheel1CountLbl, Wheel2ValueLbl, Wheel2CountLbl, Wheel3ValueLbl, Wheel3CountLbl;
        private Button button8, button9, button10;
        private Label screenTitle, touchCalibrationStatus;
        private ComboBox screenSelect;
        private GroupBox screenDrawingGroup, screenStrobeGroup, screenControlGroup;
        private Button button3, button4, button13, button5, ScreenStrobeOffBut, ScreenStrobeFlashBut, ScreenStrobePulseBut, calibrateScreen;
        private NumericUpDown ScreenRefreshUD;
        private TrackBar BrightnessSlider, ContrastSlider, LampSlider;
        private ProgressBar calibrationProgress;
        private Label dmxTitle, DmxParamsLbl;
        private GroupBox channelLevelGroup, addressSelectGroup, dmxTestsGroup, groupBox10, dmxParamsGroup, rdmGroup;
        private TrackBar DmxLevelFdr;
        private TextBox DmxLevelTxt;
        private NumericUpDown DmxStartUD, DmxEndUD, DmxTestSpeedUD, DmxParamsBreakNum, DmxParamsMABNum, rdmBreak, rdmTimeout, rdmMaxResponseWindow;
        private Button DmxOnOffBut, DmxFadeBut, viewDmxBut, DmxTxStateBut, DmxRxStateBut, DmxParamsSetBut, rdmOn, rdmOff, rdmFullDiscovery, button2, viewRDM, applyRdmParameters;
        private CheckBox StopBitChk, identifySelect;
        private Label midiTitle;
        private GroupBox midiWatcherGroup, sendMidiGroup;
        private Button watchMIDIBut, sendMidiCommand;
        private ComboBox midiChannel, midiCommand;
        private NumericUpDown midiData1, midiData2;
        private Label timecodeTitle, timecodeInLbl, inFrameRate, timecodeOutLbl, outFrameRate;
        private GroupBox timecodeInGroup, timecodeOutGroup, timecodeControlGroup;
        private Button stopTimecode, timecodeStopBut, timecodeResetBut, addTriggerBut, cancelTriggerBut;
        private ToolStrip triggerTools;
        private ToolStripButton toolStripButton1, addTimecodeTrigger, deleteTimecodeTrigger;
        private TextBox triggerNameTxt, triggerStartTimeTxt, triggerStopTimeTxt;
        private CheckBox triggerStopChk, triggerLoopChk;
        private Label upsTitle;
        private GroupBox upsBatteryGroup;
        private ProgressBar batteryLevelBar;
        private Label batteryLevel, batteryTime, batteryVoltage, batteryCurrent, batteryPower, batteryStatus, upsTime, upsPowerOnTime, upsPowerOffTime, upsWarningLevel, upsCriticalLevel;
        private Label upsExpiryDate, upsBatteryCapacity, upsAmbientTemperature, upsBattery1Temperature, upsBattery2Temperature, upsVSB, ups3V3, ups5V1, ups12V1, ups5V2, ups12V2;
        private Label edidTitle;
        private ComboBox edidSelect, edidDownloadSelect;
        private Button button1, edidDownload, saveEdid;
        private TextBox edidDataText;
        private Label audioPanelLegend;
        private GroupBox audioBandsGroup;
        private ProgressBar[] audioLevelBars = new ProgressBar[7];
        private Label[] audioTriggerLbls = new Label[7];
        private Label serviceTitle, hexFileLbl, ProgramStatusLbl, PanelIndexLbl;
        private GroupBox ServiceGrp, programPanelGroup, setPanelIndexGroup, autoUpdateGroup;
        private Button EnterBootBut, ExitBootBut, browseProgramBut, ProgramBut, PanelIndexApplyBut, AutoUpdateBut;
        private ProgressBar ProgramProgress;
        private NumericUpDown NewPanelIndexUd;
        private CheckedListBox panelUpdateLst;
        private TextBox TestVectorFileTxt;
        private Button TestVectorFileBut, RunBut, PauseBut, StopBut, SaveBut;
        private Label testBenchStatusLbl;
        private ProgressBar TestProgress;
        private DataGridView TestResultsGrd;
    }
}
