/*
 * Carries a message and optionally the UsbPanelItem it concerns; the message-only constructor
 * leaves Source null, and ToString yields the message.
 */
using Weltezo.Branolia.UsbExpert;

namespace UsbExpertConsole
{
    public class PanelEventData
    {
        private UsbPanelItem source = null;
        private string message = string.Empty;

        public PanelEventData( string message )
        {
            Message = message;
        }

        public PanelEventData(UsbPanelItem value, string message)
        {
            source = value;
            Message = message;
        }

        public UsbPanelItem Source
        {
            get { return source; }
        }

        public string Message
        {
            get { return message; }
            // Only this class and its subclasses can change the message after construction.
            protected set { message = value; }
        }

        public override string ToString()
        {
            return Message;
        }
    }
}
