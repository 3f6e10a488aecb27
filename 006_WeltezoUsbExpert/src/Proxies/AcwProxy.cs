/*
 * Supplies the shared connection step for the hub, panel and LED proxies. It builds an unsecured
 * TCP binding and an endpoint address from a host name and a service-specific suffix, hands the
 * binding to the base class and then connects.
 */
namespace Weltezo.UsbExpert.Proxies
{
    #region Using Directives

    using System;
    using System.ServiceModel;

    using Weltezo.Branolia.UsbExpert;
    using Weltezo.Branolia.UsbExpert.Contracts;
    using Weltezo.UsbExpert.Properties;

    #endregion

    internal class AcwProxy<TChannel> : AcwSubscriberBase<TChannel>
                                                 where TChannel : class, IAcwSubscription
    {
        #region Protected Methods

        protected virtual void Connect(string hostname,
                                     string endpointSuffix)
        {
            NetTcpBinding tcpBinding = new NetTcpBinding(SecurityMode.None);

            // TimeSpan(0, 0, 50) is 50 seconds. The buffer pool and message size limits are raised
            // to int.MaxValue so large messages are not refused by the binding's limits.
            tcpBinding.ReceiveTimeout    = new TimeSpan(0, 0, 50);
            tcpBinding.MaxBufferPoolSize = int.MaxValue;
            tcpBinding.MaxReceivedMessageSize = int.MaxValue;

            this.endpoint = new EndpointAddress(string.Format("net.tcp://{0}:{1}/{2}",
                                                              hostname,
                                                              818,
                                                              endpointSuffix));


            this.Initialise(tcpBinding);

            this.Connect();
        }

        protected override void Subscribe()
        {
            this.OpenChannel.UnSubscribe();
        }

        #endregion
    }
}
