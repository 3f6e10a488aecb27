/*
 * Passes EDID uploads and downloads for an edidId on a panel straight to the service's EDID
 * publisher through ConnectedChannel, after the constructor has handed the EDID endpoint suffix to
 * Initialise.
 */
using Weltezo.Branolia.UsbExpert.Contracts;

namespace Weltezo.Branolia.UsbExpert.Edid
{
    /// <summary>
    /// Client of the service's EDID publisher (AcwEdid).
    /// </summary>
    public class Edid : AcwSubscriberBase<IEdidPublisher>, IEdid
    {
        public Edid()
        {
            Initialise(Constants.ContractEdidEndpointSuffix);
        }

        public void UploadEdid(int panelId, int edidId, byte[] edidData)
        {
            ConnectedChannel.UploadEdid(panelId, edidId, edidData);
        }

        /// <summary>
        /// The internal and external downloads differ only in the service call they make; both
        /// return its bytes unchanged.
        /// </summary>
        public byte[] DownloadInternalEdid(int panelId, int edidId)
        {
            return ConnectedChannel.DownloadInternalEdid(panelId, edidId);
        }

        public byte[] DownloadExternalEdid(int panelId, int edidId)
        {
            return ConnectedChannel.DownloadExternalEdid(panelId, edidId);
        }
    }
}
