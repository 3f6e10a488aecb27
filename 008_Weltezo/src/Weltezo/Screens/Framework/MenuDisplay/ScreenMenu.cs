/*
 * A plain UserControl whose constructor builds an empty component container and sets font-based
 * auto-scaling; Dispose releases that container only when disposing is true.
 */
using System.ComponentModel;
using System.Windows.Forms;

namespace Weltezo.Screens.Framework.MenuDisplay
{
    public class ScreenMenu : UserControl
    {
        private IContainer components;

        public ScreenMenu()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        }
    }
}
