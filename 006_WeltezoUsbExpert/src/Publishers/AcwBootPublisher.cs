/*
 * Exposes boot operations (erase, program, panel index assignment) as a per-session WCF service
 * that forwards them to one shared panel manager, and spreads programming progress to every open
 * session. Each instance hooks two handlers onto static events in its constructor and unhooks them
 * in Dispose. A progress or completion call on any instance therefore reaches the handlers of all
 * undisposed instances, and each handler passes the value to Publish with the matching subscriber
 * callback. The PanelManager constructor must run before any boot operation, because those calls
 * go through the static field it sets.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using Weltezo.WinUSB;
using Weltezo.Branolia.UsbExpert;
using Weltezo.Branolia.UsbExpert.Contracts;
using Weltezo.Branolia.UsbExpert.Boot;

namespace Weltezo.UsbExpert.Publishers
{
    /// <summary>
    /// PerSession gives each client session its own instance, and Multiple concurrency without the
    /// synchronization context lets its calls run in parallel rather than being marshalled to the
    /// host's context.
    /// </summary>
    [ServiceBehavior(
         InstanceContextMode = InstanceContextMode.PerSession, 
         ConcurrencyMode = ConcurrencyMode.Multiple, 
         UseSynchronizationContext = false)]
    public class AcwBootPublisher : 
        AcwPublisher<IBootEvents>, 
        IBootPublisher,
        IDisposable
    {
        #region Fields
        /// <summary>
        /// Static, so all session instances share the manager set by the PanelManager constructor;
        /// it stays null until that constructor runs.
        /// </summary>
        private static PanelManager panelManager;
        #endregion

        #region Constructor(s)
        public AcwBootPublisher()
            : base()
        {
            OnProgramSoftwareProgress += new PanelItemEventHandler<ProgramSoftwareProgress>(AcwBootPublisher_OnProgramSoftwareProgress);
            OnProgramSoftwareComplete += new PanelItemEventHandler<ProgramSoftwareProgress>(AcwBootPublisher_OnProgramSoftwareComplete);
        }

        /// <summary>
        /// Removes this instance's handlers from the static events when the session ends
        /// </summary>
        public void Dispose()
        {
            // A new delegate with the same target and method compares equal, so this removes
            // exactly the handler added in the constructor.
            OnProgramSoftwareProgress -= new PanelItemEventHandler<ProgramSoftwareProgress>(AcwBootPublisher_OnProgramSoftwareProgress);
            OnProgramSoftwareComplete -= new PanelItemEventHandler<ProgramSoftwareProgress>(AcwBootPublisher_OnProgramSoftwareComplete);
        }

        public AcwBootPublisher(PanelManager panelManager)
            : this()
        {
            AcwBootPublisher.panelManager = panelManager;
        }
        #endregion

        #region Protected Methods(s)
        void AcwBootPublisher_OnProgramSoftwareComplete(ProgramSoftwareProgress value)
        {
            Publish((subscriber) => subscriber.ProgramSoftwareComplete(value));
        }

        void AcwBootPublisher_OnProgramSoftwareProgress(ProgramSoftwareProgress value)
        {
            Publish((subscriber) => subscriber.ProgramSoftwareProgress(value));
        }
        #endregion

        #region IBoot Members
        public void EraseSoftware(int deviceId)
        {
            panelManager.EraseSoftware(deviceId);
        }

        public void ProgramSoftware(ProgramInformation software)
        {
            panelManager.ProgramSoftware(software);
        }

        public void AssignPanelIndex(int deviceId, int index)
        {
            panelManager.AssignPanelIndex(deviceId, index);
        }
        #endregion

        #region IBootPublisherEvents
        protected static event PanelItemEventHandler<ProgramSoftwareProgress> OnProgramSoftwareProgress;
        /// <summary>
        /// Raising the static event reaches the handler of every live instance, not only this one.
        /// </summary>
        public void ProgramSoftwareProgress(ProgramSoftwareProgress progress)
        {
            if (OnProgramSoftwareProgress != null)
            {
                OnProgramSoftwareProgress(progress);
            }
        }

        protected static event PanelItemEventHandler<ProgramSoftwareProgress> OnProgramSoftwareComplete;
        public void ProgramSoftwareComplete(ProgramSoftwareProgress progress)
        {
            if (OnProgramSoftwareComplete != null)
            {
                OnProgramSoftwareComplete(progress);
            }
        }
        #endregion
    }
}
