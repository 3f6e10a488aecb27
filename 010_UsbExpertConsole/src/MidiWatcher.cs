/*
 * Subscribes to a Midi endpoint's NewMidiCommand when the form loads and unsubscribes when it
 * closes. Each command for PanelId is passed onto the UI thread and inserted at the top of a list
 * capped at 500 lines. MidiEndpoint, PanelId and PanelName must be set before the form is shown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Weltezo.Branolia.UsbExpert.Midi;

namespace UsbExpertConsole
{
    /// <summary>
    /// Lists the MIDI commands one panel receives, newest first, up to 500 lines.
    /// </summary>
    public class MidiWatcher : Form
    {
        private ListBox commandList;
        private Button clearBut;

        public MidiWatcher()
        {
            InitializeComponent();
        }

        public Weltezo.Branolia.UsbExpert.Midi.Midi MidiEndpoint { get; set; }

        public int PanelId { get; set; }

        public string PanelName { get; set; }

        private void MidiWatcher_Load(object sender, EventArgs e)
        {
            Text = "MIDI Input - " + PanelName;
            MidiEndpoint.NewMidiCommand += MidiEndpoint_NewMidiCommand;
        }

        private void MidiWatcher_FormClosed(object sender, FormClosedEventArgs e)
        {
            MidiEndpoint.NewMidiCommand -= MidiEndpoint_NewMidiCommand;
        }

        private void MidiEndpoint_NewMidiCommand(MidiCommand command)
        {
            // Commands from other panels are ignored. Commands that arrive before the window
            // handle exists are dropped, because BeginInvoke needs a handle.
            if (command.PanelId == PanelId && IsHandleCreated)
            {
                BeginInvoke(new Action<MidiCommand>(AddCommand), command);
            }
        }

        private void AddCommand(MidiCommand command)
        {
            // Channel is shown plus one, so channel 0 appears as 1.
            commandList.Items.Insert(0, string.Format("{0} Channel: {1} {2} Data: {3} {4}", DateTime.Now.ToLongTimeString(), command.Channel + 1, command.Command, command.Data1, command.Data2));
            // Removing index 500 each time keeps the 500 newest rows.
            while (commandList.Items.Count > 500)
            {
                commandList.Items.RemoveAt(500);
            }
        }

        private void clearBut_Click(object sender, EventArgs e)
        {
            commandList.Items.Clear();
        }

        private void InitializeComponent()
        {
            commandList = new ListBox();
            clearBut = new Button();
            SuspendLayout();
            commandList.Dock = DockStyle.Fill;
            commandList.IntegralHeight = false;
            clearBut.Dock = DockStyle.Bottom;
            clearBut.Text = "Clear";
            clearBut.Click += clearBut_Click;
            ClientSize = new Size(400, 360);
            Controls.Add(commandList);
            Controls.Add(clearBut);
            Text = "MIDI Input";
            Load += MidiWatcher_Load;
            FormClosed += MidiWatcher_FormClosed;
            ResumeLayout(false);
        }
    }
}
