/*
 * A narrow side panel shows a three-item menu and slides open and shut in response to hardware
 * button presses. Presses of buttons A, B and C arrive from a ScreenButtons instance and map to
 * item indices 0, 1 and 2 through SelectItem. The first press only opens the panel, and an item
 * runs only once the panel is already expanded. A key lock, re-armed by a 30-second timer,
 * replaces the items with an unlock prompt; holding A and then pressing C while B is up clears it.
 * Width changes run on a 10 ms animation timer marshalled onto the UI thread, and a 5-second hide
 * timer collapses the panel.
 */
using System;
using System.Windows.Forms;
using Weltezo.Screens.Framework;
using Weltezo.Menus;
using CustomControl.OrientAbleTextControls;

namespace Weltezo.ShowSafe.Controller
{
	public class MenuDisplay : UserControl
	{
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Fires every 10 ms while enabled. It has no SynchronizingObject, so its handler goes
		/// through Animate to reach the UI thread.
		/// </summary>
		System.Timers.Timer animationTimer = new System.Timers.Timer();

		private CustomControl.OrientAbleTextControls.OrientedTextLabel menuName;
		private CustomControl.OrientAbleTextControls.OrientedTextLabel item1Txt;
		private CustomControl.OrientAbleTextControls.OrientedTextLabel item2Txt;
		private CustomControl.OrientAbleTextControls.OrientedTextLabel item3Txt;

		MenuManager menu;

		private System.Timers.Timer keyLockTimer = new System.Timers.Timer();
		private System.Timers.Timer hideTimer = new System.Timers.Timer();

		bool keyLock;
		bool expanded;

		/// <summary>
		/// Number of pixels added to or removed from Width on each animation tick.
		/// </summary>
		int animationStep = 5;

		public MenuDisplay()
		{
			InitializeComponent();

            // Invoke and the synchronized key-lock timer both need a window handle, so the handle
            // is created before the control is ever shown.
            this.CreateHandle();

			this.Load += new EventHandler(MenuDisplay_Load);
            this.Disposed+=new EventHandler(MenuDisplay_Disposed);


			// ShowSafeMain sets its ScreenId to the same value, 113.
			this.menuButtons.PanelId = 113;
			this.menuButtons.ButtonADown += new EventHandler(menuButtons_ButtonADown);
			this.menuButtons.ButtonAUp += new EventHandler(menuButtons_ButtonAUp);

			this.menuButtons.ButtonBDown += new EventHandler(menuButtons_ButtonBDown);

			this.menuButtons.ButtonCDown += new EventHandler(menuButtons_ButtonCDown);

			animationTimer.Elapsed += new System.Timers.ElapsedEventHandler(animationTimer_Elapsed);
			

			this.animationTimer.Interval = 10;

			this.keyLockTimer.Interval = 30 * 1000;
			// With this control as SynchronizingObject, the relock handler runs on the UI thread
			// and can touch the labels.
			this.keyLockTimer.SynchronizingObject = this;
			this.keyLockTimer.Elapsed += new System.Timers.ElapsedEventHandler(keyLockTimer_Elapsed);
			// The timer runs from construction, so an unlocked panel relocks 30 s later unless a
			// selection or an unlock restarts the timer.
			this.keyLockTimer.Start();

            this.hideTimer.Interval = 5 * 1000;
            this.hideTimer.Elapsed += new System.Timers.ElapsedEventHandler(hideTimer_Elapsed);
		}

        /// <summary>
        /// menuButtons is not held in components, so it is disposed here instead.
        /// </summary>
        private void MenuDisplay_Disposed(object sender, EventArgs e)
        {
            this.menuButtons.Dispose();
        }

        private void hideTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            this.Expanded = false;
        }



		private ScreenButtons menuButtons = new ScreenButtons();

		public MenuManager Menu
		{
			get { return menu; }
			// The labels are not refreshed here. They change on the manager's next MenuChanged or
			// FinishedLoading event, or when KeyLock is set.
			set
			{
				menu = value;

				if (menu != null)
				{
					menu.MenuChanged += new EventHandler(menu_MenuChanged);
					menu.FinishedLoading += new EventHandler(menu_FinishedLoading);
                   
				}
				
			}
		}

		void menuButtons_ButtonBDown(object sender, EventArgs e)
		{
			if (KeyLock == false)
			{
				SelectItem(1);
			}
		}

		void menu_FinishedLoading(object sender, EventArgs e)
		{
			UpdateMenu();
		}

		void menu_MenuChanged(object sender, EventArgs e)
		{
			UpdateMenu();
		}

