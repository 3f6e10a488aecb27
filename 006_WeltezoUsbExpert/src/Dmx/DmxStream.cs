/*
 * Holds one 512-channel DMX universe for a single source, along with its priority and the time of
 * its last write. SetChannel and SetDmxBlock store levels and add each address whose value
 * actually differs to ChangedAddresses. They also stamp Modified. The change set keeps growing
 * until ResetChanges clears it. Active derives from Modified and the local clock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Weltezo.UsbExpert.Dmx
{
    public class DmxStream
    {
        #region Private members

        private Guid _SourceId;
        private int _Priority;
        private DateTime _Modified;

        private HashSet<int> changedAddresses;

        private byte[] _DmxData;

        #endregion

        #region Constructors

        public DmxStream()
        {
            // MinValue keeps a new stream inactive until its first write.
            this._Modified = DateTime.MinValue;
            this.changedAddresses = new HashSet<int>();
            // Addresses are indexes 0 to 511; any index outside that range throws
            // IndexOutOfRangeException.
            this._DmxData = new byte[512];
        }

        #endregion

        public Guid SourceId { get { return _SourceId; } set { _SourceId = value; } }

        public int Priority { get { return _Priority; } set { _Priority = value; } }

        public DateTime Modified { get { return _Modified; } set { _Modified = value; } }
        public bool Active
        {
            get
            {
                TimeSpan elapsed = DateTime.Now.Subtract(Modified);
                // Uses a 2.5 second window, so a source written 3 seconds ago reports false.
                return elapsed.TotalSeconds <= 2.5;
            }
        }

        /// <summary>
        /// Set of DMX addresses that have changed since the changes
        /// were last reset
        /// </summary>
        public HashSet<int> ChangedAddresses { get { return changedAddresses; } }

        /// <summary>
        /// Min throws InvalidOperationException on an empty set, so check Changed first;
        /// LastChangedAddress behaves the same way.
        /// </summary>
        public int FirstChangedAddress { get { return this.ChangedAddresses.Min(); } }

        public int LastChangedAddress { get { return this.ChangedAddresses.Max(); } }
        public bool Changed { get { return this.ChangedAddresses.Count > 0; } }

        public void ResetChanges()
        {
            this.ChangedAddresses.Clear();
        }

        public byte[] DmxData { get { return _DmxData; } }

            /// <summary>
            /// Modified is stamped even when the level is unchanged, which keeps the stream active
            /// without recording a change.
            /// </summary>
            public void SetChannel(int address, byte level)
        {
            if (_DmxData[address] != level)
                this.ChangedAddresses.Add(address);
            _DmxData[address] = level;
            this.Modified = DateTime.Now;
        }

        public void SetDmxBlock(int addressOffset, byte[] value)
        {
            // Compares array references, not contents, so passing this stream's own buffer does
            // nothing.
            if (_DmxData != value)
            {
                if (_DmxData != null)
                {
                    // For example, offset 510 with 4 bytes reaches index 512 and throws before
                    // anything is copied.
                    for (int i = addressOffset; i < addressOffset + value.Length; i++)
                    {
                        if (_DmxData[i] != value[i - addressOffset])
                            this.ChangedAddresses.Add(i);
                    }
                }
                value.CopyTo(_DmxData, addressOffset);
                this.Modified = DateTime.Now;
            }
        }

        public void CopyDmxTo(DmxStream target)
        {
            // The target records as changes only those channels where its levels differ from this
            // buffer.
            target.SetDmxBlock(0, this._DmxData);
        }
    }
}
