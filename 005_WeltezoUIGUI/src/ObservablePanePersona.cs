using System.ComponentModel;

namespace Weltezo.UI.GUI
{
    /// <summary>
    /// What a pane publishes to the panes that listen to it; bindings follow its changes.
    /// </summary>
    public class ObservablePanePersona : INotifyPropertyChanged
    {
        private string paneName;
        private string testString;

        public event PropertyChangedEventHandler PropertyChanged;

        public string PaneName
        {
            get { return paneName; }
            set { paneName = value; OnPropertyChanged("PaneName"); }
        }

        public string TestString
        {
            get { return testString; }
            set { testString = value; OnPropertyChanged("TestString"); }
        }

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
