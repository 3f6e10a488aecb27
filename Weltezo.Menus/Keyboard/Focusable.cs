namespace Weltezo.Menus.Keyboard
{
    /// <summary>
    /// The one item that has the keyboard focus. Setting the focus takes it from the item that
    /// held it.
    /// </summary>
    public static class Focusable
    {
        private static IFocusable focused;

        public static bool HasFocus(IFocusable item)
        {
            return focused == item;
        }

        public static void SetFocus(IFocusable item)
        {
            focused = item;
        }

        /// <summary>
        /// Does nothing when another item has the focus.
        /// </summary>
        public static void RemoveFocus(IFocusable item)
        {
            if (focused == item)
                focused = null;
        }
    }
}
