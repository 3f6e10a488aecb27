using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Weltezo.Tests.Common
{
    /// <summary>
    /// The USB panel service (006's Weltezo.UsbExpert.exe, next to the test assembly) run in
    /// mono-service as a child process, with the USB bus stand-in reading its own panel list and
    /// input file (USBBUS_PANELS, USBBUS_INPUT) from a temporary folder. Input lines go to the
    /// stand-in; what it and the service print is collected line by line. Stop (and Dispose) stops
    /// the service with SIGTERM and waits until port 818 is free again; Start starts it again.
    /// </summary>
    public sealed class UsbServiceRig : IDisposable
    {
        public const int Port = 818;

        private readonly List<string> lines = new List<string>();
        private readonly bool ownNetwork;
        private Process process;

        /// <param name="panels">The panel list, one simulated panel a line (stubs/UsbBus/UsbPanels.txt).</param>
        /// <param name="ownNetwork">Run the service in a network namespace of its own (only loopback, up).</param>
        public UsbServiceRig(string panels, bool ownNetwork = false)
        {
            this.ownNetwork = ownNetwork;
            Folder = Path.Combine(Path.GetTempPath(), "UsbServiceRig-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            InputFile = Path.Combine(Folder, "UsbInput.txt");
            LogFolder = Path.Combine(Folder, "log");
            Directory.CreateDirectory(LogFolder);
            File.WriteAllText(Path.Combine(Folder, "UsbPanels.txt"), panels);
            File.WriteAllText(InputFile, "");
            Start();
        }

        /// <summary>
        /// Starts the service (again, after Stop: same files, the lines go on) and waits until it
        /// serves.
        /// </summary>
        public void Start()
        {
            if (process != null && !process.HasExited)
                return;
            if (!ownNetwork)
                WaitUntil(PortIsFree, 30, "port " + Port + " to be free");

            // In a mount namespace of its own, LogFolder is mounted over the folder the program
            // writes its activity log to.
            string program = Path.Combine(Path.GetDirectoryName(typeof(UsbServiceRig).Assembly.Location), "Weltezo.UsbExpert.exe");
            string logs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Weltezo", "UsbExpertService");
            var start = new ProcessStartInfo("unshare", string.Format(
                "-m {0} sh -c 'mkdir -p \"$1\" && mount --bind \"$2\" \"$1\" {1}&& exec mono-service --no-daemon -d:\"$(dirname \"$0\")\" -l:\"$3\" \"$0\"' \"{2}\" \"{3}\" \"{4}\" \"{5}\"",
                ownNetwork ? "-n" : "", ownNetwork ? "&& ip link set lo up " : "", program, logs, LogFolder, Path.Combine(Folder, "service.lock")));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.WorkingDirectory = Folder;
            start.EnvironmentVariables["USBBUS_PANELS"] = Path.Combine(Folder, "UsbPanels.txt");
            start.EnvironmentVariables["USBBUS_INPUT"] = InputFile;

            if (process != null)
                process.Dispose();
            process = new Process { StartInfo = start };
            DataReceivedEventHandler add = (sender, e) =>
            {
                if (e.Data == null)
                    return;
                lock (lines)
                {
                    lines.Add(e.Data);
                    Monitor.PulseAll(lines);
                }
            };
            process.OutputDataReceived += add;
            process.ErrorDataReceived += add;
            int mark = LineCount;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            WaitFor("USB panel service running", mark, 60);
        }

        public string Folder { get; private set; }

        public string InputFile { get; private set; }

        /// <summary>Where this service's activity log (Log_yyMMdd.dlg) is written.</summary>
        public string LogFolder { get; private set; }

        /// <summary>The service's process id (e.g. for "ip link set … netns <id>" when it has a network of its own).</summary>
        public int ProcessId
        {
            get { return process.Id; }
        }

        /// <summary>How many lines have been printed so far: a mark for WaitFor and HasLine.</summary>
        public int LineCount
        {
            get { lock (lines) return lines.Count; }
        }

        /// <summary>Whether a line holding text has been printed from the given mark on.</summary>
        public bool HasLine(string text, int from = 0)
        {
            lock (lines)
                return lines.Skip(from).Any(l => l.Contains(text));
        }

        /// <summary>
        /// Waits for the first line from the mark on that holds text, e.g.
        /// "[usbbus] wing: LED levels 4=200"; fails the test when none comes in time.
        /// </summary>
        public string WaitFor(string text, int from = 0, int seconds = 20)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            lock (lines)
            {
                while (true)
                {
                    string line = lines.Skip(from).FirstOrDefault(l => l.Contains(text));
                    if (line != null)
                        return line;
                    TimeSpan left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || process.HasExited)
                        throw new TimeoutException("No line \"" + text + "\" from the USB service. Its output:\n" + string.Join("\n", lines));
                    Monitor.Wait(lines, left < TimeSpan.FromMilliseconds(200) ? left : TimeSpan.FromMilliseconds(200));
                }
            }
        }

        /// <summary>Appends one line to the USB bus stand-in's input file, e.g. "wing key 10 down".</summary>
        public void Input(string line)
        {
            File.AppendAllText(InputFile, line + "\n");
        }

        /// <summary>
        /// A screen layer of a simulated panel as it is now: the stand-in saves it as a PNG in
        /// Folder (input "<panel> png <layer> <file>"), read back into a Bitmap of its own.
        /// </summary>
        public Bitmap Screen(string panel, int layer)
        {
            string png = Path.Combine(Folder, panel + "-" + layer + "-" + Guid.NewGuid().ToString("N") + ".png");
            int mark = LineCount;
            Input(panel + " png " + layer + " " + png);
            WaitFor("saved to " + png, mark);
            using (var file = new Bitmap(png))
                return new Bitmap(file);
        }

        /// <summary>Waits for a condition, polling; fails the test with what was awaited.</summary>
        public static void WaitUntil(Func<bool> condition, int seconds, string what)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                    throw new TimeoutException("Timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        /// <summary>Whether a service could listen on port 818 (as the service does: connections still closing do not count).</summary>
        private static bool PortIsFree()
        {
            var listener = new TcpListener(IPAddress.Any, Port);
            try
            {
                listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listener.Start();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
            finally
            {
                listener.Stop();
            }
        }

        /// <summary>Stops the service with SIGTERM, as mono-service takes it (killed if it has not ended in 20 s) and waits until port 818 is free.</summary>
        public void Stop()
        {
            if (!process.HasExited)
            {
                Process.Start("kill", "-TERM " + process.Id).WaitForExit();
                if (!process.WaitForExit(20000))
                    process.Kill();
            }
            process.WaitForExit();
            WaitUntil(PortIsFree, 30, "port " + Port + " to be free");
        }

        public void Dispose()
        {
            try
            {
                Stop();
            }
            finally
            {
                process.Dispose();
                Directory.Delete(Folder, true);
            }
        }
    }
}
