/*
 * Abstract grid text cell whose subclasses must supply Add and Subtract.
 */
using System.Windows.Forms;

namespace Weltezo.Screens.Framework
{
	public abstract class NumericCell : DataGridViewTextBoxCell
	{
		public abstract void Add(object value);
		public abstract void Subtract(object value);
	}
}
