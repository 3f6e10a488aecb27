using System.Windows.Forms;

namespace Weltezo.Screens.Framework
{
	///<summary>
	/// Extended DataGridView - same as standard DataGridView except that it can notify listeners
	/// of a proposed value for a cell, and can move the selected cell around the grid.
	/// 
	/// now has a method to get the currently selected cell, in a more robust manner than cell setters.
	/// </summary>
	public class ExtendedDataGridView : DataGridView
	{
		/// <summary>
		/// Handlers are kept in the component's Events list under this key rather than in a
		/// delegate field.
		/// </summary>
		protected const string CellValueBlurEventKey = "CellValueBlurEvent";

		public event System.EventHandler<ExtendedDataGridViewCellBlurEventArgs> CellValueBlur
		{
			add { Events.AddHandler(CellValueBlurEventKey, value); }
			remove { Events.RemoveHandler(CellValueBlurEventKey, value); }
		}

		/// <summary>
		/// Reports the text being typed into a cell before it is committed. With no handlers
		/// nothing happens, and the cell must not be null.
		/// </summary>
		public void NotifyCellValueBlur(DataGridViewCell cell, string proposedValue)
		{
			System.EventHandler<ExtendedDataGridViewCellBlurEventArgs> eventHandler =
				Events[CellValueBlurEventKey] as System.EventHandler<ExtendedDataGridViewCellBlurEventArgs>;
			if (eventHandler != null)
			{
				eventHandler(this, new ExtendedDataGridViewCellBlurEventArgs(cell.ColumnIndex, cell.RowIndex,
					proposedValue));
			}
		}

		/// <summary>
		/// Returns null when nothing is selected.
		/// </summary>
		public DataGridViewCell SelectedCell()
		{
			DataGridViewSelectedCellCollection selectedCells = SelectedCells;
			// in single select mode, there will be at most one cell in this collection, tho it may be null
			return selectedCells.Count > 0 ? selectedCells[0] : null;
		}

		public void MoveSelectionRowDown()
		{
			MoveSelectionRow(1);
		}

		public void MoveSelectionRowUp()
		{
			MoveSelectionRow(-1);
		}

		/// <summary>
		/// Steps by delta over rows, skipping hidden ones. Past either end the search restarts from
		/// the origin in the other direction. With 5 rows and row 4 selected, moving down tries 5,
		/// which is out of range, and returns to 4; if row 4 is visible the selection stays put.
		/// </summary>
		private void MoveSelectionRow(int delta)
		{
			DataGridViewCell selectedCell = SelectedCell();

			int rowOrigin = selectedCell != null ? selectedCell.RowIndex : -1;
			int rowIndex = rowOrigin;
			int columnIndex = selectedCell != null ? selectedCell.ColumnIndex : 0;

			int attempts = 0;	// Keep track of how many attempts we have made to find a row index
								// to avoid options where we cannot move anywhere.
								// Specifically: all rows have been set Visible=False
			do
			{
				rowIndex += delta;
				if (rowIndex >= RowCount || rowIndex < 0)
				{
					// State of hitting the end of the grid: reverse direction
					rowIndex = System.Math.Max(rowOrigin, 0);
					delta *= -1;
				}
				++attempts;
			} // Skip over rows that are not visible
			while (!Rows[rowIndex].Visible && (attempts <= RowCount));

			// Now should have found an index that has a visible row
			DataGridViewCell cell = Rows[rowIndex].Cells[columnIndex];
			// A cell in a hidden column is left unselected, except in full-row mode, where the
			// row's first visible cell is taken instead.
			if (cell.Visible)
			{
				// Mono keeps the cell selected before when another is selected in single-select
				// mode, so it is cleared first, as DataGridView does on .NET.
				if (!MultiSelect) ClearSelection();
				cell.Selected = true;
			}
			else
			{
				// In full-row-selection mode, attempt to set the selected column to first visible one
				// available in this row
				if (SelectionMode == DataGridViewSelectionMode.FullRowSelect)
				{
					SelectFirstVisibleCell(Rows[rowIndex]);
				}
			}
		}

		public void MoveSelectionColumnLeft()
		{
			MoveSelectionColumn(-1);
		}

		public void MoveSelectionColumnRight()
		{
			MoveSelectionColumn(1);
		}

