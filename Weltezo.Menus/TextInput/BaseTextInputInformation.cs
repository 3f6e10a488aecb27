using System;
using System.Text;

namespace Weltezo.Menus.TextInput
{
    /// <summary>
    /// Text being entered and how a text box shows it. A mask lays the text out: each '#' of the
    /// mask is the place of one character of Text and every other mask character is shown as it
    /// is; an empty mask shows Text unchanged. While a replace is pending the whole text is
    /// selected, so the next text set takes its place; setting it ends the pending replace unless
    /// revertToReplace makes every new text pending replace again.
    /// </summary>
    public abstract class BaseTextInputInformation
    {
        private const char MaskPlace = '#';

        private readonly string mask;
        private readonly bool revertToReplace;
        private bool pendingReplace;
        private int cursorPos;
        private int selectionLength;

        public event EventHandler Updated;

        protected BaseTextInputInformation()
            : this(string.Empty, false, false)
        {
        }

        protected BaseTextInputInformation(string mask, bool pendingReplace, bool revertToReplace)
        {
            this.mask = mask;
            this.pendingReplace = pendingReplace;
            this.revertToReplace = revertToReplace;
        }

        public abstract string Text { get; set; }

        /// <summary>
        /// The mask is shown up to its first place that Text does not fill: "###.###" shows "1921"
        /// as "192.1" and "192" as "192.".
        /// </summary>
        public string DisplayText
        {
            get
            {
                string text = Text;
                if (mask == string.Empty)
                    return text;

                StringBuilder display = new StringBuilder();
                int next = 0;
                foreach (char m in mask)
                {
                    if (m != MaskPlace)
                        display.Append(m);
                    else if (next < text.Length)
                        display.Append(text[next++]);
                    else
                        break;
                }
                return display.ToString();
            }
        }

        /// <summary>
        /// Position in DisplayText: 0 with the selection that a pending replace makes, else the
        /// end of the text.
        /// </summary>
        public int CursorPos
        {
            get { return cursorPos; }
        }

        public int SelectionLength
        {
            get { return selectionLength; }
        }

        /// <summary>
        /// Called after each new text.
        /// </summary>
        protected void UpdateSelectionLength()
        {
            int length = DisplayText.Length;
            selectionLength = pendingReplace ? length : 0;
            cursorPos = pendingReplace ? 0 : length;
            pendingReplace = revertToReplace;
        }

        protected virtual void OnUpdated()
        {
            if (Updated != null)
                Updated(this, EventArgs.Empty);
        }
    }
}
