/*
 * Tests the console's output tabs from end to end through the shared ConsoleWindow fixture. Each
 * test selects a panel, shows its tab and sets or clicks controls on the window's thread, then
 * waits for the line the service prints for the resulting command. Other steps feed input to a
 * simulated panel through the service and wait until the window shows it. Sends notes the
 * service's line count before acting, so a line printed by an earlier step cannot satisfy the
 * wait. All tests in the collection share one window, so each test ends with a finally block that
 * stops what may still be running and unplugs or resets what it added.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using UsbExpertConsole;
using Weltezo.Branolia.UsbExpert;
using Weltezo.Tests.Common;
using Xunit;

namespace Weltezo.Tests.UsbConsole
{
    /// <summary>
    /// The console drives the panels' outputs through the service to the simulated panels
    /// of data/UsbPanels.txt and shows what they send back. wing (0xA5) and dmx (0x99) stay
    /// plugged in; each other test plugs in its own panel and unplugs it at the end (showsafe and
    /// arena carry the hardware lock and work until their first token, a minute or more after
    /// they are plugged in).
    /// </summary>
    [Collection(ConsoleWindow.Collection)]
    public class OutputsTests
    {
        /// <summary>
        /// The one window shared by the whole collection; xunit passes it in from the collection
        /// fixture rather than creating a new one per test.
        /// </summary>
        private readonly ConsoleWindow console;

        public OutputsTests(ConsoleWindow console)
        {
            this.console = console;
        }

        /// <summary>Does something and waits for the line it makes the service print.</summary>
        private void Sends(string line, Action action)
        {
            // The line count is taken before the action, and WaitFor only looks at lines after it.
            // An identical line printed by an earlier step (for example a second "LEDs 1=off")
            // therefore cannot end the wait early.
            int mark = console.Service.LineCount;
            action();
            console.Service.WaitFor(line, mark);
        }

        private void Sends(string line, string button)
        {
            // console.Click marshals the click to the window's thread and fails if the button or
            // menu item is disabled or hidden.
            Sends(line, () => console.Click(button));
        }

        private T Get<T>(string name) where T : class
        {
            // Find asserts the control's type and runs on the window's thread; the control object
            // it returns can then be passed on to other calls.
            return console.Ui(() => console.Find<T>(name));
        }

        private void Set(string name, decimal value)
        {
            // Setting Value raises ValueChanged as typing would; a value outside the control's
            // Minimum and Maximum makes WinForms throw instead.
            console.Ui(() => console.Find<NumericUpDown>(name).Value = value);
        }

        private void Check(string name, bool value)
        {
            // Setting Checked raises CheckedChanged, which is what makes the console send, for
            // example, the identify or lock commands below.
            console.Ui(() => console.Find<CheckBox>(name).Checked = value);
        }

        /// <summary>Moves a slider as a person does: its value, then its Scroll event.</summary>
        private void Slide(TrackBar slider, int value)
        {
            console.Ui(() =>
            {
                // Setting Value from code does not raise TrackBar's Scroll event, which WinForms
                // raises only for user moves. The protected OnScroll is therefore invoked through
                // reflection, so that handlers hooked to Scroll run.
                slider.Value = value;
                typeof(TrackBar).GetMethod("OnScroll", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(slider, new object[] { EventArgs.Empty });
            });
        }

        private string Text(string name)
        {
            // The Text of any control found by name, read on the window's thread.
            return console.Ui(() => console.Find<Control>(name).Text);
        }

        private void WaitForText(string name, string text)
        {
            // The condition runs on the window's thread at each poll, and the test fails after 20
            // s with the control name and the text it waited for.
            console.WaitUntil(() => console.Find<Control>(name).Text == text, 20, name + " to show " + text);
        }

        /// <summary>A window the console opened (DmxView, RDMWatcher, MidiWatcher): the texts of its lists and text boxes.</summary>
        private string WindowText<T>() where T : Form
        {
            return console.Ui(() =>
            {
                // Single throws unless exactly one window of that type is open, so each test
                // closes its window again before it opens the next one.
                Form form = Application.OpenForms.OfType<T>().Single();
                var texts = new List<string>();
                // The window's control tree is walked depth first with an explicit stack, so text
                // boxes and lists nested inside panels and group boxes are reached too.
                var controls = new Stack<Control>(form.Controls.Cast<Control>());
                while (controls.Count > 0)
                {
                    Control control = controls.Pop();
                    // Only text boxes, list boxes and list views add text; any other control only
                    // contributes its children.
                    if (control is TextBox)
                        texts.Add(control.Text);
                    else if (control is ListBox)
                        texts.AddRange(((ListBox)control).Items.Cast<object>().Select(i => i.ToString()));
                    else if (control is ListView)
                        texts.AddRange(((ListView)control).Items.Cast<ListViewItem>().Select(i => string.Join(" ", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))));
                    // Children are pushed after their parent has been handled, so a container that
                    // holds text is also searched further.
                    foreach (Control child in control.Controls)
                        controls.Push(child);
                }
                // A list view row appears as its subitems joined by spaces, and every text or item
                // is on a line of its own. For example, the RDM window's single row gives "1 4D56
                // 0000002A".
                return string.Join("\n", texts);
            });
        }

        private void CloseWindow<T>() where T : Form
        {
            // Closing is done on the window's thread; Single fails if the window is not open.
            console.Ui(() => Application.OpenForms.OfType<T>().Single().Close());
        }

        /// <summary>
        /// Waits until a screen layer, as the stand-in saves it as PNG, holds a number of dark
        /// pixels in the range given (the layer is written row by row after its first line).
        /// </summary>
        private void WaitForScreen(string screen, int layer, int fewest, int most, string what)
        {
            // A deadline of 20 s from the first poll; the image is read again on each pass until
            // the count falls inside the range.
            DateTime end = DateTime.UtcNow.AddSeconds(20);
            while (true)
            {
                int dark;
                // Each pass takes a fresh image of the layer from the service and disposes of the
                // bitmap before the next one.
                using (Bitmap image = console.Service.Screen(screen, layer))
                    dark = Ui.Dark(image, new Rectangle(0, 0, image.Width, image.Height));
                // Both bounds are inclusive; passing 0 and 0 requires a layer with no dark pixels
                // at all.
                if (dark >= fewest && dark <= most)
                    return;
                if (DateTime.UtcNow > end)
                    throw new TimeoutException(string.Format("Timed out waiting for {0} on {1} layer {2}: {3} dark pixels", what, screen, layer, dark));
                // Polls about ten times a second.
                System.Threading.Thread.Sleep(100);
            }
        }

        [Fact]
        public void LedTabSetsLevelsStatesAndColoursAndRunsItsTests()
        {
            // wing (0xA5) stays plugged in for the whole collection, so this test plugs nothing in
            // and unplugs nothing.
            console.SelectPanel(0xA5);
            console.ShowTab("ledTab");
            // LEDs 1 to 3 form the range, which is why every expected line below names LEDs 1, 2
            // and 3.
            Set("LedTestStart", 1);
            Set("LedTestEnd", 3);
            try
            {
                Sends("wing: LED levels 1=200 2=200 3=200", () => Slide(Get<TrackBar>("LedLevelTb"), 200));
                Assert.Equal("200", Text("LedLvlTxt"));

                // The binary mode makes the on, half and off buttons send LED states instead of
                // levels.
                console.Ui(() => console.Find<RadioButton>("binaryLedSelect").Checked = true);
                Sends("wing: LEDs 1=on 2=on 3=on", "ledOn");
                Sends("wing: LEDs 1=half 2=half 3=half", "ledHalf");
                Sends("wing: LEDs 1=off 2=off 3=off", "ledOff");

                // Solo: a double click goes back to the range start (LED 1), then next and previous.
                Sends("wing: LEDs 1=on", () => console.Ui(() => typeof(Control).GetMethod("OnDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(console.Find<Label>("ledStepIndex"), new object[] { EventArgs.Empty })));
                Sends("wing: LEDs 1=off 2=on", "ledNext");
                Sends("wing: LEDs 1=on 2=off", "ledPrevious");
                // Next goes from 1 to 2 and previous goes back, so the step label ends at 1 again.
                Assert.Equal("1", Text("ledStepIndex"));

                // Colour: the colour dialog's orange, at the level slider's level.
                console.Ui(() => console.Find<RadioButton>("colourLedSelect").Checked = true);
                // The level is set to full before the colour is picked, so the colour line is sent
                // at level 255.
                Slide(Get<TrackBar>("LedLevelTb"), 255);
                // #FF8000 is the hex form of red 255, green 128, blue 0, the colour picked in the
                // dialog.
                Sends("wing: LED colours 1=#FF8000 2=#FF8000 3=#FF8000", () => PickColour("ledColourSelect", Color.FromArgb(255, 128, 0)));
                Assert.Equal(Color.FromArgb(255, 128, 0).ToArgb(), Get<Label>("ledColourSwatch").BackColor.ToArgb());

                // Echo: keys light their own LED, faders set their LED's level.
                console.Click("echoTestSelect");
                Sends("wing: LEDs 7=on", () => console.Service.Input("wing key 7 down"));
                Sends("wing: LEDs 7=off", () => console.Service.Input("wing key 7 up"));
                Sends("wing: LED levels 2=77", () => console.Service.Input("wing fader 2 77"));
                console.Click("echoTestSelect");

                // Blink switches the range full and off; the ramp steps the level up by 4.
                console.Ui(() => console.Find<RadioButton>("levelLedSelect").Checked = true);
                // A test speed of 50 makes the blink and ramp steps come quickly enough to see two
                // of them within the wait.
                Set("TestSpeedUD", 50);
                int mark = console.Service.LineCount;
                console.Click("onOffTestSelect");
                // Blink sends full and then off; both lines must appear after the mark, in any
                // order WaitFor allows.
                console.Service.WaitFor("wing: LED levels 1=255 2=255 3=255", mark);
                console.Service.WaitFor("wing: LED levels 1=0 2=0 3=0", mark);
                console.Click("onOffTestSelect");
                mark = console.Service.LineCount;
                // The ramp steps the level up by 4, so after 0 the expected values are 4 and then
                // 8.
                console.Click("FaderLedTest");
                console.Service.WaitFor("wing: LED levels 1=4 2=4 3=4", mark);
                console.Service.WaitFor("wing: LED levels 1=8 2=8 3=8", mark);
                console.Click("FaderLedTest");
                // After the second click stops the ramp, the private field currentLedTest must be
                // back at 0.
                Assert.Equal(0, console.Ui(() => (int)console.Field("currentLedTest")));
            }
            finally
            {
                // No LED test left running (echo, blink or ramp) for the other tests.
                console.Ui(() =>
                {
                    // Stopping the timer and clearing currentLedTest via reflection also stops a
                    // test left running when an assertion above has failed.
                    console.Find<Timer>("TestTimer").Enabled = false;
                    typeof(UsbConsoleMain).GetField("currentLedTest", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(console.Window, 0);
                });
            }
        }

        /// <summary>Clicks the button that opens the colour dialog and picks one of its colours.</summary>
        private void PickColour(string button, Color colour)
        {
            // The click runs through BeginInvoke, because the colour dialog is modal and blocks
            // the window's thread until Answer has dealt with it.
            console.Answer(() => console.Find<Button>(button).PerformClick(), dialog =>
            {
                // The colour cells of the dialog are found by walking its controls and checking
                // each one for a private field named internalcolor.
                var controls = new Stack<Control>(dialog.Controls.Cast<Control>());
                while (controls.Count > 0)
                {
                    Control control = controls.Pop();
                    FieldInfo field = control.GetType().GetField("internalcolor", BindingFlags.Instance | BindingFlags.NonPublic);
                    // ToArgb is compared rather than the Color values themselves, because Color
                    // equality also compares names and a named colour would not match one made
                    // with FromArgb.
                    if (field != null && ((Color)field.GetValue(control)).ToArgb() == colour.ToArgb())
                    {
                        // The protected OnClick is invoked as a mouse click on the cell would be;
                        // break stops the search once the colour is picked.
                        typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { EventArgs.Empty });
                        break;
                    }
                    foreach (Control child in control.Controls)
                        controls.Push(child);
                }
                // The OK button confirms the choice and closes the dialog, which Answer is waiting
                // for.
                dialog.Controls.Cast<Control>().OfType<Button>().Single(b => b.Text == "OK").PerformClick();
            });
        }

        [Fact]
        public void MotorFadersMoveWithSpeedLinkAndLockAndPanelMovesShowBack()
        {
            // Plug waits up to 30 s for 0xB8 to appear in the panel list; the finally block
            // unplugs it again.
            console.Plug("motor", 0xB8);
            try
            {
                console.SelectPanel(0xB8);
                console.ShowTab("motorTab");
                // Three faders make three MotorFader controls in the fader panel; sorting by
                // ItemId makes faders[0] fader 1.
                Set("motorFaderCount", 3);
                var faders = console.Ui(() => console.Find<Panel>("motorFaderPanel").Controls.OfType<MotorFader>().OrderBy(f => f.ItemId).ToArray());
                Assert.Equal(new[] { 1, 2, 3 }, faders.Select(f => f.ItemId));
                // Takes a 1-based fader number, so slider(2) is the TrackBar of faders[1].
                Func<int, TrackBar> slider = f => console.Ui(() => faders[f - 1].Controls.OfType<TrackBar>().Single());

                Set("faderSpeed", 75);
                // Speed 75 is set before the move so that the sent line carries that speed.
                Sends("motor: faders moved 2=100 (speed 1250)", () => Slide(slider(2), 100));
                Check("linkMotorFadersChk", true);
                // With linking on, moving fader 3 sends all three faders in one line, listed 3, 2
                // and then 1.
                Sends("motor: faders moved 3=180 (speed 1250) 2=180 (speed 1250) 1=180 (speed 1250)", () => Slide(slider(3), 180));

                // Locked, a move shows on every linked fader and is sent when the lock comes off.
                Check("lockFaderMovesChk", true);
                // The mark is taken before the locked move, so the line sent when the lock comes
                // off is the one being waited for.
                int mark = console.Service.LineCount;
                Slide(slider(1), 50);
                // While the lock is on, moving fader 1 shows 50 on all three linked faders at
                // once.
                Assert.Equal(new[] { 50, 50, 50 }, console.Ui(() => faders.Select(f => f.Level).ToArray()));
                Check("lockFaderMovesChk", false);
                console.Service.WaitFor("motor: faders moved 3=50 (speed 1250) 2=50 (speed 1250) 1=50 (speed 1250)", mark);
                // Fader 1's move must come out only within the combined line, never as a line of
                // its own starting with fader 1.
                Assert.False(console.Service.HasLine("motor: faders moved 1=50", mark));

                // The moves the service makes and the faders the panel reports show back.
                console.WaitUntil(() => console.Lines("KeyList").Contains("PanelId: 184 FaderId: 2 Move: 50 Speed: 100.0%"), 20, "the fader move in the event list");
                console.Service.Input("motor fader 2 99");
                // The service reports fader 2 at 99, and the window shows it on FaderBar2.
                console.WaitUntil(() => console.Find<ProgressBar>("FaderBar2").Value == 99, 20, "fader 2 on the fader bars");
            }
            finally
            {
                // The link is cleared before unplugging, so the next test starts with its faders
                // unlinked.
                Check("linkMotorFadersChk", false);
                console.Unplug("motor", 0xB8);
            }
        }

        [Fact]
        public void ScreenTabDrawsOnTheScreenAndSetsItsDisplay()
        {
            console.Plug("showsafe", 0x71);
            // showsafe has the screen and arena has the lamp; both are unplugged in the finally
            // block.
            console.Plug("arena", 0xAF);
            try
            {
                console.SelectPanel(0x71);
                console.ShowTab("screenTab");
                // The panel's properties (brightness and lamp full) set the sliders.
                console.WaitUntil(() => ((Dictionary<int, List<ScreenProperties>>)console.Field("_screenInfo")).ContainsKey(0x71) && console.Find<TrackBar>("BrightnessSlider").Value == 1000, 20, "the screen properties");
                Assert.Equal(1000, Get<TrackBar>("LampSlider").Value);

                // 256x65 pixels (the panel shows 64 rows of the image and a blank last row): black,
                // white, a cross (two 1-pixel diagonals), then the lines animation, which draws a
                // vertical and a horizontal line on all three layers.
                console.Click("button4");
                // The black range covers the 64 image rows of 256 pixels, up to the blank 65th row
                // as well.
                WaitForScreen("showsafe", 0, 256 * 64, 256 * 65, "black");
                console.Click("button3");
                WaitForScreen("showsafe", 0, 0, 0, "white");
                console.Click("button13");
                // Two diagonals of about 256 pixels each, with 16 pixels of slack either way where
                // they cross or are clipped.
                WaitForScreen("showsafe", 0, 2 * 256 - 16, 2 * 256 + 16, "a cross");
                // The refresh interval is set before the animation starts.
                Set("ScreenRefreshUD", 200);
                console.Click("button5");
                // Layer 2 is checked; the bounds are counted in whole 65-pixel columns and
                // 256-pixel rows, from four of each less 16 up to eight of each.
                WaitForScreen("showsafe", 2, 4 * 65 + 4 * 256 - 16, 8 * 65 + 8 * 256, "the lines");
                // The second click stops the animation again.
                console.Click("button5");

                Sends("showsafe: screen 0 brightness 511/1023", () => Slide(Get<TrackBar>("BrightnessSlider"), 500));
                Sends("showsafe: screen 0 contrast 63", () => Slide(Get<TrackBar>("ContrastSlider"), 250));
                Sends("showsafe: screen 0 backlight strobe mode 1 low 0 high 1023 trigger 0x0100", "ScreenStrobeFlashBut");
                Sends("showsafe: screen 0 backlight strobe mode 1 low 0 high 1 trigger 0x0100", "ScreenStrobePulseBut");
                Sends("showsafe: screen 0 backlight strobe mode 1 low 0 high 1023 trigger 0xFFFF", "ScreenStrobeOffBut");

                // Touch calibration: the panel confirms the command.
                Sends("showsafe: control 1 = 1", "calibrateScreen");
                // The status text changes only once the panel has answered the calibration
                // command.
                WaitForText("touchCalibrationStatus", "Touch calibration complete.");

                // The lamp, on a screen panel with lamp control.
                console.SelectPanel(0xAF);
                Sends("arena: lamp intensity 767/1023", () => Slide(Get<TrackBar>("LampSlider"), 750));
            }
            finally
            {
                // The screen timer is stopped before the panels are unplugged, so no animation
                // keeps drawing to a panel that is gone.
                console.Ui(() => console.Find<Timer>("ScreenTimer").Enabled = false);
                console.Unplug("showsafe", 0x71);
                console.Unplug("arena", 0xAF);
            }
        }

        [Fact]
        public void DmxTabSendsLevelsRunsTestsSetsPortsAndRdmAndShowsInput()
        {
            // dmx (0x99) stays plugged in, so only its port ticks are restored at the end.
            console.SelectPanel(0x99);
            console.ShowTab("dmxTab");
            var ports = console.Ui(() => console.Find<ListView>("dmxPortsList").Items.Cast<ListViewItem>().ToArray());
            // The dmx panel has four ports; only the first is left ticked, so every line below
            // names port 1.
            Assert.Equal(4, ports.Length);
            console.Ui(() => { foreach (var port in ports) port.Checked = port.Index == 0; });
            try
            {
                // Channels 10 to 12 of port 1 (the only port ticked).
                Set("DmxStartUD", 10);
                Set("DmxEndUD", 12);
                // One slider move sets every channel from DmxStartUD to DmxEndUD, here 10 to 12.
                Sends("dmx: DMX out port 1: 10=100 11=100 12=100", () => Slide(Get<TrackBar>("DmxLevelFdr"), 100));

                Set("DmxTestSpeedUD", 20);
                int mark = console.Service.LineCount;
                console.Click("DmxOnOffBut");
                // The on/off test switches the range to full and then to off; a second click stops
                // it.
                console.Service.WaitFor("dmx: DMX out port 1: 10=255 11=255 12=255", mark);
                console.Service.WaitFor("dmx: DMX out port 1: 10=0 11=0 12=0", mark);
                console.Click("DmxOnOffBut");
                // At 1 ms a pass takes longer to send than the interval: the next follows at once.
                Set("DmxTestSpeedUD", 1);
                mark = console.Service.LineCount;
                // The fade steps up one level per pass, so the lines for 1 and then 2 follow each
                // other.
                console.Click("DmxFadeBut");
                console.Service.WaitFor("dmx: DMX out port 1: 10=1 11=1 12=1", mark);
                console.Service.WaitFor("dmx: DMX out port 1: 10=2 11=2 12=2", mark);
                console.Click("DmxFadeBut");

                Sends("dmx: DMX port 1 set to input", "DmxRxStateBut");
                Sends("dmx: DMX port 1 set to output", "DmxTxStateBut");

                // The break, mark-after-break and stop-bit settings go out on Set as three
                // separate control lines.
                Set("DmxParamsBreakNum", 200);
                Set("DmxParamsMABNum", 60);
                Check("StopBitChk", true);
                mark = console.Service.LineCount;
                console.Click("DmxParamsSetBut");
                console.Service.WaitFor("dmx: DMX control 5 port 1: FE F2", mark);
                console.Service.WaitFor("dmx: DMX control 6 port 1: FF E2", mark);
                console.Service.WaitFor("dmx: DMX control 10 port 1: 01", mark);

                // After the three values sent, the DMX view's first row shows 11, 22 and 33, with
                // 0 before and after them.
                console.Service.Input("dmx dmx 1 3 11 22 33");
                console.Click("viewDmxBut");
                UsbServiceRig.WaitUntil(() => console.Ui(() => Application.OpenForms.OfType<DmxView>().Any()) && WindowText<DmxView>().Contains("  1:   0   0  11  22  33   0"), 20, "the DMX input in the DMX view");
                CloseWindow<DmxView>();

                // RDM on and off are the same command 0x73 on port 1 with a last byte of 01 and
                // 00.
                Sends("dmx: command 0x73 size 2: 01 01", "rdmOn");
                // Full discovery (mode 3), endpoint 1, manufacturer 0x4D56, device 1.
                Sends("dmx: RDM discovery on port 1: 03 00 01 00 00 4D 56 00 00 00 00 00 00 00 01", "rdmFullDiscovery");
                // Identify ticked and unticked sends command 0x72 with 01 and 00.
                Sends("dmx: command 0x72 size 2: 01 01", () => Check("identifySelect", true));
                Sends("dmx: command 0x72 size 2: 01 00", () => Check("identifySelect", false));
                Set("rdmBreak", 200);
                Set("rdmTimeout", 3000);
                Set("rdmMaxResponseWindow", 2100);
                mark = console.Service.LineCount;
                console.Click("applyRdmParameters");
                // Each RDM parameter goes out big-endian in two bytes: 200 is 0x00C8, 3000 is
                // 0x0BB8 and 2100 is 0x0834.
                console.Service.WaitFor("dmx: DMX control 12 port 1: 00 C8", mark);
                console.Service.WaitFor("dmx: DMX control 13 port 1: 0B B8", mark);
                console.Service.WaitFor("dmx: DMX control 14 port 1: 08 34", mark);

                // Discovery finds a device on port 1: manufacturer 0x4D56, device 0x2A.
                console.Click("viewRDM");
                console.WaitUntil(() => Application.OpenForms.OfType<RDMWatcher>().Any(), 20, "the RDM window");
                console.Service.Input("dmx raw 99 75 00 07 01 4D 56 00 00 00 2A");
                // The RDM window must list exactly this one device and nothing else.
                UsbServiceRig.WaitUntil(() => WindowText<RDMWatcher>() == "1 4D56 0000002A", 20, "the device in the RDM window");
                CloseWindow<RDMWatcher>();
                // Turns RDM off again before the test ends.
                Sends("dmx: command 0x73 size 2: 01 00", "rdmOff");
            }
            finally
            {
                // CurrentDmxTest names the running test. A name other than None is clicked again
                // through its button to stop it, for example OnOff gives DmxOnOffBut.
                string running = console.Ui(() => ConsoleWindow.Private(console.Window, "CurrentDmxTest").ToString());
                if (running != "None")
                    console.Click("Dmx" + running + "But");
                console.Ui(() =>
                {
                    // Clears the stop bit and ticks all four ports again, as the other tests
                    // expect.
                    console.Find<CheckBox>("StopBitChk").Checked = false;
                    foreach (var port in ports)
                        port.Checked = true;
                });
            }
        }

        [Fact]
        public void MidiCommandsGoOutAndIncomingOnesShowInTheWatcher()
        {
            console.Plug("smpte", 0xE1);
            try
            {
                console.SelectPanel(0xE1);
                console.ShowTab("midiTab");
                console.Ui(() =>
                {
                    // Channel index 2 is MIDI channel 3. A control change on it has the status
                    // byte 0xB2, followed by 7 and then 99 (0x63).
                    console.Find<ComboBox>("midiChannel").SelectedIndex = 2;
                    console.Find<ComboBox>("midiCommand").SelectedItem = Weltezo.Branolia.UsbExpert.Midi.MidiCommands.ControlChange;
                });
                Set("midiData1", 7);
                Set("midiData2", 99);
                Sends("smpte: MIDI out B2 07 63", "sendMidiCommand");
                console.Ui(() => console.Find<ComboBox>("midiCommand").SelectedItem = Weltezo.Branolia.UsbExpert.Midi.MidiCommands.ProgramChange);
                int mark = console.Service.LineCount;
                console.Click("sendMidiCommand");
                // WaitFor returns the matching line; a program change carries a single data byte,
                // so the line must end at 07 without a third byte.
                Assert.EndsWith("MIDI out C2 07", console.Service.WaitFor("smpte: MIDI out C2", mark));

                console.Click("watchMIDIBut");
                console.WaitUntil(() => Application.OpenForms.OfType<MidiWatcher>().Any(), 20, "the MIDI window");
                // 0x92 is a note-on on channel 3, with note 0x40 (64) and velocity 0x7F (127).
                console.Service.Input("smpte midi 92 40 7F");
                UsbServiceRig.WaitUntil(() => WindowText<MidiWatcher>().EndsWith(" Channel: 3 NoteOn Data: 64 127"), 20, "the note in the MIDI window");
                // A note under running status whose last byte comes in the next packet.
                console.Service.Input("smpte midi 92 40 7F 41");
                console.Service.Input("smpte midi 7E");
                UsbServiceRig.WaitUntil(() => WindowText<MidiWatcher>().Contains(" Channel: 3 NoteOn Data: 65 126"), 20, "the second note in the MIDI window");
                // The assertion fails if 65 was instead paired with the earlier velocity 127.
                Assert.DoesNotContain("Data: 127 65", WindowText<MidiWatcher>());
                CloseWindow<MidiWatcher>();
            }
            finally
            {
                console.Unplug("smpte", 0xE1);
            }
        }

        /// <summary>The console's settings (Properties.Settings.Default, internal to the program).</summary>
        private static System.Configuration.ApplicationSettingsBase Settings
        {
            // The settings class is internal to the console, so its static Default property is
            // read through reflection.
            get { return (System.Configuration.ApplicationSettingsBase)typeof(UsbConsoleMain).Assembly.GetType("UsbExpertConsole.Properties.Settings").GetProperty("Default").GetValue(null); }
        }

        [Fact]
        public void TimecodeShowsAndTheGeneratorPlaysPersistentTriggers()
        {
            console.Plug("smpte", 0xE1);
            // The saved triggers are kept and put back in the finally block, so the test leaves
            // the console's settings as they were.
            string before = (string)Settings["TimecodeTriggers"];
            // A random suffix makes the trigger name unique, so the saved string cannot hold a
            // trigger of that name from an earlier run.
            string name = "Intro" + Guid.NewGuid().ToString("N").Substring(0, 6);
            try
            {
                console.SelectPanel(0xE1);
                console.ShowTab("timecodeTab");

                // Incoming: a full-frame message, 01:02:03:04 at 25 frames a second.
                console.Service.Input("smpte midi F0 7F 7F 01 01 21 02 03 04 F7");
                WaitForText("timecodeInLbl", "01:02:03:04");
                Assert.Equal("25", Text("inFrameRate"));

                // A trigger from 10 s to 11 s that loops; added, it is saved; Go plays it.
                console.Click("addTimecodeTrigger");
                console.Ui(() =>
                {
                    console.Find<TextBox>("triggerNameTxt").Text = name;
                    console.Find<TextBox>("triggerStartTimeTxt").Text = "00:00:10:00";
                    console.Find<CheckBox>("triggerStopChk").Checked = true;
                    console.Find<TextBox>("triggerStopTimeTxt").Text = "00:00:11:00";
                    console.Find<CheckBox>("triggerLoopChk").Checked = true;
                });
                console.Click("addTriggerBut");
                // The trigger is saved as "%name;start;stop;loop" at the end of the
                // TimecodeTriggers setting.
                Assert.EndsWith("%" + name + ";00:00:10:00;00:00:11:00;True", (string)Settings["TimecodeTriggers"]);
                var list = Get<ListView>("timecodeTriggerList");
                // The newly added trigger is the last item of the list; selecting it lets Go play
                // that trigger.
                console.Ui(() => list.Items[list.Items.Count - 1].Selected = true);
                console.Click("toolStripButton1");
                WaitForText("timecodeOutLbl", "00:00:10:00");

                // Started, the generator runs to the stop time and loops back to the start.
                console.Click("stopTimecode");
                var seen = new List<string>();
                UsbServiceRig.WaitUntil(() =>
                {
                    seen.Add(Text("timecodeOutLbl"));
                    // The times are zero-padded, so their ordinal order is their time order; a
                    // text lower than the one before it means the generator has wrapped back to
                    // the start.
                    return seen.Count > 1 && string.CompareOrdinal(seen[seen.Count - 1], seen[seen.Count - 2]) < 0;
                }, 20, "the generator to loop");
                console.Click("timecodeStopBut");
                // Every time seen must lie between the trigger's start and stop times, inclusive.
                Assert.All(seen, t => Assert.InRange(t, "00:00:10:00", "00:00:11:00"));

                // Stopped, a click on the frame rate steps it on (25, 29.97 drop frame); Reset
                // goes back to the trigger's start.
                console.Ui(() => typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(console.Find<Label>("outFrameRate"), new object[] { EventArgs.Empty }));
                WaitForText("outFrameRate", "29df");
                console.Click("timecodeResetBut");
                WaitForText("timecodeOutLbl", "00:00:10:00");

                // What was saved is what the list loads, loop included; Delete saves the list
                // without the trigger.
                console.Ui(() =>
                {
                    // Reload discards the settings held in memory, and the private
                    // LoadTriggerSettings then rebuilds the list from what was stored.
                    Settings.Reload();
                    typeof(UsbConsoleMain).GetMethod("LoadTriggerSettings", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(console.Window, null);
                });
                var loaded = console.Ui(() => list.Items.Cast<ListViewItem>().Last().SubItems.Cast<ListViewItem.ListViewSubItem>().Select(i => i.Text).ToArray());
                // Looping comes back as "On" in the list's last column.
                Assert.Equal(new[] { name, "00:00:10:00", "00:00:11:00", "On" }, loaded);
                console.Ui(() => list.Items[list.Items.Count - 1].Selected = true);
                console.Click("deleteTimecodeTrigger");
                Assert.DoesNotContain(name, (string)Settings["TimecodeTriggers"]);
            }
            finally
            {
                // Put back and saved even when an assertion fails; the unplug comes after the
                // save.
                Settings["TimecodeTriggers"] = before;
                Settings.Save();
                console.Unplug("smpte", 0xE1);
            }
        }

        [Fact]
        public void UpsTabShowsTheBatteryAndRefreshes()
        {
            console.Plug("ups", 0xC0);
            try
            {
                console.SelectPanel(0xC0);
                console.ShowTab("upsTab");
                WaitForText("batteryStatus", "FullyCharged");
                Assert.Equal("100%", Text("batteryLevel"));

                // After this UPS report the window must show level 55%, 42 min, RapidCharging,
                // 23.5V and a 30% warning level.
                console.Service.Input("ups ups 2 55 42 3 30 10 23.5 1.2 28");
                WaitForText("batteryLevel", "55%");
                Assert.Equal("42 min", Text("batteryTime"));
                Assert.Equal("RapidCharging", Text("batteryStatus"));
                Assert.Equal("23.5V", Text("batteryVoltage"));
                Assert.Equal("30%", Text("upsWarningLevel"));
                // The level bar takes the same 55 as the level text.
                Assert.Equal(55, Get<ProgressBar>("batteryLevelBar").Value);
            }
            finally
            {
                console.Unplug("ups", 0xC0);
            }
        }

        [Fact]
        public void EdidUploadComesBackInTheDownloadAndIsSaved()
        {
            console.Plug("edid", 0xAE);
            string upload = Path.Combine(Path.GetTempPath(), "Edid-" + Guid.NewGuid().ToString("N") + ".bin");
            string saved = Path.ChangeExtension(upload, ".saved.bin");
            // An 8-byte header followed by the bytes 8 to 127, 128 bytes in all, so each byte
            // after the header equals its own index.
            byte[] edid = new byte[] { 0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x00 }.Concat(Enumerable.Range(8, 120).Select(b => (byte)b)).ToArray();
            File.WriteAllBytes(upload, edid);
            try
            {
                console.SelectPanel(0xAE);
                console.ShowTab("edidTab");
                console.Ui(() => console.Find<ComboBox>("edidSelect").SelectedIndex = 1);
                int mark = console.Service.LineCount;
                // The file is uploaded to the user memory and comes back in the service's line as
                // hex without spaces.
                console.ClickAndAnswer("button1", upload);
                console.Service.WaitFor("edid: EDID 1 burnt to the user memory: 00FFFFFFFFFFFF0008090A", mark);

                console.Ui(() => console.Find<ComboBox>("edidDownloadSelect").SelectedIndex = 0);
                console.Click("edidDownload");
                // The download shows 16 bytes per line in hex, followed by spaces.
                Assert.StartsWith("00 FF FF FF FF FF FF 00 08 09 0A 0B 0C 0D 0E 0F    ", Text("edidDataText"));
                console.ClickAndAnswer("saveEdid", saved);
                // Only the first 128 bytes of the saved file are compared with the upload.
                Assert.Equal(edid, File.ReadAllBytes(saved).Take(edid.Length));

                // External port 2 holds nothing.
                console.Ui(() => console.Find<ComboBox>("edidDownloadSelect").SelectedIndex = 9);
                console.Click("edidDownload");
                Assert.StartsWith("00 00 00 00 00 00 00 00", Text("edidDataText"));
            }
            finally
            {
                // Both temporary files are deleted even when the test fails before the save.
                File.Delete(upload);
                File.Delete(saved);
                console.Unplug("edid", 0xAE);
            }
        }

        [Fact]
        public void AudioLevelsAndTriggersStreamWhileTheAudioPanelIsSelected()
        {
            console.Plug("arena", 0xAF);
            try
            {
                int mark = console.Service.LineCount;
                console.SelectPanel(0xAF);
                console.ShowTab("audioTab");
                // Showing the audio tab for arena makes the console start streaming: command 0x79
                // with 01 01.
                console.Service.WaitFor("arena: command 0x79 size 2: 01 01", mark);

                // Seven band levels, then a trigger on band 2 at 0x60 = 96.
                console.Service.Input("arena raw AF 79 00 08 01 FF 80 40 20 10 08 00");
                // audioLevelBars holds one bar per band, so bars[1] is band 2.
                var bars = (ProgressBar[])console.Ui(() => console.Field("audioLevelBars"));
                console.WaitUntil(() => bars[1].Value == 50, 20, "the band levels");
                // The expected bar values go down with the bytes FF 80 40 20 10 08 00, in band
                // order.
                Assert.Equal(new[] { 100, 50, 25, 12, 6, 3, 0 }, console.Ui(() => bars.Select(b => b.Value).ToArray()));
                console.Service.Input("arena raw AF 79 00 04 02 02 60 01");
                var triggers = (Label[])console.Ui(() => console.Field("audioTriggerLbls"));
                console.WaitUntil(() => triggers[1].Text == "96", 20, "the trigger");
                // A trigger that has fired shows its level, 0x60 = 96, on a red background.
                Assert.Equal(Color.Red, console.Ui(() => triggers[1].BackColor));

                // The band falling below its trigger level puts the trigger out.
                console.Service.Input("arena raw AF 79 00 08 01 FF 20 40 20 10 08 00");
                console.WaitUntil(() => triggers[1].BackColor != Color.Red, 20, "the trigger to go out");

                mark = console.Service.LineCount;
                // Selecting another panel stops the stream: command 0x79 with 01 00.
                console.SelectPanel(0xA5);
                console.Service.WaitFor("arena: command 0x79 size 2: 01 00", mark);
            }
            finally
            {
                console.Unplug("arena", 0xAF);
            }
        }
    }
}
