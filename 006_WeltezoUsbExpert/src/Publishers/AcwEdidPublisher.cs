/*
 * Serves EDID upload and download for display panels over WCF, forwarding every call to one
 * PanelManager held in a static field.
 */
using System.ServiceModel;

using Weltezo.Branolia.UsbExpert.Contracts;

namespace Weltezo.UsbExpert.Publishers
{
	/// <summary>
	/// One instance per session, and calls on it may overlap.
	/// </summary>
	[ServiceBehavior(InstanceContextMode=InstanceContextMode.PerSession, ConcurrencyMode=ConcurrencyMode.Multiple, UseSynchronizationContext=false)]
	public class AcwEdidPublisher : AcwPublisher<IEdid>, IEdidPublisher
	{
		/// <summary>
		/// Static, so per-session instances built by the parameterless constructor use the manager
		/// stored by the other constructor.
		/// </summary>
		private static PanelManager panelManager;

		public AcwEdidPublisher()
		{
		}

		public AcwEdidPublisher(PanelManager panelManager) : this()
		{
			AcwEdidPublisher.panelManager = panelManager;
		}

		public void UploadEdid(int panelId, int edidId, byte[] edidData)
		{
			panelManager.UploadEdid(panelId, edidId, edidData);
		}

		public byte[] DownloadInternalEdid(int panelId, int edidId)
		{
			return panelManager.DownloadInternalEdid(panelId, edidId);
		}

		public byte[] DownloadExternalEdid(int panelId, int edidId)
		{
			return panelManager.DownloadExternalEdid(panelId, edidId);
		}
	}
}
