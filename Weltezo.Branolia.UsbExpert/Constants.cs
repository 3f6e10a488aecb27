namespace Weltezo.Branolia.UsbExpert
{
    /// <summary>
    /// Where the service's publishers listen: net.tcp://host:TcpPortOf(suffix)/suffix. Mono cannot
    /// share one TCP port between services, so each publisher has its own port: the hub TcpPort,
    /// the others the next ports in the order below (the service's app.config lists the same).
    /// </summary>
    public static class Constants
    {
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

        private static readonly string[] suffixes =
        {
            ContractHubEndpointSuffix, ContractPanelEndpointSuffix, ContractLedsEndpointSuffix,
            ContractScreenEndpointSuffix, ContractDmxEndpointSuffix, ContractMidiEndpointSuffix,
            ContractBootEndpointSuffix, ContractUpsEndpointSuffix, ContractEdidEndpointSuffix,
            ContractAudioEndpointSuffix,
        };

        public static int TcpPortOf(string endpointSuffix)
        {
            return TcpPort + System.Array.IndexOf(suffixes, endpointSuffix);
        }
    }
}
