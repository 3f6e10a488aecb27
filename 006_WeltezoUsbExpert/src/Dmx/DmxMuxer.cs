/*
 * Combines DMX levels from several sources into one output stream. MergeDmx stores each incoming
 * block in a per-source DmxStream keyed by source id, then updates Output according to MergeType.
 * None copies the block straight through. Highest copies the whole buffer of the active stream
 * with the largest priority. Ltp copies only the channels the calling source just changed.
 * HtpAscending writes the maximum level across all sources for each changed channel. Only Ltp and
 * HtpAscending clear the source's change set afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Weltezo.Branolia.UsbExpert.Dmx;

namespace Weltezo.UsbExpert.Dmx
{
    public class DmxMuxer
    {
        #region Private members

        /// <summary>
        /// Holds one stream per source id. An entry is created on a source's first MergeDmx call
        /// and is not removed here, so silent sources still count in the HtpAscending maximum.
        /// </summary>
        private Dictionary<Guid, DmxStream> _DmxStreams;
        private DmxMergeMethod _MergeType;

        DmxStream _Output;

        #endregion

        #region Constructors

        public DmxMuxer()
        {
            _DmxStreams = new Dictionary<Guid, DmxStream>();
            _Output = new DmxStream();
            MergeType = DmxMergeMethod.Highest;
        }

        #endregion

        #region Properties

        public Weltezo.Branolia.UsbExpert.Dmx.DmxMergeMethod MergeType
        {
            get { return _MergeType; }
            set { _MergeType = value; }
        }

        #endregion

        #region Public methods

        public void MergeDmx(Guid sourceId, int priority, int addressOffset, byte[] data)
        {
            DmxStream stream;

            if (!_DmxStreams.TryGetValue(sourceId, out stream))
            {
                stream = new DmxStream() { SourceId = sourceId };
                _DmxStreams[sourceId] = stream;
            }
            // Priority is overwritten on every call, so a source can change rank from one frame to
            // the next.
            stream.Priority = priority;
            stream.SetDmxBlock(addressOffset, data);
            switch (MergeType)
            {
                case DmxMergeMethod.None:
                    _Output.SetDmxBlock(addressOffset, data);
                    break;

                case DmxMergeMethod.Highest:
                    // Active means written within the last 2.5 seconds. If A has priority 1, B has
                    // priority 5 and both are active, B's buffer wins even when the call came from
                    // A. If no stream is active, Output keeps its previous levels.
                    var winner = _DmxStreams.Values.Where(item => item.Active).OrderByDescending(i => i.Priority).FirstOrDefault();
                    if (winner != null)
                    {
                        // Copies all 512 channels, not just the block that arrived, so the output
                        // mirrors the winner completely.
                        winner.CopyDmxTo(Output);
                    }
                    break;

                case DmxMergeMethod.Ltp:
                    // The last write to a channel wins: each address the caller changed takes that
                    // caller's level, whatever other sources hold.
                    foreach (var address in stream.ChangedAddresses)
                    {
                        _Output.SetChannel(address, stream.DmxData[address]);
                    }
                    stream.ResetChanges();
                    break;

                case DmxMergeMethod.HtpAscending:
                    if (_DmxStreams.Count() > 0)
                    {
                        foreach (var address in stream.ChangedAddresses)
                        {
                            // Takes the highest level each changed channel has across all sources,
                            // active or not.
                            _Output.SetChannel(address, (from item in _DmxStreams.Values select item.DmxData[address]).Max());
                        }
                        stream.ResetChanges();
                    }
                    break;
            }
        }

        #endregion

        public DmxStream Output { get { return _Output; } }
    }
}
