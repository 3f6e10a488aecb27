/*
 * Sends and receives AvoTalk messages over UDP multicast. Open binds a shared-address socket to
 * the multicast port, joins the group and starts an asynchronous receive; each OnReceive re-arms
 * the receive, rebuilds multi-packet messages per device id in a static table and hands complete,
 * valid ones to the manager. SendMessage stamps a new message index, writes header and payload
 * into one buffer and sends it to the group. SocketLock orders Close against the receive callback.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;
using System.Collections;
using System.IO;

namespace Weltezo.AvoTalk
{
    class AvoTalkMulticastSocket
    {
        /// <summary>
        /// Static, so pending partial messages are shared by every instance; keyed by the sender's
        /// device id as a string, with one pending message per device.
        /// </summary>
        private static Hashtable LatestMessages = new Hashtable();
        private AvoTalkManager Manager;
        private UdpClient server;

        private Object SocketLock = "Locking object";
        private UdpClient socket;
        private UdpClient sendSocket;
        private Socket listenSocket;
        private System.Threading.Thread listenThread;
        private bool SocketOpen;

        public AvoTalkMulticastSocket(AvoTalkManager Manager)
        {
            this.Manager = Manager;
        }

        public bool Open(bool sendOnly)
        {

          if (!SocketOpen)
          {
            socket = new UdpClient();
            // Address reuse is set before Bind so other sockets on this host can bind the same
            // multicast port.
            socket.Client.SetSocketOption(SocketOptionLevel.Socket,
                SocketOptionName.ReuseAddress, 1);
            socket.Client.SetSocketOption(SocketOptionLevel.Socket,
                SocketOptionName.ExclusiveAddressUse, 0);
          
            socket.Client.Bind( new IPEndPoint(IPAddress.Any, AvoTalkLib.AvoTalkMulticastPort) );
            try
            {
                //join the multicast group
                socket.Client.MulticastLoopback = true;
                // With loopback set above, this host's own sends come back to this socket; the
                // receive is started only after the group is joined.
                socket.JoinMulticastGroup(IPAddress.Parse( AvoTalkLib.AvoTalkMulticastGroup ), AvoTalkLib.AvoTalkMulticastTTL);
                socket.BeginReceive(new AsyncCallback(OnReceive), null);
            }
            catch (SocketException)
            {
                // Drops the half-configured client before rethrowing; Bind sits outside this try,
                // so its failures propagate without this step.
                socket = null;
                throw;
            }
            return true;
          }
          return false;
        }

        public void Close()
        {
          lock (SocketLock)
          {
            // Done under the lock so that OnReceive, which takes the same lock, sees a null socket
            // and stops re-arming.
            SocketOpen = false;
            socket.Close();
            socket = null;
          }
        }

        public bool SendMessage( AvoTalkMessageEx Message )
        {
            byte[] data = new byte[Message.Size];

            // Each message goes out as a single packet, so PacketIndex 1 marks it as the start of
            // a new message for receivers.
            Message.PacketIndex = 1;

            Message.Index = Manager.NextMessageIndex;
                 
            byte [] tmpBuf = Message.Header.ToByteArray();
            
            using (BinaryWriter binWriter = new BinaryWriter(new MemoryStream(data)))
            {
                binWriter.Write(tmpBuf);
                tmpBuf = Message.PacketData;
                binWriter.Write(tmpBuf, 0, tmpBuf.Length);
                binWriter.Close();
            }

            int bytesSent = 0;
            // Send returns the datagram length and data.Length is then added, so after the first
            // pass the total already exceeds PacketData.Length and exactly one datagram is sent.
            do
            {
                IPEndPoint ep = new IPEndPoint(IPAddress.Parse(AvoTalkLib.AvoTalkMulticastGroup), AvoTalkLib.AvoTalkMulticastPort);
                bytesSent = socket.Send(data, data.Length, ep);
                bytesSent += data.Length;
            } while (bytesSent < Message.PacketData.Length);
            
            return true;
       }

        
        public bool MulticastMessage(AvoTalkMessageEx Message)
        {

            return SendMessage(Message);
         
        }
        

        public void OnReceive(IAsyncResult result)
        {
          lock (SocketLock)
          {
            // A callback that runs after Close returns here without re-arming the receive.
            if(socket == null) return;
            //create an endpoint to capture senders data
            IPEndPoint ep = new IPEndPoint(IPAddress.Parse(AvoTalkLib.AvoTalkMulticastGroup), AvoTalkLib.AvoTalkMulticastPort);

            AvoTalkMessageEx TempMessage;
            AvoTalkMessageEx CompleteMessage = null;
            byte[] RecvData = new byte[AvoTalkLib.MaxUdpPacketSize];

            try
            {
                try
                {
                    //get the byte data
                    RecvData = socket.EndReceive(result, ref ep);
                }
                catch (SocketException ex)
                {
                      switch (ex.SocketErrorCode)
                      {
                          //Interrupt may be invoked when the process was terminated
                          case SocketError.Interrupted:
                            return;
                          case SocketError.TimedOut:
                            return;
                          default:
                            break;
                      }
                }
            }
            finally
            {
                // The finally re-arms the receive even when the Interrupted or TimedOut cases
                // return early, so one failed receive does not stop listening.
                socket.BeginReceive(new AsyncCallback(OnReceive), null);
            }

            //Extract and deserialize the Message
            TempMessage = new AvoTalkMessageEx(new AvoTalkMessage(RecvData, (uint)RecvData.Length));

            if (TempMessage.PacketIndex == 1)
            {
                CompleteMessage = TempMessage;

                //Store the ipaddress, as we need it when sending the acknowledge back.
                CompleteMessage.IPAddress=ep.Address.ToString();
            }
            else
            {
                //only 1 sender on the multicast sockets...
                if (LatestMessages.Contains(TempMessage.DeviceId.ToString()))
                {
                    // The pending message leaves the table before the check; a packet that is not
                    // its successor (index 7 packet 4 after packet 2) is not appended, and the
                    // unchanged pending message is stored again below. A continuation with no
                    // pending entry leaves CompleteMessage null and is dropped.
                    CompleteMessage = (AvoTalkMessageEx)LatestMessages[TempMessage.DeviceId.ToString()];

                    //Remove any older incomplete packets....
                    LatestMessages.Remove(CompleteMessage.DeviceId.ToString());

                    //Packet should follow the current last packet that has been received
                    if (TempMessage.Index == CompleteMessage.Index &&
                        TempMessage.PacketIndex == CompleteMessage.PacketIndex + 1)
                    {
                        CompleteMessage.ExtendPacket(TempMessage.PacketData, (int)TempMessage.PacketSize, true);
                        CompleteMessage.PacketIndex = TempMessage.PacketIndex;
                    }
                }
            }

            //Complete the packet
            if (CompleteMessage != null)
            {
                // A complete but invalid message is dropped, having already left the table;
                // Manager.OnMessage runs while SocketLock is held.
                if (CompleteMessage.IsComplete())
                {
                    //Message is valid
                    if (CompleteMessage.IsValid())
                    {
                        Manager.OnMessage(CompleteMessage);
                    }
                }
                else
                {
                    // Kept for the next packet; a later incomplete packet 1 from the same device
                    // overwrites it.
                    LatestMessages[CompleteMessage.DeviceId.ToString()] = CompleteMessage;
                }

            }
          }
        }
    }
}
