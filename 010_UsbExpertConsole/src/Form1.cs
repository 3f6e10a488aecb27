/*
 * Connects the console window to five local Acw services (panel hub, preset panels, screen, DMX
 * and boot) through one AcwProvider, and relays their events into the form's state and controls.
 * The constructor builds the controls and then connects to the services. Connecting subscribes
 * each event handler and registers its wrapper with the provider, then refreshes the panel list
 * and hands the preset-panel endpoint to the test bench. Service events arrive off the UI thread.
 * Their handlers either store data in shared fields (_programPercentage, _programStatus,
 * _screenInfo, dmxInput) or post parameterless updates to the UI thread with BeginInvoke, skipping
 * the post while the window handle does not exist. Every handler catches its own exceptions and
 * writes them to the console.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

using Weltezo.Branolia;
using Weltezo.Branolia.UsbExpert;

using Weltezo.UsbExpert;

using Weltezo.General.ExceptionHandling;

namespace UsbExpertConsole
{
    public partial class Form1 : Form
    {
        Mutex _singleInstance;

        /// <summary>
        /// Created before InitializeComponent and used for every service connection and callback
        /// registration; its OnExit is attached to Application.ApplicationExit in the constructor.
        /// </summary>
        AcwProvider _AcwProvider;

        /// <summary>
        /// Null when the panel hub service could not be reached, so every use in ConnectToService
        /// is guarded by a null check.
        /// </summary>
        PanelHub _PanelHubEndpoint;
        /// <summary>
        /// Receives _UsbPanelEndpoint at the end of ConnectToService, which may be null if the
        /// preset panel service was not found.
        /// </summary>
        TestBench _TestBench = new TestBench();

        bool _online = true;
        bool _logOpen;

        BinaryLogReader _logReader = new BinaryLogReader();

        /// <summary>
        /// Filled in the constructor by searching the "Panel Software" folder under the
        /// application's startup path.
        /// </summary>
        PanelSoftwareCatalogue _panelSoftware = new PanelSoftwareCatalogue();

        ExceptionManager _exManager = new ExceptionManager("Stagecraft USB Expert Console");

        List<string> statusMessages = new List<string>();

        /// <summary>
        /// Each callback wrapper is kept in a field; the same instance is both subscribed through
        /// GetCallback and registered with _AcwProvider.
        /// </summary>
        AcwAsyncEventProvider<PanelHub, PanelInfo> _PanelConnectedCallback;
        AcwAsyncEventProvider<PanelHub, PanelInfo> _PanelDisconnectedCallback;
        AcwAsyncEventProvider<PanelHub, PanelStatusArgs> _PanelStatusCallback;

        /// <summary>
        /// Each endpoint stays null when its service is not reached; event subscriptions for an
        /// endpoint are made only when it is non-null.
        /// </summary>
        AllPanels _UsbPanelEndpoint;
        ScreenPanel _ScreenPanelEndpoint;
        DmxPanel _DmxPanelEndpoint;
        BootPanel _BootPanelEndpoint;

        AcwAsyncEventProvider<AllPanels, KeyPressArgs> _KeyPressCallback;
        AcwAsyncEventProvider<AllPanels, FaderMovedArgs> _FaderMovedCallback;
        AcwAsyncEventProvider<AllPanels, PanelItemArgs> _WheelMovedCallback;
        AcwAsyncEventProvider<AllPanels, PanelItemArgs> _RollerMovedCallback;
        /// <summary>
        /// Three slots, one per wheel group shown on the wheels tab (Wheel1 to Wheel3 labels and
        /// progress bars).
        /// </summary>
        int[] WheelCount = new int[3];

        /// <summary>
        /// Written by the boot endpoint's progress and completion handlers on the service's thread,
        /// and read by UpdateProgramPercentage after it is posted to the UI thread.
        /// </summary>
        int _programPercentage;
        int _programStatus;

        int _statusListLimit = 400;
        int _itemListLimit = 400;
        int CurrentLedTest = 0;
        int TestLedValue = 0;
        int TestLedIndex = 0;
        int TestOldLedIndex = 0;

        int ScreenLineX = 0;
        int ScreenLineY = 0;

        int CurrentDmxTest = 0;
        int DmxTestLevel = 0;
        /// <summary>
        /// Keyed by panel id; an entry is created the first time DMX input arrives for that panel
        /// and reused afterwards.
        /// </summary>
        Dictionary<int, DmxViewUniverse> dmxInput = new Dictionary<int, DmxViewUniverse>();
        bool _autoUpdateActive = false;
        List<PanelInfo> _autoUpdatePanels = new List<PanelInfo>();

        Bitmap _ScreenDrawing = new Bitmap(240, 320);
        /// <summary>
        /// Keyed by panel id; each new properties event replaces the earlier entry for that panel.
        /// </summary>
        Dictionary<int, ScreenProperties> _screenInfo = new Dictionary<int, ScreenProperties>();

        Dictionary<int, bool> _SelectedPanels = new Dictionary<int, bool>();
        Dictionary<int, int> _ListIndexToPanelId = new Dictionary<int, int>();
        int _SelectedPanelId;

        /// <summary>
        /// Gives index-based access to the twenty designer fader bars; filled in the constructor so
        /// that index n holds FaderBar n+1.
        /// </summary>
        ProgressBar[] FaderBars = new ProgressBar[20];

        private IContainer components;
        private ListBox KeyList;
        private TabControl OperationTabs;
        private TabPage FaderTab;
        private TabPage tabPage2;
        private TextBox LedLvlTxt;
        private TrackBar LedLevelTb;
        private Button FaderLedTest;
        private System.Windows.Forms.Timer TestTimer;
        private Button button2;
        private Button button1;
        private TabPage tabPage3;
        private Button button4;
        private Button button3;
        private Button button6;
        private Label label4;
        private NumericUpDown LedTestEnd;
        private Label label3;
        private NumericUpDown LedTestStart;
        private Button button7;
        private CheckBox KeysFilterChk;
        private CheckBox FadersFilterChk;
        private CheckBox LedsFilterChk;
        private CheckBox WheelsFilterChk;
        private StatusStrip statusStrip;
        private ToolStripStatusLabel StatusLbl;
        private GroupBox groupBox1;
        private CheckedListBox PanelList;
        private GroupBox groupBox2;
        private ListBox MsgList;
        private GroupBox groupBox3;
        private Label label11;
        private ProgressBar FaderBar8;
        private Label label12;
        private ProgressBar FaderBar7;
        private Label label9;
        private ProgressBar FaderBar6;
        private Label label10;
        private ProgressBar FaderBar5;
        private Label label7;
        private ProgressBar FaderBar4;
        private Label label8;
        private ProgressBar FaderBar3;
        private Label label6;
        private ProgressBar FaderBar2;
        private Label label5;
        private ProgressBar FaderBar1;
        private Label label15;
        private ProgressBar FaderBar20;
        private Label label16;
        private ProgressBar FaderBar19;
        private Label label17;
        private ProgressBar FaderBar18;
        private Label label18;
        private ProgressBar FaderBar17;
        private Label label19;
        private ProgressBar FaderBar16;
        private Label label20;
        private ProgressBar FaderBar15;
        private Label label21;
        private ProgressBar FaderBar14;
        private Label label22;
        private ProgressBar FaderBar13;
        private Label label23;
        private ProgressBar FaderBar12;
        private Label label24;
        private ProgressBar FaderBar11;
        private Label label13;
        private ProgressBar FaderBar10;
        private Label label14;
        private ProgressBar FaderBar9;
        private Label PanelNameFdr;
        private GroupBox groupBox4;
        private Button button5;
        private System.Windows.Forms.Timer ScreenTimer;
        private TabPage tabPage4;
        private GroupBox groupBox5;
        private GroupBox groupBox7;
        private GroupBox groupBox6;
        private ProgressBar Wheel2Progress;
        private Button button8;
        private Label Wheel1CountLbl;
        private Label label25;
        private Label Wheel1ValueLbl;
        private Label label1;
        private ProgressBar Wheel1Progress;
        private Button button9;
        private Label Wheel2CountLbl;
        private Label label26;
        private Label Wheel2ValueLbl;
        private Label label28;
        private Button button10;
        private Label Wheel3CountLbl;
        private Label label27;
        private Label Wheel3ValueLbl;
        private Label label30;
        private ProgressBar Wheel3Progress;
        private TabPage tabPage5;
        private Button TestVectorFileBut;
        private Label label2;
        private OpenFileDialog OpenTestFileDlg;
        private TextBox TestVectorFileTxt;
        private Button RunBut;
        private Button StopBut;
        private Button PauseBut;
        private ProgressBar TestProgress;
        private SplitContainer splitContainer1;
        private SplitContainer splitContainer2;
        private SplitContainer splitContainer3;
        private Button SaveBut;
        private SaveFileDialog SaveTestFileDlg;
        private Label label29;
        private NumericUpDown TestSpeedUD;
        private Label label31;
        private NumericUpDown ScreenRefreshUD;
        private TabPage tabPage6;
        private Label label32;
        private GroupBox groupBox8;
        private Label label33;
        private NumericUpDown DmxTestSpeedUD;
        private Button DmxOnOffBut;
        private Button DmxFadeBut;
        private NumericUpDown DmxEndUD;
        private Label label34;
        private NumericUpDown DmxStartUD;
        private TrackBar DmxLevelFdr;
        private TextBox DmxLevelTxt;
        private CheckBox DmxPort2Chk;
        private CheckBox DmxPort1Chk;
        private System.Windows.Forms.Timer DmxTestTimer;
        private Button ClearMsgBut;
        private Button RefreshBut;
        private Button ResetBut;
        private GroupBox groupBox9;
        private TrackBar LampSlider;
        private Label label37;
        private TrackBar ContrastSlider;
        private Label label36;
        private TrackBar BrightnessSlider;
        private Label label35;
        private TabControl tabControl2;
        private TabPage tabPage7;
        private DataGrid TestResultsGrd;
        private TabPage tabPage8;
        private DataGrid TriggerGrid;
        private GroupBox groupBox10;
        private Button DmxRxStateBut;
        private Button DmxTxStateBut;
        private GroupBox groupBox11;
        private Label DmxParamsLbl;
        private Button DmxParamsSetBut;
        private Label label39;
        private NumericUpDown DmxParamsMABNum;
        private Label label38;
        private NumericUpDown DmxParamsBreakNum;
        private Label label41;
        private Button ClearKeysBut;
        private TabPage InfoTab;
        private PropertyGrid PanelInfoGrid;
        private CheckBox StopBitChk;
        private TabPage ServiceTab;
        private GroupBox groupBox12;
        private Label label40;
        private Button EnterBootBut;
        private GroupBox ServiceGrp;
        private Button ExitBootBut;
        private ComboBox servicePanelCmb;
        private Label label42;
        private GroupBox groupBox13;
        private Button ProgramBut;
        private Label hexFileLbl;
        private Label label43;
        private ProgressBar ProgramProgress;
        private OpenFileDialog openHexFileDlg;
        private Label ProgramStatusLbl;
        private Label label44;
        private GroupBox groupBox14;
        private Label PanelIndexLbl;
        private Label label46;
        private Label label45;
        private Button PanelIndexApplyBut;
        private NumericUpDown NewPanelIndexUd;
        private MenuStrip menuStrip1;
        private ToolStripMenuItem fileToolStripMenuItem;
        private ToolStripMenuItem OpenMnu;
        private ToolStripMenuItem closeToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripMenuItem OnlineMnu;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripMenuItem exitToolStripMenuItem;
        private OpenFileDialog OpenLogDialog;
        private GroupBox groupBox15;
        private CheckedListBox panelUpdateLst;
        private Label label47;
        private Button AutoUpdateBut;
        private ToolStripMenuItem serviceMnu;
        private ToolStripMenuItem pauseServiceMnu;
        private ServiceController UsbExpertService;
        private ToolStripMenuItem startAcwMnu;
        private ToolStripMenuItem pauseAcwMnu;
        private ToolStripMenuItem stopAcwMnu;
        private GroupBox groupBox16;
        private Button viewDmxBut;
        private TabPage timecodeTab;
        private GroupBox groupBox18;
        private GroupBox groupBox17;
        private GroupBox groupBox19;
        private Button timecodeResetBut;
        private Button timecodeStopBut;
        private Button button12;
        private GroupBox groupBox20;
        private Button ScreenStrobePulseBut;
        private Button ScreenStrobeFlashBut;
        private Button ScreenStrobeOffBut;
        private GroupBox groupBox21;
        private Panel panel1;
        private TextBox statusFilterTxt;
        private Label label48;
        private Button button11;
        private ToolStripMenuItem logsToolStripMenuItem;
        private ToolStripMenuItem openLogMnu;

        /// <summary>
        /// Parameterless signature used with BeginInvoke to run UpdatePanelList or
        /// UpdateProgramPercentage on the form's thread.
        /// </summary>
        delegate void UpdateDelegate();

        /// <summary>
        /// Order matters: the provider must exist before ConnectToService uses it. The designer
        /// controls must exist before FaderBars is filled and before ConnectToService writes
        /// StatusLbl.
        /// </summary>
        public Form1()
        {
            _AcwProvider = new AcwProvider();

            InitializeComponent();

            // Zero-based mapping onto the one-based designer names, e.g. FaderBars[0] is FaderBar1
            // and FaderBars[19] is FaderBar20.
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

            // Lets the provider run its exit handling when the application shuts down.
            Application.ApplicationExit += new EventHandler(_AcwProvider.OnExit);

            //
            // Attach an event to a test bench
            //
            _TestBench.Finished += new EventHandler(TestBench_Finished);
            // Test bench progress and completion are reported back to the form through these two
            // handlers.
            _TestBench.NewStep += new EventHandler(TestBench_NewStep);
            
            //
            // Connect to the local services
            //
            Thread.Sleep(1000);

            // Runs after a one-second pause on the constructing thread, before the form is shown,
            // so the window handle may not yet exist when early events arrive.
            ConnectToService();
            
            // The path ends in a backslash, so the catalogue gets the folder itself rather than a
            // file name.
            _panelSoftware.Find(Application.StartupPath + @"\Panel Software\");

            string[] versions = Application.ProductVersion.Split('.');
            this.Text = this.Text + " " + versions[0] + "." + versions[1];
            if (versions[2] != "0")
            {
                this.Text += " Beta " + versions[2];
            }

        }

        #region Connect to Service

        /// <summary>
        /// Follows the same pattern for each service. It copies the current endpoint into an
        /// AcwService variable and lets ConnectToLocalService fill it by reference. It then casts
        /// the result back to the endpoint type and attaches events only if the result is non-null.
        /// </summary>
        private void ConnectToService()
        {
            // A ref argument must match the parameter type exactly, so the typed endpoint field
            // cannot be passed directly and goes through this AcwService variable.
            AcwService tempService = _PanelHubEndpoint;

            _AcwProvider.ConnectToLocalService("localhost", "AcwExpertPanelHub", typeof(PanelHub), ref tempService);
            // A null result stays null through the cast and skips the subscriptions below.
            _PanelHubEndpoint = (PanelHub)tempService;

            if (_PanelHubEndpoint != null)
            {
                // For each hub event, a wrapper is built around the handler, its callback is added
                // to the endpoint event, and the wrapper is registered with the provider.
                _PanelConnectedCallback = new AcwAsyncEventProvider<PanelHub, PanelInfo>(OnPanelConnected);
                _PanelHubEndpoint.OnPanelConnected += _PanelConnectedCallback.GetCallback();
                _AcwProvider.Register(_PanelConnectedCallback);

                _PanelDisconnectedCallback = new AcwAsyncEventProvider<PanelHub, PanelInfo>(OnPanelDisconnected);
                _PanelHubEndpoint.OnPanelDisconnected += _PanelDisconnectedCallback.GetCallback();
                _AcwProvider.Register(_PanelDisconnectedCallback);

                _PanelStatusCallback = new AcwAsyncEventProvider<PanelHub, PanelStatusArgs>(OnPanelStatus);
                _PanelHubEndpoint.OnPanelStatus += _PanelStatusCallback.GetCallback();
                _AcwProvider.Register(_PanelStatusCallback);

                // AttachEvent returns the handler to subscribe and outputs the wrapper through
                // tempService, which is then registered; this overwrites tempService.
                _PanelHubEndpoint.OnInfoChanged += _AcwProvider.AttachEvent<PanelHub, PanelControlArgs>(_PanelHubEndpoint_OnInfoChanged, out tempService);
                _AcwProvider.Register(tempService);
            }

            // Reset to the current field before the next connection, because tempService may still
            // hold the wrapper output by AttachEvent above.
            tempService = _UsbPanelEndpoint;

            _AcwProvider.ConnectToLocalService("localhost", "AcwExpertPresetPanel", typeof(AllPanels), ref tempService);
            _UsbPanelEndpoint = (AllPanels)tempService;

            if (_UsbPanelEndpoint != null)
            {
                _KeyPressCallback = new AcwAsyncEventProvider<AllPanels, KeyPressArgs>(OnKeyPress);
                _UsbPanelEndpoint.OnKeyPress += _KeyPressCallback.GetCallback();
                _AcwProvider.Register(_KeyPressCallback);

                _FaderMovedCallback = new AcwAsyncEventProvider<AllPanels, FaderMovedArgs>(OnFaderMoved);
                _UsbPanelEndpoint.OnFaderMoved += _FaderMovedCallback.GetCallback();
                _AcwProvider.Register(_FaderMovedCallback);

                _WheelMovedCallback = new AcwAsyncEventProvider<AllPanels, PanelItemArgs>(OnWheelMoved);
                _UsbPanelEndpoint.OnWheelMoved += _WheelMovedCallback.GetCallback();
                _AcwProvider.Register(_WheelMovedCallback);

                _RollerMovedCallback = new AcwAsyncEventProvider<AllPanels, PanelItemArgs>(OnRollerMoved);
                _UsbPanelEndpoint.OnRollerMoved += _RollerMovedCallback.GetCallback();
                _AcwProvider.Register(_RollerMovedCallback);

                // The status label reports only on the preset panel service; the other services
                // leave it unchanged.
                StatusLbl.Text = "Acw Usb Service Connected...";
            }
            else
            {
                StatusLbl.Text = "Acw Usb Service Not Running!";
            }

            tempService = _ScreenPanelEndpoint;

            // Only the screen properties event is subscribed; its handler caches the data without
            // touching the UI.
            _AcwProvider.ConnectToLocalService("localhost", "AcwExpertScreenPanel", typeof(ScreenPanel), ref tempService);
            _ScreenPanelEndpoint = (ScreenPanel)tempService;

            if (_ScreenPanelEndpoint != null)
            {
                _ScreenPanelEndpoint.OnProperties += _AcwProvider.AttachEvent<ScreenPanel, ScreenPropertiesArgs>(_ScreenPanelEndpoint_OnProperties, out tempService);
                _AcwProvider.Register(tempService);

            }

            tempService = _DmxPanelEndpoint;

            // The DMX endpoint is connected here without any event subscription.
            _AcwProvider.ConnectToLocalService("localhost", "AcwExpertDmxPanel", typeof(DmxPanel), ref tempService);
            _DmxPanelEndpoint = (DmxPanel)tempService;

            tempService = _BootPanelEndpoint;

            _AcwProvider.ConnectToLocalService("localhost", "AcwExpertBootPanel", typeof(BootPanel), ref tempService);
            _BootPanelEndpoint = (BootPanel)tempService;

            // Software programming reports progress and completion through two events. Both feed
            // _programPercentage, and the completion event also sets _programStatus, before the
            // display is refreshed on the UI thread.
            if (_BootPanelEndpoint != null)
            {
                _BootPanelEndpoint.OnProgramSoftwareProgress += _AcwProvider.AttachEvent<BootPanel, PanelControlArgs>(_BootPanelEndpoint_OnProgramSoftwareProgress, out tempService);
                _AcwProvider.Register(tempService);

                _BootPanelEndpoint.OnProgramSoftwareComplete += _AcwProvider.AttachEvent<BootPanel, PanelControlArgs>(_BootPanelEndpoint_OnProgramSoftwareComplete, out tempService);
                _AcwProvider.Register(tempService);
            }

            //
            // Update the panel list
            //
            UpdatePanelList();

            //
            // Inform the Panel Bench
            //
            _TestBench.Panels = _UsbPanelEndpoint;
        }

        /// <summary>
        /// Runs on the service's thread and only updates the cache, so it needs no BeginInvoke.
        /// Failures are caught and written to the console rather than thrown back to the caller.
        /// </summary>
        void _ScreenPanelEndpoint_OnProperties(ScreenPanel sender, ScreenPropertiesArgs eventArgs)
        {
            try
            {
                ScreenProperties info = new ScreenProperties(eventArgs);

                _screenInfo[eventArgs.PanelId] = info;
            }catch(Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }
        /// <summary>
        /// Creates a DmxViewUniverse for a panel on first use, then hands the port, start address
        /// and data block to it, so later data for the same panel accumulates in one view.
        /// </summary>
        void _DmxPanelEndpoint_OnDmxInputData(DmxPanel sender, DmxArgs eventArgs)
        {
            try
            {
                if (!dmxInput.ContainsKey(eventArgs.PanelId))
                {
                    dmxInput[eventArgs.PanelId] = new DmxViewUniverse();
                }

                DmxViewUniverse view = dmxInput[eventArgs.PanelId];

                view.SetDmx(eventArgs.PortId, eventArgs.StartAddress, eventArgs.Data);
            }catch(Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }
        /// <summary>
        /// Forces the displayed percentage to 100 regardless of the last progress value, and keeps
        /// the result carried in Value for the status display.
        /// </summary>
        void _BootPanelEndpoint_OnProgramSoftwareComplete(BootPanel sender, PanelControlArgs eventArgs)
        {
            try
            {
                _programPercentage = 100;
                _programStatus = eventArgs.Value;
                // BeginInvoke throws when the window handle does not exist, so completions that
                // arrive before the form is shown or after it is destroyed update the fields but
                // post no refresh.
                if (this.IsHandleCreated)
                {
                    this.BeginInvoke(new UpdateDelegate(UpdateProgramPercentage));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }
        /// <summary>
        /// Any change to panel info triggers a full rebuild of the panel list on the UI thread; the
        /// event arguments are not used.
        /// </summary>
        void _PanelHubEndpoint_OnInfoChanged(PanelHub sender, PanelControlArgs eventArgs)
        {
            try
            {
                if (this.IsHandleCreated)
                {
                    this.BeginInvoke(new UpdateDelegate(UpdatePanelList));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }
        /// <summary>
        /// Progress values below 99 are stored; 99 and above are ignored so that only the
        /// completion event sets 100. For example, a sequence 97, 98, 99 leaves 98 shown until
        /// completion arrives.
        /// </summary>
        void _BootPanelEndpoint_OnProgramSoftwareProgress(BootPanel sender, PanelControlArgs eventArgs)
        {
            try
            {
                if (eventArgs.Value < 99)
                {
                    _programPercentage = eventArgs.Value;
                }
                // The refresh is posted even when the value was ignored, which redraws the
                // unchanged percentage.
                if (this.IsHandleCreated)
                {
                    this.BeginInvoke(new UpdateDelegate(UpdateProgramPercentage));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        #endregion

        ~Form1()
        {
        }

        private void button1_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// The connected panel's info is ignored; the whole list is rebuilt on the UI thread
        /// through UpdatePanelList.
        /// </summary>
        void OnPanelConnected(PanelHub sender, PanelInfo e)
        {
            try
            {
                if (this.IsHandleCreated)
                {
                    this.BeginInvoke(new UpdateDelegate(UpdatePanelList));
                }
            }
            catch (Exception except)
            {
                Console.WriteLine(except.Message);
            }
        }

        /// <summary>
        /// Uses the same refresh path as a connection, so a removed panel disappears when the list
        /// is rebuilt from the hub.
        /// </summary>
        void OnPanelDisconnected(PanelHub sender, PanelInfo e)
        {
            //
            // Update the panel list on the main thread
            //
            try
            {
                if (this.IsHandleCreated)
                {
                    this.BeginInvoke(new UpdateDelegate(UpdatePanelList));
                }
            }
            catch (Exception except)
            {
                Console.WriteLine(except.Message);
            }
        }

    }
}
