/*
 * Carries a PanelDefs reset condition as event data, set either through the constructor or the
 * settable Reason property.
 */
using System;


namespace Weltezo.UsbExpert.Panels {

    class ResetEventArgs : EventArgs {
        PanelDefs.ResetConditions reason;

        public PanelDefs.ResetConditions Reason { get { return reason; } set { reason = value; } }


        public ResetEventArgs() {
        }

        public ResetEventArgs(PanelDefs.ResetConditions reason) {
            Reason = reason;
        }

    }

}
