namespace Weltezo.Screens.Framework
{
	/// <summary>
	/// Text control class that is used to display active text alongside the Screen Gadot
	/// </summary>
	public class ScreenText : ScreenBase
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public ScreenText()
			: base()
		{
		}
	}
}
