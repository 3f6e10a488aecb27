namespace Weltezo.Branolia.UsbExpert
{
    /// <summary>
    /// Commands sent to a panel in a Control packet (command byte, data byte).
    /// </summary>
    public enum ControlCommands : byte
    {
        CalibrateScreen = 1,
    }
}
