using System;
using System.Collections.Generic;
using System.Linq;

namespace UsbExpertConsole
{
    /// <summary>
    /// The last 512 DMX levels seen on each port of one panel. Ports are numbered from 1, as the
    /// panel numbers them; the start address of a block is 1-based, as in DMX. Written from the
    /// service's callback thread and read by DmxView, so every access is locked.
    /// </summary>
    public class DmxViewUniverse
    {
        private readonly Dictionary<int, byte[]> universes = new Dictionary<int, byte[]>();

        public DmxViewUniverse(int ports)
        {
            for (int port = 1; port <= ports; port++)
            {
                universes[port] = new byte[512];
            }
        }

        public int[] Ports
        {
            get
            {
                lock (universes)
                {
                    return universes.Keys.OrderBy(port => port).ToArray();
                }
            }
        }

        public void SetDmx(int port, int start, byte[] data)
        {
            lock (universes)
            {
                byte[] levels;
                if (!universes.TryGetValue(port, out levels))
                {
                    levels = new byte[512];
                    universes[port] = levels;
                }

                int offset = Math.Max(start - 1, 0);
                Array.Copy(data, 0, levels, offset, Math.Min(data.Length, levels.Length - offset));
            }
        }

        public byte[] GetDmx(int port)
        {
            lock (universes)
            {
                byte[] levels;
                return universes.TryGetValue(port, out levels) ? (byte[])levels.Clone() : new byte[512];
            }
        }
    }
}
