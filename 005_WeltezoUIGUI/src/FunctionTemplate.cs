/*
 * A plain settable record for one function: each property stores and returns its field unchecked,
 * so null and any other value are kept as given.
 */
using System.Windows.Input;

namespace Weltezo.UI.GUI
{
    /// <summary>
    /// A function offered as a button or menu entry, firing CommandReference.
    /// </summary>
    public class FunctionTemplate
    {
        private string functionName;
        private string functionCaption;
        private string functionDescription;
        private string functionRefId;
        private RoutedUICommand commandReference;

        public string FunctionName
        {
            get { return functionName; }
            set { functionName = value; }
        }
        public string FunctionCaption
        {
            get { return functionCaption; }
            set { functionCaption = value; }
        }
        public string FunctionDescription
        {
            get { return functionDescription; }
            set { functionDescription = value; }
        }
        public string FunctionRefId
        {
            get { return functionRefId; }
            set { functionRefId = value; }
        }
        /// <summary>
        /// GUIPane's constructor replaces this with the registered RoutedUICommand of the same
        /// Text, so a command read from a template file reaches the main window's bindings.
        /// </summary>
        public RoutedUICommand CommandReference
        {
            get { return commandReference; }
            set { commandReference = value; }
        }
    }
}
