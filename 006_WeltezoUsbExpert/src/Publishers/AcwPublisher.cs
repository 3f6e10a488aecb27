/*
 * Keeps a list of client callback channels and calls each of them to deliver an event. Start hosts
 * the concrete subclass type, so the host creates its own session instances. Clients call
 * Subscribe and UnSubscribe inside a service operation. Publish copies the list under its lock and
 * calls each subscriber under the delivery lock. It drops disposed or faulted channels and keeps
 * those that time out.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ServiceModel;

namespace Weltezo.UsbExpert.Publishers
{
    public abstract class AcwPublisher<TCallbackContract>
    {
        #region WCF Service Host

        private ServiceHost service = null;

        /// <summary>
        /// Start the service
        /// </summary>
        public void Start(Uri[] urls)
        {
            service = new ServiceHost(this.GetType(), urls);
            service.Open();
        }

        /// <summary>
        /// Stops the service
        /// </summary>
        public void Stop()
        {
            if (service != null)
            {
                service.Close();
            }
            // Clearing runs even if the host was never started, and it empties only this
            // instance's list.
            lock (subscriptions)
            {
                subscriptions.Clear();
            }
        }

        #endregion

        #region Subscriptions

        private List<TCallbackContract> subscriptions;
        private readonly object delivery = new object();

        public void Subscribe()
        {
            // Needs a current operation context, so this works only when called as an operation on
            // a duplex channel. The channel identifies the calling client.
            TCallbackContract remoteClient = OperationContext.Current.GetCallbackChannel<TCallbackContract>();
            AddSubscriber(remoteClient);
        }

        public void AddSubscriber(TCallbackContract remoteClient)
        {
            lock (subscriptions)
            {
                // A channel already listed is not added again, so a repeated Subscribe still
                // receives each event once.
                if (subscriptions.Contains(remoteClient) == false)
                {
                    subscriptions.Add(remoteClient);
                }
            }
        }

        public void UnSubscribe()
        {
            TCallbackContract remoteClient = OperationContext.Current.GetCallbackChannel<TCallbackContract>();
            RemoveSubscriber(remoteClient);
        }

        public void RemoveSubscriber(TCallbackContract remoteClient)
        {
            lock (subscriptions)
            {
                subscriptions.Remove(remoteClient);
            }
        }

        #endregion

        #region Publish

        protected void Publish(PublishEvent targetEvent)
        {
            List<TCallbackContract> localCopy;
            lock (subscriptions)
            {
                // Remote calls use this copy, so the subscriptions lock is not held during them.
                // The catch blocks below can then remove entries without disturbing the loop.
                localCopy = new List<TCallbackContract>(subscriptions);
            }
            foreach (TCallbackContract subscriber in localCopy)
            {
                try
                {
                    // One failing client never stops delivery to the rest. Events go out one at a
                    // time: under Mono a callback channel opens on its first call, and a call made
                    // meanwhile fails ("not at created state but at Opening state").
                    lock (delivery)
                    {
                        targetEvent(subscriber);
                    }
                }
                catch (TimeoutException)
                {
                    // just skip it
                }
                catch (ObjectDisposedException)
                {
                    // A disposed channel is removed from the live list, while this round finishes
                    // over the copy.
                    lock (subscriptions)
                    {
                        subscriptions.Remove(subscriber);
                    }
                }
                catch (CommunicationException)
                {
                    lock (subscriptions)
                    {
                        subscriptions.Remove(subscriber);
                    }
                }
            }
        }

        protected delegate void PublishEvent(TCallbackContract subscriber);

        #endregion

        protected AcwPublisher()
        {
            subscriptions = new List<TCallbackContract>();
        }
    }
}
