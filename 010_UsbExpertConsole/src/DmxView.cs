/*
 * Shows the levels of one DmxViewUniverse in a read-only monospaced text box. On load, the port
 * list is filled from UniverseData and the first port is selected. After that, a 250 ms timer
 * redraws the selected port's levels as text on each tick. UniverseData must be set before the
 * form loads, because the load handler reads it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace UsbExpertConsole
{
    /// <summary>
    /// Shows the DMX levels a panel receives, one port at a time, 16 channels per row, refreshed
    /// four times a second.
    /// </summary>
    public class DmxView : Form
    {
        private IContainer components;
        private ComboBox portSelect;
        private TextBox levelsText;
        private Timer refreshTimer;

        public DmxView()
        {
            InitializeComponent();
        }

        public DmxViewUniverse UniverseData { get; set; }

        public string PanelName
        {
            get { return panelName; }
            set
            {
                panelName = value;
                Text = "DMX Input - " + value;
            }
        }

        private string panelName;

        private void DmxView_Load(object sender, EventArgs e)
        {
            foreach (int port in UniverseData.Ports)
            {
                portSelect.Items.Add(port);
            }

            if (portSelect.Items.Count > 0)
            {
                portSelect.SelectedIndex = 0;
            }

            refreshTimer.Start();
        }

        private void refreshTimer_Tick(object sender, EventArgs e)
        {
            // Nothing is drawn until a port is selected. That happens only if UniverseData listed
            // at least one port.
            if (portSelect.SelectedItem == null)
            {
                return;
            }

            // GetDmx returns a copy taken under the universe's lock, so the loop below reads an
            // array that no other thread changes.
            byte[] levels = UniverseData.GetDmx((int)portSelect.SelectedItem);
            StringBuilder text = new StringBuilder();
            for (int row = 0; row < levels.Length; row += 16)
            {
                // Each row is labelled with its first channel, counted from 1. For example, the
                // row starting at index 16 reads " 17:" followed by up to 16 right-aligned levels.
                // The last row is shorter when the array length is not a multiple of 16.
                text.AppendFormat("{0,3}:", row + 1);
                for (int channel = row; channel < row + 16 && channel < levels.Length; channel++)
                {
                    text.AppendFormat(" {0,3}", levels[channel]);
                }

                text.Append("\r\n");
            }

            levelsText.Text = text.ToString();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            portSelect = new ComboBox();
            levelsText = new TextBox();
            refreshTimer = new Timer(components);
            SuspendLayout();
            portSelect.Dock = DockStyle.Top;
            portSelect.DropDownStyle = ComboBoxStyle.DropDownList;
            levelsText.Dock = DockStyle.Fill;
            levelsText.Multiline = true;
            levelsText.ReadOnly = true;
            levelsText.ScrollBars = ScrollBars.Vertical;
            levelsText.Font = new Font(FontFamily.GenericMonospace, 9F);
            refreshTimer.Interval = 250;
            refreshTimer.Tick += refreshTimer_Tick;
            ClientSize = new Size(560, 560);
            Controls.Add(levelsText);
            Controls.Add(portSelect);
            Text = "DMX Input";
            Load += DmxView_Load;
            ResumeLayout(false);
        }
    }
}
