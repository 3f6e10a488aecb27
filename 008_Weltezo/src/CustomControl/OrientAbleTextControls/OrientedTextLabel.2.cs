using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
namespace CustomControl.OrientAbleTextControls
{
	/// <summary>
	/// This is a class of Custom Control
	/// which provides label on ows
	/// Extended "Label" class
	/// </summary>
	public class OrientedTextLabel : Label
	{
		/// <summary>
		/// It indicates angle of label
		/// </summary>
		private double rotationAngle;
		
		/// <summary>
		/// It indicates the text to be drawn
		/// </summary>
		private String text;
		
		/// <summary>
		/// This property indicates the orientation of the text
		/// </summary>
		private Orientation textOrientation;
		
		/// <summary>
		/// This property keeps direction in which the text is to be drawn.
		/// This property is Valid only when TextOrientation property is Arc or Circle
		/// </summary>
		private Direction textDirection;
		
		/// <summary>
		/// This Default constructor ...
		/// do initialization of object in it such
		/// that no need to set colour/font/text align
		/// again and again...
		/// for every object through
		/// the application
		/// </summary>
		public OrientedTextLabel()
		{
			//initing the angle to zero..
			//default
			rotationAngle = 0;
			
			text = String.Empty;
			
			// textDirection is left at Clockwise, the first Direction value.
			textOrientation = Orientation.Rotate;
			
			//set the size..
			this.Size = new Size(105,12);
			
		}
		
		
		/// <summary>
		/// This property keeps Angle of Rotation of the Label
		/// </summary>
		[Category("Appearance"),
		Description("Rotation Angle")]
		public double RotationAngle
		{
			get { return rotationAngle; }
			set
			{
				rotationAngle = value;
				//Clearing the portion to be drawn..
				//It would be also perform "OnPaint" call..
				this.Invalidate();
			}
		}
		
		
		/// <summary>
		/// This property keeps Kind of Text Orientation
		/// Three Options are Posible
		/// 
		/// Circle : The Circle portion of label is drawn Clockwise or anticlockwise
		/// Arc : The Arc portion of label is drawn Clockwise or anticlockwise
		/// Rotate : The Whole Label is rorated as one
		/// </summary>
		[Category("Appearance"),
		Description("Kind of Text Orientation")]
		public Orientation TextOrientation
		{
			get { return textOrientation; }
			set
			{
				textOrientation = value;
				
				//Clearing the portion to be drawn..
				//It would be also perform "OnPaint" call..
				this.Invalidate();
			}
		}
		
		
		
		/// <summary>
		/// This property keeps direction of Text Orientation
		/// Two Options are Posible
		/// 
		/// AntiClockwise
		/// Clockwise
		/// 
		/// This property is Valid for only Arc and Circle
		/// an is ignored when TextOrientation is Rotate
		/// </summary>
		[Category("Appearance"),
		Description("Direction of the Text")]
		public Direction TextDirection
		{
			get { return textDirection; }
			set
			{
				textDirection = value;
				//Clearing the portion to be drawn..
				//It would be also perform "OnPaint" call..
				this.Invalidate();
			}
		}
		
		
		
		/// <summary>
		/// This Property keeps the text to be
		/// dispalyed by Control
		/// </summary>
		[Description("Display Text"),Category("Appearance")]
		public override string Text
		{
			get { return text; }
			set
			{
				text = value;
				//Clearing the portion to be drawn..
				//It would be also perform "OnPaint" call..
				this.Invalidate();
			}
		}
		
