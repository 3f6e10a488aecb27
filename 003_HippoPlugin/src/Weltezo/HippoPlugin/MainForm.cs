/*
 * Small status window that owns the FIDo instance, creating it when the form is built and closing
 * it when the form closes. It shows two status lines that FIDo updates from its background
 * threads.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Weltezo.ActiveFixture;
using Weltezo.AvoTalk;
using Weltezo.HippoPlugin.Properties;

namespace Weltezo.HippoPlugin
{
    public class MainForm : Form
    {
        #region Variables

        private FIDo fido;

        #endregion

        #region Service Construct/Destruct Code

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label ArkaosStatusLabel;
        private System.Windows.Forms.Label AvoTalkStatusLabel;
        private System.Windows.Forms.GroupBox groupBox1;

        private void InitializeComponent()
        {
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
			this.ArkaosStatusLabel = new System.Windows.Forms.Label();
			this.AvoTalkStatusLabel = new System.Windows.Forms.Label();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// ArkaosStatusLabel
			// 
			this.ArkaosStatusLabel.AutoSize = true;
			this.ArkaosStatusLabel.Location = new System.Drawing.Point(6, 25);
			this.ArkaosStatusLabel.Name = "ArkaosStatusLabel";
			this.ArkaosStatusLabel.Size = new System.Drawing.Size(112, 13);
			this.ArkaosStatusLabel.TabIndex = 0;
			this.ArkaosStatusLabel.Text = "Detecting Hippotizer...";
			// 
			// AvoTalkStatusLabel
			// 
			this.AvoTalkStatusLabel.AutoSize = true;
			this.AvoTalkStatusLabel.Location = new System.Drawing.Point(6, 47);
			this.AvoTalkStatusLabel.Name = "AvoTalkStatusLabel";
			this.AvoTalkStatusLabel.Size = new System.Drawing.Size(168, 13);
			this.AvoTalkStatusLabel.TabIndex = 1;
			this.AvoTalkStatusLabel.Text = "Connecting to AvoTalk Network...";
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.ArkaosStatusLabel);
			this.groupBox1.Controls.Add(this.AvoTalkStatusLabel);
			this.groupBox1.Location = new System.Drawing.Point(12, 12);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(326, 75);
			this.groupBox1.TabIndex = 2;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Status Information";
			// 
			// MainForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(350, 97);
			this.Controls.Add(this.groupBox1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "MainForm";
			this.RightToLeft = System.Windows.Forms.RightToLeft.No;
			this.RightToLeftLayout = true;
			this.Text = "Hippotizer Active Fixture v3";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.ResumeLayout(false);

		}
        #endregion

		#region Controls Threadsafety

		Object criticalLock = "Locking Object";

		public delegate void OnArkaosStatusChangedDelegate(string newLabel);
		public delegate void OnAvoTalkStatusChangedDelegate(string newLabel);
		public delegate void OnButtonChanged();

		public MainForm()
        {
            InitializeComponent();
			CreateHandle();	// FIDo's thread posts its status to this window from the start
			fido = new FIDo(this);
        }

		/// <summary>
		/// fido.Close blocks the UI thread until the startup thread ends. Status updates are posted
		/// with BeginInvoke, which does not wait, so they cannot hold up that join.
		/// </summary>
		private void Form1_FormClosing(object sender, FormClosingEventArgs e)
		{
			fido.Close();
		}

		internal void SetArkaosStatus(string Status)
		{
			// BeginInvoke moves the label change onto the UI thread and returns without waiting,
			// which lets FIDo's worker threads call this directly.
			this.BeginInvoke(new OnArkaosStatusChangedDelegate(this.ChangeArkaosLabel), Status);
			EnableUI();
		}

		internal void ChangeArkaosLabel(string newLabel)
		{
			ArkaosStatusLabel.Text = newLabel;
		}

		internal void SetAvoTalkStatus(string Status)
		{
			// Once the form is disposed, no update is posted.
			if (!this.IsDisposed)
			{
				this.BeginInvoke(new OnAvoTalkStatusChangedDelegate(this.ChangeAvoTalkLabel), Status);
			}
		}

		internal void ChangeAvoTalkLabel(string newLabel)
		{
			AvoTalkStatusLabel.Text = newLabel;
		}

		internal void DisableUI()
		{
		}

		internal void EnableUI()
		{
		}

		private void GenerateFixture()
		{
			// The lock stops two regenerations from running at once.
			lock (criticalLock)
			{
				DisableUI();
				
				fido.RemoveAllFixtures();
				fido.GenerateFixtureInformation();

				EnableUI();
			}
		}

		#endregion

	}
}
