namespace Weltezo.UI.Controls
{
    /// <summary>
    /// Entry of StringPropertyKeyValue.PropertyStringValuePair; nothing reads its content yet.
    /// </summary>
    public class StringValuePair
    {
    }
}
