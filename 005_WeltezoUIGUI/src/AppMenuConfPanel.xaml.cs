using System.Windows;
using Divelements.SandDock;

namespace Weltezo.UI.GUI
{
    /// <summary>
    /// Configures the application menu: the command menus of a MainMenuTemplate, shown as a menu and
    /// as an editable list of their captions and descriptions.
    /// </summary>
    public partial class AppMenuConfPanel : DockableWindow
    {
        public AppMenuConfPanel()
        {
            DataContext = new MainMenuTemplate();
            InitializeComponent();
        }

        /// <summary>
        /// Menus and functions raise no change notifications, so the menu is rebuilt to show the
        /// edited captions.
        /// </summary>
        private void applyButtonClick(object sender, RoutedEventArgs e)
        {
            var items = previewMenu.ItemsSource;
            previewMenu.ItemsSource = null;
            previewMenu.ItemsSource = items;
        }
    }
}
