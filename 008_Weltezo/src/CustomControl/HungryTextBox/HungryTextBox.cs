/*
 * Single-line, owner-drawn text box whose content, cursor and selection come from a
 * BaseTextInputInformation source rather than from typing into the control. When the source raises
 * Updated, the handler posts UpdateTextInputInfo to the SynchronizationContext captured at
 * construction. That method copies DisplayText, CursorPos and SelectionLength, sets strFormat to
 * measure the text before the cursor, and invalidates. Each paint measures that range to find the
 * cursor's pixel position, shifts ScrollOffset so the cursor stays inside the padding, then draws
 * background, border, text with the selection inverted, and the blinking cursor.
 * HungryTextBoxTextInputInfo is a string-backed source used by the parameterless constructor.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Weltezo.Menus.Keyboard;
using Weltezo.Menus.TextInput;

namespace CustomControl.HungryTextBox
{  
    public class HungryTextBox : Control, IFocusable
    {
        /// <summary>
        /// Key into this control's Events list; adding, removing and raising ValueChanged all use
        /// it.
        /// </summary>
        protected const string ValueChangedEventId = "ValueChangedEvent";

        /// <summary>
        /// Gap in pixels kept between the cursor and either side edge when scrolling.
        /// </summary>
        private const float paddingWidth = 4.0f;
        /// <summary>
        /// Cursor width in pixels, also reused as a one-pixel offset when placing text.
        /// </summary>
        private const float cursorWidth = 1.0f;

        /// <summary>
        /// Pixels the text is shifted left to keep the cursor visible;
        /// CalculateScrollAndCursorPositions recomputes it on every paint.
        /// </summary>
        protected float ScrollOffset { get; set; }
        /// <summary>
        /// Layout box large enough that measuring never wraps, so the text is measured as one line.
        /// </summary>
        protected System.Drawing.RectangleF largeRectangle = new System.Drawing.RectangleF(0, 0, 1e06f, 1e06f);
        /// <summary>
        /// MeasureTrailingSpaces lets trailing spaces count toward the cursor position;
        /// UpdateTextInputInfo sets the measurable range on this shared format.
        /// </summary>
        protected System.Drawing.StringFormat strFormat = new System.Drawing.StringFormat(System.Drawing.StringFormatFlags.MeasureTrailingSpaces);

        private System.Windows.Forms.Timer animationTimer;
        private EventHandler textInputInfoUpdatedHandler;
        private BaseTextInputInformation textInputInfo;
        /// <summary>
        /// Context on which source updates are applied, captured from the thread that creates the
        /// control.
        /// </summary>
        private SynchronizationContext uiContext;
        private bool showBorder = true;
        private Color borderColor = Color.Black;
        /// <summary>
        /// The blink timer invalidates only this strip; X, Y and Height are set during each paint.
        /// </summary>
        private System.Drawing.Rectangle cursorArea = new System.Drawing.Rectangle(0, 0, (int)cursorWidth, 0);
        private System.Drawing.SolidBrush backgroudBrush;
        private System.Drawing.SolidBrush foregroundBrush;
        /// <summary>
        /// CursorPos and SelectionLength are copied from the source unchecked; DrawText clamps them
        /// before using them as indexes.
        /// </summary>
        private int CursorPos { get; set; }
        private int SelectionLength { get; set; }

        public HungryTextBox()
            : this(new HungryTextBoxTextInputInfo())
        {
            uiContext = SynchronizationContext.Current;
        }

        public HungryTextBox(BaseTextInputInformation textInputInfo)
        {
            uiContext = SynchronizationContext.Current;

            // Blink timer at 500 ms; UpdateTextInputInfo enables it only while the control has
            // focus.
            animationTimer = new System.Windows.Forms.Timer();
            animationTimer.Interval = 500;
            animationTimer.Enabled = false;
            animationTimer.Tick += new EventHandler(timer_Tick);

            this.textInputInfoUpdatedHandler = new EventHandler(textInputInfo_Updated);
            // Going through the property subscribes to Updated and posts a first update, so
            // uiContext must already be set at this point.
            this.TextInputInfo = textInputInfo;

            InitializeComponent();
            CreateHandle();

            this.Size = new Size(100, 20);
            this.Name = "Hungry Textbox";

            // Double buffering, painting only in WM_PAINT and user painting together avoid
            // flicker; ResizeRedraw repaints the whole control after a size change.
            SetStyle(ControlStyles.DoubleBuffer, true);
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.UserPaint, true);
            SetStyle(ControlStyles.ResizeRedraw, true);

            ForegroundBrush = new SolidBrush(this.ForeColor);
            BackgroundBrush = new SolidBrush(this.BackColor);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (animationTimer != null)
                    animationTimer.Dispose();

                if (components != null)
                    components.Dispose();

                // Assigning null through the setters disposes the brushes currently held.
                BackgroundBrush = null;
                ForegroundBrush = null;
            }
            base.Dispose(disposing);
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            AnimateCursor();
        }

        /// <summary>
        /// Replacing the brush disposes the previous one, and assigning the same instance does
        /// nothing, so a replaced brush must not be used afterwards.
        /// </summary>
        protected System.Drawing.SolidBrush BackgroundBrush
        {
            get { return backgroudBrush; }
            set
            {
                if (backgroudBrush != value)
                {
                    if (backgroudBrush != null)
                        backgroudBrush.Dispose();

                    backgroudBrush = value;
                }
            }
        }

        protected System.Drawing.SolidBrush ForegroundBrush
        {
            get { return foregroundBrush; }
            set
            {
                if (foregroundBrush != value)
                {
                    if (foregroundBrush != null)
                        foregroundBrush.Dispose();

                    foregroundBrush = value;
                }
            }
        }

        protected override void OnPaint(System.Windows.Forms.PaintEventArgs pe)
        {
            DrawTextBox(pe.Graphics);
        }

        #region Print

        protected override void OnPrint(PaintEventArgs e)
        {
            DrawTextBox(e.Graphics);
        }

        /// <summary>
        /// Positions are computed first because DrawText and DrawCursor depend on the ScrollOffset
        /// and cursorArea that step sets.
        /// </summary>
        private void DrawTextBox(Graphics graphics)
        {
            //Do initial calculations in case they're needed
            SizeF fullContentTextSize;
            float yStart;
            float xStart;
            CalculateScrollAndCursorPositions(graphics, out fullContentTextSize, out yStart, out xStart);

            //Draw, starting with the background
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
            graphics.Clear(BackColor);
            DrawBorder(graphics);
            DrawText(graphics, fullContentTextSize, yStart, xStart);
            DrawCursor(graphics, fullContentTextSize, yStart);
        }

        /// <summary>
        /// Uses the width of measured region 0 (the characters before the cursor) as the cursor's
        /// x, then moves ScrollOffset so the cursor stays within paddingWidth of both edges.
        /// Example with width 100, ScrollOffset 0 and 120 px before the cursor: currentPos = 120 −
        /// 1 + 4 = 123 &gt; 96, so requiredShift = 120 − 92 = 28, currentPos becomes 95 and
        /// ScrollOffset becomes 28.
        /// </summary>
        protected virtual void CalculateScrollAndCursorPositions(Graphics graphics, out SizeF fullContentTextSize, out float yStart, out float xStart)
        {
            //measure full text, as if on one long line
            fullContentTextSize = graphics.MeasureString(Text, Font, (int)largeRectangle.Width, strFormat);

            //where do the individual characters start and finish horizontally
            Region[] characterRegions = graphics.MeasureCharacterRanges(Text, Font, largeRectangle, strFormat);

            // Centres the text vertically, truncated to whole pixels: a client height of 20 and a
            // text height of 15 give 2.
            yStart = (int)(((float)ClientSize.Height - fullContentTextSize.Height) / 2.0f);
            xStart = cursorWidth;

            //Where marks the end of the Text as it pertains to the client region.
            float cursorPos;
            // With no measurable regions, the cursor is placed at the start of the text.
            if (characterRegions.Length == 0)
                cursorPos = 0;
            else
                cursorPos = (int)characterRegions[0].GetBounds(graphics).Width;

            float currentPos = cursorPos - cursorWidth + paddingWidth - ScrollOffset;

            //if it's off the RHS then we add the amount necessary
            if (currentPos > ClientSize.Width - paddingWidth)
            {
                float requiredShift = (cursorPos) - (ClientSize.Width - 2 * paddingWidth);
                currentPos -= requiredShift - ScrollOffset;
                this.ScrollOffset = requiredShift;
            }

            // Left-edge case, for example 10 px before the cursor with ScrollOffset 28: currentPos
            // = 10 − 1 + 4 − 28 = −15, so shift is 19, currentPos becomes 4 and ScrollOffset
            // becomes 9.
            if (currentPos < paddingWidth)
            {
                float shift = paddingWidth - currentPos;
                currentPos += shift;
                this.ScrollOffset -= shift;
            }

            cursorArea.X = (int)(xStart + currentPos);
            cursorArea.Y = (int)(yStart);
            // Two pixels taller than the text, so a blink repaint covers the whole cursor line.
            cursorArea.Height = (int)(fullContentTextSize.Height + 2);
        }

        private void DrawBorder(Graphics graphics)
        {
            if (showBorder)
            {
                using (Pen myBorderPen = new Pen(borderColor))
                {
                    // Subtracting one keeps the right and bottom edges inside the client area.
                    graphics.DrawRectangle(myBorderPen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
                }
            }
        }

        protected virtual void DrawText(Graphics graphics, SizeF fullContentTextSize, float yStart, float xStart)
        {
            //Should we highlight some characters?
            if (SelectionLength > 0)
            {
                string contentText = Text;
                // Clamping keeps Substring in range. For "abcdef" with CursorPos 2 and
                // SelectionLength 10, startPos is 2 and highlightLength is 4; the selection starts
                // at the cursor index.
                int startPos = Math.Max(Math.Min(CursorPos, contentText.Length), 0);
                int highlightLength = Math.Min(SelectionLength, contentText.Length - startPos);

                string nonHighlightedText = Text.Substring(0, startPos);
                if (nonHighlightedText.Length > 0)
                {
                    graphics.DrawString(nonHighlightedText, this.Font, ForegroundBrush, xStart + cursorWidth - ScrollOffset, yStart + cursorWidth);
                    xStart += graphics.MeasureString(nonHighlightedText, this.Font).Width - 3 * cursorWidth;
                }

                string highlightedText = Text.Substring(startPos, highlightLength);
                float highlightLengthInPixels = graphics.MeasureString(highlightedText, this.Font).Width - 2 * cursorWidth;
                // The selection is shown inverted: a rectangle in the foreground colour with the
                // selected text drawn over it in the background brush.
                graphics.FillRectangle(ForegroundBrush, xStart + cursorWidth - ScrollOffset, yStart + cursorWidth, highlightLengthInPixels, fullContentTextSize.Height);
                graphics.DrawString(highlightedText, this.Font, BackgroundBrush, xStart + cursorWidth - ScrollOffset, yStart + cursorWidth);

                xStart += highlightLengthInPixels - 2 * cursorWidth;
                nonHighlightedText = Text.Substring(startPos + highlightLength);

                if (nonHighlightedText.Length > 0)
                {
                    graphics.DrawString(nonHighlightedText, this.Font, ForegroundBrush, xStart + cursorWidth - ScrollOffset, yStart + cursorWidth);
                }
            }
            else
            {
                // With no selection, the whole text is drawn in one call, shifted left by
                // ScrollOffset.
                graphics.DrawString(Text, this.Font, ForegroundBrush, xStart + cursorWidth - ScrollOffset, yStart + cursorWidth);
            }
        }

        protected virtual void DrawCursor(Graphics graphics, SizeF fullContentTextSize, float yStart)
        {
            if (CursorIsVisible())
            {
                using (Pen forePen = new Pen(ForeColor))
                {
                    // Vertical line at the x computed for cursorArea, spanning the measured text
                    // height.
                    graphics.DrawLine(forePen, cursorArea.X, yStart, cursorArea.X, yStart + fullContentTextSize.Height);
                }
            }
        }

        #endregion Print

        #region Cursor Animation

        private void RefreshCursor()
        {
            // Repaints the whole control after a content change; AnimateCursor repaints only the
            // cursor strip.
            Invalidate();
        }

        private void AnimateCursor()
        {
            Invalidate(this.cursorArea);
            // Update paints the invalidated strip immediately instead of waiting for the message
            // queue.
            Update();
        }

        private bool CursorIsVisible()
        {
            // The cursor shows only while focused with nothing selected, and only during the
            // second half of each wall-clock second (Millisecond 500–999); the 500 ms timer
            // repaints so each switch appears.
            return (Focusable.HasFocus(this) && SelectionLength == 0) ? DateTime.Now.Millisecond >= 500 : false;
        }

        #endregion Cursor Animation

        #region ITextInputInformation

        public virtual BaseTextInputInformation TextInputInfo
        {
            get
            {
                return textInputInfo;
            }

            set
            {
                // The old source is unsubscribed before the swap. The current state is applied at
                // once, so the display matches before the new source raises Updated; a null source
                // clears the control.
                if (value != textInputInfo)
                {
                    if (textInputInfo != null)
                        textInputInfo.Updated -= textInputInfoUpdatedHandler;

                    textInputInfo = value;

                    textInputInfo_Updated(null, EventArgs.Empty);

                    if (textInputInfo != null)
                        textInputInfo.Updated += textInputInfoUpdatedHandler;
                }
            }
        }

        private void textInputInfo_Updated(object sender, EventArgs e)
        {
            // Posting runs the update on the captured context whatever thread raised Updated; it
            // runs later, not before this returns.
            uiContext.Post(state => UpdateTextInputInfo(), null);
        }

        private void UpdateTextInputInfo()
        {
            var newInfo = TextInputInfo;
            if (newInfo != null)
            {
                this.Text = newInfo.DisplayText;
                this.CursorPos = newInfo.CursorPos;
                this.SelectionLength = newInfo.SelectionLength;
            }
            else
            {
                this.Text = String.Empty;
                this.CursorPos = 0;
                this.SelectionLength = 0;
            }

            //measure cursor position
            System.Drawing.CharacterRange[] characterRanges = new System.Drawing.CharacterRange[] { new System.Drawing.CharacterRange(0, CursorPos) };
            // CalculateScrollAndCursorPositions measures this 0..CursorPos range as region 0, so
            // the range must be reset whenever CursorPos changes.
            strFormat.SetMeasurableCharacterRanges(characterRanges);

            animationTimer.Enabled = Focusable.HasFocus(this);

            RefreshCursor();
            // ValueChanged fires on every update from the source, even when the values are
            // unchanged.
            OnValueChanged(EventArgs.Empty);
        }

        #endregion ITextInputInformation

        #region Event Handling

        public event EventHandler ValueChanged
        {
            add
            {
                this.Events.AddHandler(ValueChangedEventId, value);
            }
            remove
            {
                this.Events.RemoveHandler(ValueChangedEventId, value);
            }
        }
        protected virtual void OnValueChanged(EventArgs eventArgs)
        {
            EventHandler eventHandler = this.Events[ValueChangedEventId] as EventHandler;
            if (eventHandler != null)
            {
                eventHandler(this, eventArgs);
            }
        }

        #endregion Event Handling

        #region Options

        /// <summary>
        /// Neither this setter nor BorderColor's invalidates, so a change appears at the next
        /// repaint.
        /// </summary>
        [Browsable(true)]
        [Category("Border"), Description("Turns the border on or off")]
        public bool ShowBorder
        {
            set { showBorder = value; }
            get { return showBorder; }
        }

        [Browsable(true)]
        [Category("Border"), Description("The color of the border")]
        public Color BorderColor
        {
            set { borderColor = value; }
            get { return borderColor; }
        }

        #endregion Options

        #region Generated code

        private System.ComponentModel.IContainer components;

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        #endregion
    }

    /// <summary>
    /// Input source holding its text in a private string; the parameterless HungryTextBox
    /// constructor creates one.
    /// </summary>
    public class HungryTextBoxTextInputInfo : BaseTextInputInformation
    {
        private string content = string.Empty;

        public HungryTextBoxTextInputInfo()
            : base()
        {
        }

        public HungryTextBoxTextInputInfo(string mask, bool pendingReplace, bool revertToReplace)
            : base(mask, pendingReplace, revertToReplace)
        {
        }

        public override string Text
        {
            get
            {
                return content;
            }
            set
            {
                // Every assignment calls UpdateSelectionLength and OnUpdated, even if the value is
                // unchanged.
                content = value;
                UpdateSelectionLength();
                OnUpdated();
            }
        }
    }
}
