using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Weltezo.ShowSafe.Controller;
using Weltezo.Tests.Screens;
using Xunit;

namespace Weltezo.Tests.ShowSafe
{
    /// <summary>
    /// The USB panel service (006's program) with the USB bus stand-in holding one simulated
    /// ShowSafe screen panel, id 113, and the AcwShell stand-in, each run as its program. Keys go
    /// in through the stand-in's input file; the panel's screen comes back as a PNG it saves.
    /// </summary>
    public sealed class ShowSafeRig : IDisposable
    {
        private const string Key = @"Software\Weltezo\Diamond\TrackingBackup";

        private readonly string folder = Path.Combine(Path.GetTempPath(), "ShowSafeTests-" + Guid.NewGuid().ToString("N"));
        private readonly string input;
        private readonly Process service;
        private readonly Process shell;
        private readonly List<string> serviceLines = new List<string>();
        private readonly List<string> shellLines = new List<string>();
        private readonly Dictionary<string, object> savedValues = new Dictionary<string, object>();
        private int screens;

        public ShowSafeRig()
        {
            Directory.CreateDirectory(folder);
            string panels = Path.Combine(folder, "UsbPanels.txt");
            input = Path.Combine(folder, "UsbInput.txt");
            File.WriteAllText(panels, "showsafe pid=0x0220 id=0x71 version=5.0.3 bootversion=1.4 chip=3 serial=00056789 mac=00-50-C2-11-22-77 screen=256x65x1\n");
            File.WriteAllText(input, "");

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Key))
            {
                foreach (string name in key.GetValueNames())
                    savedValues[name] = key.GetValue(name);
            }
            SetRegistry("ConnectionState", 0);
            SetRegistry("SlaveMode", 0);

