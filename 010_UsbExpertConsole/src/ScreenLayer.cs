namespace UsbExpertConsole
{
    /// <summary>
    /// The three picture layers of a screen panel, numbered as the panel numbers them (layer
    /// ids 0 to 2; 2 is also the panel's full visibility value).
    /// </summary>
    public static class ScreenLayer
    {
        public const int Static = 0;
        public const int Scale = 1;
        public const int Strobe = 2;
    }
}
