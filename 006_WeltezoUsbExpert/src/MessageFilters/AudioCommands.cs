/*
 * Numbers the audio commands from 1: levels, triggers, gain and capabilities.
 */
namespace Weltezo.UsbExpert.MessageFilters;

public enum AudioCommands
{
	Levels = 1,
	Triggers = 2,
	Gain = 3,
	Capabilities = 4
}
