/*
 * Holds the TCP port and the path suffixes for each publisher, which AcwSubscriberBase.Initialise
 * joins into the endpoint address.
 */
namespace Weltezo.Branolia.UsbExpert
{
    /// <summary>
    /// Where the service's publishers listen: net.tcp://host:TcpPort/suffix.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// For example, Audio's constructor yields port 818 and path AcwAudio on localhost. If the
        /// service does not listen on that port or suffix, Connect catches the failure and the
        /// subscriber stays disconnected.
        /// </summary>
        public const int TcpPort = 818;

        public const string ContractHubEndpointSuffix = "AcwHub";
        public const string ContractPanelEndpointSuffix = "AcwFaderPanel";
        public const string ContractLedsEndpointSuffix = "AcwLeds";
        public const string ContractScreenEndpointSuffix = "AcwScreen";
        public const string ContractDmxEndpointSuffix = "AcwDmx";
        public const string ContractMidiEndpointSuffix = "AcwMidi";
        public const string ContractBootEndpointSuffix = "AcwBoot";
        public const string ContractUpsEndpointSuffix = "AcwUps";
        public const string ContractEdidEndpointSuffix = "AcwEdid";
        public const string ContractAudioEndpointSuffix = "AcwAudio";
    }
}
