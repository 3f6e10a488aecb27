/*
 * Audio joins the service's audio endpoint and turns its two callbacks into events. The
 * constructor only records the binding and address, so Connect must succeed before StartLevels or
 * StopLevels. Each batch of levels or triggers is handed to Raise, which queues the handlers onto
 * the subscriber's own thread.
 */
using System.Collections.Generic;
using Weltezo.Branolia.UsbExpert.Contracts;

namespace Weltezo.Branolia.UsbExpert.Audio
{
    /// <summary>
    /// Client of the service's audio publisher (AcwAudio).
    /// </summary>
    public class Audio : AcwSubscriberBase<IAudioPublisher>, IAudioEvents
    {
        public Audio()
        {
            Initialise(Constants.ContractAudioEndpointSuffix);
        }

        public event PanelItemsEventHandler<AudioLevel> NewAudioLevel;
        public event PanelItemsEventHandler<AudioLevel> NewAudioTrigger;

        /// <summary>
        /// Throws NullReferenceException when Connect has not succeeded, or when the channel has
        /// since faulted or closed, because ConnectedChannel is then null.
        /// </summary>
        public void StartLevels(int panelId, float sampleRate)
        {
            ConnectedChannel.StartLevels(panelId, sampleRate);
        }

        public void StopLevels(int panelId)
        {
            ConnectedChannel.StopLevels(panelId);
        }

        #region IAudioEvents

        void IAudioEvents.NewAudioLevel(List<AudioLevel> levels)
        {
            Raise(NewAudioLevel, levels);
        }

        void IAudioEvents.NewAudioTrigger(List<AudioLevel> triggers)
        {
            Raise(NewAudioTrigger, triggers);
        }

        #endregion
    }
}
