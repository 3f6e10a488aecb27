/*
 * A screen stacks a connection status view, hidden restart and network dialogs, and a collapsible
 * MenuDisplay docked to its right edge. Assigning Menu hands the MenuManager to that display and
 * registers named callbacks on its ActionScript. Through these callbacks, menu items can show or
 * hide the dialogs, assign one of two IP subnets, restart applications through a local shell
 * service, or switch slave mode. Dialog callbacks that arrive off the UI thread re-invoke
 * themselves on it. Invalidation of the menu or status view triggers RedrawScreen.
 */
using System;
using System.Windows.Forms;

using Weltezo.Screens.Framework;
using Weltezo.Menus;
using Weltezo.Branolia;

namespace Weltezo.ShowSafe.Controller
{
    public class ShowSafeMain : Weltezo.Screens.Framework.Screen
    {
        private System.ComponentModel.IContainer components = null;


        ContainerForm renderWindow = new ContainerForm();
        private MenuDisplay menu;
        private ConnectionStatus connectionStatus1;
        private RestartDisplay restartDialog;
        private NetworkSettings networkSettings;

        public ShowSafeMain()
        {
            InitializeComponent();            

            this.Load += new EventHandler(ShowSafeMain_Load);
            this.Disposed+=new EventHandler(ShowSafeMain_Disposed);
            // Matches the PanelId that MenuDisplay gives its buttons.
            this.ScreenId = 113;

            // Both children forward their Invalidated events to RedrawScreen, so changes inside
            // them reach the screen framework.
            menu.Invalidated += new InvalidateEventHandler(menu_Invalidated);

            this.connectionStatus1.Invalidated += new InvalidateEventHandler(menu_Invalidated);
        }

        private void ShowSafeMain_Disposed(object sender, EventArgs e)
        {
            this.menu.Dispose();
        }


        /// <summary>
        /// The ids are the names that menu scripts use to call back into this screen. Two
        /// registration forms appear: an ActionScript object with Id and Callback set, and the
        /// overload that takes an id and a delegate. Each assignment of a non-null Menu runs this
        /// again.
        /// </summary>
        void RegisterMenuActions()
        {
            ActionScript action = new ActionScript();
            action.Id = "ShowRestartDialog";
            action.Callback = new VoidHandler(this.ShowRestartDialog);
            this.menu.Menu.ActionScript.RegisterAction(action);

            action = new ActionScript();
            action.Id = "HideRestartDialog";
            action.Callback = new VoidHandler(this.HideRestartDialog);
            this.menu.Menu.ActionScript.RegisterAction(action);

            this.menu.Menu.ActionScript.RegisterAction("ShowNetworkDialog", new VoidHandler(this.ShowNetworkDialog));

            this.menu.Menu.ActionScript.RegisterAction("HideNetworkDialog", new VoidHandler(this.HideNetworkDialog));

            this.menu.Menu.ActionScript.RegisterAction("SetIPAddressTwo", new VoidHandler(this.SetIPAddressTwo));
            this.menu.Menu.ActionScript.RegisterAction("SetIPAddressTen", new VoidHandler(this.SetIPAddressTen));

            this.menu.Menu.ActionScript.RegisterAction("RestartSoftware", new VoidHandler(this.RestartSoftware));

            this.menu.Menu.ActionScript.RegisterAction("EnableSlaveMode", new VoidHandler(this.EnableSlaveMode));
            this.menu.Menu.ActionScript.RegisterAction("EnableMasterMode", new VoidHandler(this.EnableMasterMode));
        }

        public MenuManager Menu
        {
            get
            {
                return this.menu.Menu;
            }
            set
            {
                // The manager is dereferenced for its ActionScript right after, so a non-null
                // value must already have one.
                this.menu.Menu = value;

                if (this.menu.Menu != null)
                {
                    this.RegisterMenuActions();
                }
            }
        }

        void menu_Invalidated(object sender, InvalidateEventArgs e)
        {
            this.RedrawScreen();
        }

        private void ShowSafeMain_Load(object sender, EventArgs e)
        {
        }

        private void ShowRestartDialog()
        {
            // Off the UI thread, the method re-enters itself through Invoke and the else branch
            // then runs on the UI thread.
            if (this.InvokeRequired)
            {
                this.Invoke(new VoidHandler(this.ShowRestartDialog));               
            }
            else
            {
                this.restartDialog.Visible = true;
                // Sending the menu to the back of the z-order keeps it from drawing over the
                // dialog.
                menu.SendToBack();
                this.Invalidate();
            }
        }

