using System;
using System.Windows.Forms;

namespace Weltezo.ShowSafe.Controller
{
    /// <summary>
    /// Top-level form of the front-panel screen's size. ShowSafeMain and ScreenManager each hold
    /// one; the screen itself is drawn off-screen and sent to the panel, so nothing is placed in it.
    /// </summary>
    public class ContainerForm : Form
    {
        private System.ComponentModel.IContainer components = null;

        public ContainerForm()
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

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // ContainerForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(256, 64);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "ContainerForm";
            this.ShowInTaskbar = false;
            this.Text = "ContainerForm";
            this.ResumeLayout(false);
        }

        #endregion
    }
}
