namespace Weltezo.Menus
{
    /// <summary>
    /// How a menu entry is drawn: the border, the icon place and whether a text box is shown.
    /// </summary>
    public enum DisplayStyles
    {
        DISPLAY_NULL,
        DISPLAY_PAGED_DISPLAY,
        DISPLAY_PAGED_DISPLAY_ALT,
        DISPLAY_STRIPED,
        DISPLAY_STRIPED_ALT,
        DISPLAY_TEXTBOX_HBAR,
        DISPLAY_TEXTBOX_HBAR_ALT,
        DISPLAY_ASCII_EDITOR,
        DISPLAY_FIXTURE_INFO_EDITOR,
        DISPLAY_UNIT,
        DISPLAY_W_UNIT
    }
}