        private void HideRestartDialog()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new VoidHandler(this.HideRestartDialog));               
            }
            else
            {
                this.restartDialog.Visible = false;
                this.Invalidate();
            }
        }



        private void ShowNetworkDialog()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new VoidHandler(this.ShowNetworkDialog));               
            }
            else
            {
                this.networkSettings.Visible = true;
                networkSettings.SendToBack();
                // The menu is sent back after the settings panel, so it ends up last in the
                // z-order, behind the panel.
                menu.SendToBack();
                this.Invalidate();
            }
        }

        private void HideNetworkDialog()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new VoidHandler(this.HideNetworkDialog));
            }
            else
            {
                this.networkSettings.Visible = false;
                this.Invalidate();
            }
        }

        /// <summary>
        /// Steps run in order: the panel is told a change is underway, the Subnets.Two address is
        /// assigned, Diamond4Interface refreshes its information, and then the panel is updated. An
        /// Invalidate follows each panel change.
        /// </summary>
        private void SetIPAddressTwo()
        {
            this.networkSettings.ChangingIPAddress();
            this.Invalidate();

            ArtNetIPAddress.AssignIPAddress(ArtNetIPAddress.Subnets.Two);
            Diamond4Interface.UpdateInformation();

            this.networkSettings.Update();
            this.Invalidate();

        }

        /// <summary>
        /// Same sequence as SetIPAddressTwo, using Subnets.Ten.
        /// </summary>
        private void SetIPAddressTen()
        {
            this.networkSettings.ChangingIPAddress();
            this.Invalidate();

            ArtNetIPAddress.AssignIPAddress(ArtNetIPAddress.Subnets.Ten);
            Diamond4Interface.UpdateInformation();

            this.networkSettings.Update();
            this.Invalidate();
        }

        /// <summary>
        /// Connects to the local service named AcwShell, casts it to ConsoleShell and asks it to
        /// restart applications. If the connection leaves service null, the cast gives null and
        /// nothing happens.
        /// </summary>
        private void RestartSoftware()
        {
            AcwProvider provider = new AcwProvider();
            AcwService service = null;

            provider.NetworkName = "AcwShell";
            provider.ConnectToLocalService("localhost", "AcwShell", typeof(ConsoleShell), ref service);

            ConsoleShell shell = (ConsoleShell)service;

            if (shell != null)
            {
                shell.RestartApplications();
            }
        }

        private void EnableSlaveMode()
        {
            // The menu action "EnableSlaveMode" sets this flag to true; "EnableMasterMode" below
            // clears it.
            Diamond4Interface.SlaveModeEnabled = true;
        }

        private void EnableMasterMode()
        {
            Diamond4Interface.SlaveModeEnabled = false;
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
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.connectionStatus1 = new ConnectionStatus();
            this.restartDialog = new RestartDisplay();
            this.menu = new MenuDisplay();
            this.networkSettings = new NetworkSettings();
            this.SuspendLayout();
            // 
            // connectionStatus1
            // 
            this.connectionStatus1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(224)))), ((int)(((byte)(224)))), ((int)(((byte)(224)))));
            this.connectionStatus1.Location = new System.Drawing.Point(0, 0);
            this.connectionStatus1.Name = "connectionStatus1";
            this.connectionStatus1.Size = new System.Drawing.Size(259, 65);
            this.connectionStatus1.TabIndex = 3;
            // 
            // restartDialog
            // 
            this.restartDialog.Location = new System.Drawing.Point(3, -3);
            this.restartDialog.Name = "restartDialog";
            this.restartDialog.Size = new System.Drawing.Size(253, 67);
            this.restartDialog.TabIndex = 4;
            this.restartDialog.Visible = false;
            // 
            // menu
            // 
            this.menu.BackColor = System.Drawing.Color.White;
            this.menu.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.menu.Dock = System.Windows.Forms.DockStyle.Right;
            this.menu.Expanded = false;
            this.menu.ExpandedWidth = 95;
            this.menu.ForeColor = System.Drawing.Color.Black;
            this.menu.KeyLock = true;
            this.menu.Location = new System.Drawing.Point(239, 0);
            this.menu.Margin = new System.Windows.Forms.Padding(0);
            this.menu.Menu = null;
            this.menu.Name = "menu";
            this.menu.Size = new System.Drawing.Size(17, 64);
            this.menu.TabIndex = 2;
            // 
            // networkSettings
            // 
            this.networkSettings.Location = new System.Drawing.Point(2, 1);
            this.networkSettings.Name = "networkSettings";
            this.networkSettings.Size = new System.Drawing.Size(253, 62);
            this.networkSettings.TabIndex = 5;
            this.networkSettings.Visible = false;
            // 
            // ShowSafeMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            // None: Mono's default font measures 7x14, not 6x13, and scaling by font grew the
            // panel's pixel layout.
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.networkSettings);
            this.Controls.Add(this.connectionStatus1);
            this.Controls.Add(this.restartDialog);
            this.Controls.Add(this.menu);
            this.Name = "ShowSafeMain";
            this.Size = new System.Drawing.Size(256, 64);
            this.ResumeLayout(false);

        }

		/// <summary>
		/// Parameterless delegate used to wrap the dialog callbacks for Invoke.
		/// </summary>
		private delegate void VoidHandler();

		#endregion
	}
}
