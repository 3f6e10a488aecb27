/*
 * Gives a caller a fixed-size dialog whose properties write straight into its labels and progress
 * bar. The dialog itself reads no file and does no loading. Cancel only raises LoadCanceled, and
 * the caller must stop the replay and close the dialog.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace UsbExpertConsole
{
    /// <summary>
    /// Shows the progress of a log replay: the file, the date and time of the record being read
    /// and the share of the file read. Cancel raises LoadCanceled.
    /// </summary>
    public class LoadLogDialog : Form
    {
        private Label logFileLbl;
        private Label dateLbl;
        private Label timeLbl;
        private ProgressBar loadProgress;
        private Button cancelBut;

        public event EventHandler LoadCanceled;

        public LoadLogDialog()
        {
            InitializeComponent();
        }

        public string LogFile
        {
            get { return logFileLbl.Text; }
            set { logFileLbl.Text = value; }
        }

        public string Date
        {
            get { return dateLbl.Text; }
            set { dateLbl.Text = value; }
        }

        public string Time
        {
            get { return timeLbl.Text; }
            set { timeLbl.Text = value; }
        }

        /// <summary>
        /// ProgressBar.Value throws if it is set outside Minimum and Maximum. Those are left at the
        /// default 0 to 100 here, so callers must pass a value in that range.
        /// </summary>
        public int Progress
        {
            get { return loadProgress.Value; }
            set { loadProgress.Value = value; }
        }

        private void cancelBut_Click(object sender, EventArgs e)
        {
            LoadCanceled?.Invoke(this, EventArgs.Empty);
        }

        private void InitializeComponent()
        {
            logFileLbl = new Label();
            dateLbl = new Label();
            timeLbl = new Label();
            loadProgress = new ProgressBar();
            cancelBut = new Button();
            SuspendLayout();
            logFileLbl.SetBounds(12, 12, 360, 20);
            dateLbl.SetBounds(12, 36, 200, 20);
            timeLbl.SetBounds(220, 36, 152, 20);
            loadProgress.SetBounds(12, 62, 360, 23);
            cancelBut.SetBounds(297, 94, 75, 23);
            cancelBut.Text = "Cancel";
            cancelBut.Click += cancelBut_Click;
            ClientSize = new Size(384, 126);
            Controls.AddRange(new Control[] { logFileLbl, dateLbl, timeLbl, loadProgress, cancelBut });
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Text = "Loading Log";
            ResumeLayout(false);
        }
    }
}
