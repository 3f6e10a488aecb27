/*
 * Relays audio commands and events for a WCF service that keeps one instance per session and
 * allows concurrent calls. Every instance hooks its two handlers onto static events in its
 * constructor, so a level or trigger list passed to NewAudioLevel or NewAudioTrigger on any
 * instance is published by every live instance. Command methods go to one static PanelManager,
 * which is set only by the constructor that takes it. That constructor must have run before any
 * command arrives.
 */
using System;
using System.Collections.Generic;
using Weltezo.Branolia.UsbExpert.Audio;
using Weltezo.Branolia.UsbExpert;
using System.ServiceModel;
using Weltezo.Branolia.UsbExpert.Contracts;

namespace Weltezo.UsbExpert.Publishers
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession,
    ConcurrencyMode = ConcurrencyMode.Multiple,
    UseSynchronizationContext = false)]
    public class AcwAudioPublisher : AcwPublisher<IAudioEvents>, IAudioPublisher, IDisposable
    {
        /// <summary>
        /// Static, so every session shares the manager from the last PanelManager constructor call.
        /// </summary>
        private static PanelManager panelManager;

        public AcwAudioPublisher()
            : base()
        {
            // Subscribing here, in the constructor the other one chains to, means every instance
            // joins the fan-out whichever constructor built it.
            OnNewAudioLevel += new PanelItemsEventHandler<AudioLevel>(AcwUpsPublisher_OnNewAudioLevel);
            OnNewAudioTrigger += new PanelItemsEventHandler<AudioLevel>(AcwUpsPublisher_OnNewAudioTrigger);
        }

        /// <summary>
        /// Removes this instance's handlers from the static events when the session ends
        /// </summary>
        public void Dispose()
        {
            // The events are static and would keep this instance referenced, and still publishing,
            // after its session ends if the handlers stayed attached.
            OnNewAudioLevel -= AcwUpsPublisher_OnNewAudioLevel;
            OnNewAudioTrigger -= AcwUpsPublisher_OnNewAudioTrigger;
        }

        public AcwAudioPublisher(PanelManager panelManager) : this()
        {
            // Writes the shared static field, so it replaces the manager for all existing sessions
            // too.
            AcwAudioPublisher.panelManager = panelManager;
        }

        void AcwUpsPublisher_OnNewAudioLevel(List<AudioLevel> value)
        {
            // Passes the received list unchanged to the base class's Publish as a callback on the
            // subscriber.
            Publish(subscriber => subscriber.NewAudioLevel(value));
        }

        void AcwUpsPublisher_OnNewAudioTrigger(List<AudioLevel> value)
        {
            Publish(subscriber => subscriber.NewAudioTrigger(value));
        }

        #region IAudio Members

        public void StartLevels(int panelId, float sampleRate)
        {
            panelManager.StartLevels(panelId, sampleRate);
        }

        public void StopLevels(int panelId)
        {
            panelManager.StopLevels(panelId);
        }

        public void CreateTrigger(int panelId, byte band, bool auto, float level, float sampleRate)
        {
            panelManager.CreateTrigger(panelId, band, auto, level, sampleRate);
        }

        public void RemoveTrigger(int panelId, byte band)
        {
            panelManager.RemoveTrigger(panelId, band);
        }

        public void SetGain(int panelId, bool autoGain, float gain)
        {
            panelManager.SetGain(panelId, autoGain, gain);
        }

        #endregion

        #region IAudioEvents Members

        /// <summary>
        /// Static, so raising it from one session reaches the handlers of all sessions.
        /// </summary>
        protected static event PanelItemsEventHandler<AudioLevel> OnNewAudioLevel;
        public void NewAudioLevel(List<AudioLevel> levels)
        {
            // The event is null when no handler is attached, so it is raised only if one is.
            if (OnNewAudioLevel != null)
                OnNewAudioLevel(levels);
        }

        protected static event PanelItemsEventHandler<AudioLevel> OnNewAudioTrigger;
        public void NewAudioTrigger(List<AudioLevel> triggers)
        {
            if (OnNewAudioTrigger != null)
                OnNewAudioTrigger(triggers);
        }
        #endregion
    }
}