		/// <summary>
		/// Does nothing until a manager is set. The locked state takes priority over menu contents
		/// and also collapses the panel. Otherwise the first three items of CurrentMenu fill the
		/// labels, or the labels are blanked when there is no current menu.
		/// </summary>
		private void UpdateMenu()
		{
			if (menu != null)
			{
				if (this.KeyLock)
				{
					this.menuName.Text = "Press A";
					this.item1Txt.Text = "HOLD";
					this.item2Txt.Text = "";
					this.item3Txt.Text = "Unlock";
					this.Expanded = false;
				}
				else if (menu.CurrentMenu != null)
				{
					this.menuName.Text = "Menu";
					this.item1Txt.Text = menu.CurrentMenu.Items[0].ToString();
					this.item2Txt.Text = menu.CurrentMenu.Items[1].ToString();
					this.item3Txt.Text = menu.CurrentMenu.Items[2].ToString();
				}
				else
				{
					this.menuName.Text = "Menu";
					this.item1Txt.Text = "";
					this.item2Txt.Text = "";
					this.item3Txt.Text = "";
				}

                // ShowSafeMain listens to Invalidated and redraws the whole screen in response.
                this.Invalidate();
			}
		}

		/// <summary>
		/// Releasing A while locked collapses the panel and restores the prompt, so C can unlock
		/// only while A is still held.
		/// </summary>
		void menuButtons_ButtonAUp(object sender, EventArgs e)
		{
			if (KeyLock)
			{
				this.menuName.Text = "Press A";
				this.Expanded = false;
	            this.Invalidate();
			}
		}

		void menuButtons_ButtonCDown(object sender, EventArgs e)
		{
			if (KeyLock)
			{
				if (this.menuButtons.ButtonAPressed && !this.menuButtons.ButtonBPressed)
				{
					this.KeyLock = false;
				}
			}
			else
			{
				SelectItem(2);
			}
		}

		/// <summary>
		/// While locked, A does not select anything; it opens the panel to show the "Unlock"
		/// prompt.
		/// </summary>
		void menuButtons_ButtonADown(object sender, EventArgs e)
		{
			if (KeyLock)
			{
				this.menuName.Text = "Unlock";
				this.Expanded = true;
			}
			else
			{
				SelectItem(0);
			}
		}

		public bool KeyLock
		{
			get
			{
				return keyLock;
			}
			set
			{
                // The relock timer is stopped on every set and restarted only when unlocking. The
                // 30 s count therefore starts fresh from the unlock, and locking leaves the timer
                // stopped.
                keyLockTimer.Stop();
				keyLock = value;
				UpdateMenu();

				if (keyLock == false)
				{
                    keyLockTimer.Start();
				}
			}
		}

