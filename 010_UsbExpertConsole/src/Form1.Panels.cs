/*
 * Shows live input and status from attached USB control panels, drives LED and screen tests on
 * them, and runs a test bench whose results go into a grid. Events from the panel and hub
 * endpoints arrive off the UI thread through AcwAsyncEventProvider callbacks wired up in
 * ConnectPanels; each handler first forwards the event to _TestBench, then uses Invoke or
 * BeginInvoke to update the key list, status list, fader bars and wheel bars. UpdatePanelList
 * rebuilds the panel lists and the _ListIndexToPanelId and _SelectedPanels maps, and most actions
 * read those maps to decide which panels to act on. CurrentLedTest, the TestLed fields and
 * TestTimer hold the shared LED-test state. Turning Online on or off subscribes or unsubscribes
 * the panel events.
 */
namespace UsbExpertConsole
{
    using System;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.ServiceProcess;
    using System.Windows.Forms;
    using Weltezo.Branolia;
    using Weltezo.Branolia.UsbExpert;
    using Weltezo.General.ExceptionHandling;
    using Weltezo.Expert;
    using Weltezo.UsbExpert;
    using Weltezo.ExpertConsole.Updater;
    using System.Threading;

    

    /// <summary>
    /// Summary description for Form1.
    /// </summary>
    public partial class Form1 : System.Windows.Forms.Form
    {
        /// <summary>
        /// Handles a hub status event on a callback thread and turns it into a timestamped line for
        /// the status list. When the event concerns a panel in the Unknown or Old state, it also
        /// queues a rebuild of the panel list.
        /// </summary>
        private void OnPanelStatus(PanelHub sender, PanelStatusArgs e)
        {
            try
            {
                // Skips the work until the window handle exists, because Invoke and BeginInvoke
                // cannot marshal to the UI thread before then.
                if (this.IsHandleCreated)
                {
                    string status;

                    if (e.PanelInformation != null)
                    {
                        // For example, a message "Connected" from a panel named Desk with index 2
                        // gives "<time> (Desk 2) Connected".
                        status = DateTime.Now.ToLongTimeString() + " (" + e.PanelInformation.Name + " " + e.PanelInformation.Index + ") " + e.Message;

                        // If the state is old software or unknown software then update the panel list in case a new service handle has been created                                            
                        if ( e.PanelInformation.Status == PanelInfo.PanelState.Unknown || e.PanelInformation.Status == PanelInfo.PanelState.Old)
                        {
                            // BeginInvoke queues the rebuild and returns at once, so the status
                            // line below is not held up by it. Both still run in order on the UI
                            // thread.
                            BeginInvoke(new UpdateDelegate(UpdatePanelList));                            
                        }
                    }
                    else
                    {
                        status = DateTime.Now.ToLongTimeString() + " " + e.Message;
                    }

                    // Invoke blocks this callback thread until AddStatus has run on the UI thread,
                    // so status lines are added in the order they arrive.
                    this.Invoke(new KeyListAddDelegate(this.AddStatus), new object[] {status});
                }
            }
            catch (System.Exception ex)
            {
                // Any failure, including marshalling after the form is gone, is only written to
                // the console, so the event source never sees an exception.
                System.Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Handles a key event. The test bench always sees it, but logging and LED echo happen only
        /// for panels that are already in _SelectedPanels.
        /// </summary>
        private void OnKeyPress(AllPanels sender, KeyPressArgs e)
        {
            // Write to status area of window for determining that the interface is working

            try
            {
                // Pass the key to the test bench
                _TestBench.KeyPress(e);

                // Get the selected panel
                bool selected;

                // A panel missing from the map has not been listed by UpdatePanelList yet, so its
                // keys are ignored here. The LED echo below needs only the map entry; it does not
                // check the selected flag.
                if ( _SelectedPanels.TryGetValue(e.PanelId, out selected) )
                {
                    if (this.KeysFilterChk.Checked)
                    {
                        if (selected)
                        {
                            this.BeginInvoke(new KeyListAddDelegate(this.KeyListAdd), new object[] { "PanelId: " + e.PanelId + " KeyCode: " + e.KeyCode + " KeyState: "+ e.KeyState });                            
                        }
                    }

                    // If this is the LED test then set the LED to the state of the key
                    if (CurrentLedTest == TEST_ALL_LED)
                    {
                        // Any positive key state counts as pressed and lights the key's LED; zero
                        // or below turns it off, so the LED follows the key while TEST_ALL_LED is
                        // active.
                        if (e.KeyState > 0)
                        {
                            sender.LedOnOff(e.PanelId, e.KeyCode, 1);
                        }
                        else
                        {
                            sender.LedOnOff(e.PanelId, e.KeyCode, 0);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Handles a batch of fader moves. Each fader in e.Faders goes to the test bench, may be
        /// logged and shown, and is mirrored to its LED during the all-LED test.
        /// </summary>
        private void OnFaderMoved(AllPanels sender, FaderMovedArgs e)
        {
            try
            {
                bool selected;

                // A fader event carries several fader values, so every step below runs once per
                // fader in the batch.
                foreach (PanelItemArgs args in e.Faders)
                {
                    _TestBench.FaderMoved(args);

                    // Write to status area of window for determining that the interface is working
                    if (_SelectedPanels.TryGetValue(args.PanelId, out selected))
                    {
                        if (this.FadersFilterChk.Checked)
                        {
                            if (selected)
                            {
                                this.BeginInvoke(new KeyListAddDelegate(this.KeyListAdd), new object[] { "PanelId: " + args.PanelId + " FaderId: " + args.ItemId + " Value: " + args.Value });

                                // If this event is from the current panel then update the fader display, via the UI thread
                                if (_SelectedPanelId == args.PanelId)
                                {
                                    // The on-screen fader bars show only the panel picked in
                                    // PanelList, so moves from other panels are logged but not
                                    // drawn.
                                    this.BeginInvoke(new MoveFaderDelegate(this.MoveFader), new object[] { args.ItemId, args.Value });
                                }
                            }
                        }

                        // If this is an LED test then set all the LED values for the panels to the same as the fader
                        if (CurrentLedTest == TEST_ALL_LED)
                        {
                            // Sets the LED with the fader's item id to the fader's value, on any
                            // listed panel, whether or not it is checked.
                            sender.LedLevel(args.PanelId, args.ItemId, args.Value);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }
        }



        /// <summary>
        /// Fader ids start at 1 and map to FaderBars[Fader - 1]. Ids above FADER_BAR_COUNT are
        /// ignored.
        /// </summary>
        private void MoveFader(int Fader, int Value)
        {
            if (Fader <= FADER_BAR_COUNT)
            {
                FaderBars[Fader - 1].Value = Value;
            }
        }


        /// <summary>
        /// Adds a relative wheel movement to that wheel's running total and shows both the total
        /// and its position within the progress bar range. Runs on the UI thread through
        /// BeginInvoke from OnWheelMoved.
        /// </summary>
        private void WheelMoved(int Wheel, int Value)
        {            
            WheelCount[Wheel - 1] = WheelCount[Wheel - 1] + Value;

            // The total never drops below zero, so turning past the start stops at 0. For example,
            // a total of 3 moved by -5 becomes 0, not -2.
            if ( WheelCount[Wheel - 1] < 0 )
                WheelCount[Wheel - 1] = 0;

            // Wraps the total into 0..WHEEL_BAR_RANGE for the bar. With a range of 64 and a total
            // of 70, the bar shows 70 % 65 = 5 while the count label shows 70.
            int value = WheelCount[Wheel - 1] % (WHEEL_BAR_RANGE + 1);

            // Update the progress bar
            switch (Wheel)
            {
                case 1:
                    Wheel1ValueLbl.Text = value.ToString();
                    Wheel1CountLbl.Text = WheelCount[0].ToString();
                    Wheel1Progress.Value = value;
                    break;

                case 2:
                    Wheel2ValueLbl.Text = value.ToString();
                    Wheel2CountLbl.Text = WheelCount[1].ToString();
                    Wheel2Progress.Value = value;
                    break;

                case 3:
                    Wheel3ValueLbl.Text = value.ToString();
                    Wheel3CountLbl.Text = WheelCount[2].ToString();
                    Wheel3Progress.Value = value;
                    break;
            }
        }

        /// <summary>
        /// Handles a wheel event. The wheel bars are updated for any listed panel, even when it is
        /// unchecked or the wheels filter is off; only the log line depends on those.
        /// </summary>
        private void OnWheelMoved(AllPanels sender, PanelItemArgs e)
        {
            try
            {
                _TestBench.WheelMoved(e);

                // Write to status area of window for determining that the interface is working
                bool selected;
                if ( _SelectedPanels.TryGetValue(e.PanelId, out selected) )
                {
                    // MoveFaderDelegate is reused below for WheelMoved because the two methods
                    // share the (int, int) signature.
                    if (this.WheelsFilterChk.Checked)
                    {
                        if (selected)
                        {
                            this.BeginInvoke(new KeyListAddDelegate(this.KeyListAdd), new object[] { "PanelId: " + e.PanelId + " WheelId: " + e.ItemId + " Value: " + e.Value });
                        }
                    }

                    // Update wheel bars
                    this.BeginInvoke(new MoveFaderDelegate(this.WheelMoved), new object[] { e.ItemId, e.Value });
                }                
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Handles a roller event. It goes to the test bench and is logged only for a checked panel
        /// when the wheels filter box is ticked; no bar is updated for rollers.
        /// </summary>
        private void OnRollerMoved(AllPanels sender, PanelItemArgs e)
        {
            try
            {
               _TestBench.RollerMoved(e);

                // Write to status area of window for determining that the interface is working
                bool selected;
                // The TryGetValue test comes first, so the indexer after it is reached only when
                // the key exists and cannot throw.
                if (_SelectedPanels.TryGetValue(e.PanelId, out selected) && this.WheelsFilterChk.Checked && _SelectedPanels[e.PanelId])
                {                    
                    this.BeginInvoke(new KeyListAddDelegate(this.KeyListAdd), new object[] { "PanelId: " + e.PanelId + " RollerId: " + e.ItemId + " Value: " + e.Value });
                }
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }
        }

        

        /// <summary>
        /// Puts the newest entry at the top of the key list and trims the oldest ones from the
        /// bottom. A limit of zero or less turns trimming off.
        /// </summary>
        private void KeyListAdd(string NewItem)
        {
            KeyList.Items.Insert(0, NewItem);

            if (_itemListLimit > 0)
            {
                // Check if the number of items is greater then the limit, if it is remove one
                while (KeyList.Items.Count > _itemListLimit)
                {
                    // The item at index _itemListLimit is the first one past the limit. With a
                    // limit of 150 and 151 items, removing index 150 drops the oldest entry.
                    KeyList.Items.RemoveAt(_itemListLimit);
                }
            }
        }

        /// <summary>
        /// Keeps statusMessages newest-first and capped at _statusListLimit the same way KeyListAdd
        /// caps the key list, then calls UpdateStatusMessages to refresh what is shown.
        /// </summary>
        private void AddStatus(string NewItem)
        {
            statusMessages.Insert(0, NewItem);

            if (_statusListLimit > 0)
            {
                // Check if the number of items is greater then the limit, if it is remove one
                while (statusMessages.Count > _statusListLimit)
                {
                    statusMessages.RemoveAt(_statusListLimit);
                }
            }

            // Runs after the trim so the refresh sees the capped list.
            UpdateStatusMessages();
        }

        /// <summary>
        /// Rebuilds the panel list, the service combo and the update list from the hub's current
        /// panels. Every panel starts checked, and panels in BootLoader state enable the service
        /// group. Does nothing when the hub endpoint is gone.
        /// </summary>
        private void UpdatePanelList()
        {
            int index;
            bool serviceRequired = false;

            // Check if the connection to the ARC is still valid, if not release the endpoint
            if ( !AcwProvider.IsAlive(_PanelHubEndpoint) )
            {
                // Dropping the endpoint here makes the check below skip the rebuild, so the lists
                // keep their last contents when the connection is lost.
                _PanelHubEndpoint = null;
            }
            
            if ( _PanelHubEndpoint != null )
            {
                // All three lists and the index map are cleared before refilling. Entries in
                // _SelectedPanels are not removed, so panels that have gone keep their last flag.
                PanelList.Items.Clear();				

                servicePanelCmb.Items.Clear();
                panelUpdateLst.Items.Clear();

                servicePanelCmb.Text = "";

                _ListIndexToPanelId.Clear();

                List<PanelInfo> panels;
                // The hub fills the panel list through the out parameter. The code below walks it
                // with no null check.
                _PanelHubEndpoint.GetPanels(out panels);

                // The list index is mapped to the panel id only after the item has been added and
                // checked. _SelectedPanels is then set directly, so the starting selection does
                // not depend on the ItemCheck handler finding that mapping.
                foreach (PanelInfo panel in panels)
                {
                    switch (panel.Status)
                    {
                        // Only BootLoader panels do extra work: they go to the service combo and
                        // possibly the update list, and they turn on the service group. The other
                        // states just fall through to the listing below.
                        case PanelInfo.PanelState.BootLoader:
                            serviceRequired = true;
                            NewBootItemAttached(new PanelInfo(panel));
                            break;

                        case PanelInfo.PanelState.Connected:
                            break;

                        case PanelInfo.PanelState.CurrentSoftware:
                            break;

                        case PanelInfo.PanelState.Old:
                            break;

                        case PanelInfo.PanelState.Unknown:
                            break;

                        case PanelInfo.PanelState.VersionBad:
                            break;
                    }

                    // Add the item to the list
                    index = PanelList.Items.Add(new PanelInfo(panel));

                    // Default board is checked
                    PanelList.SetItemChecked(index, true);  

                    // Create an index to panel ID index
                    _ListIndexToPanelId[index] = panel.Id;

                    // Update the selected panel list
                    _SelectedPanels[panel.Id] = true;

                    // initialise the screen if it is a screen, get the screen properties.
                    if ( (panel.Id & 0xF0) == 0x50 || (panel.DeviceId & 0xF0) == 90 )
                    {
                        // Fetches screen properties for panels whose id has 0x50 in its upper four
                        // bits, or whose device id, masked the same way, equals 90.
                        _ScreenPanelEndpoint.GetProperties(panel.Id);
                    }
                }

                // The service group stays enabled only if at least one panel was in BootLoader
                // state during this rebuild.
                ServiceGrp.Enabled = serviceRequired;
            }
        }

        /// <summary>
        /// Adds a boot-loader panel to the service combo, and adds it to the update list already
        /// checked when the software catalogue reports its version as Older than the one held for
        /// its id group.
        /// </summary>
        private void NewBootItemAttached(PanelInfo item)
        {
            servicePanelCmb.Items.Add(item);

            // Masking the id with 240 (0xF0) keeps only the upper four bits, so panels that share
            // those bits are checked against the same catalogue entry.
            if ( item.SoftwareVersion != "" && _panelSoftware.CheckVersion(item.Id & 240, item.SoftwareVersion) == PanelSoftwareCatalogue.Age.Older )
            {
                panelUpdateLst.Items.Add(item, true);
            }
        }

        /// <summary>
        /// Shows programming progress. A non-zero _programStatus is treated as failure, and a
        /// percentage of 100 as done. During auto update, either outcome moves on to RunAutoUpdate.
        /// </summary>
        private void UpdateProgramPercentage()
        {
            ProgramProgress.Value = _programPercentage;

            // if an error happened stop.
            if (_programStatus != 0)
            {
                ProgramStatusLbl.Text = "Programming Failed!";

                // RunAutoUpdate is called before the message box below, which is modal and would
                // otherwise keep it waiting until the user closes the box.
                if (_autoUpdateActive)
                {
                    RunAutoUpdate();
                }

                MessageBox.Show("Panel update has failed due to a USB error! Please fix the problem and try again?", "Update Panel Software", MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }
            // if the programming has finished update the progress bar and panel lists
            else if ( _programPercentage == 100 )
            {
                // Reached only when _programStatus is 0 and the percentage is exactly 100. Values
                // in between just move the progress bar.
                ProgramStatusLbl.Text = "Completed";

                if (_autoUpdateActive)
                {
                    RunAutoUpdate();
                }
            }
        }

        private void textBox1_TextChanged(object sender, System.EventArgs e)
        {
        
        }

        private void button1_Click_1(object sender, System.EventArgs e)
        {
        
        }

        

        /// <summary>
        /// Removes the event handlers first, then closes every connection held by _AcwProvider, so
        /// no callback is left attached while the connections shut down.
        /// </summary>
        private void Form_Close(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {                        
            DisconnectPanels();

            _AcwProvider.CloseAllConnections();
        }

        /// <summary>
        /// Wraps each form handler in an AcwAsyncEventProvider, adds its callback to the endpoint's
        /// event, and registers the provider with _AcwProvider. Each endpoint is wired only when it
        /// is not null. The created providers are kept in fields so DisconnectPanels can remove the
        /// same handlers later.
        /// </summary>
        void ConnectPanels()
        {
            // Create the service connections to the Service

            if (_PanelHubEndpoint != null)
            {
                _PanelStatusCallback = new AcwAsyncEventProvider<PanelHub, PanelStatusArgs>(OnPanelStatus);
                _PanelHubEndpoint.OnPanelStatus += _PanelStatusCallback.GetCallback();
                _AcwProvider.Register(_PanelStatusCallback);
            }

            // Key, fader, wheel and roller events all come from _UsbPanelEndpoint, so all four are
            // wired only when that endpoint exists.
            if ( _UsbPanelEndpoint != null )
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
            }
        }

        /// <summary>
        /// Removes each handler whose provider was created by ConnectPanels. Errors are swallowed,
        /// so a failed removal does not stop a form from closing or going offline.
        /// </summary>
        void DisconnectPanels()
        {
            try
            {
                // The provider fields are left set after removal, so calling this again removes
                // the same callbacks again.
                if (_PanelStatusCallback != null)
                {
                    _PanelHubEndpoint.OnPanelStatus -= _PanelStatusCallback.GetCallback();                                     
                }

                if (_KeyPressCallback != null)
                {
                    _UsbPanelEndpoint.OnKeyPress -= _KeyPressCallback.GetCallback();
                }

                if (_FaderMovedCallback != null)
                {
                    _UsbPanelEndpoint.OnFaderMoved -= _FaderMovedCallback.GetCallback();
                }

                if (_WheelMovedCallback != null)
                {
                    _UsbPanelEndpoint.OnWheelMoved -= _WheelMovedCallback.GetCallback();
                }

                if (_RollerMovedCallback != null)
                {
                    _UsbPanelEndpoint.OnRollerMoved -= _RollerMovedCallback.GetCallback();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Online state of the console. Setting it to a new value updates the menu check and
        /// connects or disconnects the panel events; setting the same value does nothing.
        /// </summary>
        bool Online
        {
            get
            {
                return _online;
            }

            set
            {
                if (_online != value)
                {
                    _online = value;

                    // Update the menu
                    OnlineMnu.Checked = value;

                    // Close the log if open
                    if ( _online && _logOpen )
                    {
                        CloseLog();
                    }

                    // Going online closes any open log before the events are wired, and the event
                    // wiring is always the last step of the change.
                    if (_online)
                    {
                        ConnectPanels();
                    }
                    else
                    {
                        DisconnectPanels();
                    }
                }


            }
        }

        /// <summary>
        /// Sets every LED from LedTestStart up to but not including LedTestEnd to the slider level
        /// on all checked panels, then shows the level.
        /// </summary>
        private void LedLevelTb_Scroll(object sender, System.EventArgs e)
        {
            SetLedRange((int)LedTestStart.Value, (int)LedTestEnd.Value, LedLevelTb.Value);

            LedLvlTxt.Text = LedLevelTb.Value.ToString();
        }

        /// <summary>
        /// Sends one batched LedLevel call covering the half-open range [startLed, endLed) on every
        /// listed, checked panel. For example, start 1 and end 4 give LEDs 1, 2 and 3. Does nothing
        /// unless both endpoints exist.
        /// </summary>
        private void SetLedRange(int startLed, int endLed, int value)
        {
            List<PanelInfo> panels;

            List<PanelItemArgs> ledValues    = new List<PanelItemArgs>();

            if (_UsbPanelEndpoint != null && _PanelHubEndpoint != null)
            {
                _PanelHubEndpoint.GetPanels(out panels);

                bool selected;

                foreach (PanelInfo panel in panels)
                {
                    if (_SelectedPanels.TryGetValue(panel.Id, out selected))
                    {
                        if (selected)
                        {                            
                            // If endLed is not above startLed, no LEDs are added and an empty
                            // array is sent.
                            for (int led = startLed; led < endLed; led++)
                            {
                                ledValues.Add(new PanelItemArgs(panel.Id, led, value));                                
                            }
                        }
                    }
                }

                _UsbPanelEndpoint.LedLevel(ledValues.ToArray());
            }
        }

        /// <summary>
        /// Starts or stops the fader LED sweep. Clicking while another timer test runs switches to
        /// the sweep without stopping the timer; clicking during the sweep stops it.
        /// </summary>
        private void FaderLedTest_Click(object sender, System.EventArgs e)
        {
            // The interval is read from TestSpeedUD on every click, so a new speed applies from
            // the next start or switch.
            TestTimer.Interval = (int)TestSpeedUD.Value;

            // If the panels are doing another test then cancel that test first
            if (CurrentLedTest == TEST_FADER_LED)
            {
                TestTimer.Enabled = false;

                CurrentLedTest = TEST_NONE;
            }
            else
            {
                // The sweep starts at LED 1 at level 0. An old index of 0 means there is no
                // previous LED to dim yet.
                CurrentLedTest = TEST_FADER_LED;

                TestLedValue    = 0;
                TestLedIndex    = 1;
                TestOldLedIndex = 0;

                // Start the test timer
                TestTimer.Enabled = true;

            }
        }

        /// <summary>
        /// Advances the running LED test by one step. In the fader sweep, the current LED brightens
        /// in steps of LED_TEST_INCREMENT while the previous LED dims by the same amount. Any other
        /// test flashes the whole range on and off each tick.
        /// </summary>
        private void TestTimer_Tick(object sender, System.EventArgs e)
        {
            List<PanelInfo> panels = new List<PanelInfo>();

            if (CurrentLedTest == TEST_FADER_LED)
            {
                // Keeps the top step from skipping 255. With an increment of 4, the values go 248,
                // 252, then 255 (clamped), and the tick after that takes the value to 259.
                if (TestLedValue >= MAX_TEST_LED_VALUE - LED_TEST_INCREMENT && TestLedValue < MAX_TEST_LED_VALUE )
                {
                    TestLedValue = MAX_TEST_LED_VALUE;
                }
                else 
                {
                    TestLedValue = TestLedValue + LED_TEST_INCREMENT;
                }

                // Going past the maximum resets the level to 0 and moves to the next LED, with the
                // finished LED becoming the one to dim.
                if (TestLedValue > MAX_TEST_LED_VALUE)
                {
                    TestLedValue = 0;

                    TestOldLedIndex = TestLedIndex;

                    // Move on to the next LED
                    TestLedIndex++;

                    // Check if we are at the end of the LED range
                    if (TestLedIndex > (int)LedTestEnd.Value)
                    {
                        // Past LedTestEnd the index goes back to 0. The next LED after that is 1,
                        // and once the old index is 0 no LED is dimmed.
                        TestLedIndex = 0;
                    }
                }
                else
                {
                    // Panels are only fetched when the level did not wrap. On the wrap tick the
                    // list stays empty, so no LED is written during that tick.
                    _PanelHubEndpoint.GetPanels(out panels);
                }

                foreach (PanelInfo panel in panels)
                {
                    if ( _SelectedPanels.ContainsKey(panel.Id) && _SelectedPanels[panel.Id] )
                    {
                        // The dimming LED gets the inverse of the rising level. For example, at
                        // level 100 the new LED is at 100 and the old one at 155.
                        if (TestOldLedIndex > 0)
                        {
                            _UsbPanelEndpoint.LedLevel(panel.Id, TestOldLedIndex, MAX_TEST_LED_VALUE - TestLedValue);
                        }

                        _UsbPanelEndpoint.LedLevel(panel.Id, TestLedIndex, TestLedValue);
                    }
                }
            }
            else
            {
                // Flips between 0 and MAX_TEST_LED_VALUE on each tick, so the whole range blinks
                // at the timer rate.
                if (TestLedValue == 0)
                {
                    TestLedValue = MAX_TEST_LED_VALUE;                    
                }
                else
                {
                    TestLedValue = 0;
                }

                // The +1 is needed because SetLedRange excludes endLed; with it, LED LedTestEnd is
                // included in the blink.
                SetLedRange((int)LedTestStart.Value, (int)LedTestEnd.Value + 1, TestLedValue);
            }
        }

        /// <summary>
        /// Turns on LEDs from LedTestStart up to but not including LedTestEnd, one LedOnOff call
        /// per LED, on every listed, checked panel.
        /// </summary>
        private void button1_Click_2(object sender, System.EventArgs e)
        {
            if (_UsbPanelEndpoint != null && _PanelHubEndpoint != null)
            {
                List<PanelInfo> panels;

                _PanelHubEndpoint.GetPanels(out panels);

                foreach ( PanelInfo panel in panels )
                {
                    if (_SelectedPanels.ContainsKey(panel.Id) && _SelectedPanels[panel.Id])
                    {
                        // The bounds are read from the controls on every pass through the loop,
                        // once per panel.
                        for (int led = (int)LedTestStart.Value; led < (int)LedTestEnd.Value; led++)
                        {
                            _UsbPanelEndpoint.LedOnOff(panel.Id, led, 1);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs the same steps as button1_Click_2: it sets LedOnOff to 1 across the same half-open
        /// range on the checked panels.
        /// </summary>
        private void button2_Click(object sender, System.EventArgs e)
        {
            if (_UsbPanelEndpoint != null && _PanelHubEndpoint != null)
            {
                List<PanelInfo> panels;

                _PanelHubEndpoint.GetPanels(out panels);

                foreach (PanelInfo panel in panels)
                {
                    if (_SelectedPanels.ContainsKey(panel.Id) && _SelectedPanels[panel.Id])
                    {
                        for (int led = (int)LedTestStart.Value; led < (int)LedTestEnd.Value; led++)
                        {
                            _UsbPanelEndpoint.LedOnOff(panel.Id, led, 1);
                        }
                    }
                }
            }        
        }

        /// <summary>
        /// Sends a SCREEN_SIZE_BYTES buffer with every byte set to 0x00 to layer 0 of the panel
        /// selected in PanelList.
        /// </summary>
        private void button3_Click(object sender, System.EventArgs e)
        {
            byte[] pixels = new byte[SCREEN_SIZE_BYTES]; 

            for (int x = 0; x < pixels.Length; x++)
            {
                pixels[x] = 0x00;
            }

            _ScreenPanelEndpoint.DrawScreen(_SelectedPanelId, 0, pixels);
        }

        /// <summary>
        /// Sends a SCREEN_SIZE_BYTES buffer with every byte set to 0xFF to layer 0 of panel id 81,
        /// when the screen endpoint exists.
        /// </summary>
        private void button4_Click(object sender, System.EventArgs e)
        {
            byte[] pixels = new byte[SCREEN_SIZE_BYTES]; 

            for (int x = 0; x < pixels.Length; x++)
            {
                pixels[x] = 0xFF;
            }

            if (_ScreenPanelEndpoint != null)
            {
                _ScreenPanelEndpoint.DrawScreen(81, 0, pixels);
            }
        }

        
        /// <summary>
        /// Encodes _ScreenDrawing as GIF into memory and sends those bytes to layer 0 of panel id
        /// 81. The array allocated on the first line is replaced by the stream's buffer before use.
        /// </summary>
        private void button5_Click(object sender, System.EventArgs e)
        {
            byte[] pixels = new byte[SCREEN_SIZE_BYTES]; 

            MemoryStream ms = new MemoryStream();

            _ScreenDrawing.Save(ms, ImageFormat.Gif);                   

            // GetBuffer returns the stream's internal array, which can be longer than the GIF data
            // written into it.
            pixels = ms.GetBuffer();

            ms.Close();

            _ScreenPanelEndpoint.DrawScreen(81, 0, pixels);
        }

        /// <summary>
        /// Starts or stops the timer test whose ticks blink the LED range. It resets the same sweep
        /// fields as FaderLedTest_Click, and a second click stops the timer.
        /// </summary>
        private void button6_Click(object sender, System.EventArgs e)
        {
            TestTimer.Interval = (int)TestSpeedUD.Value;

            // If the panels are doing another test then cancel that test first
            if (CurrentLedTest == TEST_NEXT_LED)
            {
                TestTimer.Enabled = false;

                // Zero is TEST_NONE.
                CurrentLedTest = 0;
            }
            else
            {
                CurrentLedTest = TEST_NEXT_LED;

                TestLedValue    = 0;
                TestLedIndex    = 1;
                TestOldLedIndex = 0;

                // Start the test timer
                TestTimer.Enabled = true;

            }
        }

        /// <summary>
        /// Toggles the all-LED echo mode. It uses no timer; OnKeyPress and OnFaderMoved read
        /// CurrentLedTest and copy each key state or fader value to its LED.
        /// </summary>
        private void button7_Click(object sender, System.EventArgs e)
        {
            if (CurrentLedTest == TEST_ALL_LED)
            {
                CurrentLedTest = TEST_NONE;
            }
            else
            {
                CurrentLedTest = TEST_ALL_LED;
            }
        }

        /// <summary>
        /// Sets the panel used for fader display and screen drawing, and shows its details in the
        /// name box and property grid.
        /// </summary>
        private void PanelList_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // Check if the selected item is a panel
            if (this.PanelList.SelectedItem is PanelInfo)
            {
                // _SelectedPanelId is a single current panel. It is separate from the checked
                // flags in _SelectedPanels, which choose the panels for logging and LED tests.
                _SelectedPanelId = ((PanelInfo)PanelList.SelectedItem).Id;

                PanelNameFdr.Text = PanelList.SelectedItem.ToString();

                PanelInfoGrid.SelectedObject = PanelList.SelectedItem;
            }
        }

        private void progressBar2_Click(object sender, System.EventArgs e)
        {
        
        }

        private void progressBar19_Click(object sender, System.EventArgs e)
        {
        
        }

        /// <summary>
        /// Keeps _SelectedPanels in step with the check boxes. ItemCheck fires before the change is
        /// applied, which is why e.NewValue is read rather than the list's current state.
        /// </summary>
        private void PanelList_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            int panelId;

            // If the item is in the dictionary then modify the selection
            if (_ListIndexToPanelId.TryGetValue(e.Index, out panelId))
            {
                // An index missing from _ListIndexToPanelId leaves the selection unchanged.
                if ( e.NewValue == CheckState.Checked )
                {
                    _SelectedPanels[panelId] = true;
                }
                else
                {
                    _SelectedPanels[panelId] = false;
                }
            }
        }


        /// <summary>
        /// Starts or stops the screen line test on the selected panel. Each click resets the column
        /// position to 0, while ScreenLineY keeps its value between runs.
        /// </summary>
        private void button5_Click_1(object sender, System.EventArgs e)
        {
            ScreenLineX = 0;

            if ( ScreenTimer.Enabled )
            {
                ScreenTimer.Enabled = false;
            }
            else
            {
                // Layer visibility is set only when starting; stopping just disables the timer.
                _ScreenPanelEndpoint.SetLayerVisability(_SelectedPanelId, 0, 2);

                ScreenTimer.Interval = (int)ScreenRefreshUD.Value;

                ScreenTimer.Enabled = true;
            }
        }

        /// <summary>
        /// Draws one frame of the line test on the selected panel's screen, using its properties
        /// from _screenInfo. Panels without an entry are skipped.
        /// </summary>
        private void ScreenTimer_Tick(object sender, System.EventArgs e)
        {
            if (_screenInfo.ContainsKey(_SelectedPanelId))
            {
                ScreenProperties plist = _screenInfo[_SelectedPanelId];

                // Width is taken from VerticalResolution and height from HorizontalResolution, and
                // the buffer size is based on those two values.
                int width  = plist.VerticalResolution;
                int height = plist.HorizontalResolution;
                // One bit per pixel, width / 8 bytes per row. For example, width 128 and height 20
                // give 16 bytes per row and a 320-byte buffer.
                byte[] pixels = new byte[width / 8 * height];  

                // needs to be drawn from the BOTTOM LEFT UPWARDS
                
                for (int i = ScreenLineX; i < width/8 * height; i+= width / 8 )
                {
                    // Sets the same byte column in every row, drawing a vertical bar 8 pixels
                    // wide. With 16 bytes per row and ScreenLineX 3, bytes 3, 19, 35 and so on are
                    // set.
                    pixels[i] = 0xFF;
                }

                ScreenLineX++;
                // The column moves one byte per tick and wraps after the last byte of a row.
                if ( ScreenLineX >= width / 8 ) ScreenLineX = 0;

                // Fills width bytes from ScreenLineY, which is width / 8 rows. With width 128 that
                // is 128 bytes, or 8 rows of 16 bytes, and the length test stops it at the end of
                // the buffer.
                for (int y = ScreenLineY; y < ScreenLineY + width && y < pixels.Length; y++)
                {
                    pixels[y] =0xFF;
                }

                // With a 320-byte buffer and width 128, ScreenLineY goes 0, 128, 256, and then
                // back to 0 because 384 is not less than 320.
                ScreenLineY +=  width;
                if ( ScreenLineY >= width/8 * height) ScreenLineY = 0;


                _ScreenPanelEndpoint.DrawScreen(_SelectedPanelId, 0, pixels);
            }
        }



        private void tabPage4_Click(object sender, System.EventArgs e)
        {
        
        }

        /// <summary>
        /// Resets wheel 1's running total and its labels and bar to zero, so later moves count from
        /// there.
        /// </summary>
        private void button8_Click(object sender, System.EventArgs e)
        {
            WheelCount[0] = 0;
            Wheel1ValueLbl.Text = "0";
            Wheel1CountLbl.Text = "0";
            Wheel1Progress.Value = 0;
        }

        /// <summary>
        /// Resets wheel 2's total, labels and bar to zero.
        /// </summary>
        private void button9_Click(object sender, System.EventArgs e)
        {
            WheelCount[1] = 0;
            Wheel2ValueLbl.Text = "0";
            Wheel2CountLbl.Text = "0";
            Wheel2Progress.Value = 0;
        }

        private void Wheel2ValueLbl_Click(object sender, System.EventArgs e)
        {
        
        }

        /// <summary>
        /// Resets wheel 3's total, labels and bar to zero.
        /// </summary>
        private void button10_Click(object sender, System.EventArgs e)
        {
            WheelCount[2] = 0;
            Wheel3ValueLbl.Text = "0";
            Wheel3CountLbl.Text = "0";
            Wheel3Progress.Value = 0;
        }

        /// <summary>
        /// Stores the chosen vector file path in the test bench and shows the path the bench
        /// reports back.
        /// </summary>
        private void TestVectorFileBut_Click(object sender, System.EventArgs e)
        {
            OpenTestFileDlg.ShowDialog();

            _TestBench.VectorFile = OpenTestFileDlg.FileName;

            TestVectorFileTxt.Text = _TestBench.VectorFile;
        }

        /// <summary>
        /// Clears the old results, sizes the progress bar to the bench's step count, and starts the
        /// run. The buttons then allow only pause and stop until TestStoped re-enables Run.
        /// </summary>
        private void RunBut_Click(object sender, System.EventArgs e)
        {
            TestResultsGrd.SetDataBinding(null,"");

            // StepCount is read before Run, so the maximum matches the file loaded at the time of
            // the click.
            TestProgress.Maximum = _TestBench.StepCount;

            TestProgress.Value = 0;

            _TestBench.Run();

            RunBut.Enabled = false;
            PauseBut.Enabled = true;
            StopBut.Enabled = true;
        }

        void tabPage5_Click(object sender, System.EventArgs e)
        {
        
        }

        /// <summary>
        /// Raised by the test bench when a run ends. Invoke moves the button reset and results
        /// binding onto the UI thread and blocks the caller until they are done.
        /// </summary>
        public void TestBench_Finished(object sender, EventArgs e)
        {
            this.Invoke(new EventHandler(this.TestStoped));           
        }

        /// <summary>
        /// Puts the buttons back in their idle state and binds the bench results, then applies the
        /// column layout.
        /// </summary>
        private void TestStoped(object sender, System.EventArgs e)
        {
            RunBut.Enabled = true;
            PauseBut.Enabled = false;
            StopBut.Enabled = false;
            // The style is applied after binding; ResultsGrdStyle clears any earlier table styles
            // before adding its own.
            TestResultsGrd.SetDataBinding((object)_TestBench.Results, "");
            ResultsGrdStyle(ref TestResultsGrd);
        }

        /// <summary>
        /// Builds the read-only column layout for the results grid and replaces any existing table
        /// styles with it.
        /// </summary>
        private void ResultsGrdStyle(ref System.Windows.Forms.DataGrid Grid)
        {
            DataGridTableStyle ts1 = new DataGridTableStyle();
            // A DataGrid applies a table style to an IList source only when MappingName matches
            // the list's type name, so this style is used only for an ArrayList.
            ts1.MappingName = "ArrayList";

            System.Windows.Forms.DataGridTextBoxColumn col1 = new DataGridTextBoxColumn();
            // Each column's MappingName must match a property name on the result items for that
            // column to show data.
            col1.MappingName = "StepNumber";
            col1.HeaderText = "Step";
            col1.Width = 40;
            col1.ReadOnly = true;
            col1.Alignment = HorizontalAlignment.Center;
            ts1.GridColumnStyles.Add(col1);

            col1 = new DataGridTextBoxColumn();
            col1.MappingName = "State";
            col1.HeaderText = "State";
            col1.Width = 70;
            col1.ReadOnly = true;
            ts1.GridColumnStyles.Add(col1);

            col1 = new DataGridTextBoxColumn();
            col1.MappingName = "PanelId";
            col1.HeaderText = "Panel";
            col1.Width = 40;
            col1.ReadOnly = true;
            col1.Alignment = HorizontalAlignment.Center;
            ts1.GridColumnStyles.Add(col1);

            col1 = new DataGridTextBoxColumn();
            col1.MappingName = "ItemId";
            col1.HeaderText = "Item";
            col1.Width = 40;
            col1.ReadOnly = true;
            col1.Alignment = HorizontalAlignment.Center;
            ts1.GridColumnStyles.Add(col1);

            col1 = new DataGridTextBoxColumn();
            col1.MappingName = "ItemName";
            col1.HeaderText = "Item Name";
            col1.Width = 100;
            col1.ReadOnly = true;
            ts1.GridColumnStyles.Add(col1);

            col1 = new DataGridTextBoxColumn();
            col1.MappingName = "Value";
            col1.HeaderText = "Value";
            col1.Width = 40;
            col1.ReadOnly = true;
            col1.Alignment = HorizontalAlignment.Center;
            ts1.GridColumnStyles.Add(col1);

            col1 = new DataGridTextBoxColumn();
            col1.MappingName = "Duration";
            col1.HeaderText = "Duration";
            col1.Width = 90;
            col1.ReadOnly = true;
            col1.Alignment = HorizontalAlignment.Center;
            ts1.GridColumnStyles.Add(col1);

            Grid.TableStyles.Clear();
            Grid.TableStyles.Add(ts1);
        }








        /// <summary>
        /// Raised by the test bench for each step. Invoke updates the progress bar on the UI thread
        /// and blocks the bench until it is done.
        /// </summary>
        public void TestBench_NewStep(object sender, EventArgs e)
        {
            this.Invoke(new EventHandler(this.NewStep));
        }

        /// <summary>
        /// Setting a ProgressBar value outside Minimum..Maximum throws, so StepNumber has to stay
        /// within the StepCount set in RunBut_Click.
        /// </summary>
        private void NewStep(object sender, System.EventArgs e)
        {
            TestProgress.Value = _TestBench.StepNumber;
        }

        /// <summary>
        /// Pauses the bench and leaves Run enabled so it can continue, with Stop still available.
        /// </summary>
        private void PauseBut_Click(object sender, System.EventArgs e)
        {
            _TestBench.Pause();

            RunBut.Enabled = true;
            PauseBut.Enabled = false;
            StopBut.Enabled = true;
        }

        /// <summary>
        /// Stops the bench and returns the buttons to the idle state.
        /// </summary>
        private void StopBut_Click(object sender, System.EventArgs e)
        {
            _TestBench.Stop();

            RunBut.Enabled = true;
            PauseBut.Enabled = false;
            StopBut.Enabled = false;
        }

        private void splitContainer1_Panel2_Paint(object sender, PaintEventArgs e)
        {

        }

        /// <summary>
        /// Lets only one copy run per session. A second copy closes its own form during Load.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            // Check if the application is already running
            bool blnIsFirstAppInstance;

            // The out flag is true only when this call created the named mutex. The "Local\\"
            // prefix limits the name to the current session, and the field keeps the mutex alive
            // for the form's lifetime.
            _singleInstance = new Mutex(false, "Local\\" + "UsbExpertConsole", out blnIsFirstAppInstance);

            if (blnIsFirstAppInstance == false)
            {
                Close();
            }
        }

        /// <summary>
        /// Saves results only when the dialog returns OK.
        /// </summary>
        private void SaveBut_Click(object sender, EventArgs e)
        {
            if (SaveTestFileDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                _TestBench.SaveResults(SaveTestFileDlg.FileName);
            }
        }

        /// <summary>
        /// Changing the interval applies to the next ticks even while the screen test is running.
        /// </summary>
        private void ScreenRefreshUD_ValueChanged(object sender, EventArgs e)
        {
            ScreenTimer.Interval = (int)ScreenRefreshUD.Value;
        }



        #region Private Vars

        // Callbacks for reading async messages from panels
        AcwAsyncEventProvider<PanelHub, PanelStatusArgs> _PanelStatusCallback = null;

        /// <summary>
        /// Providers for panel input events. They are null until ConnectPanels creates them, and
        /// DisconnectPanels checks them before removing handlers.
        /// </summary>
        AcwAsyncEventProvider<AllPanels, KeyPressArgs> _KeyPressCallback = null;
        AcwAsyncEventProvider<AllPanels, FaderMovedArgs> _FaderMovedCallback = null;
        AcwAsyncEventProvider<AllPanels, PanelItemArgs> _WheelMovedCallback = null;

        AcwAsyncEventProvider<AllPanels, PanelItemArgs> _RollerMovedCallback = null;
        

        // A ditionary to match panel IDs to list index
        Dictionary<int, int> _ListIndexToPanelId = new Dictionary<int,int>();        
        /// <summary>
        /// Maps panel id to its check-box state. It is filled as true by UpdatePanelList and
        /// changed by PanelList_ItemCheck; panels with no entry are ignored by the event handlers.
        /// </summary>
        Dictionary<int, bool> _SelectedPanels    = new Dictionary<int,bool>();
        /// <summary>
        /// Panel id last chosen in PanelList, used for the fader display and screen drawing.
        /// </summary>
        int _SelectedPanelId;

        // Used to keep track fo the current test on the LEDs
        int CurrentLedTest      = 0;

        /// <summary>
        /// Number of on-screen fader bars; MoveFader uses 1-based fader ids up to this count.
        /// </summary>
        const int FADER_BAR_COUNT = 20;

        // Used to track test state
        int TestLedValue    = 0;
        /// <summary>
        /// LED index used by the fader sweep, starting at 1; the value and old index track the
        /// level of the rising LED and which LED is dimming.
        /// </summary>
        int TestLedIndex    = 1;
        int TestOldLedIndex = 0;

        // LED test IDs
        const int TEST_NONE     = 0;
        const int TEST_FADER_LED= 1;
        const int TEST_NEXT_LED = 2;
        const int TEST_ALL_LED  = 3;
        const int TEST_ALL_KEYS = 4;

        // Wheel numbers
        const int ROLLER_WHEEL  = 1;
        const int TOP_WHEEL     = 2;
        const int BOTTOM_WHEEL  = 3;
        /// <summary>
        /// Top of the wheel bar range; WheelMoved takes the total modulo 65, giving 0..64.
        /// </summary>
        const int WHEEL_BAR_RANGE = 64;

        // Total number of wheel counts for each of the wheels
        int[] WheelCount = new int[3];

        // Number or items from remote to store
        int _itemListLimit  = 150;

        /// <summary>
        /// Held for the life of the form so the single-instance name stays owned by this process.
        /// </summary>
        Mutex _singleInstance;

        /// <summary>
        /// Byte column and byte offset of the lines drawn by ScreenTimer_Tick.
        /// </summary>
        int ScreenLineX = 0;
        int ScreenLineY = 0;

        /// <summary>
        /// Level step per tick in the fader sweep; MAX_TEST_LED_VALUE is the full LED level and the
        /// top of the sweep.
        /// </summary>
        const int LED_TEST_INCREMENT = 4;
        const int MAX_TEST_LED_VALUE = 255;

        const int SCREEN_WIDTH_PX        = 128;
        const int SCREEN_HEIGHT_PX       = 20;
        /// <summary>
        /// Length of the buffers sent by the screen fill buttons.
        /// </summary>
        const int SCREEN_SIZE_BYTES      = 9600;

        // list of status messages
        ArrayList statusMessages = new ArrayList(); 
        /// <summary>
        /// Maximum number of status lines kept; zero or less keeps all of them.
        /// </summary>
        int _statusListLimit = 30;

        #endregion

    }
}
