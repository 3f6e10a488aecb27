/*
 * Hosts the main docking window. The constructor registers commands and sets PaneDirectoryPath,
 * whose change callback deserialises every *.xml pane template in that folder into AvailablePanes
 * and rebinds each pane's dock-option commands to the instances held in
 * CommandLibrary.CommandBindingDictionary. Up to six dock layouts are kept as strings in
 * workspaceLayoutString, chosen by the WorkspaceNumber attached property on the clicked element,
 * and stored in workspaceN.txt files in the working directory. Other handlers lock or unlock
 * docking on every open window, push search text into the active pane's filter and open
 * configuration panels.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Xml.Serialization;
using System.IO;
//Custom includes
using System.Windows.Controls.Primitives;
using Weltezo.Branolia.Titan;
using Divelements.SandDock;

namespace Weltezo.UI.GUI
{
    /// <summary>
    /// Interaction logic for haptic.xaml
    /// </summary>
    public partial class Haptic : Window
    {
        /// <summary>
        /// The default is null; getAvailablePanes creates the list on the first load.
        /// </summary>
        public static DependencyProperty AvailablePanesProperty = DependencyProperty.Register("AvailablePanes", typeof(List<PaneTemplate>), typeof(Haptic));
        /// <summary>
        /// An attached int property with no metadata, so any element that never had it set reads 0
        /// and targets workspace slot 0.
        /// </summary>
        public static DependencyProperty WorkspaceNumberProperty = DependencyProperty.RegisterAttached("WorkspaceNumber", typeof(int), typeof(Haptic));
        /// <summary>
        /// The callback reloads the pane templates each time the path changes, including the first
        /// assignment in the constructor.
        /// </summary>
        public static DependencyProperty PaneDirectoryPathProperty = DependencyProperty.Register("PaneDirectoryPath", typeof(string), typeof(Haptic),new PropertyMetadata(new PropertyChangedCallback(OnPaneDirectoryPathChanged)));
        private bool isLocked = false;
        private string workspaceDirectoryPath;
        public static TitanHubClient TitanClient;
        public static FixturesClient FixtureClient;
        
        /// <summary>
        /// Holds one layout string per workspace slot, with six slots created in the constructor. A
        /// null entry means the slot has not been loaded yet, and openWorkspace then falls back to
        /// the slot's file.
        /// </summary>
        private String[] workspaceLayoutString;

        /// <summary>
        /// Writes the cached layout of one slot to "workspace" + number + ".txt" in the current
        /// directory, overwriting that file; slot 2 becomes workspace2.txt. Callers must keep the
        /// number inside the array bounds.
        /// </summary>
        public void saveWorkspaceToFile(int workspaceNumber)
        {
            TextWriter writer = new StreamWriter("workspace"+workspaceNumber.ToString()+".txt");
            writer.Write(workspaceLayoutString[workspaceNumber]);
            writer.Close();
        }

        /// <summary>
        /// Reads the whole file back into the slot; the file must exist, which openWorkspace checks
        /// before calling.
        /// </summary>
        public void loadWorkspaceFromFile(int workspaceNumber)
        {
            TextReader reader = new StreamReader("workspace"+workspaceNumber.ToString()+".txt");
            workspaceLayoutString[workspaceNumber] = reader.ReadToEnd();
            reader.Close();
        }

        public List<PaneTemplate> AvailablePanes
        {
            get { return (List<PaneTemplate>)GetValue(AvailablePanesProperty); }
            set { SetValue(AvailablePanesProperty, value); }
        }

        public static void SetWorkspaceNumber(UIElement element, int workspaceNumber)
        {
            element.SetValue(WorkspaceNumberProperty, workspaceNumber);
        }

        public static int GetWorkspaceNumber(UIElement element)
        {
            // Returns 0 for elements that never had the property set, because of the registered
            // type default.
            return (int)element.GetValue(WorkspaceNumberProperty);
        }

        /// <summary>
        /// helps to crop and resize the application in case of degenerated ui.
        /// </summary>
        public void Resize(int width, int height)
        {
            this.Width = width;
            this.Height = height;
        }

        public string PaneDirectoryPath
        {
            get { return (string)GetValue(PaneDirectoryPathProperty); }
            set { SetValue(PaneDirectoryPathProperty, value); }
        }
        /// <summary>
        /// A static callback, so the instance comes from depObject; any other owner type is
        /// ignored.
        /// </summary>
        static void OnPaneDirectoryPathChanged(DependencyObject depObject, DependencyPropertyChangedEventArgs e)
        {
            Haptic myHaptic = depObject as Haptic;
            if (myHaptic != null)
            {
                //use function to crawl DIR for panes. and create corresponding menu buttons
                //automatically.
                myHaptic.getAvailablePanes((String)e.NewValue);
            }
        }

        /// <summary>
        /// A null or empty path returns early and leaves the current list untouched. A path that
        /// names no existing folder yields no files, so an existing list ends up cleared and empty.
        /// </summary>
        private void getAvailablePanes(String paneTemplatePath)
        {
            if (paneTemplatePath != null)
            {
                if (paneTemplatePath != "")
                {
                    DirectoryInfo info = new DirectoryInfo(paneTemplatePath);
                    // A relative path such as the constructor's "PaneTemplate" resolves against
                    // the current working directory.
                    FileInfo[] xmlFiles = info.Exists ? info.GetFiles("*.xml") : new FileInfo[0];
                    // An existing list is cleared and refilled in place, so the property keeps the
                    // same instance.
                    if(AvailablePanes == null) AvailablePanes = new List<PaneTemplate>(); else AvailablePanes.Clear();

                    foreach (FileInfo file in xmlFiles)
                    {
                        if (file.FullName != "")
                        {
                            PaneTemplate loadedPaneTemplate = null;
                            XmlSerializer serializer = new XmlSerializer(typeof(PaneTemplate));
                            using (StreamReader reader = new StreamReader(file.FullName))
                            {
                                // A file that does not deserialise throws out of the loop, and
                                // panes loaded before it stay in the list.
                                loadedPaneTemplate = (PaneTemplate)serializer.Deserialize(reader);
                            }
                            // PaneOpenDockOptions is XmlIgnore, so each deserialised pane keeps
                            // the four Left/Right/Top/Bottom options its constructor builds, and
                            // these are rebound here.
                            loadedPaneTemplate = createCommandsInPane(loadedPaneTemplate);
                            AvailablePanes.Add(loadedPaneTemplate);
                        }
                    }
                }
            }
        }

        public Haptic()
        {
            CommandLibrary.registerCommands(this);
            // Setting the path loads the panes immediately inside the constructor, after
            // registerCommands has run and before the XAML is initialised.
            PaneDirectoryPath = "PaneTemplate";
            // Six layout slots, so WorkspaceNumber values 0 to 5 are usable.
            workspaceLayoutString = new String[6];
            InitializeComponent();
        }
        /// <summary>
        /// For each dock option, scans the dictionary keys for a command with the same Name,
        /// replaces the option's command with that key instance and points the option back to its
        /// pane. The first match wins because of the break. An option with no match keeps its
        /// constructor command and no PaneReference. The same pane object is returned.
        /// </summary>
        private PaneTemplate createCommandsInPane(PaneTemplate pane)
        {
            if (pane != null)
            {
                if (pane.PaneOpenDockOptions != null)
                {
                    foreach (PaneOpenMenuDockOptions pOptions in pane.PaneOpenDockOptions)
                    {
                        foreach (var pair in CommandLibrary.CommandBindingDictionary)
                        {
                            RoutedUICommand commandKey = pair.Key;

                            if (commandKey != null)
                            {
                                if (pOptions.CommandReference.Name == commandKey.Name)
                                {
                                    pOptions.CommandReference = commandKey;
                                    pOptions.PaneReference = pane;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            return pane;
        }

        
        private void closeMainWindow(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// The sender's WorkspaceNumber picks the slot; numbers outside 0 to 5 are ignored. The
        /// current dockSite layout is cached and written out, so an element with WorkspaceNumber 3
        /// produces workspace3.txt.
        /// </summary>
        private void saveLayoutAsWorkspace(object sender, RoutedEventArgs e)
        {
            UIElement element = sender as UIElement;
            if (element != null)
            {
                int workspaceNumber = GetWorkspaceNumber(element);
                if (workspaceNumber < workspaceLayoutString.Length)
                {
                    if (workspaceNumber > -1)
                    {
                        workspaceLayoutString[workspaceNumber] = dockSite.GetLayout(false);
                        saveWorkspaceToFile(workspaceNumber);
                    }
                }
            }
        }

        /// <summary>
        /// A cached non-empty layout is applied directly. A cached empty string does nothing and
        /// does not fall back to the file. Only a null slot is loaded from its file, when that file
        /// exists, and is then cached and applied.
        /// </summary>
        private void openWorkspace(object sender, RoutedEventArgs e)
        {
            UIElement element = sender as UIElement;
            if (element != null)
            {
                int workspaceNumber = GetWorkspaceNumber(element);
                if (workspaceLayoutString != null)
                {
                    if (workspaceNumber > -1 && workspaceNumber < workspaceLayoutString.Length)
                    {  
                        if (workspaceLayoutString[workspaceNumber] != null)
                        {
                            if (workspaceLayoutString[workspaceNumber] != "")
                            {
                            dockSite.SetLayout(workspaceLayoutString[workspaceNumber]);
                            }
                        }
                        else if (File.Exists("workspace"+workspaceNumber.ToString()+".txt"))
                        {
                            loadWorkspaceFromFile(workspaceNumber);
                            dockSite.SetLayout(workspaceLayoutString[workspaceNumber]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The first click locks, because isLocked starts false. The menu header then names the
        /// next action. Only windows open at the time of the click are changed; windows opened
        /// later keep their own settings.
        /// </summary>
        private void lockUnlockPaneDockingClick(object sender, RoutedEventArgs e)
        {
            isLocked = !isLocked;
            if (isLocked)
            {
                dockingWindowLockMenuButton.Header = "unlock";
                foreach (DockableWindow window in dockSite.GetAllWindows())
                {
                    window.AllowClose = false;
                    window.AllowCollapse = false;
                    window.DockingRules.AllowDockBottom = false;
                    window.DockingRules.AllowDockLeft = false;
                    window.DockingRules.AllowDockRight = false;
                    window.DockingRules.AllowDockTop = false;
                    window.DockingRules.AllowFloat = false;
                    window.DockingRules.AllowMerge = false;
                    window.DockingRules.AllowTab = false;
                }
            }
            else
            {
                dockingWindowLockMenuButton.Header = "lock";
                foreach (DockableWindow window in dockSite.GetAllWindows())
                {
                    window.AllowClose = true;
                    window.AllowCollapse = true;
                    window.DockingRules.AllowDockBottom = true;
                    window.DockingRules.AllowDockLeft = true;
                    window.DockingRules.AllowDockRight = true;
                    window.DockingRules.AllowDockTop = true;
                    window.DockingRules.AllowFloat = true;
                    window.DockingRules.AllowMerge = true;
                    window.DockingRules.AllowTab = true;
                }
            }
        }

        #region changedValueHandler
        /// <summary>
        /// Shows the clear button while the search text is non-empty and collapses it when the text
        /// is empty, setting Visibility only when it differs. The text then goes to the last active
        /// window's filter, and only when that window is a GUIPane.
        /// </summary>
        private void liveSearchStringChangedEventHandler(object sender,RoutedEventArgs e)
        {
           
            if (dockSite != null)
            {
                if (dockSite.LastActiveWindow != null)
                {
                    ///convert last active window to pane that is able to support
                    /// filter operations
                    GUIPane target = dockSite.LastActiveWindow as GUIPane;
                    
                    ///convert sender as textbox.
                    TextBox sourceTextbox = sender as TextBox;
                    
                    if (sourceTextbox.Text != "")
                    {
                        if (removeContentOfSearchFilterTextBox.Visibility != Visibility.Visible) removeContentOfSearchFilterTextBox.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        if (removeContentOfSearchFilterTextBox.Visibility != Visibility.Collapsed) removeContentOfSearchFilterTextBox.Visibility = Visibility.Collapsed;
                    }
                    
                    if (sourceTextbox != null)
                    {
                        if (target != null)
                        {
                            // The filter string is set before refreshFilter so the refresh uses
                            // the new text.
                            target.FilterString = sourceTextbox.Text;
                           target.refreshFilter();
                        }
                    }
                }
            }
        }

        private void deleteSearchStringClick(object sender, RoutedEventArgs e)
        {
            searchFilterTextBox.Text = "";
        }

        #endregion

        #region configurationWindows
        private void openPaneUIDesigner(object sender, RoutedEventArgs e)
        {
           // Each click creates a new panel, docked to the right of dockSite and activated on
           // screen.
           PaneTemplateConfigurationPanel confPanel = new PaneTemplateConfigurationPanel();
            confPanel.Title = "configuration pane";
           confPanel.DockSite = dockSite;
           confPanel.Dock(WindowOpenMethod.OnScreenActivate, Dock.Right);
        }
        private void openMenuUIDesigner(object sender, RoutedEventArgs e)
        {
            // A new menu configuration panel is created on every click and docked to the right in
            // the same way.
            AppMenuConfPanel confPanel = new AppMenuConfPanel();
            confPanel.DockSite = dockSite;
            confPanel.Dock(WindowOpenMethod.OnScreenActivate, Dock.Right);
        }
        #endregion
        private void testFixtureClientEventHandler(object sender, RoutedEventArgs e)
        {
            // Builds its own TitanHubClient and FixturesClient rather than using the static
            // TitanClient and FixtureClient fields, then queries fixtures and manufacturers into
            // locals.
            TitanHubClient weltezoTitan = new TitanHubClient();
            FixturesClient fixturesClient = new FixturesClient();
            var availableFixtures = fixturesClient.Fixtures;
            var availableManufacturers = fixturesClient.GetFixtureManufacturers();     
        }
    }
}