		/// <summary>
		/// Uses the same reversal rule as rows. With no selection the target is cell (0, 0), which
		/// is selected only if it is visible.
		/// </summary>
		private void MoveSelectionColumn(int delta)
		{
			int columnIndex = 0;
			DataGridViewCell selectedCell = SelectedCell();
			if (selectedCell != null)
			{
				columnIndex = selectedCell.ColumnIndex;
				int attempts = 0;
				do
				{
					columnIndex += delta;
					if (columnIndex >= ColumnCount || columnIndex < 0)
					{
						// State of hitting the end of the grid: reverse direction
						columnIndex = selectedCell.ColumnIndex;
						delta *= -1;
					}
					++attempts;
				}
				while (!Columns[columnIndex].Visible && (attempts <= ColumnCount * 2));
			}
			else
			{
				selectedCell = Rows[0].Cells[0];
			}

			DataGridViewCell cell = Rows[selectedCell.RowIndex].Cells[columnIndex];
			if (cell.Visible)
			{
				if (!MultiSelect) ClearSelection();
				cell.Selected = true;
			}
		}

		/// <summary>
		/// Moves in reading order and wraps from the last column of the last row to row 0. A cell
		/// must already be selected. The attempt count bounds the loop when every cell is hidden.
		/// </summary>
		public void MoveSelectionNext()
		{
			DataGridViewCell curCell = SelectedCell();

			int columnIndex = curCell.ColumnIndex;
			int rowIndex = curCell.RowIndex;
			int attempts = ColumnCount * RowCount;

			do
			{
				if (!Rows[rowIndex].Visible)
				{
					// Skip invisible rows
					rowIndex = (rowIndex + 1) % RowCount;
				}
				else
				{
					// This row is visible. Look along this row for another visible
					// cell; failing that, start at the first visible cell of the next row
					++columnIndex;
					if (columnIndex >= ColumnCount)
					{
						columnIndex = 0;
						rowIndex = (rowIndex + 1) % RowCount;
					}
				}
				--attempts;
			}
			while (!(Columns[columnIndex].Visible && Rows[rowIndex].Visible) && attempts >= 0);

			DataGridViewCell cell = Rows[rowIndex].Cells[columnIndex];
			if (cell.Visible)
			{
				if (!MultiSelect) ClearSelection();
				cell.Selected = true;
			}
		}

		/// <summary>
		/// Visible here means not hidden. Scrolling the cell into view is done afterwards by
		/// PutSelectedCellInView.
		/// </summary>
		public void EnsureSelectionIsVisible()
		{
			DataGridViewCell selectedCell = SelectedCell();

			if (selectedCell == null)
			{
				if (FirstDisplayedCell != null)
				{
					if (!MultiSelect) ClearSelection();
					FirstDisplayedCell.Selected = true;
				}
			}
			else if (!selectedCell.Visible)
			{
				MoveSelectionNext();
			}
			PutSelectedCellInView();
		}

		public void PutSelectedCellInView()
		{
			DataGridViewCell selCell = SelectedCell();
			if (selCell != null && !selCell.Displayed && selCell.Visible)
			{
				// Scrolls the grid so that the selected row becomes the top displayed row.
				FirstDisplayedScrollingRowIndex = selCell.RowIndex;
			}
		}

		public void SelectFirstVisibleCell(DataGridViewRow row)
		{
			foreach (DataGridViewCell cell in row.Cells)
			{
				if (cell.Visible)
				{
					if (!MultiSelect) ClearSelection();
					cell.Selected = true;
					return;
				}
			}
		}

		// dispose all rows, which will dispose all cells in rows
		protected override void Dispose(bool disposing)
		{
			// Rows are disposed before the base grid, and each row disposes its own cells.
			foreach (DataGridViewRow row in Rows)
			{
				// cells in a row are OK disposable
				row.Dispose();
			}
			base.Dispose(disposing);
		}
	}

	public class ExtendedDataGridViewCellBlurEventArgs : DataGridViewCellEventArgs
	{
		public ExtendedDataGridViewCellBlurEventArgs(int columnIndex, int rowIndex, string proposedValue)
			: base(columnIndex, rowIndex)
		{
			ProposedValue = proposedValue;
		}

		private string proposedValue;

		public string ProposedValue
		{
			get { return proposedValue; }
			set { proposedValue = value; }
		}
	}
}
