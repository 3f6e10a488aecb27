/*
 * Exposes one operation that sets a lamp's intensity from a float level.
 */
namespace Weltezo.UsbExpert.AbstractPanels;

public interface ILampControl
{
	void SetLampIntensity(float level);
}
