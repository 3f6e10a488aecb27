using System.ServiceModel;

namespace Weltezo.Branolia.UsbExpert.Contracts
{
    /// <summary>
    /// Every publisher's subscription: Subscribe adds the caller's callback channel to the
    /// subscribers of its events, UnSubscribe removes it.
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
