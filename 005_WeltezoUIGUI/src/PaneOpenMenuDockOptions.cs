/*
 * Plain data holder for a dock option read from a pane template file; Haptic.createCommandsInPane
 * later swaps CommandReference for the registered command of the same Name and points
 * PaneReference at the template that holds the option.
 */
using System.Windows.Input;

namespace Weltezo.UI.GUI
{
    /// <summary>
    /// One entry under a pane in the Panes menu: the command that opens PaneReference docked to one side.
    /// </summary>
    public class PaneOpenMenuDockOptions
    {
        private string name;
        private string caption;
        private string description;
        /// <summary>
        /// Stays the deserialized instance when no registered command has its Name.
        /// </summary>
        private RoutedUICommand commandReference;
        /// <summary>
        /// Set to the owning template only when the command's Name finds a match.
        /// </summary>
        private PaneTemplate paneReference;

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
        public RoutedUICommand CommandReference
        {
            get { return commandReference; }
            set { commandReference = value; }
        }
        public PaneTemplate PaneReference
        {
            get { return paneReference; }
            set { paneReference = value; }
        }
    }
}
