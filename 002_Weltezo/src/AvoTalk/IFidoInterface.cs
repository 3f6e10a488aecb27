namespace Weltezo.AvoTalk
{
    /// <summary>
    /// The host program a NetworkManager serves: it is handed to the manager and handed back by GetFido.
    /// </summary>
    public interface IFidoInterface
    {
        // The media server's fixtures have been read
        void NotifyHippoConnected();

        // A console has joined the network
        void NotifyConsoleConnected();

        // A console has left the network
        void NotifyConsoleDisconnected();
    }
}
