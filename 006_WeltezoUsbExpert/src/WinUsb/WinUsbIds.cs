namespace Weltezo.WinUsb
{
    /// <summary>
    /// Panel type codes (the first byte of a panel's id), as PanelDefs.PanelTypes numbers them.
    /// </summary>
    public enum PanelTypes
    {
        SECURITY_KEY = 0xA3,
    }

    /// <summary>
    /// USB endpoint addresses of the panels' pipes (0x8n in, 0x0n out).
    /// </summary>
    public enum PipeIds
    {
        SK_T3_CH0 = 0x82,
        OUT2 = 0x02,
    }
}
