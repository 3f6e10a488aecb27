using System.Windows;
using System.Windows.Controls;

namespace Weltezo.UI.GUI
{
  class ListViewItemStyleSelector : StyleSelector
  {
    /// <summary>
    /// Row counter shared by all containers that use this selector. It is taken from the
    /// container's index in the list when that is known, so rows alternate even, odd, even and so
    /// on from the top.
    /// </summary>
    private int i = 0;
    public override Style SelectStyle(object item, DependencyObject container)
    {
      ItemsControl control = ItemsControl.ItemsControlFromItemContainer(container);
      string styleResourceName;
      // A control with no items would throw here; this selector is only called for existing
      // containers.
      if (item == control.Items[0])
        i = 0;
      int index = control.ItemContainerGenerator.IndexFromContainer(container);
      if (index >= 0)
        i = index;
      if ((i % 2) == 0)
        styleResourceName = "listBoxRowEvenRow";
      else
        styleResourceName = "listBoxRowOddRow";
      i++;
      return (Style)control.FindResource(styleResourceName);
    }
  }
}
