/*
 * Builds a name label, a slider and a value label in code, and keeps the value label in step with
 * the slider for both user scrolls and Level writes.
 */
using System;
using System.Windows.Forms;

namespace UsbExpertConsole
{
    /// <summary>
    /// One motor fader of the motor fader tab: the fader number, a slider the user moves and the
    /// level it holds. Only a user move raises MotorFaderMoved; setting Level does not.
    /// </summary>
    public class MotorFader : UserControl
    {
        private Label nameLbl;
        private TrackBar levelBar;
        private Label levelLbl;

        public event EventHandler MotorFaderMoved;

        public MotorFader(int itemId)
        {
            ItemId = itemId;
            InitializeComponent();
            nameLbl.Text = "Fader " + itemId;
        }

        public int ItemId { get; private set; }

        public int Level
        {
            get { return levelBar.Value; }
            set
            {
                // A value outside 0 to 255 makes the TrackBar throw before the label changes,
                // since Maximum is 255 and Minimum stays at 0.
                levelBar.Value = value;
                levelLbl.Text = value.ToString();
            }
        }

        private void levelBar_Scroll(object sender, EventArgs e)
        {
            levelLbl.Text = levelBar.Value.ToString();
            // The label is updated first, so listeners see it in step.
            MotorFaderMoved?.Invoke(this, EventArgs.Empty);
        }

        private void InitializeComponent()
        {
            nameLbl = new Label();
            levelBar = new TrackBar();
            levelLbl = new Label();
            SuspendLayout();
            nameLbl.SetBounds(3, 12, 60, 20);
            levelBar.SetBounds(66, 3, 400, 45);
            levelBar.Maximum = 255;
            levelBar.TickFrequency = 16;
            levelBar.Scroll += levelBar_Scroll;
            levelLbl.SetBounds(472, 12, 40, 20);
            levelLbl.Text = "0";
            Controls.Add(nameLbl);
            Controls.Add(levelBar);
            Controls.Add(levelLbl);
            Size = new System.Drawing.Size(520, 48);
            ResumeLayout(false);
        }
    }
}
