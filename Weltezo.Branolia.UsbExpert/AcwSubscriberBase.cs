using System;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Weltezo.Branolia.UsbExpert.Contracts;
using Weltezo.General.Utilities;

namespace Weltezo.Branolia.UsbExpert
{
    /// <summary>
    /// A duplex WCF connection to one of the service's publishers. The derived class implements
    /// the publisher's callback contract; Connect opens the channel and subscribes. Its events are
    /// raised on a thread of the subscriber's own, in order, so that a handler may call the service
    /// (under Mono a call made on WCF's callback thread waits for ever for its reply).
    /// </summary>
    [CallbackBehavior(UseSynchronizationContext = false, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public abstract class AcwSubscriberBase<TChannel> where TChannel : class, IAcwSubscription
    {
        protected EndpointAddress endpoint;

        private Binding binding;
        private readonly InvokeQueue events = new InvokeQueue();
        private TChannel openChannel;
        private TChannel connectedChannel;
        private TChannel connectedCalls;

        /// <summary>
        /// Raised when Connect has opened the channel and subscribed.
        /// </summary>
        public event EventHandler ChannelConnected;

        /// <summary>
        /// The channel being opened (set before Subscribe runs).
        /// </summary>
        protected TChannel OpenChannel
        {
            get { return openChannel; }
        }

        /// <summary>
        /// The channel once connected, taking one call at a time; null while not connected.
        /// </summary>
        protected TChannel ConnectedChannel
        {
            get { return connectedChannel == null ? null : connectedCalls; }
        }

        public bool Connected
        {
            get { return connectedChannel != null; }
        }

        /// <summary>
        /// True while the connection is open and has not faulted.
        /// </summary>
        public bool IsAlive()
        {
            var channel = connectedChannel as ICommunicationObject;
            return channel != null && channel.State == CommunicationState.Opened;
        }

        /// <summary>
        /// Sets the binding for the endpoint; callbacks run on WCF's own threads (the class's
        /// CallbackBehavior).
        /// </summary>
        protected void Initialise(Binding binding)
        {
            this.binding = binding;
        }

        /// <summary>
        /// Queues a call of an event's handlers, if it has any.
        /// </summary>
        protected void Raise(Delegate handler, params object[] arguments)
        {
            if (handler != null)
            {
                events.Invoke(handler, arguments);
            }
        }

        /// <summary>
        /// Net.tcp to the local service's publisher at the given endpoint suffix.
        /// </summary>
        protected void Initialise(string endpointSuffix)
        {
            var binding = new NetTcpBinding(SecurityMode.None);
            binding.MaxReceivedMessageSize = int.MaxValue;
            binding.MaxBufferPoolSize = int.MaxValue;
            binding.ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max;
            binding.ReceiveTimeout = TimeSpan.FromMilliseconds(int.MaxValue);
            endpoint = new EndpointAddress(string.Format("net.tcp://localhost:{0}/{1}", Constants.TcpPort, endpointSuffix));
            Initialise(binding);
        }

        /// <summary>
        /// Opens the channel and subscribes. When the service cannot be reached the subscriber
        /// stays disconnected (Connected is false).
        /// </summary>
        public void Connect()
        {
            Disconnect();

            TChannel channel = null;
            try
            {
                // A new factory each time: under Mono aborting a channel disposes its factory.
                // The connection is made by CreateChannel already.
                var factory = new DuplexChannelFactory<TChannel>(new InstanceContext(this), binding, endpoint);
                channel = factory.CreateChannel();
                var communication = (ICommunicationObject)channel;
                communication.Open();
                openChannel = channel;
                Subscribe();
                communication.Faulted += OnChannelFaulted;
                communication.Closed += OnChannelFaulted;
                connectedCalls = (TChannel)new OneCallAtATime(channel).GetTransparentProxy();
                connectedChannel = channel;
            }
            catch (Exception e) when (e is CommunicationException || e is TimeoutException || e is SocketException)
            {
                if (channel != null)
                {
                    ((ICommunicationObject)channel).Abort();
                }
                openChannel = null;
                return;
            }

            var handler = ChannelConnected;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Drops the connection; the service forgets the subscription when its next event to
        /// this subscriber fails.
        /// </summary>
        public void Disconnect()
        {
            var channel = openChannel as ICommunicationObject;
            connectedChannel = null;
            openChannel = null;
            if (channel != null)
            {
                channel.Faulted -= OnChannelFaulted;
                channel.Closed -= OnChannelFaulted;
                channel.Abort();
            }
        }

        protected virtual void Subscribe()
        {
            OpenChannel.Subscribe();
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
            if (ReferenceEquals(sender, connectedChannel))
            {
                connectedChannel = null;
            }
        }

        /// <summary>
        /// Mono's WCF client hands the replies of calls made at once on one channel to the wrong
        /// callers: each call on the channel waits for the one before it.
        /// </summary>
        private sealed class OneCallAtATime : RealProxy
        {
            private readonly TChannel channel;

            public OneCallAtATime(TChannel channel) : base(typeof(TChannel))
            {
                this.channel = channel;
            }

            public override IMessage Invoke(IMessage message)
            {
                var call = (IMethodCallMessage)message;
                object[] arguments = call.Args;
                lock (this)
                {
                    try
                    {
                        object result = call.MethodBase.Invoke(channel, arguments);
                        return new ReturnMessage(result, arguments, arguments.Length, call.LogicalCallContext, call);
                    }
                    catch (TargetInvocationException e)
                    {
                        return new ReturnMessage(e.InnerException, call);
                    }
                }
            }
        }
    }
}
