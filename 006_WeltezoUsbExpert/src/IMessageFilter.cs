/*
 * Defines a filter that is handed a panel packet header and a reader over its data, and returns a
 * bool.
 */
using System.IO;

namespace Weltezo.UsbExpert;

public interface IMessageFilter
{
	bool ProcessPacket(PanelDefs.PanelPacketHeader header, BinaryReader data);
}
