/*
 * Exposes UPS battery information as a readable property, plus a BatteryStatusChanged event
 * carrying the same type.
 */
using Weltezo.Branolia.UsbExpert;
using Weltezo.Branolia.UsbExpert.Ups;

namespace Weltezo.UsbExpert.AbstractPanels;

public interface IUpsPanel
{
	event PanelItemEventHandler<UpsBatteryInformation> BatteryStatusChanged;

	UpsBatteryInformation BatteryStatus { get; }
}