		void keyLockTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			this.KeyLock = true;
		}

		void animationTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			Animate();
		}

		private void MenuDisplay_Load(object sender, EventArgs e)
		{
			// Starts collapsed to the width of the title strip, which is 14 px in the designer
			// layout.
			this.Width = menuName.Width;
		}

		void animationTimer_Tick(object sender, EventArgs e)
		{
			Animate();
		}

        public bool Expanded
        {
            get
            {
                return expanded;
            }
            set
            {
                // Only a real change starts the animation. Expanding starts the 5 s hide timer and
                // collapsing stops it, so a repeated set has no effect.
                if (expanded != value)
                {
                    expanded = value;
                    StartAnimation();

                    if (expanded)
                    {
                        hideTimer.Start();
                    }
                    else
                    {
                        hideTimer.Stop();
                    }
                }
            }
        }

        int expandedWidth = 50;

        public int ExpandedWidth
        {
            get { return expandedWidth; }
            set { expandedWidth = value; }
        }

		private void Animate()
		{
			// Invoke blocks the timer thread until ProcessAnimate has run on the UI thread.
			this.Invoke(new VoidHandler(this.ProcessAnimate));
		}

		delegate void VoidHandler();

		/// <summary>
		/// Moves Width toward ExpandedWidth when expanded, or toward the title strip's width when
		/// collapsed. The timer stops on the tick after the target is reached.
		/// </summary>
		void ProcessAnimate()
		{
			if (Expanded)
			{
				if (this.Width < this.ExpandedWidth)
				{
					this.Width += animationStep;
					if (this.Width < this.ExpandedWidth)
					{
						this.Width = this.ExpandedWidth;
					}
				}
				else
				{
					StopAnimation();
				}
			}
			else
			{
				if (this.Width > this.menuName.Width)
				{
					this.Width -= animationStep;
					if (this.Width > this.menuName.Width)
					{
						this.Width = this.menuName.Width;
					}
				}
				else
				{
					StopAnimation();
				}
			}
			this.Invalidate();
		}

		void StopAnimation()
		{
			animationTimer.Enabled = false;
		}

		void StartAnimation()
		{
			animationTimer.Enabled = true;
		}

		/// <summary>
		/// Every press restarts both the 30 s relock countdown and the 5 s hide countdown. When the
		/// panel is collapsed the press only expands it. When expanded, an index at or beyond the
		/// item count is ignored, as is a missing current menu; for example, with two items, C
		/// (index 2) does nothing.
		/// </summary>
		public void SelectItem(int index)
		{
            this.keyLockTimer.Stop();
            this.keyLockTimer.Start();
            ResetHide();

			if (this.Expanded == true)
			{
				if (menu.CurrentMenu != null && index < menu.CurrentMenu.Items.Count)
				{
					menu.CurrentMenu.Items[index].SelectItem();
				}	
			}
			else
			{
				this.Expanded = true;
			}
		}

        void ResetHide()
        {
            // Stopping before starting restarts the 5 s interval from zero, rather than leaving
            // the earlier countdown running.
            this.hideTimer.Stop();
            this.hideTimer.Start();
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
            this.item2Txt = new CustomControl.OrientAbleTextControls.OrientedTextLabel();
            this.item3Txt = new CustomControl.OrientAbleTextControls.OrientedTextLabel();
            this.item1Txt = new CustomControl.OrientAbleTextControls.OrientedTextLabel();
            this.menuName = new CustomControl.OrientAbleTextControls.OrientedTextLabel();
            this.SuspendLayout();
            // 
            // item2Txt
            // 
            this.item2Txt.Dock = System.Windows.Forms.DockStyle.Fill;
            this.item2Txt.Font = new System.Drawing.Font("Arial", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.item2Txt.Location = new System.Drawing.Point(14, 22);
            this.item2Txt.Name = "item2Txt";
            this.item2Txt.RotationAngle = 0D;
            this.item2Txt.Size = new System.Drawing.Size(136, 24);
            this.item2Txt.TabIndex = 3;
            this.item2Txt.Text = "Item 2";
            this.item2Txt.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.item2Txt.TextDirection = CustomControl.OrientAbleTextControls.Direction.Clockwise;
            this.item2Txt.TextOrientation = CustomControl.OrientAbleTextControls.Orientation.Rotate;
            // 
            // item3Txt
            // 
            this.item3Txt.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.item3Txt.Font = new System.Drawing.Font("Arial", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.item3Txt.Location = new System.Drawing.Point(14, 46);
            this.item3Txt.Name = "item3Txt";
            this.item3Txt.RotationAngle = 0D;
            this.item3Txt.Size = new System.Drawing.Size(136, 21);
            this.item3Txt.TabIndex = 4;
            this.item3Txt.Text = "Item 3";
            this.item3Txt.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.item3Txt.TextDirection = CustomControl.OrientAbleTextControls.Direction.Clockwise;
            this.item3Txt.TextOrientation = CustomControl.OrientAbleTextControls.Orientation.Rotate;
            // 
            // item1Txt
            // 
            this.item1Txt.Dock = System.Windows.Forms.DockStyle.Top;
            this.item1Txt.Font = new System.Drawing.Font("Arial", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.item1Txt.Location = new System.Drawing.Point(14, 0);
            this.item1Txt.Name = "item1Txt";
            this.item1Txt.RotationAngle = 0D;
            this.item1Txt.Size = new System.Drawing.Size(136, 22);
            this.item1Txt.TabIndex = 2;
            this.item1Txt.Text = "Item 1";
            this.item1Txt.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.item1Txt.TextDirection = CustomControl.OrientAbleTextControls.Direction.Clockwise;
            this.item1Txt.TextOrientation = CustomControl.OrientAbleTextControls.Orientation.Rotate;
            // 
            // menuName
            // 
            this.menuName.BackColor = System.Drawing.Color.Black;
            this.menuName.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.menuName.Dock = System.Windows.Forms.DockStyle.Left;
            this.menuName.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.menuName.ForeColor = System.Drawing.Color.White;
            this.menuName.Location = new System.Drawing.Point(0, 0);
            this.menuName.Name = "menuName";
            this.menuName.RotationAngle = 270D;
            this.menuName.Size = new System.Drawing.Size(14, 67);
            this.menuName.TabIndex = 1;
            this.menuName.Text = "Menu";
            this.menuName.TextDirection = CustomControl.OrientAbleTextControls.Direction.Clockwise;
            this.menuName.TextOrientation = CustomControl.OrientAbleTextControls.Orientation.Rotate;
            // 
            // MenuDisplay
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            // None: Mono's default font measures 7x14, not 6x13, and scaling by font grew the
            // panel's pixel layout.
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.item2Txt);
            this.Controls.Add(this.item3Txt);
            this.Controls.Add(this.item1Txt);
            this.Controls.Add(this.menuName);
            this.ForeColor = System.Drawing.Color.Black;
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "MenuDisplay";
            this.Size = new System.Drawing.Size(150, 67);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
