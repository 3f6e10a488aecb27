using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Weltezo.Tests.Common;
using Xunit;

namespace Weltezo.Tests.ShowSafe
{
    /// <summary>
    /// The USB panel service (006's program, through UsbServiceRig) with the USB bus stand-in
    /// holding one simulated ShowSafe screen panel, id 113, and the AcwShell stand-in, each run as
    /// its program. Keys go in through the stand-in's input file; the panel's screen comes back as
    /// a PNG it saves. The tracking-backup registry key is put back as it was.
    /// </summary>
    public sealed class ShowSafeRig : IDisposable
    {
        private const string Key = @"Software\Weltezo\Diamond\TrackingBackup";

        private readonly Dictionary<string, object> savedValues = new Dictionary<string, object>();
        private readonly string bin = Path.GetDirectoryName(typeof(ShowSafeRig).Assembly.Location);
        private readonly Process shell;

        public ShowSafeRig()
        {
            using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Key))
            {
                if (key != null)
                    foreach (string name in key.GetValueNames())
                        savedValues[name] = key.GetValue(name);
            }

            Service = new UsbServiceRig("showsafe pid=0x0220 id=0x71 version=5.0.3 bootversion=1.4 chip=3 serial=00056789 mac=00-50-C2-11-22-77 screen=256x65x1 reverse=yes\n");
            shell = Start("AcwShell.exe", ShellLines);
            ShellLines.WaitFor(l => l.Contains("listening"));
        }

        public UsbServiceRig Service { get; private set; }

        public Received<string> ShellLines { get; } = new Received<string>();

        public Process Start(string program, Received<string> lines)
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(bin, program) + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    WorkingDirectory = bin
                }
            };
            DataReceivedEventHandler add = (s, e) => { if (e.Data != null) lines.Add(e.Data); };
            process.OutputDataReceived += add;
            process.ErrorDataReceived += add;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        /// <summary>
        /// Presses (down, then up) panel 113's key A, B or C: key codes 3, 2 and 1.
        /// </summary>
        public void Press(char key)
        {
            Hold(key, true);
            Hold(key, false);
        }

        public void Hold(char key, bool down)
        {
            Service.Input(string.Format("showsafe key {0} {1}", 'D' - key, down ? "down" : "up"));
            Thread.Sleep(400);
        }

        /// <summary>
        /// The panel's screen (layer 0) as the service holds it, saved again until it shows what
        /// the test waits for (or the time is up).
        /// </summary>
        public Bitmap Screen(Func<Bitmap, bool> shows, int seconds = 10)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                Bitmap image = Service.Screen("showsafe", 0);
                if (shows(image) || DateTime.UtcNow > end)
                    return image;
                Thread.Sleep(300);
            }
        }

        public void SetRegistry(string name, int value)
        {
            using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(Key))
                key.SetValue(name, value);
        }

        public int GetRegistry(string name)
        {
            using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Key))
                return (int)key.GetValue(name, -1);
        }

        public void Dispose()
        {
            shell.Kill();
            shell.WaitForExit();
            Service.Dispose();
            Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(Key, false);
            if (savedValues.Count > 0)
            {
                using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(Key))
                {
                    foreach (var value in savedValues)
                        key.SetValue(value.Key, value.Value);
                }
            }
        }
    }

    /// <summary>
    /// Each job from `mono Weltezo.ShowSafe.Controller.exe` (its Program: ScreenManager.Start and the
    /// message loop), against a service, screen panel 113 (blank at first) and AcwShell stand-in of
    /// its own.
    /// </summary>
    public class ShowSafeControllerTests : IDisposable
    {
        // Backlight strobe packets as the USB bus stand-in prints them.
        private const string Steady = "strobe mode 1 low 0 high 1023 trigger 0xFFFF";
        private const string SlowBlink = "strobe mode 1 low 0 high 1023 trigger 0x0100";
        private const string VerySlowBlink = "strobe mode 1 low 0 high 1 trigger 0x0100";

        // Places on the 256x64 screen: the status line; the black title strip of the side menu,
        // closed and opened; the dialogs' black title bar.
        private static readonly Rectangle StatusLine = new Rectangle(3, 3, 150, 16);
        private static readonly Rectangle ClosedMenu = new Rectangle(244, 5, 10, 50);
        private static readonly Rectangle OpenMenu = new Rectangle(163, 5, 10, 50);
        private static readonly Rectangle DialogTitle = new Rectangle(60, 4, 90, 12);

        private readonly ShowSafeRig rig = new ShowSafeRig();
        private readonly Received<string> controllerLines = new Received<string>();
        private Process controller;

        /// <summary>
        /// Starts the controller with the tracking state Connecting, waits for the strobe that state
        /// gives, then for the status line on the (blank) panel: the screen is drawn once Start has
        /// returned and the message loop runs.
        /// </summary>
        private Bitmap StartController()
        {
            rig.SetRegistry("ConnectionState", 1);
            int mark = rig.Service.LineCount;
            controller = rig.Start("Weltezo.ShowSafe.Controller.exe", controllerLines);
            rig.Service.WaitFor(SlowBlink, mark, 60);
            return rig.Screen(s => Ui.Dark(s, StatusLine) > 100 && Shown(s, ClosedMenu), 30);
        }

        public void Dispose()
        {
            if (controller != null && !controller.HasExited)
            {
                controller.Kill();
                controller.WaitForExit();
            }
            rig.Dispose();
        }

        private static bool Shown(Bitmap image, Rectangle area)
        {
            return Ui.Dark(image, area) > area.Width * area.Height / 2;
        }

        private void Unlock()
        {
            rig.Hold('A', true);
            rig.Press('C');
            rig.Hold('A', false);
        }

        [Fact]
        public void Start_DrawsStatusAndSideMenuOnScreen113_AndStrobesForTheTrackingState()
        {
            Bitmap screen = StartController();  // Connecting: SlowBlink

            Assert.True(Ui.Dark(screen, StatusLine) > 100, "status line drawn");
            Assert.True(Shown(screen, ClosedMenu), "side menu drawn");
        }

        [Fact]
        public void TrackingStateChangeInTheRegistry_ChangesStatusTextAndBacklight()
        {
            int connecting = Ui.Dark(StartController(), StatusLine);
            int mark = rig.Service.LineCount;

            rig.SetRegistry("ConnectionState", 2);

            rig.Service.WaitFor(VerySlowBlink, mark);
            Assert.NotEqual(connecting, Ui.Dark(rig.Screen(s => Ui.Dark(s, StatusLine) != connecting), StatusLine));

            rig.SetRegistry("ConnectionState", 3);
            rig.Service.WaitFor(Steady, mark);
        }

        [Fact]
        public void PanelKeys_UnlockAndDriveTheMenu_DialogsShowAndHide_ModeSetsSlaveMode()
        {
            rig.SetRegistry("SlaveMode", 0);
            StartController();

            rig.Press('B');                     // locked: the menu stays closed
            Assert.False(Shown(rig.Screen(s => true), OpenMenu), "locked menu opened");

            Unlock();
            Assert.True(Shown(rig.Screen(s => Shown(s, OpenMenu)), OpenMenu), "menu opened");

            rig.Press('B');                     // Network: dialog and Network menu
            Assert.True(Shown(rig.Screen(s => Shown(s, DialogTitle)), DialogTitle), "network dialog shown");
            rig.Press('C');                     // Back: dialog hides, Main menu
            Assert.False(Shown(rig.Screen(s => !Shown(s, DialogTitle)), DialogTitle), "network dialog hidden");

            rig.Press('A');                     // Restart: dialog and Restart menu
            Assert.True(Shown(rig.Screen(s => Shown(s, DialogTitle)), DialogTitle), "restart dialog shown");
            rig.Press('C');                     // Cancel: dialog hides, Main menu
            Assert.False(Shown(rig.Screen(s => !Shown(s, DialogTitle)), DialogTitle), "restart dialog hidden");

            rig.Press('C');                     // Mode
            rig.Press('B');                     // Slave
            UsbServiceRig.WaitUntil(() => rig.GetRegistry("SlaveMode") == 1, 10, "SlaveMode 1");
            rig.Press('C');                     // Mode
            rig.Press('A');                     // Master
            UsbServiceRig.WaitUntil(() => rig.GetRegistry("SlaveMode") == 0, 10, "SlaveMode 0");

            // After the mode was written, another program's tracking change still arrives.
            int mark = rig.Service.LineCount;
            rig.SetRegistry("ConnectionState", 2);
            rig.Service.WaitFor(VerySlowBlink, mark);
        }

        [Fact]
        public void RestartFromTheMenu_ReachesTheAcwShell()
        {
            StartController();
            int mark = rig.ShellLines.Items.Count;

            Unlock();
            rig.Press('A');                     // Restart: dialog and Restart menu
            rig.Press('A');                     // Restart

            rig.ShellLines.WaitFor(l => l.Contains("RestartApplications requested"), 10, mark);
        }
    }
}
