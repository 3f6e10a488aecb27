/*
 * A grid text cell holding a string, empty for new rows, whose editor is a
 * HungryTextBoxEditingControl. When editing begins, the cell binds itself to the editor, copies
 * its value into the editor's input text, gives the editor focus and relays its invalidations to
 * the grid; when editing ends, the focus and the handler are removed again.
 */
using System;
using System.Windows.Forms;
using Weltezo.Menus.Keyboard;

namespace Weltezo.Screens.Framework
{
	public class HungryTextBoxCell : DataGridViewTextBoxCell
	{
		public HungryTextBoxCell() : base()
		{
		}        
		public override void InitializeEditingControl(int rowIndex, 
			object initialFormattedValue,
			DataGridViewCellStyle dataGridViewCellStyle)
		{
			base.InitializeEditingControl (rowIndex, initialFormattedValue, dataGridViewCellStyle);
			// The grid builds its editor from EditType, so this is expected to be a
			// HungryTextBoxEditingControl.
			HungryTextBoxEditingControl editingControl = 
				DataGridView.EditingControl as HungryTextBoxEditingControl;
			editingControl.EditingControlCell = this;
			// Convert.ToString turns a null Value into an empty string.
			editingControl.TextInputInfo.Text = Convert.ToString(Value);
			Focusable.SetFocus(editingControl);
			editingControl.Invalidated += new InvalidateEventHandler(editingControl_Invalidated);
		}
		public override void DetachEditingControl()
		{
			// Taken before the base call, which may clear the grid's EditingControl.
			HungryTextBoxEditingControl editingControl = DataGridView.EditingControl as HungryTextBoxEditingControl;
			base.DetachEditingControl ();
			Focusable.RemoveFocus(editingControl);
			if (editingControl != null)
				editingControl.Invalidated -= new InvalidateEventHandler(editingControl_Invalidated);
		}
 
		private void editingControl_Invalidated(object sender, System.Windows.Forms.InvalidateEventArgs e)
		{
			DataGridView.Invalidate(e.InvalidRect);
		}

		public override Type EditType
		{
			get { return typeof(HungryTextBoxEditingControl); }
		}
 
		public override Type ValueType
		{
			get { return typeof(string); }
		}
 
		public override object DefaultNewRowValue
		{
			get { return string.Empty; }
		}
	}
}
