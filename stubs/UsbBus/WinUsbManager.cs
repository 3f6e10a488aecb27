// Stand-in for the WinUSB device manager (Windows' USB stack and the panel hardware are not
// here). Instead of enumerating devices of the driver's interface class it attaches the
// simulated panels listed in a text file, and feeds the input lines a person appends to a
// second text file to those panels:
//   USBBUS_PANELS  the panel list  (default: UsbPanels.txt next to the program)
//   USBBUS_INPUT   the input file  (default: UsbInput.txt next to the program)
// Both formats are described at the top of the UsbPanels.txt shipped with this stand-in. What
// the host writes to a panel is kept by the panel and printed on the console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Weltezo.WinUSB.Framework;

namespace Weltezo.WinUSB
{
    public class WinUsbManager : UsbDeviceManager
    {
        private readonly Guid interfaceGuid;
        private readonly List<SimulatedPanel> panels = new List<SimulatedPanel>();
        private HashSet<int> watched = new HashSet<int>();
        private volatile bool running;

        public WinUsbManager(Guid interfaceGuid)
        {
            this.interfaceGuid = interfaceGuid;
        }

        public override void Start(IEnumerable<int> devices)
        {
            watched = new HashSet<int>(devices);
            string panelsPath = FilePath("USBBUS_PANELS", "UsbPanels.txt");
            string inputPath = FilePath("USBBUS_INPUT", "UsbInput.txt");
            Print("USB bus {0}: panels from {1}, input from {2}", interfaceGuid, panelsPath, inputPath);

            panels.Clear();
            if (File.Exists(panelsPath))
            {
                foreach (var line in File.ReadAllLines(panelsPath))
                {
                    var fields = Fields(line);
                    if (fields.Length == 0)
                        continue;
                    try
                    {
                        panels.Add(new SimulatedPanel(this, fields));
                    }
                    catch (Exception e)
                    {
                        Print("panel list: {0}: {1}", line.Trim(), e.Message);
                    }
                }
            }
            else
            {
                Print("no panel list at {0}: nothing is plugged in", panelsPath);
            }

            running = true;
            new Thread(() => ReadInput(inputPath)) { IsBackground = true, Name = "UsbBus input" }.Start();
            foreach (var panel in panels)
                panel.Plug();
        }

        public override void Stop()
        {
            running = false;
            foreach (var panel in panels)
                panel.Unplug();
        }

        internal void Attach(SimulatedDevice device)
        {
            if (watched.Contains(device.Key))
                OnDeviceAttached(device);
            else
                Print("product 0x{0:X4} interface {1} is not a device the host watches", device.ProductId, device.InterfaceNumber);
        }

        internal void Detach(SimulatedDevice device)
        {
            if (watched.Contains(device.Key))
                OnDeviceDetached(device);
        }

        internal static void Print(string format, params object[] args)
        {
            Console.WriteLine("[usbbus] " + string.Format(format, args));
        }

        private static string FilePath(string variable, string fileName)
        {
            return Environment.GetEnvironmentVariable(variable)
                ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
        }

        private static string[] Fields(string line)
        {
            int comment = line.IndexOf('#');
            if (comment >= 0)
                line = line.Substring(0, comment);
            return line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Follows the input file from its end as it is when the bus starts, and runs each
        /// complete line appended to it.
        /// </summary>
        private void ReadInput(string path)
        {
            long position = File.Exists(path) ? new FileInfo(path).Length : 0;
            string pending = "";
            while (running)
            {
                Thread.Sleep(100);
                if (!File.Exists(path))
                {
                    position = 0;
                    continue;
                }

                byte[] appended;
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    if (stream.Length < position)
                        position = 0;
                    stream.Seek(position, SeekOrigin.Begin);
                    appended = new byte[stream.Length - position];
                    int read = 0, count;
                    while (read < appended.Length && (count = stream.Read(appended, read, appended.Length - read)) > 0)
                        read += count;
                    position += read;
                }

                pending += Encoding.UTF8.GetString(appended);
                int end;
                while ((end = pending.IndexOf('\n')) >= 0)
                {
                    Run(Fields(pending.Substring(0, end)));
                    pending = pending.Substring(end + 1);
                }
            }
        }

        private void Run(string[] fields)
        {
            if (fields.Length < 2)
                return;
            var panel = panels.FirstOrDefault(p => p.Name == fields[0]);
            if (panel == null)
            {
                Print("input: no panel named {0}", fields[0]);
                return;
            }
            try
            {
                panel.Input(fields[1], fields.Skip(2).ToArray());
            }
            catch (Exception e)
            {
                Print("input: {0}: {1}", string.Join(" ", fields), e.Message);
            }
        }
    }
}
