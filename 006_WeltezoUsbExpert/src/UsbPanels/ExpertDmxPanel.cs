/*
 * A DmxPanelUsb that adds an RDM endpoint pair: 131 (0x83, IN endpoint 3) and OUT endpoint 3. It
 * returns -1 for both synchronisation endpoints and inherits every other setting from its base.
 */
using Weltezo.Branolia.UsbExpert;

namespace Weltezo.UsbExpert.UsbPanels
{
    internal class ExpertDmxPanel : DmxPanelUsb
    {
        public override int InEndpointRdm
        {
            get
            {
                return 131;
            }
        }

        public override int OutEndpointRdm
        {
            get
            {
                return 3;
            }
        }

        public override int InEndpointSynchonization
        {
            get
            {
                return -1;
            }
        }

        public override int OutEndpointSynchonization
        {
            get
            {
                return -1;
            }
        }

        public ExpertDmxPanel()
            : base()
        {
        }

    }
}
