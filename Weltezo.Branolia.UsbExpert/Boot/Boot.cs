/*
 * Boot joins the boot endpoint, forwards programming requests and panel index assignments, and
 * re-raises the progress and completion callbacks as events through Raise. Connect must succeed
 * first: a request made before that, or after a fault, hits a null ConnectedChannel.
 */
using Weltezo.Branolia.UsbExpert.Contracts;

namespace Weltezo.Branolia.UsbExpert.Boot
{
    /// <summary>
    /// Client of the service's boot publisher (AcwBoot).
    /// </summary>
    public class Boot : AcwSubscriberBase<IBootPublisher>, IBootEvents
    {
        public Boot()
        {
            Initialise(Constants.ContractBootEndpointSuffix);
        }

        public event PanelItemEventHandler<ProgramSoftwareProgress> ProgramSoftwareProgress;
        public event PanelItemEventHandler<ProgramSoftwareProgress> ProgramSoftwareComplete;

        public void ProgramSoftware(ProgramInformation software)
        {
            ConnectedChannel.ProgramSoftware(software);
        }

        public void AssignPanelIndex(int deviceId, int index)
        {
            ConnectedChannel.AssignPanelIndex(deviceId, index);
        }

        #region IBootEvents

        void IBootEvents.ProgramSoftwareProgress(ProgramSoftwareProgress progress)
        {
            Raise(ProgramSoftwareProgress, progress);
        }

        /// <summary>
        /// Completion comes through its own callback rather than a last progress value, and there a
        /// Progress of 0 means success.
        /// </summary>
        void IBootEvents.ProgramSoftwareComplete(ProgramSoftwareProgress progress)
        {
            Raise(ProgramSoftwareComplete, progress);
        }

        #endregion
    }
}
