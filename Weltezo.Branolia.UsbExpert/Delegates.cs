using System.Collections.Generic;

namespace Weltezo.Branolia.UsbExpert
{
    /// <summary>
    /// Handler for one panel item (a key, a status, a timecode...).
    /// </summary>
    public delegate void PanelItemEventHandler<T>(T value);

    /// <summary>
    /// Handler for a batch of panel items reported together.
    /// </summary>
    public delegate void PanelItemsEventHandler<T>(List<T> values);

    /// <summary>
    /// Handler for one panel item, with the panel that raised it.
    /// </summary>
    public delegate void PanelItemWithSenderEventHandler<T>(object sender, T value);
}
