using System.ServiceModel;

namespace Weltezo.Branolia.UsbExpert.Contracts
{
    /// <summary>
    /// Every publisher's subscription: Subscribe adds the caller's callback channel to the
    /// subscribers of its events, UnSubscribe removes it. The events (the callback contracts'
    /// one-way operations) go by the name of the method plus "Event": Mono's WCF takes a callback
    /// operation for the service operation of the same name.
    /// </summary>
    [ServiceContract]
    public interface IAcwSubscription
    {
        [OperationContract]
        void Subscribe();

        [OperationContract]
        void UnSubscribe();
    }
}
