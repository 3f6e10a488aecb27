/*
 * Label that draws its text either rotated as one block or character by character around a circle,
 * depending on TextOrientation. Arc spaces characters by the text's measured width, and Circle
 * spreads them evenly over a full turn. Rotate turns the whole string about the control's centre
 * and falls back to normal Label painting at 0 degrees. RotationAngle (in degrees) and
 * TextDirection feed every mode; setting them or changing Text invalidates the control so OnPaint
 * redraws. The border flag is read only when printing.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Text;
using System.ComponentModel;

namespace CustomControl.OrientAbleTextControls
{
    /// <summary>
    /// [C# Custom Control] Text Orientation of Label
    /// </summary>
    public class OrientedTextLabel : System.Windows.Forms.Label
    {
        /// <summary>
        /// Held in degrees and converted to radians wherever positions are computed.
        /// </summary>
        private double rotationAngle;					// 回転角度
        private Orientation textOrientation;		// 文字の方向
        private Direction textDirection;				// 文字の向き
        /// <summary>
        /// Read only by OnPrint; setting it does not invalidate.
        /// </summary>
        private bool drawBorder;						// ボーダーを描画するかどうか

        /// <summary>
        /// Defaults to Rotate at 0 degrees, so the control paints like a plain Label until
        /// configured.
        /// </summary>
        public OrientedTextLabel()
        {
            rotationAngle = 0;
            textOrientation = Orientation.Rotate;
            this.Size = new Size(105, 12);
        }

        /// <summary>
        /// 回転角度
        /// </summary>
        [Description("Rotation Angle"), Category("Appearance")]
        public double RotationAngle
        {
            get { return rotationAngle; }
            set
            {
                rotationAngle = value;
                Invalidate();
            }
        }

        /// <summary>
        /// 文字の方向
        /// </summary>
        [Description("Kind of Text Orientation"), Category("Appearance")]
        public Orientation TextOrientation
        {
            get { return textOrientation; }
            set
            {
                textOrientation = value;
                Invalidate();
            }
        }

        /// <summary>
        /// 文字の向き
        /// </summary>
        [Description("Direction of the Text"), Category("Appearance")]
        public Direction TextDirection
        {
            get { return textDirection; }
            set
            {
                textDirection = value;
                Invalidate();
            }
        }

        /// <summary>
        /// 要素のテキスト
        /// </summary>
        [Description("Display Text"), Category("Appearance")]
        public override string Text
        {
            get { return base.Text; }
            set
            {
                // Equal text returns early, avoiding a needless repaint.
                if (base.Text == value) return;
                base.Text = value;

                Invalidate();
            }
        }

        /// <summary>
        /// ボーダーを描画するかどうか
        /// </summary>
        [Description("Draw a border"), Category("Appearance"), Browsable(true)]
        public bool DrawBorder
        {
            get { return drawBorder; }
            set { drawBorder = value; }
        }

        /// <summary>
        /// 文字の描画
        /// </summary>
        /// <param name="e"></param>
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;

            // GridFit = 12.8 -> 12 : (for Ugly) 
            g.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;

            var sf = new StringFormat();
            sf.Alignment = StringAlignment.Center;
            sf.Trimming = StringTrimming.None;
            var foreBrush = new SolidBrush(ForeColor);

            // Size of the whole string on one line; Arc uses the width for spacing, and Rotate
            // uses both width and height to centre the text.
            var strLength = g.MeasureString(Text, Font).Width;
            var strHeight = g.MeasureString(Text, Font).Height;

            // 回転中心の半径
            float radius = 0;
            // The radius is 45% of the smaller client side, so 100×40 gives 18. The circle is
            // centred at (radius, radius), near the top-left corner rather than the control's
            // centre.
            if (ClientRectangle.Width < ClientRectangle.Height)
            {
                radius = ClientRectangle.Width * 0.9f / 2.0f;
            }
            else
            {
                radius = ClientRectangle.Height * 0.9f / 2.0f;
            }

            // 文字数によって角度を取る
            switch (textOrientation)
            {
                // 文字数に関係なく回転させる(文字の間隔が文字数によって変わる)
                case Orientation.Arc:
                    // Step in radians per character, so the whole run covers 2·width/radius
                    // radians. Example: width 60, radius 45 and 10 characters give about 0.267 rad
                    // (about 15.3°) per character.
                    var deltaAngle = 2.0f * strLength / radius / Text.Length;

                    if (textDirection == Direction.Clockwise)
                    {
                        for (var InLoopCounter = 0; InLoopCounter < Text.Length; ++InLoopCounter)
                        {
                            // Clockwise uses 1 − sin, placing characters above the centre because
                            // screen y grows downward. AntiClockwise mirrors this with 1 + sin and
                            // negated angles.
                            g.TranslateTransform((float)(radius * (1 - Math.Cos(deltaAngle * InLoopCounter + rotationAngle / 180.0 * Math.PI)))
                                , (float)(radius * (1 - Math.Sin(deltaAngle * InLoopCounter + rotationAngle / 180.0 * Math.PI))));
                            // The −90 turns each glyph to follow the circle; 180·Δ·i/π converts
                            // the accumulated step to degrees, so each glyph's rotation matches
                            // its position.
                            g.RotateTransform(-90 + (float)rotationAngle + 180.0f * deltaAngle * InLoopCounter / (float)Math.PI);
                            g.DrawString(Text[InLoopCounter].ToString(), Font, foreBrush, 0, 0);
                            // Resetting means each character's transform starts from identity
                            // rather than stacking on the previous one.
                            g.ResetTransform();
                        }
                    }
                    else
                    {
                        for (var InLoopCounter = 0; InLoopCounter < Text.Length; ++InLoopCounter)
                        {
                            g.TranslateTransform((float)(radius * (1 - Math.Cos(deltaAngle * InLoopCounter + rotationAngle / 180.0 * Math.PI)))
                                , (float)(radius * (1 + Math.Sin(deltaAngle * InLoopCounter + rotationAngle / 180.0 * Math.PI))));
                            // The anticlockwise case negates every angle to mirror the clockwise
                            // layout.
                            g.RotateTransform(-90 - (float)rotationAngle - 180.0f * deltaAngle * InLoopCounter / (float)Math.PI);
                            g.DrawString(Text[InLoopCounter].ToString(), Font, foreBrush, 0, 0);
                            g.ResetTransform();
                        }
                    }
                    break;

                // 文字数で割ることによって、円形に配置する
                case Orientation.Circle:
                    if (textDirection == Direction.Clockwise)
                    {
                        for (var InLoopCounter = 0; InLoopCounter < Text.Length; ++InLoopCounter)
                        {
                            // Equal steps of 2π/Length, so 4 characters sit 90° apart. At angle 0
                            // the position is (0, radius), the middle of the circle's left side.
                            g.TranslateTransform((float)(radius * (1 - Math.Cos((2 * Math.PI / Text.Length * InLoopCounter) + rotationAngle / 180.0 * Math.PI)))
                                , (float)(radius * (1 - Math.Sin((2 * Math.PI / Text.Length * InLoopCounter) + rotationAngle / 180.0 * Math.PI))));
                            g.RotateTransform(-90 + (float)rotationAngle + 360 / Text.Length * InLoopCounter);
                            g.DrawString(Text[InLoopCounter].ToString(), Font, foreBrush, 0, 0);
                            g.ResetTransform();
                        }
                    }
                    else
                    {
                        for (var InLoopCounter = 0; InLoopCounter < Text.Length; ++InLoopCounter)
                        {
                            g.TranslateTransform((float)(radius * (1 - Math.Cos((2 * Math.PI / Text.Length * InLoopCounter) + rotationAngle / 180.0 * Math.PI)))
                                , (float)(radius * (1 + Math.Sin((2 * Math.PI / Text.Length * InLoopCounter) + rotationAngle / 180.0 * Math.PI))));
                            g.RotateTransform(-90 - (float)rotationAngle - 360 / Text.Length * InLoopCounter);
                            g.DrawString(Text[InLoopCounter].ToString(), Font, foreBrush, 0, 0);
                            g.ResetTransform();
                        }
                    }
                    break;

                // 通常回転描画
                case Orientation.Rotate:
                    // 回転角度が0度なら積分角で描画する
                    if (rotationAngle == 0)
                    {
                        // At 0 degrees the base Label does the drawing, keeping its usual
                        // alignment and formatting.
                        base.OnPaint(e);
                        return;
                    }

                    // radianで指定する
                    var radian = rotationAngle / 180.0 * Math.PI;

                    // positionを直す
                    g.TranslateTransform((ClientRectangle.Width + (float)(strHeight * Math.Sin(radian)) - (float)(strLength * Math.Cos(radian))) / 2.0f
                        , (ClientRectangle.Height - (float)(strHeight * Math.Cos(radian)) - (float)(strLength * Math.Sin(radian))) / 2.0f);

                    // 回転し平行移動
                    g.RotateTransform((float)rotationAngle);

                    // 実際の描画
                    g.DrawString(Text, Font, foreBrush, 0, 0);
                    // The translation above centres the rotated block. At 90°, the origin is ((W +
                    // h)/2, (H − L)/2), and after the rotation the text runs downward with its
                    // height extending left, so it spans x from (W − h)/2 to (W + h)/2 and y from
                    // (H − L)/2 to (H + L)/2.
                    g.ResetTransform();
                    break;
            }
        }

        /// <summary>
        /// Draws a border around the control
        /// </summary>
        /// <param name="e"></param>
        protected override void OnPrint(PaintEventArgs e)
        {
            // Base printing comes first so the border is drawn on top.
            base.OnPrint(e);
            if (!DrawBorder)
                return;

            var clientRectangle = this.ClientRectangle;
            // Shrinking by one pixel on each side keeps all four border edges inside the client
            // area.
            clientRectangle.Inflate(-1, -1);

            // GridFit = 12.8 -> 12 : (for Ugly) 
            e.Graphics.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;
            e.Graphics.DrawRectangle(Pens.Black, clientRectangle);
        }
    }
}
