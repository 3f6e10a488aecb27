/*
 * Keeps a listed device's remote IP address and an optional TCP link to it. The record owns that
 * link: SetSocket closes any previous socket before storing the new one, and the finalizer closes
 * the socket if it still reports connected. IsTCPEnabled is true only when a socket is present and
 * connected, which the manager uses to choose TCP over UDP.
 */
namespace Weltezo.AvoTalk
{
    /// <summary>
    /// Acts as a class to represent a listed device. 
    /// </summary>
    public class AvoTalkDeviceEx : AvoTalkDevice
    {
        private string IPAddress;
        private AvoTalkTCPSocket TCPSocket;

        public AvoTalkDeviceEx()
        {
        }

        ~AvoTalkDeviceEx()
        {
            if (TCPSocket != null && TCPSocket.IsConnected())
            {
                TCPSocket.Close();
            }
        }

        public string GetIPAddress()
        {
            return IPAddress;
        }

        public void SetIPAddress(string NewAddress)
        {
            IPAddress = NewAddress;
        }

        public bool IsTCPEnabled()
        {
            if (TCPSocket != null && TCPSocket.IsConnected())
            {
                return true;
            }
            return false;
        }

        internal void SetSocket(AvoTalkTCPSocket NewSocket)
        {
            if (TCPSocket != null)
            {
                TCPSocket.Close();
            }
            TCPSocket = NewSocket;
        }

        internal AvoTalkTCPSocket GetSocket()
        {
            return TCPSocket;
        }


    }
}