            string bin = Path.GetDirectoryName(typeof(ShowSafeRig).Assembly.Location);
            service = Start(Path.Combine(bin, "Weltezo.UsbExpert.exe"), serviceLines, panels);
            WaitFor(serviceLines, "running", 20);
            shell = Start(Path.Combine(bin, "AcwShell.exe"), shellLines, panels);
            WaitFor(shellLines, "listening", 20);
        }

        private Process Start(string program, List<string> lines, string panels)
        {
            var start = new ProcessStartInfo("mono", "\"" + program + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                WorkingDirectory = folder
            };
            start.EnvironmentVariables["USBBUS_PANELS"] = panels;
            start.EnvironmentVariables["USBBUS_INPUT"] = input;
            var process = new Process { StartInfo = start };
            DataReceivedEventHandler add = (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.OutputDataReceived += add;
            process.ErrorDataReceived += add;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        /// <summary>
        /// Pumps the WinForms thread (the tests run on it) until a line holding text appears.
        /// </summary>
        public static bool WaitFor(List<string> lines, string text, int seconds = 10)
        {
            Ui.PumpUntil(() => { lock (lines) return lines.Any(l => l.Contains(text)); }, seconds);
            lock (lines) return lines.Any(l => l.Contains(text));
        }

        public List<string> ServiceLines { get { return serviceLines; } }

        public List<string> ShellLines { get { return shellLines; } }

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
            File.AppendAllText(input, string.Format("showsafe key {0} {1}\n", 'D' - key, down ? "down" : "up"));
            Ui.PumpUntil(() => false, 1);
        }

        /// <summary>
        /// The image the service holds for the panel's screen (layer 0), after the screen has had
        /// time to send its latest drawing.
        /// </summary>
        public Bitmap Screen()
        {
            Ui.PumpUntil(() => false, 1);
            string png = Path.Combine(folder, "screen" + (++screens) + ".png");
            File.AppendAllText(input, "showsafe png 0 " + png + "\n");
            Ui.PumpUntil(() => File.Exists(png) && new FileInfo(png).Length > 0);
            Thread.Sleep(100);
            using (var file = new Bitmap(png))
                return new Bitmap(file);
        }

        public void SetRegistry(string name, int value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Key))
                key.SetValue(name, value);
        }

        public int GetRegistry(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Key))
                return (int)key.GetValue(name, -1);
        }

        public void Dispose()
        {
            foreach (Process process in new[] { shell, service })
            {
                if (!process.HasExited)
                    process.Kill();
                process.WaitForExit(5000);
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Key))
            {
                foreach (string name in key.GetValueNames())
                    key.DeleteValue(name);
                foreach (var value in savedValues)
                    key.SetValue(value.Key, value.Value);
            }
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// The controller as its Program starts it: ScreenManager.Start on the WinForms thread, against
    /// the service, the screen panel 113 and the AcwShell stand-in.
    /// </summary>
    public class ShowSafeControllerTests : IClassFixture<ShowSafeRig>
    {
        // Backlight strobe packets the panel receives (StrobeLoHi, then low, high, up and down
        // times), as the USB bus stand-in prints them.
        private const string Steady = "strobe mode 1: 00 00 03 FF FF FF C0 00";
        private const string SlowBlink = "strobe mode 1: 00 00 03 FF 01 00 C0 00";
        private const string VerySlowBlink = "strobe mode 1: 00 00 00 01 01 00 C0 00";

        private readonly ShowSafeRig rig;

        public ShowSafeControllerTests(ShowSafeRig rig)
        {
            this.rig = rig;
        }

        private static int Dark(Bitmap image, Rectangle area)
        {
            int count = 0;
            for (int x = area.Left; x < area.Right; x++)
                for (int y = area.Top; y < area.Bottom; y++)
                    if (image.GetPixel(x, y).GetBrightness() < 0.5f)
                        count++;
            return count;
        }

        private static bool Same(Bitmap a, Bitmap b, Rectangle area)
        {
            for (int x = area.Left; x < area.Right; x++)
                for (int y = area.Top; y < area.Bottom; y++)
                    if (a.GetPixel(x, y) != b.GetPixel(x, y))
                        return false;
            return true;
        }

        private static readonly Rectangle StatusText = new Rectangle(3, 3, 200, 16);
        private static readonly Rectangle MenuStrip = new Rectangle(236, 0, 20, 64);
        private static readonly Rectangle DialogTitle = new Rectangle(30, 4, 180, 14);

        private void RunController(Action<ScreenManager> body)
        {
            Ui.Run(() =>
            {
                var manager = new ScreenManager();
                manager.Start();
                try
                {
                    body(manager);
                }
                finally
                {
                    manager.Stop();
                }
            });
        }

        [Fact]
        public void Start_DrawsStatusAndSideMenuOnScreen113_AndStrobesForTheTrackingState()
        {
            rig.SetRegistry("ConnectionState", 1);

            RunController(manager =>
            {
                Assert.True(ShowSafeRig.WaitFor(rig.ServiceLines, SlowBlink));

                Bitmap screen = rig.Screen();
                Assert.True(Dark(screen, StatusText) > 30, "status text drawn");
                Assert.True(Dark(screen, MenuStrip) > 200, "menu strip drawn");
            });
        }

        [Fact]
        public void TrackingStateChangeInTheRegistry_ChangesStatusTextAndBacklight()
        {
            rig.SetRegistry("ConnectionState", 1);

            RunController(manager =>
            {
                Bitmap before = rig.Screen();
                int strobes = rig.ServiceLines.Count(l => l.Contains("strobe"));

                rig.SetRegistry("ConnectionState", 2);

                Assert.True(ShowSafeRig.WaitFor(rig.ServiceLines, VerySlowBlink));
                Assert.False(Same(before, rig.Screen(), StatusText), "status text changed");

                rig.SetRegistry("ConnectionState", 3);
                Assert.True(ShowSafeRig.WaitFor(rig.ServiceLines, Steady));
            });
        }

        [Fact]
        public void PanelKeys_UnlockAndDriveTheMenu_DialogsShowAndHide_ModeSetsSlaveMode()
        {
            RunController(manager =>
            {
                Bitmap locked = rig.Screen();

                // Key lock: hold A, press C.
                rig.Hold('A', true);
                rig.Press('C');
                rig.Hold('A', false);
                Bitmap open = rig.Screen();
                Assert.True(Dark(open, new Rectangle(160, 0, 70, 64)) > Dark(locked, new Rectangle(160, 0, 70, 64)), "menu opened");

                rig.Press('B');                     // Network: dialog shows, Network menu
                Assert.True(Dark(rig.Screen(), DialogTitle) > 1000, "network dialog shown");
                rig.Press('C');                     // Back: dialog hides
                Assert.True(Dark(rig.Screen(), DialogTitle) < 1000, "network dialog hidden");

                rig.Press('A');                     // Restart: dialog shows, Restart menu
                Assert.True(Dark(rig.Screen(), DialogTitle) > 1000, "restart dialog shown");
                rig.Press('C');                     // Cancel: dialog hides
                Assert.True(Dark(rig.Screen(), DialogTitle) < 1000, "restart dialog hidden");

                rig.Press('C');                     // Mode
                rig.Press('B');                     // Slave
                Assert.Equal(1, rig.GetRegistry("SlaveMode"));
                rig.Press('C');                     // Mode
                rig.Press('A');                     // Master
                Assert.Equal(0, rig.GetRegistry("SlaveMode"));
            });
        }

        [Fact]
        public void RestartFromTheMenu_ReachesTheAcwShell()
        {
            RunController(manager =>
            {
                rig.Hold('A', true);
                rig.Press('C');
                rig.Hold('A', false);

                rig.Press('A');                     // Restart: dialog and Restart menu
                rig.Press('A');                     // Restart

                Assert.True(ShowSafeRig.WaitFor(rig.ShellLines, "RestartApplications requested"));
            });
        }
    }
}
