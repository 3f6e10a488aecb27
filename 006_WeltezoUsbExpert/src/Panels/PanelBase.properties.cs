using Weltezo.Branolia.UsbExpert;
using Weltezo.UsbExpert.PanelEncryption;

namespace Weltezo.UsbExpert.Panels
{
    partial class PanelBase
    {
        protected PanelState state;
        /// <summary>
        /// Set by any read or poll reply and cleared by Pulse; still clear at the next Pulse means
        /// the panel is not responding.
        /// </summary>
        private bool Status_Normal;
        private int LiveCount;

        /// <summary>
        /// A byte that wraps from 255 to 0; sent with each poll.
        /// </summary>
        private byte PollToken = 0;

        /// <summary>
        /// This should be the lives from a command read during the connection with a panel
        /// </summary>
        private int LastKnownLives = 0;
        /// <summary>
        /// And a timeout variable
        /// </summary>
        private int KeepAliveCounter;

        private int canBusCount = 0;

        protected string _Description;
        protected string _SoftwareVersion;
        protected string _BootVersion;
        protected int _ChipRevision;
        protected bool _Disabled;
    }
}
