using System.Drawing.Drawing2D;
using System.Drawing.Design;
using System.Windows.Forms.Design;
using System.Windows.Forms;

namespace CustomControl.OrientAbleTextControls
{
    /// <summary>
    /// enum type for Text Orientation
    /// </summary>
    public enum Orientation { Circle=0, Arc  , Rotate };
    /// <summary>
    /// enum type for Text Direction
    /// </summary>
    public enum Direction { Clockwise, AntiClockwise };
}
