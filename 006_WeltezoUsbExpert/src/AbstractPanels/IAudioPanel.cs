/*
 * Declares an audio panel contract: two events carrying AudioLevel items, plus methods to start
 * and stop levels at a sample rate, add or remove per-band triggers, and set gain.
 */
using Weltezo.Branolia.UsbExpert;
using Weltezo.Branolia.UsbExpert.Audio;

namespace Weltezo.UsbExpert.AbstractPanels;

internal interface IAudioPanel
{
	event PanelItemsEventHandler<AudioLevel> NewLevel;

	event PanelItemsEventHandler<AudioLevel> NewTrigger;

	void StartLevels(float sampleRate);

	void StopLevels();

	void CreateTrigger(byte band, bool auto, float level, float sampleRate);

	void RemoveTrigger(byte band);

	void SetGain(bool autoGain, float gain);
}
