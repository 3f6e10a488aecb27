/*
 * Holds only the designer's two labels and has no state or input handling of its own; the title
 * docks to the top and the question fills the space left.
 */
using System;
using System.Windows.Forms;

namespace Weltezo.ShowSafe.Controller
{
    /// <summary>
    /// Restart dialog: asks whether to restart the console's software; the side menu's items
    /// answer it (RestartSoftware or HideRestartDialog).
    /// </summary>
    public class RestartDisplay : UserControl
    {
        private System.ComponentModel.IContainer components = null;

        private Label titleLabel;
        private Label questionLabel;

        public RestartDisplay()
        {
            InitializeComponent();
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

        /// <summary>
        /// The Fill label is added before the Top-docked title so docking lays out the title first
        /// and the question takes the rest.
        /// </summary>
        private void InitializeComponent()
        {
            this.titleLabel = new System.Windows.Forms.Label();
            this.questionLabel = new System.Windows.Forms.Label();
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
            this.titleLabel.Text = "Restart Software";
            this.titleLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // questionLabel
            // 
            this.questionLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.questionLabel.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.questionLabel.Location = new System.Drawing.Point(0, 20);
            this.questionLabel.Name = "questionLabel";
            this.questionLabel.Size = new System.Drawing.Size(251, 45);
            this.questionLabel.TabIndex = 1;
            this.questionLabel.Text = "Restart all applications?";
            this.questionLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // RestartDisplay
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.Color.White;
            this.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.Controls.Add(this.questionLabel);
            this.Controls.Add(this.titleLabel);
            this.Name = "RestartDisplay";
            this.Size = new System.Drawing.Size(253, 67);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
