/*
 * Shows a text label inside a border whose shape depends on DisplayStyle, optionally with an icon
 * and, for the unit style, a text box along the bottom edge. Invalidations of the label and text
 * box child controls are forwarded here, so the border and icon that DrawBorder paints are redrawn
 * with them. Changing the text box, style, icon or icon alignment ends in DisplayStyleChanged,
 * which lays the children out again and invalidates. SetIcon, queued through BeginInvoke, loads
 * icons by resource name and also builds a colour-shifted copy that is drawn inverted while
 * Highlight is set.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Remoting;
using System.Windows.Forms;
using System.Drawing;
using Weltezo.Screens.Framework.Properties;
using System.Drawing.Imaging;
using Weltezo.General.ExceptionHandling;
using Weltezo.Menus;

namespace Weltezo.Screens.Framework
{
	public class EntryLabel : UserControl
	{
		private CustomControl.HungryTextBox.HungryTextBox textBox;

		protected ImageAttributes invertColourAttributes;
		protected ImageAttributes squashColourAttributes;

		private bool highlight = false;

		private FastDrawBitmap pageCornerImage;

		private string icon = null;
		private FastDrawBitmap image;
		private Bitmap squashedImage;
		private HorizontalAlignment iconAlign;
		private DisplayStyles displayStyle = DisplayStyles.DISPLAY_PAGED_DISPLAY;
		private const int pad = 1;

		private System.ComponentModel.IContainer components = null;
		private CustomControl.OrientAbleTextControls.OrientedTextLabel label;
		
		
		public EntryLabel()
		{
			InitializeComponent();

			// The handle is created at once because BeginInvoke, used by Icon and
			// DisplayStyleChanged, needs one.
			CreateHandle();

			// Each of R, G and B becomes 0.99 × value + 0.04, since row 4 holds the offsets: a
			// channel at 0 becomes 0.04 and one at 0.5 becomes 0.535.
			squashColourAttributes = new ImageAttributes();
			ColorMatrix colMatrix = new ColorMatrix();
			colMatrix.Matrix00 = 0.99f; 
			colMatrix.Matrix11 = 0.99f; 
			colMatrix.Matrix22 = 0.99f; 
			colMatrix.Matrix40 = 0.04f; 
			colMatrix.Matrix41 = 0.04f; 
			colMatrix.Matrix42 = 0.04f; 
			squashColourAttributes.SetColorMatrix(colMatrix);

			// R, G and B are negated and then 1 is added. This matrix is applied only to the squashed
			// icon, and only while Highlight is set.
			invertColourAttributes = new ImageAttributes();
			// Together with the squash matrix, a black pixel ends up at 1 − 0.04 = 0.96 when
			// highlighted.
			colMatrix = new ColorMatrix();
			colMatrix.Matrix00 = -1f;
			colMatrix.Matrix11 = -1f;
			colMatrix.Matrix22 = -1f;
			colMatrix.Matrix40 = 1f;
			colMatrix.Matrix41 = 1f;
			colMatrix.Matrix42 = 1f;
			invertColourAttributes.SetColorMatrix(colMatrix);
			
			// Each label repaint is mirrored onto the same rectangle of this control, so what
			// DrawBorder paints around the label is refreshed too.
			label.Invalidated +=new InvalidateEventHandler(label_Invalidated);

			// For the sake of the designer window it is useful to ensure a nonnull
			// TextBox property on start-up as well as in a running app, so set
			// the property here too. Setting a non-null value on a non-null property
			// doesn't hurt.
			this.TextBox = new CustomControl.HungryTextBox.HungryTextBox();
		}

        private void label_Invalidated(object sender, System.Windows.Forms.InvalidateEventArgs e)
		{
			Invalidate(e.InvalidRect);
		}

        private void textBox_Invalidated(object sender, System.Windows.Forms.InvalidateEventArgs e)
		{
			Invalidate(e.InvalidRect);
		}

		public CustomControl.HungryTextBox.HungryTextBox TextBox
		{
			set
			{
				// Without this check, assigning the current box again would make SetTextBox
				// dispose the very box it then installs.
				if (textBox != value)
				{
					if (InvokeRequired)
					{
						Invoke(new TextBoxHandler(SetTextBox), value);
					}
					else
					{
						SetTextBox(value);
					}
				}
			}
			get { return textBox; }
		}

		/// <summary>
		/// Unhooks, removes and disposes the old box, then places the new one, hidden, along the
		/// bottom edge at 19 pixels high; null just removes the old box. With the designer size of
		/// 188 × 106 the box lands at (1, 87) and is 186 wide. DisplayStyleChanged then decides
		/// whether it shows.
		/// </summary>
		protected void SetTextBox(CustomControl.HungryTextBox.HungryTextBox value)
		{
			if (textBox != null)
			{
				textBox.Invalidated -= new InvalidateEventHandler(textBox_Invalidated);
				Controls.Remove(textBox);
				textBox.Dispose();
			}
			textBox = value;

			// Lets see if we can seperate the TextBox layout from our own here - note that the call
			// from the constructor is problematic as we need the label field to be set first. This was 
			// the previous behaviour too so we'll not worry about it at this stage
			if (textBox != null)
			{
				this.textBox.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
				this.textBox.BackColor = System.Drawing.Color.White;
				this.textBox.BorderColor = System.Drawing.Color.Black;
				this.textBox.Font = this.Font;
				this.textBox.Location = new System.Drawing.Point(pad, this.Size.Height - 19);
				this.textBox.Name = "textBox";
				this.textBox.ShowBorder = true;
				this.textBox.Size = new System.Drawing.Size(this.Size.Width - 2, 19);
				this.textBox.TabIndex = 1;
				this.textBox.Visible = false;
				textBox.Invalidated += new InvalidateEventHandler(textBox_Invalidated);
				Controls.Add(textBox);
				DisplayStyleChanged();
			}
		}
		
		public Label Label
		{
			get { return label; }
		}
		
		/// <summary>
		/// Only the label's colours change here; the filled border and the inverted icon follow on
		/// the next paint of this control.
		/// </summary>
		public bool Highlight
		{
			set 
			{
				highlight = value;
				if (highlight)
				{
					label.BackColor = Color.Black;
					label.ForeColor = Color.White;
				}
				else
				{
					label.ForeColor = Color.Black;
					label.BackColor = Color.White;
				}
			}
			get { return highlight; }
		}
		
		public override string Text
		{	
			set 
			{
				// An unchanged value returns at once, so no cross-thread call is queued.
				if (value == Label.Text)
                {
                    return;
                }
                if (InvokeRequired)
				{
					// BeginInvoke does not wait, so a cross-thread caller reading Text straight
					// afterwards may still see the old value.
					BeginInvoke(new VoidHandler(() =>
					{
						Label.Text = value;
					}));
				}
				else
				{
					Label.Text = value;
				}
			}
			get { return Label.Text; }
		}
		
		public ContentAlignment TextAlign
		{
			set { label.TextAlign = value; }
			get { return label.TextAlign; }
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			DrawBorder(e.Graphics);
		}

		protected override void OnPrint(PaintEventArgs e)
		{
			DrawBorder(e.Graphics);
		}

		/// <summary>
		/// The rectangle is shrunk by one pixel so that lines on its right and bottom edges stay
		/// inside the client area: a 188 × 106 client area gives a rectangle 187 wide and 105 high.
		/// </summary>
		private void DrawBorder(Graphics graphics)
		{
			Rectangle rectangle = ClientRectangle;
			rectangle.Height -= 1;
			rectangle.Width -= 1;

			switch (displayStyle)
			{
				case DisplayStyles.DISPLAY_ASCII_EDITOR:
				case DisplayStyles.DISPLAY_FIXTURE_INFO_EDITOR:
					if (Highlight)
						graphics.FillRectangle(Brushes.Black, rectangle);
					graphics.DrawRectangle(Pens.Black, rectangle);
					// A solid 3-pixel bar on the right edge; DisplayStyleChanged narrows the label
					// to leave room for it.
					graphics.FillRectangle(Brushes.Black, rectangle.Right - 3, rectangle.Y, 3, rectangle.Height);
					break;
				case DisplayStyles.DISPLAY_PAGED_DISPLAY:
				case DisplayStyles.DISPLAY_PAGED_DISPLAY_ALT:
					if (Highlight)
						graphics.FillRectangle(Brushes.Black, rectangle);
					graphics.DrawRectangle(Pens.Black, rectangle);
					graphics.DrawImageUnscaled(PageCornerImage, rectangle.Right - 6, rectangle.Bottom - 6);
					break;
				case DisplayStyles.DISPLAY_STRIPED:
				case DisplayStyles.DISPLAY_STRIPED_ALT:
				case DisplayStyles.DISPLAY_TEXTBOX_HBAR:
				case DisplayStyles.DISPLAY_TEXTBOX_HBAR_ALT:
					graphics.DrawLine(Pens.Black, rectangle.X + 1, rectangle.Y, rectangle.Right - 1, rectangle.Y);
					graphics.DrawLine(Pens.Black, rectangle.X, rectangle.Y + 1, rectangle.X, rectangle.Bottom - 1);
					graphics.DrawLine(Pens.Black, rectangle.Right, rectangle.Y + 1, rectangle.Right, rectangle.Bottom - 1);
					graphics.DrawLine(Pens.Black, rectangle.X + 1, rectangle.Bottom, rectangle.Right - 1, rectangle.Bottom);
					break;
				case DisplayStyles.DISPLAY_NULL:
					break;
				default:
					if (Highlight)
						graphics.FillRectangle(Brushes.Black, rectangle);
					graphics.DrawRectangle(Pens.Black, rectangle);
					break;
			}

			if (HasIcon)
			{
				// A left icon starts at x 1; a right icon ends 1 pixel before the right edge.
				int left = 0;
				if (IconAlignment == HorizontalAlignment.Left)
				{
					left = rectangle.Left + 1;
				}
				else
				{
					left = rectangle.Right - IconImage.Width - 1;
				}
				if (displayStyle == DisplayStyles.DISPLAY_UNIT)
				{
					// In the unit style the original icon sits on the bottom edge, next to the
					// text box.
					graphics.DrawImageUnscaled(IconImage, left, rectangle.Bottom - IconImage.Height);
				}
				else if (Highlight)
				{
					graphics.DrawImage(squashedImage,
						new Rectangle(left, (rectangle.Height + 3 - squashedImage.Height) / 2, squashedImage.Width, squashedImage.Height),
						0, 0, squashedImage.Width, squashedImage.Height, GraphicsUnit.Pixel,
						invertColourAttributes);
				}
				else
				{
					// Vertical centring: with a rectangle height of 105 and a 16-pixel icon, the
					// top is (105 + 3 − 16) / 2 = 46.
					graphics.DrawImageUnscaled(IconImage, left, (rectangle.Height + 3 - IconImage.Height) / 2);
				}
			}
		}

		/// <summary>
		/// Built on first use from the resource and reused for every later paint.
		/// </summary>
		protected Bitmap PageCornerImage
		{
			get
			{
				if (pageCornerImage == null)
				{
					pageCornerImage = new FastDrawBitmap(Resources.PageCornerIcon, CreateGraphics());
				}
				return pageCornerImage.Image;
			}
		}
		
		[Browsable(true),
		Description("Style of display"),
		Category("Appearance")]
		public DisplayStyles DisplayStyle
		{
			get { return displayStyle; }
			set 
			{ 
				if (displayStyle != value)
				{
					// DISPLAY_W_UNIT is never stored: it becomes DISPLAY_UNIT with a left-aligned
					// SearchIcon, and the queued SetIcon lays the control out again once the icon
					// is loaded.
					if (value == DisplayStyles.DISPLAY_W_UNIT)
					{
						displayStyle = DisplayStyles.DISPLAY_UNIT;
						iconAlign = HorizontalAlignment.Left;
						Icon = "SearchIcon";
					}
					else
					{
						displayStyle = value;
					}
					DisplayStyleChanged();
				}
			}
		}
		
		private Bitmap IconImage
		{
			get { return (image == null ? null : image.Image); }
		}
		
		[Browsable(true),
		Description("Icon to display"),
		Category("Appearance")]
		public string Icon
		{
			get { return icon; }
			// After disposal the call is ignored. The change is always queued, even on the UI
			// thread, so Icon and HasIcon reflect it only once the message loop has run SetIcon.
			set 
			{ 
				if (IsDisposed)
				{
					return;
				}

				if (! IsHandleCreated)
				{
					CreateHandle();
				}

				if (icon != value)
				{
					BeginInvoke(new StringHandler(SetIcon), value);
				}	
			}
		}

		/// <summary>
		/// Null or empty clears the icon. Otherwise the name is looked up as an Icon resource; a
		/// missing or non-Icon resource leaves no icon, and a MissingManifestResourceException is
		/// logged and also leaves none. Every path ends in DisplayStyleChanged, so the layout
		/// follows HasIcon.
		/// </summary>
		private void SetIcon(string iconId)
		{
			icon = iconId;
			if ((icon ?? string.Empty) != string.Empty)
			{
				try
				{
					if (image != null)
					{
						image.Dispose();
						image = null;
					}
					// GetObject gives null for an unknown name, and the as cast gives null for a
					// resource of another type.
					Icon nIcon = Resources.ResourceManager.GetObject(icon) as Icon;
					if (nIcon == null)
					{
						squashedImage = null;
					}
					else
					{
						image = new FastDrawBitmap(nIcon, CreateGraphics());
              
						// The squashed copy has the icon's size and is filled by drawing the icon
						// copy through the squash matrix.
						Bitmap squashImage = new Bitmap(IconImage.Width, IconImage.Height, CreateGraphics());
						Graphics squashGraphics = Graphics.FromImage(squashImage);

						squashGraphics.DrawImage(IconImage, 
							new Rectangle(0, 0, IconImage.Width, IconImage.Height),
							0, 0, IconImage.Width, IconImage.Height, GraphicsUnit.Pixel,
							squashColourAttributes);
                  
						squashGraphics.Dispose();
						squashedImage = squashImage;
					}
				}
				catch (System.Resources.MissingManifestResourceException e)
				{
					ExceptionManager.LogException(e, System.Diagnostics.TraceEventType.Error);
					image = null;
					squashedImage = null;
				}
			}
			else
			{
				image = null;
				squashedImage = null;
			}
			DisplayStyleChanged();
		}
		
		[Browsable(true),
		Description("Icon alignment"),
		Category("Appearance")]
		public HorizontalAlignment IconAlignment
		{
			get { return iconAlign; }
			set 
			{ 
				if (iconAlign != value)
				{
					iconAlign = value;
					DisplayStyleChanged();
				}
			}
		}
		
		public bool HasIcon
		{
			get { return image != null; }
		}

		/// <summary>
		/// Starts from a label that fills the client area minus a 1-pixel margin (186 × 104 for 188
		/// × 106), with the text box hidden. It then adjusts for the style and makes room for an
		/// icon. Calls made off the UI thread are requeued with BeginInvoke.
		/// </summary>
		private void DisplayStyleChanged()
		{
			if (InvokeRequired)
			{
				BeginInvoke(new VoidHandler(DisplayStyleChanged));
			}
			else
			{
				if (textBox != null)
					textBox.Visible = false;
				label.Top = 1;
				label.Left = 1;
				label.Height = ClientSize.Height - 2;
				label.Width = ClientSize.Width - 2;

				switch (displayStyle)
				{
					// The unit style shows the text box under the label and either puts the box
					// beside a left icon or leaves room for a right one: a 16-pixel left icon
					// gives the box left 18 and width 188 − 16 − 2 = 170.
					case DisplayStyles.DISPLAY_UNIT:
						if (textBox == null)
							break;
						textBox.Visible = true;
						label.Top = 1;
						label.Height = ClientSize.Height - textBox.Height - 2;
						if (HasIcon)
						{
							if (IconAlignment == HorizontalAlignment.Left)
							{
								textBox.Left = IconImage.Width + 2;
							}
							else
							{
								textBox.Left = 0;
							}
							textBox.Width = ClientSize.Width - IconImage.Width - 2;
						}
						else
						{
							textBox.Left = 0;
							textBox.Width = ClientSize.Width;
						}
						break;
					case DisplayStyles.DISPLAY_ASCII_EDITOR:
					case DisplayStyles.DISPLAY_FIXTURE_INFO_EDITOR:
						// Leaves room for the 3-pixel bar: 188 − 7 = 181.
						label.Width = (ClientSize.Width - 3) - 4;
						break;
					case DisplayStyles.DISPLAY_PAGED_DISPLAY:
					case DisplayStyles.DISPLAY_PAGED_DISPLAY_ALT:
						label.Width = ClientSize.Width - 8;
						break;
				}
				// Outside the unit style the label gives up icon width + 1 and, for a left icon,
				// starts after it: the paged style with a 16-pixel left icon gives width 163 at
				// left 17.
				if (HasIcon && displayStyle != DisplayStyles.DISPLAY_UNIT)
				{
					label.Width -= IconImage.Width + 1;
					if (IconAlignment == HorizontalAlignment.Left)
					{
						label.Left = IconImage.Width + 1;
					}
				}
				Invalidate();
			}
		}
		
		/// <summary>
		/// Every child, the label and text box included, gets the same font, replacing the label's
		/// designer font.
		/// </summary>
		public override Font Font
		{
			set 
			{	
				base.Font = value;
				foreach (System.Windows.Forms.Control control in Controls)
				{
					control.Font = value;
				}
			}
			get { return base.Font; }
		}
		
		protected override void Dispose( bool disposing )
		{
			if( disposing && components != null )
			{
				components.Dispose();
			}

			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
            this.label = new CustomControl.OrientAbleTextControls.OrientedTextLabel();
            this.SuspendLayout();
            // 
            // label
            // 
            this.label.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.label.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.label.DrawBorder = false;
            this.label.Font = new System.Drawing.Font("Arial", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label.Location = new System.Drawing.Point(1, 1);
            this.label.Name = "label";
            this.label.RotationAngle = ((double)(0));
            this.label.Size = new System.Drawing.Size(186, 81);
            this.label.TabIndex = 2;
            this.label.Text = "";
            this.label.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.label.TextDirection = CustomControl.OrientAbleTextControls.Direction.Clockwise;
            this.label.TextOrientation = CustomControl.OrientAbleTextControls.Orientation.Rotate;
            // 
            // EntryLabel
            // 
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.Controls.Add(this.label);
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "EntryLabel";
            this.Size = new System.Drawing.Size(188, 106);
            this.ResumeLayout(false);

		}

		#region Delegates

		private delegate void VoidHandler();
		private delegate void TextBoxHandler(CustomControl.HungryTextBox.HungryTextBox value);
		private delegate void StringHandler(string value);
		#endregion
	}
}
