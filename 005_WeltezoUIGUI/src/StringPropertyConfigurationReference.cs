namespace Weltezo.Internal.UI
{
    /// <summary>
    /// Entry of the configuration panel's string property references; nothing reads its content yet.
    /// </summary>
    public class StringPropertyConfigurationReference
    {
    }
}
