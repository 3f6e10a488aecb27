namespace Weltezo.UsbExpert.PanelEncryption
{
    /// <summary>
    /// Which code table (embedded resource CodeN.dat) an encryption key reads.
    /// </summary>
    enum CodeType
    {
        Code0,
        Code1,
        Code2,
        Code3
    }
}
