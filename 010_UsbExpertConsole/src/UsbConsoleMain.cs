/*
 * Runs the main window of a USB panel test console: it creates one client per panel service (hub,
 * panels, LEDs, DMX, MIDI, screens, boot, UPS, EDID, audio), subscribes to their events and
 * connects them all. Panel input events arrive as lists, and each value is passed to the test
 * bench, filtered by the selected-panel map and the filter checkboxes, then posted to the UI
 * thread with BeginInvoke for logging or display. Connection is retried by a 6-second timer until
 * the hub reports connected. Command-line switches are handled only after the services are
 * connected, so upgrade, boot and auto-update actions run against live endpoints.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Weltezo.Branolia.UsbExpert;

using Weltezo.UsbExpert;

using UsbExpertConsole.Test;
using System.Diagnostics;
using UsbExpert = Weltezo.Branolia.UsbExpert;

namespace UsbExpertConsole
{
  
    public partial class UsbConsoleMain : Form
    {
        /// <summary>
        /// Receives every key, fader, wheel and roller value before any panel filtering, and gets
        /// the service endpoints each time a connection attempt runs.
        /// </summary>
        TestBench _TestBench = new TestBench();

        bool _online = true;
        PanelSoftwareCatalogue _panelSoftware = new PanelSoftwareCatalogue();

        /// <summary>
        /// Panel input handlers do not use this list; they post text to the UI with KeyListAdd
        /// instead.
        /// </summary>
        List<PanelEventData> statusMessages = new List<PanelEventData>();
        MidiWatcher midiWatch = new MidiWatcher();
        /// <summary>
        /// Background queue started in the constructor; command-line boot entry is posted to it so
        /// EnterBoot runs off the UI thread.
        /// </summary>
        Weltezo.General.Utilities.InvokeQueue worker = new Weltezo.General.Utilities.InvokeQueue();

        Hub hubService = new Hub();
        Panels panelService = new Panels();
        Leds ledService = new Leds();
        Weltezo.Branolia.UsbExpert.Dmx.Dmx dmxService = new Weltezo.Branolia.UsbExpert.Dmx.Dmx();
        Weltezo.Branolia.UsbExpert.Midi.Midi midiService = new Weltezo.Branolia.UsbExpert.Midi.Midi();
        Screens screenService = new Screens();
        Weltezo.Branolia.UsbExpert.Boot.Boot bootService = new Weltezo.Branolia.UsbExpert.Boot.Boot();
        Weltezo.Branolia.UsbExpert.Ups.Ups upsService = new Weltezo.Branolia.UsbExpert.Ups.Ups();
        Weltezo.Branolia.UsbExpert.Edid.Edid edidService = new Weltezo.Branolia.UsbExpert.Edid.Edid();
        Weltezo.Branolia.UsbExpert.Audio.Audio audioService = new Weltezo.Branolia.UsbExpert.Audio.Audio();

        /// <summary>
        /// Sized at construction; nothing in the code here reads or writes these elements.
        /// </summary>
        int[] WheelCount = new int[3];
        int _statusListLimit = 500;
        Dictionary<int, DmxViewUniverse> dmxInput = new Dictionary<int, DmxViewUniverse>();
        List<PanelInformation> _autoUpdatePanels = new List<PanelInformation>();
        Bitmap _ScreenDrawing = new Bitmap(240, 320);
        Dictionary<int, List<ScreenProperties>> _screenInfo = new Dictionary<int, List<ScreenProperties>>();
        /// <summary>
        /// Maps panel id to whether that panel is selected. A panel with no entry is ignored by
        /// every Process* handler except for the test bench call; an entry of false still gets
        /// wheel positions and LED echo, only the text log is suppressed.
        /// </summary>
        Dictionary<int, bool> _SelectedPanels = new Dictionary<int, bool>();
        /// <summary>
        /// Filled in the constructor with the twenty designer progress bars, so index 0 holds
        /// FaderBar1 and index 19 holds FaderBar20.
        /// </summary>
        ProgressBar[] FaderBars = new ProgressBar[20];
        /// <summary>
        /// Returned by PanelEventLimit only while limitChk is checked.
        /// </summary>
        int panelEventLimit = 500;
        /// <summary>
        /// In DateTime ticks of 100 ns, so 20,000,000 ticks is 2 seconds of red fade after a
        /// reversed timecode.
        /// </summary>
        double highlightDelay = 20000000;
        TimeSpan dmxTestInterval = TimeSpan.Zero;
        Stopwatch processingDelay = new Stopwatch();
        Dictionary<int, PanelInformation> connectedLogPanels = new Dictionary<int, PanelInformation>();
        /// <summary>
        /// Starts unsignalled, so a wait on it blocks until something calls Set.
        /// </summary>
        System.Threading.AutoResetEvent bootPanelConnected = new System.Threading.AutoResetEvent(false);
        TimecodeTrigger currentTimecodeTrigger = new TimecodeTrigger();
        List<MotorFader> motorFaders = new List<MotorFader>();
        bool[] bandAutoState = new bool[7];
        bool[] bandTriggerState = new bool[7];
        float[] bandTriggerLevel = new float[7];

        public UsbConsoleMain()
        {
            // Exception handling is initialised before any other setup, so failures in the steps
            // below go through it.
            Weltezo.General.ExceptionHandling.ExceptionManager.Initialise();
            UsbExpert.AcwSigning.OpenKey(this, "<RSAKeyValue><Modulus>YOUR_PUBLIC_KEY_MODULUS</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
            // The window handle is created before any service is connected. The event handlers
            // test IsHandleCreated and call BeginInvoke, which needs a handle, so events raised
            // during connection are not dropped.
            CreateHandle();

            InitializeComponent();

            // The designer controls exist only after InitializeComponent, so this control setup
            // must follow it.
            screenSelect.SelectedIndex = 0;
            FaderBars[0] = FaderBar1;
            FaderBars[1] = FaderBar2;
            FaderBars[2] = FaderBar3;
            FaderBars[3] = FaderBar4;
            FaderBars[4] = FaderBar5;
            FaderBars[5] = FaderBar6;
            FaderBars[6] = FaderBar7;
            FaderBars[7] = FaderBar8;
            FaderBars[8] = FaderBar9;
            FaderBars[9] = FaderBar10;
            FaderBars[10] = FaderBar11;
            FaderBars[11] = FaderBar12;
            FaderBars[12] = FaderBar13;
            FaderBars[13] = FaderBar14;
            FaderBars[14] = FaderBar15;
            FaderBars[15] = FaderBar16;
            FaderBars[16] = FaderBar17;
            FaderBars[17] = FaderBar18;
            FaderBars[18] = FaderBar19;
            FaderBars[19] = FaderBar20;

            _TestBench.Finished += new EventHandler(TestBench_Finished);
            _TestBench.NewStep += new EventHandler(TestBench_NewStep);

            // Handlers are wired before worker.Start and ConnectToService, so no event from a
            // service can arrive before its handler is attached.
            panelStatusCallback = new PanelStatusHandler(ProcessPanelStatus);
            worker.Start();

            hubService.OnPanelConnected += OnPanelConnected;
            hubService.OnPanelDisconnected += OnPanelDisconnected;
            hubService.OnPanelStatus += new PanelItemEventHandler<PanelStatus>(OnPanelStatus);
            hubService.OnInformationChanged += new PanelItemEventHandler<PanelInformation>(OnInformationChanged);
            hubService.OnControlResponse += hubService_OnControlResponse;

            panelService.OnKeyPress += new PanelItemsEventHandler<KeyValue>(panelService_KeyPress);
            panelService.OnFaderMoved += new PanelItemsEventHandler<FaderValue>(panelService_FaderMoved);
            panelService.OnWheelMoved += new PanelItemsEventHandler<WheelValue>(panelService_WheelMoved);
            panelService.OnWheelVelocity += new PanelItemsEventHandler<WheelVelocityValue>(panelService_OnWheelVelocity);
            panelService.OnRollerMoved += new PanelItemsEventHandler<RollerValue>(panelService_OnRollerMoved);
            panelService.OnMovingFader += new PanelItemsEventHandler<FaderValue>(panelService_OnMoveFader);

            dmxService.NewDmxInput += new PanelItemEventHandler<Weltezo.Branolia.UsbExpert.Dmx.DmxData>(Dmx_NewDmxInput);
            dmxService.NewDmxOutput += new PanelItemEventHandler<Weltezo.Branolia.UsbExpert.Dmx.DmxData>(Dmx_NewDmxOutput);

            midiService.NewMidiTimecode += new PanelItemEventHandler<Weltezo.Branolia.UsbExpert.Midi.MidiTimeInformation>(Midi_NewMidiTimecode);
            midiService.NewGeneratorTimecode += new PanelItemEventHandler<Weltezo.Branolia.UsbExpert.Midi.MidiTimeInformation>(Midi_NewGeneratorTimecode);

            screenService.OnNewProperties += new PanelItemsEventHandler<ScreenProperties>(_ScreenPanelEndpoint_OnProperties);

            audioService.NewAudioLevel += new PanelItemsEventHandler<Weltezo.Branolia.UsbExpert.Audio.AudioLevel>(audioService_NewAudioLevel);
            audioService.NewAudioTrigger +=new PanelItemsEventHandler<Weltezo.Branolia.UsbExpert.Audio.AudioLevel>(audioService_NewAudioTrigger);

            bootService.ProgramSoftwareProgress += new PanelItemEventHandler<Weltezo.Branolia.UsbExpert.Boot.ProgramSoftwareProgress>(Boot_ProgramSoftwareProgress);
            bootService.ProgramSoftwareComplete += new PanelItemEventHandler<Weltezo.Branolia.UsbExpert.Boot.ProgramSoftwareProgress>(Boot_ProgramSoftwareComplete);

            // Created but not started; ConnectToService(bool) starts it only after a failed
            // attempt.
            connectionPoll = new System.Windows.Forms.Timer();
            connectionPoll.Interval = 6000;
            connectionPoll.Tick +=new EventHandler(connectionPoll_Tick);

            System.Threading.Thread.Sleep(1000);

            // Panel software is loaded from the "Panel Software" folder under the application
            // start-up path and given to the test bench before the first connection attempt.
            _panelSoftware.Find(System.IO.Path.Combine(Application.StartupPath, "Panel Software"));
            _TestBench.SoftwareCatalogue = _panelSoftware;

            // The first connection attempt runs with retry enabled, so on failure the poll timer
            // keeps calling it every 6 seconds.
            ConnectToService(true);
            Text += " " + Application.ProductVersion;

            midiChannel.SelectedIndex = 0;
            midiCommand.DataSource = Enum.GetValues(typeof(Weltezo.Branolia.UsbExpert.Midi.MidiCommands));

            // Runs after connecting, so switches such as boot can read hubService.GetPanels() from
            // a live hub.
            ProcessCommandLine();
            UpdateVisibleTabs();
        }

        /// <summary>
        /// Gives 0 while limitChk is unchecked and panelEventLimit (500) while it is checked.
        /// </summary>
        public int PanelEventLimit
        {
            get
            {
                if (!limitChk.Checked)
                    return 0;

                return panelEventLimit;
            }
        }

        #region Key
        /// <summary>
        /// Hub callback for key events. It returns without work until the window handle exists, and
        /// catches any exception and writes it to the console so one bad value cannot throw back
        /// into the service.
        /// </summary>
        private void panelService_KeyPress(List<KeyValue> values)
        {
            try
            {
                if (!IsHandleCreated)
                    return;

                foreach (var key in values)
                    ProcessKeyPress(key);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// The test bench always sees the key. Logging needs the panel to be in _SelectedPanels,
        /// marked selected, and KeysFilterChk to be checked. The LED echo needs only the panel to
        /// be in the map.
        /// </summary>
        private void ProcessKeyPress(KeyValue value)
        {
            _TestBench.KeyPress(value);

            bool selectedpanel;
            if (_SelectedPanels.TryGetValue(value.PanelId, out selectedpanel))
            {
                if (KeysFilterChk.Checked & selectedpanel)
                    if (IsHandleCreated)
                        BeginInvoke(new KeyListAddDelegate(KeyListAdd), new PanelEventData(value, string.Format("PanelId: {0} KeyCode: {1} KeyState: {2}", value.PanelId, value.ItemId, value.Value)));

                // In LED test 3 each key drives the LED with the same panel and item id: a value
                // above 0 turns it on (1), and 0 or less turns it off. For example, a press of key
                // 5 on panel 2 lights LED 5 on panel 2, and its release clears it.
                if (CurrentLedTest == 3)
                {
                    Weltezo.Branolia.UsbExpert.LedValue led;
                    if (value.Value > 0)
                        led = new Weltezo.Branolia.UsbExpert.LedValue(value.PanelId, value.ItemId, 1);
                    else
                        led = new Weltezo.Branolia.UsbExpert.LedValue(value.PanelId, value.ItemId, 0);

                    List<Weltezo.Branolia.UsbExpert.LedValue> values = new List<UsbExpert.LedValue>();
                    values.Add(led);
                    ledService.LedOnOff(values);
                }
            }
        }
        #endregion Key

        #region Fader

        /// <summary>
        /// Same guard and exception handling as the key handler, applied to fader moves.
        /// </summary>
        private void panelService_FaderMoved(List<FaderValue> values)
        {
            try
            {
                if (!IsHandleCreated)
                    return;

                foreach (FaderValue value in values)
                    ProcessFaderMove(value);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// The log text grows with optional parts. Time is added when wheelVelChk is checked, start
        /// level and time when showVectorsChk is checked, and the action when showReasonChk is
        /// checked. The on-screen fader bar moves only for the panel held in _SelectedPanelId.
        /// </summary>
        private void ProcessFaderMove(FaderValue value)
        {
            var currentlevel = value.Value;

            _TestBench.FaderMoved(value);

            bool selectedpanel;
            if (_SelectedPanels.TryGetValue(value.PanelId, out selectedpanel))
            {

                if (FadersFilterChk.Checked & selectedpanel)
                {
                    string valueString = "PanelId: " + value.PanelId + " FaderId: " + value.ItemId + " Value: " + currentlevel;

                    if (wheelVelChk.Checked)
                        valueString += string.Format(" Time: {0:0.###}", value.TimeStamp);

                    if (showVectorsChk.Checked)
                        valueString += string.Format(" [StartValue: {0} StartTime: {1:0.0}]", value.StartLevel, value.StartTimeStamp);

                    if (showReasonChk.Checked)
                        valueString += string.Format(" Reason: {0}", value.Action.ToString());

                    BeginInvoke(new KeyListAddDelegate(KeyListAdd), new PanelEventData(value, valueString));

                    if (_SelectedPanelId == value.PanelId)
                        BeginInvoke(new MoveFaderDelegate(MoveFader), value.ItemId, currentlevel);
                }

                // In LED test 3 the fader level is sent as the brightness of the LED with the same
                // id, so moving fader 3 dims or brightens LED 3.
                if (CurrentLedTest == 3)
                {
                    List<Weltezo.Branolia.UsbExpert.LedValue> values = new List<UsbExpert.LedValue>();
                    values.Add(new Weltezo.Branolia.UsbExpert.LedValue(value.PanelId, value.ItemId, currentlevel));
                    ledService.LedLevel(values);
                }
            }
        }
        #endregion Fader

        #region Wheel
        private void panelService_WheelMoved(List<WheelValue> values)
        {
            try
            {
                if (!IsHandleCreated)
                    return;

                foreach (WheelValue value in values)
                    ProcessWheelMoved(value);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// The log line needs WheelsFilterChk and the selected flag. The WheelMoved UI update is
        /// posted for any panel in the map, even when the panel is not marked selected.
        /// </summary>
        private void ProcessWheelMoved(WheelValue value)
        {
            _TestBench.WheelMoved(value);
            bool selectedpanel;
            if (_SelectedPanels.TryGetValue(value.PanelId, out selectedpanel))
            {
                if (WheelsFilterChk.Checked & selectedpanel)
                {
                    string valString = "PanelId: " + value.PanelId + " WheelId: " + value.ItemId + " Value: " + value.Value;

                    if (wheelVelChk.Checked)
                        valString += string.Format(" Time: {0:0.###}", value.TimeStamp);

                    BeginInvoke(new KeyListAddDelegate(KeyListAdd), new PanelEventData(value, valString));
                }

                BeginInvoke(new MoveFaderDelegate(WheelMoved), value.ItemId, value.Value);
            }
        }

        private void panelService_OnWheelVelocity(List<WheelVelocityValue> values)
        {
            try
            {
                if (!IsHandleCreated)
                    return;

                foreach (WheelVelocityValue value in values)
                    ProcessWheelVelocity(value);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Velocity events do not reach the test bench. They are logged only when wheelVelChk is
        /// checked, so that one checkbox adds timestamps to other events and also turns on these
        /// lines.
        /// </summary>
        private void ProcessWheelVelocity(WheelVelocityValue value)
        {
            bool selectedpanel;
            if (_SelectedPanels.TryGetValue(value.PanelId, out selectedpanel))
                if (wheelVelChk.Checked & selectedpanel)
                {
                    string valString = string.Format("PanelId: {0} WheelId: {1} Velocity: {2:0.0} Duration: {3:0.000}", value.PanelId, value.ItemId, value.Velocity, value.Duration);
                    BeginInvoke(new KeyListAddDelegate(KeyListAdd), new PanelEventData(value, valString));
                }
        }
        #endregion Wheel

        #region Roller

        private void panelService_OnRollerMoved(List<RollerValue> values)
        {
            try
            {
                if (!IsHandleCreated)
                    return;

                foreach (RollerValue value in values)
                    ProcessRollerMoved(value);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Roller logging shares WheelsFilterChk with wheels. The second lookup by index cannot
        /// throw, because TryGetValue has already found the key.
        /// </summary>
        private void ProcessRollerMoved(RollerValue value)
        {
            _TestBench.RollerMoved(value);
            bool selectedpanel;
            if (_SelectedPanels.TryGetValue(value.PanelId, out selectedpanel))
            {
                if (WheelsFilterChk.Checked & _SelectedPanels[value.PanelId])
                {
                    BeginInvoke(new KeyListAddDelegate(KeyListAdd), new PanelEventData(value, "PanelId: " + value.PanelId + " RollerId: " + value.ItemId + " Value: " + value.Value));
                }
            }
        }
        #endregion Roller

        #region Slider
        private void panelService_OnMoveFader(List<FaderValue> values)
        {
            try
            {
                if (!IsHandleCreated)
                    return;

                foreach (FaderValue value in values)
                    ProcessMoveFader(value);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Logs motor-fader move commands. Speed is shown inverted as a percentage: Speed 0 gives
        /// 100.0%, Int32.MaxValue gives 0.0%, and about Int32.MaxValue/2 gives roughly 50.0%.
        /// </summary>
        private void ProcessMoveFader(FaderValue value)
        {
            bool selectedpanel;
            if (_SelectedPanels.TryGetValue(value.PanelId, out selectedpanel))
            {
                if (moveFaderFilter.Checked & _SelectedPanels[value.PanelId])
                {
                    string valString = string.Format("PanelId: {0} FaderId: {1} Move: {2} Speed: {3:0.0}%", value.PanelId, value.ItemId, value.Value, (Int32.MaxValue - value.Speed) / (float)Int32.MaxValue * 100f);

                    if (wheelVelChk.Checked)
                        valString += string.Format(" Time: {0:0.###}", value.TimeStamp);

                    BeginInvoke(new KeyListAddDelegate(KeyListAdd), new PanelEventData(value, valString));
                }
            } 
        }
        #endregion Slider  

        private void connectionPoll_Tick(object sender, EventArgs e)
        {
            ConnectToService(true);
        }

        /// <summary>
        /// The whole command line, executable path included, is split on '-' and '/', and only the
        /// first word of each piece is matched, so unknown pieces are skipped. For "/? Getting
        /// Started" the help topic becomes "Getting Started" with any quotes removed. After
        /// parsing, the actions run in a fixed order: upgrade, boot, auto-update, then help.
        /// </summary>
        private void ProcessCommandLine()
        {
            bool upgrade = false, gotHelp = false, gotbootUpgrade = false, auto = false;
            string helpTopic = "";

            string[] commands = Environment.CommandLine.Split(new char[] { '-', '/' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string command in commands)
            {
                string[] s = command.Trim().Split(' ');
                switch (s[0])
                {
                    case "update":
                        upgrade = true;
                        break;

                    case "q":
                        QuiteMode = true;
                        break;

                    case "auto":
                        auto = true;
                        break;

                    case "boot":
                    case "b":
                        gotbootUpgrade = true;
                        break;

                    case "?":
                        gotHelp = true;
                        if (s.Length > 1)
                            helpTopic = String.Join(" ", s, 1, s.Length - 1).Replace("\"", "");
                        break;
                }
            }

            if (upgrade)
                EnterPanelUpgradeMode();

            // EnterBoot is queued on the worker with the hub's current panel list, so the
            // constructor does not wait for boot entry to finish.
            if (gotbootUpgrade && hubService != null)
                worker.Invoke(new EnterBootHandler(EnterBoot), hubService.GetPanels());

            if (auto)
                RunAutoUpdate();

            if (gotHelp)
                Help.ShowHelp(this, Properties.Settings.Default.HelpFileName, HelpNavigator.TopicId, helpTopic);
        }

        /// <summary>
        /// A failed attempt with retry set starts the poll timer. A success, or a failure with
        /// retry false, stops it, which ends polling once the hub connects.
        /// </summary>
        private void ConnectToService(bool retry)
        {
            if (!ConnectToService() & retry)
                connectionPoll.Start();
            else
                connectionPoll.Stop();
        }


        /// <summary>
        /// Whether the application is connected to the hub service.
        /// </summary>
        public bool Connected
        {
            get
            {
                return hubService.Connected;
            }
        }

        /// <summary>
        /// Every service client is connected in turn whatever the earlier results, then panels, the
        /// connected list and the status label are refreshed. Five endpoints are then handed to the
        /// test bench. The return value is the hub's Connected state only, so a failed service
        /// other than the hub does not trigger a retry.
        /// </summary>
        private bool ConnectToService()
        {
            hubService.Connect();
            panelService.Connect();
            ledService.Connect();
            dmxService.Connect();
            midiService.Connect();
            screenService.Connect();
            bootService.Connect();
            upsService.Connect();
            edidService.Connect();
            audioService.Connect();

            RefreshAllPanels();
            UpdateConnectedPanelsList();
            RefreshConnectionStatus();

            _TestBench.HubEndpoint = hubService;
            _TestBench.PanelEndpoint = panelService;
            _TestBench.LedEndpoint = ledService;
            _TestBench.DmxEndpoint = dmxService;
            _TestBench.BootEndpoint = bootService;

            CheckWindriver();

            return Connected;
        }


        /// <summary>
        /// Test bench endpoints are cleared before the services disconnect, so the test bench drops
        /// its references first. Exceptions are swallowed.
        /// </summary>
        private void DisconnectPanels()
        {
            try
            {
                _TestBench.ClearEndpoints();
                hubService.Disconnect();
                panelService.Disconnect();
                ledService.Disconnect();
                midiService.Disconnect();
                dmxService.Disconnect();
                screenService.Disconnect();
                bootService.Disconnect();
                upsService.Disconnect();
                edidService.Disconnect();
                audioService.Disconnect();
            }
            catch { }
        }
     


        /// <summary>
        /// Shows one of three states. If the hub is not alive the service is reported as not
        /// running. If it is alive and WindriverStatus holds text, a driver error is shown.
        /// Otherwise the service is shown as connected.
        /// </summary>
        private void RefreshConnectionStatus()
        {
            if (hubService.IsAlive())
            {
                if (!string.IsNullOrEmpty(hubService.WindriverStatus))
                    StatusLbl.Text = "USB Driver Error!";
                else
                    StatusLbl.Text = "Acw Usb Service Connected...";
            }
            else
                StatusLbl.Text = "Acw Usb Service Not Running!";
        }


        /// <summary>
        /// Sends a refresh request to the hub for every panel it lists, using item id 0. Nothing is
        /// sent while the hub is not connected.
        /// </summary>
        private void RefreshAllPanels()
        {
            if (hubService.Connected)
            {
                foreach (var panel in hubService.GetPanels())
                    hubService.RefreshPanel(new Weltezo.Branolia.UsbExpert.UsbPanelItem(panel.PanelId, 0));
            }
        }


        /// <summary>
        /// When raised off the UI thread, only timecode from the panel chosen in
        /// SelectedTimecodePanel is re-posted to the UI thread, and everything else is dropped.
        /// Once on the UI thread it shows the time and frame rate, adding "df" for drop-frame, and
        /// updates the reverse highlight.
        /// </summary>
        private void Midi_NewMidiTimecode(Weltezo.Branolia.UsbExpert.Midi.MidiTimeInformation time)
        {
            if(this.InvokeRequired)
            {
                if (SelectedTimecodePanel != null)
                    if (time.PanelId == SelectedTimecodePanel.PanelId)
                        this.BeginInvoke(new PanelItemEventHandler<Weltezo.Branolia.UsbExpert.Midi.MidiTimeInformation>(Midi_NewMidiTimecode), time);
                return;
            }

            timecodeInLbl.Text = time.Time.ToString();
            inFrameRate.Text = time.Time.DropFrame ? string.Format("{0}df", time.Time.FrameRate) : string.Format("{0}", time.Time.FrameRate);

            HighlightReverseTimecode(time.Time.TotalTicks);
        }

        /// <summary>
        /// A timecode lower than the previous one (with a previous value present) stamps the
        /// reverse time. For 2 seconds after that the label fades from red to black: at 1 second
        /// diff is 10,000,000 ticks, level is 127 and the red component is 128. After that the
        /// label is black.
        /// </summary>
        void HighlightReverseTimecode(long ticks)
        {
            double diff = (double)DateTime.Now.Ticks;

            if (lastTimecode != 0 && lastTimecode > ticks)
            {
                lastTimecodeReverse = DateTime.Now.Ticks;
            }
            diff -= lastTimecodeReverse;

            if (diff < highlightDelay)
            {
                byte level = (byte)(diff * 255 / highlightDelay);
                timecodeInLbl.ForeColor = Color.FromArgb(255 - level, 0, 0);
            }
            else
                timecodeInLbl.ForeColor = Color.Black;

            // The current value is kept for the next call's reverse check, so the first timecode
            // after lastTimecode is 0 never counts as a reverse.
            lastTimecode = ticks;
        }

        /// <summary>
        /// Follows the same thread-marshalling pattern as incoming timecode, but filters on
        /// SelectedDmxPanel and shows the generator output with no reverse highlight.
        /// </summary>
        private void Midi_NewGeneratorTimecode(Weltezo.Branolia.UsbExpert.Midi.MidiTimeInformation time)
        {
            if (this.InvokeRequired)
            {
                if (SelectedDmxPanel != null)
                    if (time.PanelId == SelectedDmxPanel.PanelId)
                        this.BeginInvoke(new PanelItemEventHandler<Weltezo.Branolia.UsbExpert.Midi.MidiTimeInformation>(Midi_NewGeneratorTimecode), time);
                return;
            }

            timecodeOutLbl.Text = time.Time.ToString();
            outFrameRate.Text = time.Time.DropFrame ? string.Format("{0}df", time.Time.FrameRate) : string.Format("{0}", time.Time.FrameRate);
        }
    }
}
