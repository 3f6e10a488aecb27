namespace Weltezo.Menus.Keyboard
{
    /// <summary>
    /// Something that can hold the keyboard focus given out by Focusable.
    /// </summary>
    public interface IFocusable
    {
    }
}
