/*
 * UserControl for a screen menu entry. It creates a component container, scales by font, disposes
 * the container when disposed, and holds a list of nested ScreenMenuItem instances.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;


namespace ShowSafe_Controller.MenuDisplay
{
    public class ScreenMenuItem : UserControl
    {
        private System.ComponentModel.IContainer components;

        List<ScreenMenuItem> items = new List<ScreenMenuItem>();

        public ScreenMenuItem()
        {
            InitializeComponent();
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
            components = new System.ComponentModel.Container();
            this.AutoScaleMode = AutoScaleMode.Font;
        }
    }
}
