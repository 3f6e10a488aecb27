using System.Windows;
using System.Windows.Input;

namespace Weltezo.UI.GUI
{
    /// <summary>
    /// One piece of information a pane shows of its items: Name is the property read from the item,
    /// Caption its heading, and the command is fired when the value is used.
    /// </summary>
    public class DisplayMemberItem
    {
        private string name;
        private string caption;
        private string description;
        private Visibility visible;
        private RoutedUICommand commandCalledOnPropertyValueChanged;

        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        public string Caption
        {
            get { return caption; }
            set { caption = value; }
        }
        public string Description
        {
            get { return description; }
            set { description = value; }
        }
        public Visibility Visible
        {
            get { return visible; }
            set { visible = value; }
        }
        public RoutedUICommand CommandCalledOnPropertyValueChanged
        {
            get { return commandCalledOnPropertyValueChanged; }
            set { commandCalledOnPropertyValueChanged = value; }
        }
    }
}
