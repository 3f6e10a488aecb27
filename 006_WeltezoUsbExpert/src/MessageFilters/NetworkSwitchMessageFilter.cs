/*
 * Handles no packets on its own: ProcessPacket reports every packet as unhandled, whatever its
 * command.
 */
using Weltezo.UsbExpert.Panels;

using static Weltezo.UsbExpert.PanelDefs;
using System.Timers;

namespace Weltezo.UsbExpert.MessageFilters
{
    public class NetworkSwitchMessageFilter : IMessageFilter
    {
        #region Private members

        PanelBase _Parent;

        #endregion

        #region Constructors

        internal NetworkSwitchMessageFilter(PanelBase parent)
        {
            _Parent = parent;
        }

        #endregion
        
        #region public methods

        /// <summary>
        /// Returning false tells the caller this filter did not consume the packet.
        /// </summary>
        public bool ProcessPacket(PanelPacketHeader header, System.IO.BinaryReader data)
        {
            return false;
        }

        #endregion
    }
}
