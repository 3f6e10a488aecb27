using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using Weltezo.Branolia;
using Weltezo.Branolia.UsbExpert;

namespace Weltezo.Screens.Framework
{
	/// <summary>
	/// Base class for Screen Gadot user controls
	/// </summary>
	public class ScreenBase : System.Windows.Forms.UserControl
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public ScreenBase()
		{
		}

		//----------------------------------------------------------------------
		//-------            WINDOWS CONTROL DESIGNER OFFLINE CODE.    ----------
		//----------------------------------------------------------------------

		#region Component Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.SetStyle(ControlStyles.UserPaint, true);
			this.SuspendLayout();
			// 
			// ScreenBase
			// 
			this.BackColor = System.Drawing.Color.White;
			this.Name = "ScreenBase";
			this.ResumeLayout(false);
		}

		#endregion
	}
}
