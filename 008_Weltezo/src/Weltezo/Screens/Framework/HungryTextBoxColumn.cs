using System;
using System.Windows.Forms;


namespace Weltezo.Screens.Framework
{
	/// <summary>
	/// This columns extends the functionality of the DataGridViewColumn, but specifically
	/// for columns which are of the type HungryTextbox
	/// </summary>
	public class HungryTextBoxColumn : DataGridViewColumn
	{
		/// <summary>
		/// Every cell in this column is cloned from a HungryTextBoxCell template, so edits use
		/// HungryTextBoxEditingControl.
		/// </summary>
		public HungryTextBoxColumn()
			: base((DataGridViewCell)new HungryTextBoxCell())
		{
		}

		public override DataGridViewCell CellTemplate
		{
			get { return base.CellTemplate; }
			set
			{
				// Ensure that the cell used for the template is a HungryTextBoxCell.
				if (value != null &&
					!value.GetType().IsAssignableFrom(typeof(HungryTextBoxCell)))
				{
					throw new InvalidCastException("Must be a HungryTextBoxCell");
				}
				base.CellTemplate = value;
			}
		}
	}
}
