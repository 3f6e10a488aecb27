/*
 * Drives the USB panel console window against a running USB panel service with simulated panels.
 * The tests write panel input lines through the service rig, click menu items and buttons, and
 * wait for the window's lists, labels and grids, or for lines the service prints. Every window
 * test class joins ConsoleWindow.Collection, so xUnit runs them one after another on one shared
 * window and service. A test that plugs, suspends, filters or goes offline undoes that in a
 * finally block, so later tests again find the two standard panels and a connected, unfiltered
 * window. TestVectorTests and LogFile work without the window: one checks the vector file reader
 * and the bench's step matching directly, the other writes log records for the replay tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using UsbExpertConsole;
using UsbExpertConsole.Test;
using Weltezo.Branolia.UsbExpert;
using Weltezo.Tests.Common;
using Weltezo.UsbExpert;
using Xunit;

namespace Weltezo.Tests.UsbConsole
{
    /// <summary>
    /// The console starts, connects and monitors the simulated panels (wing 0xA5 = 165, a Quartz
    /// DMX node; data/UsbPanels.txt).
    /// </summary>
    [Collection(ConsoleWindow.Collection)]
    public class ConsoleMonitorTests
    {
        /// <summary>
        /// The fixture is shared by the whole collection, so any window state one test leaves
        /// behind is seen by the next.
        /// </summary>
        private readonly ConsoleWindow console;

        public ConsoleMonitorTests(ConsoleWindow console)
        {
            this.console = console;
        }

        [Fact]
        public void StartsBeforeTheServiceConnectsWhenItAppearsAndFollowsPanelsAttaching()
        {
            // The first two checks read values the fixture recorded when the window started; the
            // third reads the status as it is now.
            Assert.Equal("Acw Usb Service Not Running!", console.StatusAtStart);
            Assert.True(console.RetryingAtStart);
            Assert.Equal("Acw Usb Service Connected...", console.Ui(() => console.Status));
            // Once the service is connected, the connection poll timer is expected to be stopped.
            Assert.False(console.Ui(() => ((System.Windows.Forms.Timer)console.Field("connectionPoll")).Enabled));

            console.Service.Input("spare plug");
            // Three panels means the two standard panels plus spare.
            console.WaitUntil(() => console.PanelNames().Length == 3, 20, "spare to be listed");
            // Icons: spare's software is newer than the catalogue's (Ok), the DMX node has none (Unknown).
            var icons = console.Ui(() => console.Find<ListView>("connectedPanelList").Items.Cast<ListViewItem>().ToDictionary(i => ((PanelInformation)i.Tag).PanelId, i => i.ImageIndex));
            Assert.Equal(0, icons[0xB5]);
            Assert.Equal(3, icons[0x99]);
            Assert.Contains("TitanMobile Wing 1", console.PanelNames());
            console.Service.Input("spare unplug");
            console.WaitUntil(() => console.PanelNames().Length == 2, 20, "spare to leave the list");
        }

        [Fact]
        public void OnlineMenuDisconnectsAndReconnects()
        {
            // The Hub is read from a private field so that the connection can be checked directly,
            // not only through the menu tick.
            var hub = (Hub)console.Ui(() => console.Field("hubService"));
            // The first click takes the window offline; the second click further down brings it
            // back online.
            console.Click("OnlineMnu");
            Assert.False(console.Ui(() => console.Find<ToolStripMenuItem>("OnlineMnu").Checked));
            Assert.False(hub.Connected);

            console.Click("OnlineMnu");
            Assert.True(hub.Connected);
            console.Service.Input("wing key 12 down");
            console.Service.Input("wing key 12 up");
            // A key seen in the list proves that events flow again over the new connection, not
            // just that Connected is true.
            console.WaitUntil(() => console.Lines("KeyList").Contains("PanelId: 165 KeyCode: 12 KeyState: 1"), 20, "the key after reconnecting");
        }

        [Fact]
        public void SelectedPanelShowsItsInformationAndTheTabsOfItsRoles()
        {
            // Panel 0x99 is the DMX node, so the DMX tab is shown and the fader tab is not. With
            // the wing, the reverse holds.
            console.SelectPanel(0x99);
            var info = console.Ui(() => (PanelInformation)console.Find<PropertyGrid>("PanelInfoGrid").SelectedObject);
            Assert.Equal(0x99, info.PanelId);
            Assert.Equal("00-50-C2-11-22-44", info.MACAddress);
            Assert.Contains("dmxTab", TabNames());
            Assert.DoesNotContain("FaderTab", TabNames());

            console.SelectPanel(0xA5);
            Assert.Contains("FaderTab", TabNames());
            Assert.DoesNotContain("dmxTab", TabNames());
        }

        private string[] TabNames()
        {
            // The tab pages are read through console.Ui, as are the other control reads in these
            // tests.
            return console.Ui(() => console.Find<TabControl>("panelTabs").TabPages.Cast<TabPage>().Select(t => t.Name).ToArray());
        }

        [Fact]
        public void RefreshResetAndSuspendActOnTheDevices()
        {
            // The mark makes every WaitFor below ignore lines printed before this click, including
            // those from earlier tests.
            int mark = console.Service.LineCount;
            console.Click("RefreshBut");
            console.Service.WaitFor("wing: asked to resend its controls", mark);
            console.Service.WaitFor("dmx: asked to resend its controls", mark);

            // A reset makes the panels leave and come back, so the test waits for both to be
            // listed again before plugging spare.
            console.Click("ResetBut");
            console.Service.WaitFor("wing: reset by the host", mark);
            console.Service.WaitFor("dmx: reset by the host", mark);
            console.WaitUntil(() => console.PanelNames().Length == 2, 20, "the panels to come back");

            console.Service.Input("spare plug");
            console.WaitUntil(() => console.PanelNames().Length == 3, 20, "spare to be listed");
            try
            {
                // Suspend acts on the selected panel, so spare is selected first.
                console.SelectPanel(0xB5);
                console.Click("suspendSelect");
                console.Service.WaitFor("spare: suspended by the host", mark);
            }
            finally
            {
                // Thaw comes before unplug, and both are in finally, so spare never stays
                // suspended or listed if a wait above fails.
                console.Service.Input("spare thaw");
                console.Service.Input("spare unplug");
                console.WaitUntil(() => console.PanelNames().Length == 2, 20, "spare to leave the list");
            }
        }

        [Fact]
        public void ExportPanelInformationWritesTheInfoFile()
        {
            // A unique name keeps runs and tests from reading each other's file.
            string file = Path.Combine(Path.GetTempPath(), "Panels-" + Guid.NewGuid().ToString("N") + ".info");
            try
            {
                console.ClickAndAnswer("exportPanelInformationToolStripMenuItem", file);
                // The file can exist before it is fully written, so the wait also checks that it
                // contains "Chip Revision".
                UsbServiceRig.WaitUntil(() => File.Exists(file) && File.ReadAllText(file).Contains("Chip Revision"), 10, "the .info file");
                string text = File.ReadAllText(file);
                Assert.StartsWith("Contoso USB Expert 2 Panels Connected", text);
                Assert.Contains("Serial Number: 00012345", text);
                Assert.Contains("MAC Address: 00-50-C2-11-22-44", text);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void StatusMessagesFillTheListWithFilterClearAndLimit()
        {
            // The list is cleared first so that only the message caused below can match.
            console.Click("ClearMsgBut");
            // An unknown command from the panel is reported as a status message.
            console.Service.Input("wing raw A5 20 00 00");
            console.WaitUntil(() => console.Lines("MsgList").Any(l => l.EndsWith("20 Received Unexpectedly")), 20, "the status message");

            // A filter that matches nothing empties the shown list; button11 clears the filter and
            // shows everything again.
            console.Ui(() => console.Find<TextBox>("statusFilterTxt").Text = "no such text");
            Assert.Empty(console.Lines("MsgList"));
            console.Click("button11");
            Assert.Equal("", console.Ui(() => console.Find<TextBox>("statusFilterTxt").Text));
            Assert.NotEmpty(console.Lines("MsgList"));

            // The list keeps the newest 500 (shown filtered, to spare redrawing it 500 times).
            console.Ui(() => console.Find<TextBox>("statusFilterTxt").Text = "no such text");
            // The 506 lines are appended in one write: 505 with code 21, then one with code 22.
            // The wait reads the private message list, not the filtered display, and allows 90
            // seconds.
            File.AppendAllText(console.Service.InputFile, string.Concat(Enumerable.Repeat("wing raw A5 21 00 00\n", 505)) + "wing raw A5 22 00 00\n");
            console.WaitUntil(() => ((List<PanelEventData>)console.Field("statusMessages")).Any(m => m.Message.EndsWith("22 Received Unexpectedly")), 90, "the last of 506 status messages");
            console.Click("button11");
            // With the earlier code-20 message, 507 messages arrived; only the newest 500 are
            // kept, so the 7 oldest go, the code-20 one among them.
            Assert.Equal(500, console.Lines("MsgList").Length);
            Assert.DoesNotContain(console.Lines("MsgList"), l => l.EndsWith("20 Received Unexpectedly"));

            console.Click("ClearMsgBut");
            Assert.Empty(console.Lines("MsgList"));
        }

        [Fact]
        public void PanelInputShowsInTheEventListFaderBarsAndWheelCounters()
        {
            // The test selects the wing, shows the wheels tab, zeroes the counters (button9),
            // clears the event list and turns on velocity lines, so that earlier tests do not
            // affect the counts.
            console.SelectPanel(0xA5);
            console.ShowTab("wheelsTab");
            console.Click("button9");
            console.Click("ClearKeysBut");
            console.Ui(() => console.Find<CheckBox>("wheelVelChk").Checked = true);
            try
            {
                console.Service.Input("wing key 5 down");
                console.Service.Input("wing key 5 up");
                console.Service.Input("wing fader 3 128");
                // Wheel 2 moves 3 and then 4, so its counter label reads 7 and its last value line
                // shows 4.
                console.Service.Input("wing wheel 2 3");
                console.Service.Input("wing wheel 2 4");
                console.Service.Input("wing roller 1 4");
                console.WaitUntil(() => console.Lines("KeyList").Contains("PanelId: 165 RollerId: 1 Value: 4"), 20, "the roller");
                console.WaitUntil(() => console.Lines("KeyList").Any(l => l.StartsWith("PanelId: 165 WheelId: 2 Velocity: ")), 20, "the wheel's velocity");
                string[] lines = console.Lines("KeyList");
                Assert.Contains("PanelId: 165 KeyCode: 5 KeyState: 1", lines);
                Assert.Contains(lines, l => l.StartsWith("PanelId: 165 FaderId: 3 Value: 128 Time: "));
                Assert.Contains(lines, l => l.StartsWith("PanelId: 165 WheelId: 2 Value: 4 Time: "));
                // The fader bar shows the last level received, 128.
                Assert.Equal(128, console.Ui(() => console.Find<ProgressBar>("FaderBar3").Value));
                Assert.Equal("7", console.Ui(() => console.Find<Label>("Wheel2CountLbl").Text));

                // button9 zeroes the wheel counters again.
                console.Click("button9");
                Assert.Equal("0", console.Ui(() => console.Find<Label>("Wheel2CountLbl").Text));

                // Unticked kinds are left out of the list.
                console.Ui(() => console.Find<CheckBox>("KeysFilterChk").Checked = false);
                console.Service.Input("wing key 6 down");
                console.Service.Input("wing key 6 up");
                console.Service.Input("wing fader 3 61");
                // The fader 61 line is awaited because it comes after key 6; by the time it is
                // listed, key 6 would have been listed too had it not been filtered out.
                console.WaitUntil(() => console.Lines("KeyList").Any(l => l.StartsWith("PanelId: 165 FaderId: 3 Value: 61")), 20, "the fader");
                Assert.DoesNotContain("PanelId: 165 KeyCode: 6 KeyState: 1", console.Lines("KeyList"));
            }
            finally
            {
                // Both checkboxes are restored in finally, because the shared window carries them
                // into later tests.
                console.Ui(() =>
                {
                    console.Find<CheckBox>("KeysFilterChk").Checked = true;
                    console.Find<CheckBox>("wheelVelChk").Checked = false;
                });
            }
        }

        [Fact]
        public void HelpHandsTheHelpFileToTheHelpViewer()
        {
            string folder = Path.Combine(Path.GetTempPath(), "UsbConsoleHelp-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string viewer = Path.Combine(folder, "viewer.sh");
            string shown = Path.Combine(folder, "shown.txt");
            // The fake viewer appends its arguments as one line to shown.txt; chmod makes the
            // script executable.
            File.WriteAllText(viewer, "#!/bin/sh\necho \"$@\" >> \"" + shown + "\"\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + viewer + "\"").WaitForExit();
            // MONO_HELP_VIEWER belongs to the whole process, so its previous value is saved here
            // and restored in finally.
            string before = Environment.GetEnvironmentVariable("MONO_HELP_VIEWER");
            try
            {
                Environment.SetEnvironmentVariable("MONO_HELP_VIEWER", viewer);
                console.Click("helpMenu");
                UsbServiceRig.WaitUntil(() => File.Exists(shown), 10, "the help viewer");
                // Single also checks that the viewer was started exactly once, with the help file
                // name as its only argument.
                Assert.Equal("UsbExpertConsole.chm", File.ReadAllLines(shown).Single());

            }
            finally
            {
                Environment.SetEnvironmentVariable("MONO_HELP_VIEWER", before);
                Directory.Delete(folder, true);
            }
        }
    }

    /// <summary>
    /// Firmware: boot mode, programming a .hex (data/Panel Software/Fader.hex, panel type
    /// 0xB0, 2016-03-01) and the panel index. Each test plugs in its own out-of-date Sapphire fader panel.
    /// </summary>
    [Collection(ConsoleWindow.Collection)]
    public class ConsoleFirmwareTests
    {
        /// <summary>
        /// This is the version the fader hex file carries; a panel counts as updated when its
        /// SoftwareVersion equals it.
        /// </summary>
        private const string NewVersion = "2016-03-01";
        private readonly ConsoleWindow console;

        public ConsoleFirmwareTests(ConsoleWindow console)
        {
            this.console = console;
        }

        /// <summary>
        /// A panel not listed (null) counts as not in boot mode.
        /// </summary>
        private static bool InBootMode(PanelInformation panel)
        {
            return panel != null && (panel.Status & PanelStatus.InBootMode) != 0;
        }

        [Fact]
        public void CommandLineBootEntersBootModeIndexIsAssignedAndExitBootLeavesIt()
        {
            console.Plug("old1", 0xB1);
            try
            {
                // Disposing the started program is left until every panel, old1 included, reports
                // boot mode.
                using (ConsoleWindow.StartProgram("-boot"))
                {
                    console.WaitUntil(() => new[] { 0xA5, 0x99, 0xB1 }.All(id => InBootMode(console.Panel(id))), 60, "every panel in boot mode");
                }

                console.SelectPanel(0xB1);
                console.ShowTab("ServiceTab");
                console.Ui(() => console.Find<NumericUpDown>("NewPanelIndexUd").Value = 13);
                console.Click("PanelIndexApplyBut");
                // The plugged panel's id 0xB1 is the panel type 0xB0 plus index 1, so index 13
                // makes it come back as 0xB0 + 13 = 0xBD.
                console.WaitUntil(() => InBootMode(console.Panel(0xBD)), 30, "the panel back as index 13");

                console.Click("ExitBootBut");
                console.WaitUntil(() => new[] { 0xA5, 0x99, 0xBD }.All(id => console.Panel(id) != null && !InBootMode(console.Panel(id))), 60, "every panel out of boot mode");
            }
            finally
            {
                console.Unplug("old1", 0xB1, 0xBD);   // 0xBD once given index 13
            }
        }

        [Fact]
        public void ProgramWritesTheHexFileAndReportsTheEnd()
        {
            console.Plug("old2", 0xB2);
            // A separate Hub client puts only old2 into boot mode, by its DeviceId, leaving the
            // other panels running.
            var hub = new Hub();
            try
            {
                hub.Connect();
                hub.EnterBootMode(hub.GetPanels().Single(p => p.PanelId == 0xB2).DeviceId);
                console.WaitUntil(() => InBootMode(console.Panel(0xB2)), 30, "old2 in boot mode");

                console.SelectPanel(0xB2);
                console.ShowTab("ServiceTab");
                // The Open dialog the button raises is answered with the fader hex file from the
                // data folder.
                console.ClickAndAnswer("ProgramBut", ConsoleWindow.Data(Path.Combine("Panel Software", "Fader.hex")));
                console.WaitUntil(() => console.Find<Label>("ProgramStatusLbl").Text == "Completed", 60, "the programming to complete");
                Assert.Equal("Fader.hex", console.Ui(() => console.Find<Label>("hexFileLbl").Text));
                Assert.Equal(100, console.Ui(() => console.Find<ProgressBar>("ProgramProgress").Value));

                console.Click("ExitBootBut");
                // After leaving boot mode, the panel re-appears and reports the version from the
                // programmed file.
                console.WaitUntil(() => console.Panel(0xB2) != null && console.Panel(0xB2).SoftwareVersion == NewVersion, 30, "old2 to run the new software");
            }
            finally
            {
                hub.Disconnect();
                console.Unplug("old2", 0xB2);
            }
        }

        [Fact]
        public void AutoUpdateProgramsEachOutOfDatePanelThenLeavesBootMode()
        {
            console.Plug("old3", 0xB3);
            try
            {
                // The update is only started once old3 appears ticked in the list of panels
                // offered for update.
                console.WaitUntil(() => console.Find<CheckedListBox>("panelUpdateLst").CheckedItems.Cast<PanelInformation>().Any(p => p.PanelId == 0xB3), 20, "old3 to be offered for update");
                console.ShowTab("ServiceTab");
                console.Click("AutoUpdateBut");
                console.WaitUntil(() => console.Panel(0xB3) != null && !InBootMode(console.Panel(0xB3)) && console.Panel(0xB3).SoftwareVersion == NewVersion, 90, "old3 to run the new software");
                Assert.Equal("Completed", console.Ui(() => console.Find<Label>("ProgramStatusLbl").Text));
                // Once the update is done, the update list is expected to be empty.
                Assert.Equal(0, console.Ui(() => console.Find<CheckedListBox>("panelUpdateLst").Items.Count));
            }
            finally
            {
                console.Unplug("old3", 0xB3);
            }
        }

        [Fact]
        public void CommandLineAutoUpdatesOutOfDatePanels()
        {
            console.Plug("old4", 0xB4);
            try
            {
                // The -auto argument is followed by the folder holding the panel software.
                using (ConsoleWindow.StartProgram("-auto", ConsoleWindow.Data("Panel Software")))
                {
                    console.WaitUntil(() => console.Panel(0xB4) != null && !InBootMode(console.Panel(0xB4)) && console.Panel(0xB4).SoftwareVersion == NewVersion, 90, "old4 to run the new software");
                }
            }
            finally
            {
                console.Unplug("old4", 0xB4);
            }
        }
    }

    /// <summary>
    /// Test bench: data/Wing.vec on the wing (panel 165).
    /// </summary>
    [Collection(ConsoleWindow.Collection)]
    public class ConsoleTestBenchTests
    {
        private readonly ConsoleWindow console;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with the test bench tab
        /// shown and Wing.vec loaded.
        /// </summary>
        public ConsoleTestBenchTests(ConsoleWindow console)
        {
            this.console = console;
            console.ShowTab("testBenchTab");
            console.ClickAndAnswer("TestVectorFileBut", ConsoleWindow.Data("Wing.vec"));
        }

        private TestBench Bench
        {
            // The bench is read from a private field of the window.
            get { return (TestBench)console.Ui(() => console.Field("_TestBench")); }
        }

        /// <summary>Waits until the bench waits for the given step (0-based).</summary>
        private void WaitForStep(int step)
        {
            // currentStep is read by reflection. The matching step number together with a non-null
            // currentStep means that step has started and is waiting for its event.
            FieldInfo current = typeof(TestBench).GetField("currentStep", BindingFlags.Instance | BindingFlags.NonPublic);
            UsbServiceRig.WaitUntil(() => Bench.StepNumber == step && current.GetValue(Bench) != null, 20, "step " + (step + 1));
        }

        [Fact]
        public void RunMatchesPanelEventsStepByStepAndFillsTheResults()
        {
            Assert.Equal(ConsoleWindow.Data("Wing.vec"), console.Ui(() => console.Find<TextBox>("TestVectorFileTxt").Text));
            console.Click("RunBut");
            // Each step's input is sent only after that step has started, since an event that
            // arrives earlier does not pass it.
            WaitForStep(0);
            console.Service.Input("wing key 7 down");
            console.Service.Input("wing key 7 up");
            WaitForStep(1);
            console.Service.Input("wing fader 4 90");
            console.Service.Input("wing fader 4 200");
            WaitForStep(2);
            console.Service.Input("wing wheel 3 2");
            // Step 4 waits for key 8, which does not come.
            console.WaitUntil(() => console.Find<Label>("testBenchStatusLbl").Text == "Test Failed!", 20, "the test to end");

            // Each row is bound to a VectorResult, so the states are read from the bound items,
            // not from cell text.
            var states = console.Ui(() => console.Find<DataGridView>("TestResultsGrd").Rows.Cast<DataGridViewRow>().Select(r => ((VectorResult)r.DataBoundItem).State).ToArray());
            // Three steps pass on the input above, and the fourth fails on its timeout.
            Assert.Equal(new[] { TestBenchStatus.Passed, TestBenchStatus.Passed, TestBenchStatus.Passed, TestBenchStatus.Failed }, states);

            // Selecting a result selects the panel event that passed it.
            console.Ui(() =>
            {
                var grid = console.Find<DataGridView>("TestResultsGrd");
                grid.ClearSelection();
                grid.Rows[1].Selected = true;
            });
            // Row 1 is the fader step; the selected event is the 200 that passed it, not the
            // earlier 90.
            Assert.Equal(new[] { "PanelId: 165 FaderId: 4 Value: 200" }, console.Ui(() => console.Find<ListBox>("KeyList").SelectedItems.Cast<object>().Select(i => i.ToString()).ToArray()));

            string file = Path.Combine(Path.GetTempPath(), "Results-" + Guid.NewGuid().ToString("N") + ".csv");
            try
            {
                console.ClickAndAnswer("SaveBut", file);
                string[] lines = File.ReadAllLines(file);
                // There are five lines: one heading plus one per step. Each starts with the step
                // number, state, panel, item, name and value.
                Assert.Equal(5, lines.Length);
                Assert.StartsWith("1,Passed,165,7,Key 7 down,1,", lines[1]);
                Assert.StartsWith("4,Failed,165,8,Key 8 down,1,", lines[4]);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void AFileWithAMalformedLineIsRefusedWithTheLineNumber()
        {
            string file = Path.Combine(Path.GetTempPath(), "Bad-" + Guid.NewGuid().ToString("N") + ".vec");
            File.WriteAllLines(file, new[] { "# event panel item value timeout", "Key 165 7 1 20000", "Knob 165 1 1 5000" });
            try
            {
                console.ClickAndAnswer("TestVectorFileBut", file);
                Form box = null;
                // The message box form is found among the open forms, and its text is read from a
                // private field.
                console.WaitUntil(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.GetType().Name == "MessageBoxForm")) != null, 20, "the message");
                string message = console.Ui(() => (string)ConsoleWindow.Private(box, "msgbox_text"));
                console.Ui(() => box.Close());
                Assert.Contains("line 3", message);
                // Wing.vec was loaded in the constructor, so zero steps shows that the refused
                // file also clears the steps loaded before.
                Assert.Equal(0, console.Ui(() => Bench.StepCount));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void PauseKeepsTheStepAndStopEndsTheTest()
        {
            // After Pause and Run, the bench is still waiting on step 0, not moved on.
            console.Click("RunBut");
            WaitForStep(0);
            console.Click("PauseBut");
            Assert.True(console.Ui(() => console.Find<Button>("RunBut").Enabled));

            console.Click("RunBut");
            WaitForStep(0);
            console.Service.Input("wing key 7 down");
            console.Service.Input("wing key 7 up");
            WaitForStep(1);
            // Stop after step 1 has passed leaves exactly one result row, and Stop is disabled
            // again.
            console.Click("StopBut");
            Assert.Equal("Test Bench Ready", console.Ui(() => console.Find<Label>("testBenchStatusLbl").Text));
            Assert.False(console.Ui(() => console.Find<Button>("StopBut").Enabled));
            Assert.Equal(1, console.Ui(() => console.Find<DataGridView>("TestResultsGrd").Rows.Count));
        }
    }

    /// <summary>
    /// Logs: a log the service's logger (006's BinaryLog) writes while the wing is used,
    /// opened and played in the window.
    /// </summary>
    [Collection(ConsoleWindow.Collection)]
    public class ConsoleLogTests : IDisposable
    {
        private readonly ConsoleWindow console;
        /// <summary>
        /// Each test instance gets its own folder, which Dispose deletes.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "UsbConsoleLog-" + Guid.NewGuid().ToString("N"));

        public ConsoleLogTests(ConsoleWindow console)
        {
            this.console = console;
        }

        /// <summary>The replay's progress window closes when the whole log has been read.</summary>
        private void WaitForTheReplayToEnd()
        {
            // The replay counts as ended when no LoadLogDialog is open.
            console.WaitUntil(() => !Application.OpenForms.OfType<LoadLogDialog>().Any(), 20, "the replay to end");
        }

        /// <summary>Logs the wing's key 9 and fader 6 through the service.</summary>
        private string WriteLog()
        {
            // The logger records in folder while a separate Panels client listens for keys.
            // Waiting for key 9's release (value 0), the last input, makes sure every input has
            // gone through the service before the log stops.
            var log = new BinaryLog();
            log.Start(folder);
            var panels = new Weltezo.Branolia.UsbExpert.Panels();
            var keys = new Received<KeyValue>();
            panels.OnKeyPress += keys.AddRange;
            panels.Connect();
            try
            {
                console.Service.Input("wing key 9 down");
                console.Service.Input("wing fader 6 77");
                console.Service.Input("wing key 9 up");
                keys.WaitFor(k => k.ItemId == 9 && k.Value == 0);
            }
            finally
            {
                panels.Disconnect();
                log.Stop();
            }
            // Single expects the run to have written exactly one .dlg file.
            return Directory.GetFiles(folder, "*.dlg").Single();
        }

        [Fact]
        public void OpenLogReplaysItsRecordsIntoTheLists()
        {
            string file = WriteLog();
            try
            {
                console.ClickAndAnswer("OpenMnu", file);
                // Opening a log takes the window offline.
                Assert.False(console.Ui(() => console.Find<ToolStripMenuItem>("OnlineMnu").Checked));
                WaitForTheReplayToEnd();
                string[] events = console.Lines("KeyList");
                Assert.Contains(events, l => l.EndsWith(" PanelId: 165 KeyCode: 9 KeyState: 1"));
                // Replayed fader lines read "Fader:", unlike the "FaderId:" lines of live events.
                Assert.Contains(events, l => l.EndsWith(" PanelId: 165 Fader: 6 Value: 77"));
                Assert.Contains(console.Lines("MsgList"), l => l.EndsWith(" Start Logging..."));
                Assert.Contains(console.Lines("MsgList"), l => l.EndsWith(" Stop Logging."));
            }
            finally
            {
                // The test clicks Online to go back online for the later tests.
                console.Click("OnlineMnu");
            }
        }

        [Fact]
        public void LogReplayShowsProgressAndCanBeCancelled()
        {
            using (var log = new LogFile(folder))
            {
                // The log gets 3000 key records, keys 1 to 20 with states alternating 0 and 1, so
                // the replay runs long enough to be cancelled partway.
                for (int i = 0; i < 3000; i++)
                    log.Key(165, 1 + i % 20, i % 2);
            }
            string file = Directory.GetFiles(folder, "*.dlg").Single();
            try
            {
                console.ClickAndAnswer("OpenMnu", file);
                LoadLogDialog dialog = null;
                console.WaitUntil(() => (dialog = Application.OpenForms.OfType<LoadLogDialog>().FirstOrDefault()) != null && dialog.Progress > 0, 20, "the replay's progress");
                Assert.Equal(Path.GetFileName(file), console.Ui(() => dialog.LogFile));
                console.Ui(() => dialog.Controls.OfType<Button>().Single(b => b.Text == "Cancel").PerformClick());
                console.WaitUntil(() => dialog.IsDisposed, 20, "the replay to stop");
                // Cancelling partway leaves at least one, but not all 3000, records in the list.
                Assert.InRange(console.Lines("KeyList").Length, 1, 2999);
            }
            finally
            {
                console.Click("OnlineMnu");
            }
        }

        [Fact]
        public void PlayLogSendsItsKeysAndFadersIntoTheService()
        {
            string file = WriteLog();
            // A separate client receives the faders that playing the log sends into the service.
            var panels = new Weltezo.Branolia.UsbExpert.Panels();
            var faders = new Received<FaderValue>();
            panels.OnFaderMoved += faders.AddRange;
            panels.Connect();
            try
            {
                console.ClickAndAnswer("playMenu", file);
                WaitForTheReplayToEnd();
                // The fader 6 at 77 from the log arrives as a live event from the service.
                faders.WaitFor(f => f.PanelId == 165 && f.ItemId == 6 && f.Value == 77);
                console.WaitUntil(() => console.Lines("KeyList").Contains("PanelId: 165 KeyCode: 9 KeyState: 1"), 20, "the played key in the list");
            }
            finally
            {
                panels.Disconnect();
                // Playing empties the panel list (CloseLog); going offline and online lists them anew.
                console.Click("OnlineMnu");
                console.Click("OnlineMnu");
                console.WaitUntil(() => console.PanelNames().Length == 2, 20, "the panels listed again");
            }
        }

        public void Dispose()
        {
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }
    }

    /// <summary>Writes log records as the service's logger does, into Log_yyMMdd.dlg of a folder.</summary>
    internal sealed class LogFile : BinaryLogFile, IDisposable
    {
        /// <summary>
        /// The constructor opens the file at once, so records can be added as soon as it returns.
        /// </summary>
        public LogFile(string folder)
        {
            Open(folder);
        }

        /// <summary>
        /// state is cast to a byte, so only values 0 to 255 are kept as given.
        /// </summary>
        public void Key(int panelId, int key, int state) { AddItem((byte)LogItemTypes.KeyPress, panelId, key, (byte)state); }

        public void Fader(int panelId, int fader, int level) { AddItem((byte)LogItemTypes.FaderValue, panelId, fader, (byte)level); }

        public void Status(string message) { AddItem((byte)LogItemTypes.StatusMessage, message); }

        /// <summary>
        /// Dispose closes the file, so the replay reads complete records.
        /// </summary>
        public void Dispose()
        {
            Close();
        }
    }

    /// <summary>The test vector file the test bench reads, and how it matches steps.</summary>
    public class TestVectorTests : IDisposable
    {
        /// <summary>
        /// Each test instance writes its own file, which Dispose deletes.
        /// </summary>
        private readonly string file = Path.Combine(Path.GetTempPath(), "Vector-" + Guid.NewGuid().ToString("N") + ".vec");

        public void Dispose()
        {
            File.Delete(file);
        }

        [Fact]
        public void StepsAreReadLineByLineAndAMalformedLineIsNamed()
        {
            // Comment and blank lines are skipped, tabs and runs of spaces separate fields, and
            // the event name is matched regardless of case. Whatever follows the five fields
            // becomes ItemName with its inner spaces kept, or "" when nothing follows.
            File.WriteAllLines(file, new[] { "# heading", "", "fader\t165 4\t200 1500   Fader 4  full", "  Roller 165 1 3 100" });
            var steps = VectorStep.Load(file);
            Assert.Equal(new[] { VectorEvent.Fader, VectorEvent.Roller }, steps.Select(s => s.Event).ToArray());
            Assert.Equal(new[] { 165, 4, 200, 1500 }, new[] { steps[0].PanelId, steps[0].ItemId, steps[0].Value, steps[0].Timeout });
            Assert.Equal("Fader 4  full", steps[0].ItemName);
            Assert.Equal("", steps[1].ItemName);

            // The new line is the fifth line of the file (four written plus this one), and Knob is
            // not a known event.
            File.AppendAllText(file, "Knob 165 1 1 100\n");
            var error = Assert.Throws<FormatException>(() => VectorStep.Load(file));
            Assert.Contains("line 5", error.Message);
        }

        [Fact]
        public void EachStepIsPassedOnlyByItsOwnEventAfterItStarts()
        {
            // The second step waits only 300 ms, so it fails quickly when its key never comes.
            File.WriteAllLines(file, new[] { "Key 165 1 1 5000 first", "Key 165 2 1 300 second" });
            var bench = new TestBench { VectorFile = file };
            var results = new List<VectorResult>();
            using (var started = new System.Threading.SemaphoreSlim(0))
            using (var finished = new System.Threading.ManualResetEventSlim())
            {
                bench.NewStep += (sender, e) => started.Release();
                bench.Finished += (sender, e) => finished.Set();
                var early = new KeyValue(165, 1, 1);
                // This key comes before Run, so it must not pass the first step.
                bench.KeyPress(early);
                bench.Run(results.Add);

                // The events below are sent only after the first step has started.
                Assert.True(started.Wait(5000));
                // The second step's key, a fader with the same numbers and a key of another panel pass nothing.
                bench.KeyPress(new KeyValue(165, 2, 1));
                bench.FaderMoved(new FaderValue(165, 1, 1));
                bench.KeyPress(new KeyValue(166, 1, 1));
                var key = new KeyValue(165, 1, 1);
                // Only this key passes step 1, and its result holds this same instance.
                bench.KeyPress(key);

                // Step 2 gets no key; after its 300 ms it fails with a null Result, and the run
                // ends as Failed.
                Assert.True(finished.Wait(5000));
                Assert.Equal(TestBenchStatus.Failed, bench.Status);
                Assert.Equal(new[] { TestBenchStatus.Passed, TestBenchStatus.Failed }, results.Select(r => r.State).ToArray());
                Assert.Same(key, results[0].Result);
                Assert.Null(results[1].Result);
                Assert.Equal(new[] { 1, 2 }, results.Select(r => r.StepNumber).ToArray());
            }
        }
    }
}
