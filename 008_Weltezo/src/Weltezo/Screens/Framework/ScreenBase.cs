/*
 * The common UserControl base that Screen and ScreenText derive from.
 */
using System.Windows.Forms;

namespace Weltezo.Screens.Framework
{
    public class ScreenBase : UserControl
    {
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

    }
}
