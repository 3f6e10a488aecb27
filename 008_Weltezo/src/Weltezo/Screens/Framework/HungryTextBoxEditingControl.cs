/*
 * A HungryTextBox adapted to serve as the DataGridView editor for HungryTextBoxCell. The formatted
 * value is just Text, the cell style supplies font and colours, and every key is claimed by the
 * editor. When the box reports a value change while attached to a grid, it sets the changed flag,
 * marks the current cell dirty and, on an ExtendedDataGridView, raises CellValueBlur with the new
 * text.
 */
using System;
using System.Windows.Forms;
using Weltezo.Menus;
using Weltezo.Menus.TextInput;

using CustomControl.HungryTextBox;

namespace Weltezo.Screens.Framework
{
	public  class HungryTextBoxEditingControl : HungryTextBox, IDataGridViewEditingControl
	{
		#region Constructors

		protected HungryTextBoxEditingControl(BaseTextInputInformation textInputInfo) : base(textInputInfo)
		{}

		/// <summary>
		/// Parameterless contructor for use by designer
		/// </summary>
		public HungryTextBoxEditingControl() : this(new HungryTextBoxTextInputInfo(string.Empty, true, true))
		{
			// nothing to do here...
		}

		#endregion Constructors

		#region IDataGridViewEditingControl Implementation

		public object EditingControlFormattedValue
		{
			get { return Text; }
			// Values that are not strings are ignored and leave Text unchanged.
			set { if (value is string) Text = (string)value; }
		}

		public object GetEditingControlFormattedValue(DataGridViewDataErrorContexts context)
		{
			return EditingControlFormattedValue;
		}

		public void ApplyCellStyleToEditingControl(DataGridViewCellStyle dataGridViewCellStyle)
		{
			Font = dataGridViewCellStyle.Font;
			ForeColor = dataGridViewCellStyle.ForeColor;
			BackColor = dataGridViewCellStyle.BackColor;
		}

		private int rowIndex;
		public int EditingControlRowIndex
		{
			get { return rowIndex; }
			set { rowIndex = value; }
		}

		public bool EditingControlWantsInputKey(Keys key, bool dataGridViewWantsInputKey)
		{
			// Returning true keeps every key, navigation keys included, with the editor rather
			// than the grid while editing.
			return true;
		}

		public void PrepareEditingControlForEdit(bool selectAll)
		{
			// nothing to do here...
		}

		public bool RepositionEditingControlOnValueChange
		{
			get { return false; }
		}

		private System.Windows.Forms.DataGridView dataGridView;
		public System.Windows.Forms.DataGridView EditingControlDataGridView
		{
			get { return dataGridView; }
			set { dataGridView = value; }
		}

		private DataGridViewCell editingCell;
		public DataGridViewCell EditingControlCell
		{
			get { return editingCell; }
			set { editingCell = value ; }
		}

		/// <summary>
		/// This notification flag MUST be maintained by consumer.
		/// </summary>
		private bool valueChanged;
		public bool EditingControlValueChanged
		{
			get { return valueChanged; }
			set { valueChanged = value; }
		}

		public Cursor EditingPanelCursor
		{
			get { return base.Cursor; }
		}
		#endregion IDataGridViewEditingControl Implementation

		protected override void OnValueChanged(EventArgs eventargs)
		{
			if (EditingControlDataGridView != null)
			{
				valueChanged = true;
				// Marking the cell dirty tells the grid that there is an edited value to commit.
				EditingControlDataGridView.NotifyCurrentCellDirty(true);
				ExtendedDataGridView eDataGridView = EditingControlDataGridView as ExtendedDataGridView;
				if (eDataGridView != null)
				{
					eDataGridView.NotifyCellValueBlur(EditingControlCell, Text);
				}
			}
			// The base event is raised only after the grid has been notified.
			base.OnValueChanged(eventargs);
		}
	}
}
