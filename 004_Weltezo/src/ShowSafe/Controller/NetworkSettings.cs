/*
 * Fills the name and address labels from Diamond4Interface.LocalInformation each time the dialog
 * is shown and again on Update, so it never shows values read before it was last hidden.
 * ChangingIPAddress overwrites the address line with a placeholder until the next Update.
 */
using System;
using System.Windows.Forms;

namespace Weltezo.ShowSafe.Controller
{
    /// <summary>
    /// Network dialog: this console's name and IP address as Diamond4Interface last read them.
    /// The side menu's items pick the Art-Net address scheme (ArtNetIPAddress.Subnets Two or Ten).
    /// </summary>
    public class NetworkSettings : UserControl
    {
        private System.ComponentModel.IContainer components = null;

        private Label titleLabel;
        private Label nameLabel;
        private Label addressLabel;

        public NetworkSettings()
        {
            InitializeComponent();

            this.VisibleChanged += new EventHandler(NetworkSettings_VisibleChanged);
        }

        private void NetworkSettings_VisibleChanged(object sender, EventArgs e)
        {
            // VisibleChanged also fires when the dialog is hidden; the values are read only when
            // it is shown.
            if (this.Visible)
            {
                ShowSettings();
            }
        }

        /// <summary>
        /// Shown while the address is being reassigned, until Update.
        /// </summary>
        public void ChangingIPAddress()
        {
            this.addressLabel.Text = "Changing IP address...";
        }

        /// <summary>
        /// Shows the settings again, read afresh after the address change, then paints.
        /// </summary>
        public new void Update()
        {
            // Update hides the base method with new instead of overriding it, so a call through a
            // Control reference only repaints and does not reread the settings.
            ShowSettings();
            // base.Update paints the new text at once instead of waiting for the message loop.
            base.Update();
        }

        private void ShowSettings()
        {
            this.nameLabel.Text = "Name: " + Diamond4Interface.LocalInformation.Name;
            this.addressLabel.Text = "IP Address: " + Diamond4Interface.LocalInformation.IPAddress;
        }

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
            this.titleLabel = new System.Windows.Forms.Label();
            this.nameLabel = new System.Windows.Forms.Label();
            this.addressLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // titleLabel
            // 
            this.titleLabel.BackColor = System.Drawing.Color.Black;
            this.titleLabel.Dock = System.Windows.Forms.DockStyle.Top;
            this.titleLabel.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.titleLabel.ForeColor = System.Drawing.Color.White;
            this.titleLabel.Location = new System.Drawing.Point(0, 0);
            this.titleLabel.Name = "titleLabel";
            this.titleLabel.Size = new System.Drawing.Size(251, 20);
            this.titleLabel.TabIndex = 0;
            this.titleLabel.Text = "Network Settings";
            this.titleLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // nameLabel
            // 
            this.nameLabel.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.nameLabel.Location = new System.Drawing.Point(3, 22);
            this.nameLabel.Name = "nameLabel";
            this.nameLabel.Size = new System.Drawing.Size(232, 16);
            this.nameLabel.TabIndex = 1;
            this.nameLabel.Text = "Name:";
            // 
            // addressLabel
            // 
            this.addressLabel.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.addressLabel.Location = new System.Drawing.Point(3, 40);
            this.addressLabel.Name = "addressLabel";
            this.addressLabel.Size = new System.Drawing.Size(232, 16);
            this.addressLabel.TabIndex = 2;
            this.addressLabel.Text = "IP Address:";
            // 
            // NetworkSettings
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.Color.White;
            this.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.Controls.Add(this.addressLabel);
            this.Controls.Add(this.nameLabel);
            this.Controls.Add(this.titleLabel);
            this.Name = "NetworkSettings";
            this.Size = new System.Drawing.Size(253, 62);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
