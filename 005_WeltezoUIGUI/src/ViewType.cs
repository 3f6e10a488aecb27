namespace Weltezo.UI.GUI
{
    /// <summary>
    /// The views of a pane; a pane opens on its template's DefaultView.
    /// </summary>
    public enum ViewType
    {
        LIST,
        GRAPHICAL,
        CONTROL,
        SEQUENCE,
        DISPLAYBUTTON,
        FUNCTIONBUTTON
    }
}
