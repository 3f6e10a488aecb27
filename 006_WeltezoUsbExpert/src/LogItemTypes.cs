/*
 * Lists the kinds of log item, from status messages and input values to panel connect and
 * disconnect.
 */
namespace Weltezo.UsbExpert;

public enum LogItemTypes
{
	StatusMessage,
	KeyPress,
	FaderValue,
	WheelValue,
	RollerValue,
	LedValue,
	LedOnOff,
	PanelConnected,
	PanelDisconnected
}
