/*
 * Base for modules attached to a NetworkManager: the constructor stores the manager,
 * RegisterMessage registers this module for message ids, and the send helpers forward to the
 * manager for one device or for all connected ones.
 */
namespace Weltezo.AvoTalk
{
    public abstract class NetworkModule
    {
        private NetworkManager manager;

        public abstract void OnMessage(AvoTalkMessageEx message);

        public abstract void OnNewDevice(AvoTalkDevice newDevice);

        protected NetworkManager Manager
        {
            get { return manager; }
        }

        protected NetworkModule(NetworkManager parent)
        {
            manager = parent;
        }



        protected void RegisterMessage(AvoTalkLib.AvoTalk messageId)
        {
            Manager.RegisterMessage(this, messageId);
        }

        protected void SendMessage(DeviceId device , AvoTalkMessage message)
        {
            Manager.Send(device, message);
        }

        protected void SendMessageToAllConnected(AvoTalkMessage message)
        {
            Manager.SendToAll(message);
        }

        /// <summary>
        /// Empty by default, so a subclass overrides it only when device removal matters.
        /// </summary>
        public virtual void OnDeviceRemoved(AvoTalkDevice device)
        {
            
        }
    }
}
