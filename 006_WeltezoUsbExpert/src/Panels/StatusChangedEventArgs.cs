/*
 * Carries a panel state, message text and optional exception as event data for status-change
 * notifications.
 */
using System;

namespace Weltezo.UsbExpert.Panels {

    class StatusChangedEventArgs : EventArgs {

        PanelBase.PanelState status;

        public PanelBase.PanelState Status { get { return status; } set { status = value; } }
        string message;

        public string Message { get { return message; } set { message = value; } }
        Exception ex;

        public Exception Ex { get { return ex; } set { ex = value; } }

        /// <summary>
        /// Leaves status at its default and message and exception null, for callers that set the
        /// properties afterwards.
        /// </summary>
        public StatusChangedEventArgs() {
        }

        /// <summary>
        /// Passes a null exception to the three-argument constructor.
        /// </summary>
        public StatusChangedEventArgs(PanelBase.PanelState status, string message)
            : this(status, message, null) {
        }

        public StatusChangedEventArgs(PanelBase.PanelState status, string message, Exception ex) {
            Status = status;
            Message = message;
            Ex = ex;
        }
    }

}
