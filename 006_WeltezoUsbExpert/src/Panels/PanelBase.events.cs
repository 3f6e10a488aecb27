/*
 * Holds the static key objects PanelBase uses to store and find each event's handlers in its
 * EventHandlerList. Each key is a distinct object, so no two events share handlers.
 */
using Weltezo.Branolia.UsbExpert;
using Weltezo.WinUSB.Framework;

namespace Weltezo.UsbExpert.Panels
{
    partial class PanelBase
    {

        //event status flags
        private static readonly object EventStatusChanged = new object();
        private static readonly object EventResetReport = new object();
        private static readonly object EventIdChanged = new object();
        private static readonly object EventInfoChanged = new object();
        private static readonly object EventControlResponse = new object();
    }
}
