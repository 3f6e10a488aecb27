/*
 * Collects DMX channel values in a 513-byte buffer and tracks the address range written since the
 * buffer was last read. AddData copies values in and widens that range. Reading Data clears
 * Changed, so a consumer reads StartAddress and EndAddress together with Data to know which part
 * changed.
 */
using System;
using Weltezo.General.ExceptionHandling;

namespace Weltezo.UsbExpert
{
	internal class DmxPortData
    {
        private int m_startAddress;
        private int m_endAddress;
        private bool m_changed;
        private byte[] m_dmxData;

        public int StartAddress
        {
            get { return m_startAddress; }
        }

        public int EndAddress
        {
            get { return m_endAddress; }
        }

        public bool Changed
        {
            get
            {
                return m_changed;
            }
        }

        public byte[] Data
        {
            get
            {
                lock (m_dmxData)
                {
                    m_changed = false;
                    // Returns the live buffer itself. Reading it clears Changed, so the next
                    // AddData starts a new range.
                    return m_dmxData;
                }
            }
        }

        public bool AddData(int StartAddress, byte[] DmxData)
        {
            // Example: start 10 with 20 bytes gives an end of 29. An empty array at start 0 gives
            // an end of -1, which fails the check.
            int endAddress = StartAddress + DmxData.Length - 1;

            if (CheckData(StartAddress) == true && CheckData(endAddress) == true)
            {
                lock (m_dmxData)
                {
                    // While earlier changes are unread, the range becomes the union of both:
                    // 10..14 followed by 3..4 gives 3..14.
                    if (this.Changed)
                    {
                        if (StartAddress < m_startAddress)
                        {
                            m_startAddress = StartAddress;
                        }

                        if (endAddress > m_endAddress)
                        {
                            m_endAddress = endAddress;
                        }
                    }
                    else
                    {
                        m_startAddress = StartAddress;
                        m_endAddress = endAddress;
                        m_changed = true;
                    }

                    DmxData.CopyTo(m_dmxData, StartAddress);
                }
                return true;
            }
            return false;
        }

        private bool CheckData(int address)
        {
            // Out-of-range addresses throw rather than returning false.
            if (address >= 0 && address <= 512)
            {
                return true;
            }
            throw new Exception("Address out of range");
        }

        public DmxPortData()
        {
            // 513 entries, so addresses 0 through 512 are all valid indexes.
            m_dmxData = new byte[513];
        }
	}
}