		/// <summary>
		/// This mehod is called when paint() of control class is called..
		/// Hence this method should have proper logic to draw the Graphics..
		/// </summary>
		protected override void OnPaint(PaintEventArgs e){
			//get the graphics from window
			Graphics g = e.Graphics;

			//create String Format to set the alignment to text accroding to TextAlign property set in constructor..
			StringFormat sf = new StringFormat();
			sf.Alignment = StringAlignment.Center;
			sf.Trimming = StringTrimming.None;
			
			//create brush
			Brush b = new SolidBrush(this.ForeColor);
			
			//measure the height and width of the text to put the text in middle of
			//the control and not to cut the text
			float width,height,radius,alpha;
			// Arc and Circle read text.Length, so Text must not be null when either is selected.
			// With empty text their loops draw nothing.
			width = g.MeasureString(text,this.Font).Width;
			height = g.MeasureString(text,this.Font).Height;
			//used for radius in case of Circle or and Arc
			//select the radius for the Circle ..
			radius = 0;

			// The radius is 45% of the shorter client side. For example, 200x100 gives 45.
			if((this.ClientRectangle.Width < this.ClientRectangle.Height))
			{
				//if Horizontal side is Greater then height is horizontal..
				radius = (this.ClientRectangle.Width*0.9f)/2;
			}
			else
			{
				//else height is Vertical..
				radius = (this.ClientRectangle.Height*0.9f)/2;
			}

			
			//draw the text according to TextDirection
			switch (textOrientation)
			{
				case Orientation.Arc:
					
					//calculating the Alpha
					alpha = 2 * width / radius / text.Length;
					
					if(textDirection == Direction.Clockwise)
					{
						for (int i=0;i<text.Length;++i)
						{
							//moved the distane radius in x and axis and x and axis..
							g.TranslateTransform((float)(radius*(1-Math.Cos(alpha*i+(rotationAngle/180*Math.PI)))), (float)(radius*(1-Math.Sin(alpha*i+(rotationAngle/180*Math.PI)))));

							//rotate CW with given angle..
							g.RotateTransform( - 90+(float) rotationAngle + (180*alpha*i/(float)Math.PI));

							//Draw String..
							g.DrawString(text[i].ToString(), this.Font, b, 0, 0);

							//Reset Transformation..
							g.ResetTransform();
						}
					}
					else
					{
						for (int i=0;i<text.Length;++i)
						{
							//moved the distane radius in x and axis and x and axis..
							g.TranslateTransform((float) (radius*(1 - Math.Cos(alpha*i + (rotationAngle/180*Math.PI)))),
							                     (float)(radius*(1 + Math.Sin(alpha*i + (rotationAngle/180*Math.PI)))));

							//rotate ACW with given angle..
							g.RotateTransform( - 90 - (float) rotationAngle - (180*alpha*i/(float)Math.PI));

							//Draw String..
							g.DrawString(text[i].ToString(), this.Font, b, 0, 0);

							//Reset Transformation..
							g.ResetTransform();
						}
					}
					
					break;
					
				case Orientation.Circle:

					if(textDirection == Direction.Clockwise)
					{
						for (int i=0;i<text.Length;++i)
						{
							//moved the distane radius in x and axis and x and axis..
							g.TranslateTransform((float) (radius*(1 - Math.Cos(2*Math.PI/text.Length*i + (rotationAngle/180*Math.PI)))),
							                     (float) (radius*(1 - Math.Sin(2*Math.PI/text.Length*i + (rotationAngle/180*Math.PI)))));

							//rotate CW with given angle..
							g.RotateTransform( - 90 + (float) rotationAngle + (360/text.Length*i));

							//Draw String..
							g.DrawString(text[i].ToString(), this.Font, b, 0, 0);

							//Reset Transformation..
							g.ResetTransform();
						}
					}
					else
					{
						for (int i=0;i<text.Length;++i)
						{
							//moved the distane radius in x and axis and x and axis..
							g.TranslateTransform((float) (radius*(1 - Math.Cos(2*Math.PI/text.Length*i + (rotationAngle/180*Math.PI)))),
							                     (float) (radius*(1 + Math.Sin(2*Math.PI/text.Length*i + (rotationAngle/180*Math.PI)))));

							//rotate ACW with given angle..
							g.RotateTransform( - 90 - (float) rotationAngle - (360/text.Length*i));

							//Draw String..
							g.DrawString(text[i].ToString(), this.Font, b, 0, 0);

							//Reset Transformation..
							g.ResetTransform();
						}
					}
					break;
				case Orientation.Rotate:
					//if 0 degree just do normal work ..
					if (rotationAngle == 0)
					{
						//Draw Control Normally
						base.OnPaint(e);
					}
					else
					{
						//cahnge in radians
						alpha = (float) ((rotationAngle/180)*Math.PI);

						//translate center of control
						g.TranslateTransform((this.ClientRectangle.Width + (float)(height*Math.Sin(alpha)) - (float)(width*Math.Cos(alpha)))/2,
						                     (this.ClientRectangle.Height - (float)(height*Math.Cos(alpha)) - (float)(width*Math.Sin(alpha)))/2);

						//rotate graphics..
						g.RotateTransform((float)(rotationAngle));

						//draw string
						g.DrawString(text,this.Font,b,0,0);

						//Reset Transformation..
						g.ResetTransform();
					}
					break;
			}
		}
		protected override void OnPrint(PaintEventArgs e)
		{
			base.OnPrint(e);

			// Draws a 1-pixel black frame inset by one pixel inside the clip rectangle, after base
			// printing.
			Rectangle r = e.ClipRectangle;
			r.Inflate(-1,-1);
			e.Graphics.DrawRectangle(Pens.Black, r);
		}
	}

	/// <summary>
	/// Enum for Orientation of text to be drawn on OrientedTextLabel
	/// </summary>
	public enum Orientation
	{
		/// <summary>
		/// Circle is 0, so a default Orientation value is Circle. The constructor sets Rotate
		/// explicitly.
		/// </summary>
		Circle,
		Arc,
		Rotate
	}

	/// <summary>
	/// Enum for direction of Orientation of text to be drawn on OrientedTextLabel
	/// </summary>
	public enum Direction
	{
		Clockwise,
		AntiClockwise
	}
}
