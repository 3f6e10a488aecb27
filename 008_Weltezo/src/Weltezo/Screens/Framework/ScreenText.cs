/*
 * A ScreenBase subclass with an empty constructor that adds no behaviour.
 */
namespace Weltezo.Screens.Framework
{
    public class ScreenText : ScreenBase
    {
        public ScreenText()
        {
        }
    }
}
