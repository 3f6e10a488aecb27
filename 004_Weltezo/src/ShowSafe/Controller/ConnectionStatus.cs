/*
 * Keeps three labels in step with Diamond4Interface. The constructor subscribes one handler to
 * three change events, the handler moves each call onto the control's thread and rebuilds all
 * three texts, and the Disposed handler removes the same three subscriptions. UpdateStatus also
 * runs once at construction, so the labels are right before any event arrives.
 */
using System;
using System.Windows.Forms;

namespace Weltezo.ShowSafe.Controller
{
    /// <summary>
    /// Shows the tracking-backup state and the local and partner consoles (name, address, master
    /// or slave) from Diamond4Interface. Every change repaints the control, which the screen
    /// follows through its Invalidated event.
    /// </summary>
    public class ConnectionStatus : UserControl
    {
        private System.ComponentModel.IContainer components = null;

        private Label stateLabel;
        private Label localLabel;
        private Label remoteLabel;

        public ConnectionStatus()
        {
            InitializeComponent();

            // The changes arrive on the registry monitor's thread; BeginInvoke needs a handle.
            this.CreateHandle();

            // These are static events, so they hold on to this control until the Disposed handler
            // removes them; leaving them would call UpdateStatus on a disposed control.
            Diamond4Interface.TrackingStateChanged += new EventHandler(Information_Changed);
            Diamond4Interface.LocalInformation.InformationChanged += new EventHandler(Information_Changed);
            Diamond4Interface.RemoteInformation.InformationChanged += new EventHandler(Information_Changed);
            this.Disposed += new EventHandler(ConnectionStatus_Disposed);

            UpdateStatus();
        }

        private void ConnectionStatus_Disposed(object sender, EventArgs e)
        {
            // A fresh delegate removes the one added in the constructor because delegates to the
            // same method on the same instance compare equal.
            Diamond4Interface.TrackingStateChanged -= new EventHandler(Information_Changed);
            Diamond4Interface.LocalInformation.InformationChanged -= new EventHandler(Information_Changed);
            Diamond4Interface.RemoteInformation.InformationChanged -= new EventHandler(Information_Changed);
        }

        private void Information_Changed(object sender, EventArgs e)
        {
            // BeginInvoke queues UpdateStatus on the UI thread and returns at once, so the thread
            // raising the event never waits for the repaint.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new VoidHandler(this.UpdateStatus));
            }
            else
            {
                UpdateStatus();
            }
        }

        private void UpdateStatus()
        {
            // A state outside these four cases leaves stateLabel's text as it was.
            switch (Diamond4Interface.TrackingState)
            {
                case Diamond4Interface.TrackingStates.NotConnected:
                    this.stateLabel.Text = "Tracking: Not Connected";
                    break;
                case Diamond4Interface.TrackingStates.Connecting:
                    this.stateLabel.Text = "Tracking: Connecting";
                    break;
                case Diamond4Interface.TrackingStates.Error:
                    this.stateLabel.Text = "Tracking: Error";
                    break;
                case Diamond4Interface.TrackingStates.Connected:
                    this.stateLabel.Text = "Tracking: Connected";
                    break;
            }

            this.localLabel.Text = "Local: " + Describe(Diamond4Interface.LocalInformation);
            this.remoteLabel.Text = "Remote: " + Describe(Diamond4Interface.RemoteInformation);

            // Invalidate raises Invalidated, the event the screen listens to, even when no text
            // changed.
            this.Invalidate();
        }

        /// <summary>
        /// Name, address and master/slave role, leaving out the parts not known.
        /// </summary>
        private static string Describe(TrackingInfo info)
        {
            string text = info.Name;

            if (!string.IsNullOrEmpty(info.IPAddress))
            {
                text += "  " + info.IPAddress;
            }
            if (!string.IsNullOrEmpty(info.Type))
            {
                text += "  " + info.Type;
            }
            return text;
        }

        private delegate void VoidHandler();

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.stateLabel = new System.Windows.Forms.Label();
            this.localLabel = new System.Windows.Forms.Label();
            this.remoteLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // stateLabel
            // 
            this.stateLabel.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.stateLabel.Location = new System.Drawing.Point(3, 3);
            this.stateLabel.Name = "stateLabel";
            this.stateLabel.Size = new System.Drawing.Size(236, 18);
            this.stateLabel.TabIndex = 0;
            this.stateLabel.Text = "Tracking: Not Connected";
            // 
            // localLabel
            // 
            this.localLabel.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.localLabel.Location = new System.Drawing.Point(3, 25);
            this.localLabel.Name = "localLabel";
            this.localLabel.Size = new System.Drawing.Size(236, 16);
            this.localLabel.TabIndex = 1;
            this.localLabel.Text = "Local:";
            // 
            // remoteLabel
            // 
            this.remoteLabel.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.remoteLabel.Location = new System.Drawing.Point(3, 43);
            this.remoteLabel.Name = "remoteLabel";
            this.remoteLabel.Size = new System.Drawing.Size(236, 16);
            this.remoteLabel.TabIndex = 2;
            this.remoteLabel.Text = "Remote:";
            // 
            // ConnectionStatus
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.Controls.Add(this.stateLabel);
            this.Controls.Add(this.localLabel);
            this.Controls.Add(this.remoteLabel);
            this.Name = "ConnectionStatus";
            this.Size = new System.Drawing.Size(259, 65);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
