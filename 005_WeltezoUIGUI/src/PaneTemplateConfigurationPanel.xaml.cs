/*
 * Lets a user build a PaneTemplate in a dockable window, edit its properties, and save or load it
 * as XML. The constructor reflects over PaneTemplate, DisplayMemberItem and FunctionTemplate,
 * sorting their public properties by exact type into lists the markup can bind to, and also fills
 * the option lists for Yes/No, visibility, view types and commands. Handlers raised from
 * data-template rows find sibling controls through the row's ContentPresenter, read the
 * PaneTemplate property name shown in that row, and get or set that value on configurePaneTemplate
 * by reflection. Saving and loading go through XmlSerializer, either to a file named after
 * PaneName in the DirectoryPath folder or to a path picked in a file dialog, and each load
 * replaces configurePaneTemplate as a whole. A separate group of handlers stages
 * DisplayMemberItems in RubrikTempDisplayItemList and moves them into a Rubrik appended to
 * RubrikList.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Input;
using System.Windows;
using Weltezo.UI.Controls;
using System.Xml.Serialization;
using System.Reflection;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Markup;
using Weltezo.Internal.UI;




namespace Weltezo.UI.GUI
{
    /// <summary>
    /// Interaction logic for PaneTemplateConfigurationPanel.xaml
    /// </summary>
    public partial class PaneTemplateConfigurationPanel : Divelements.SandDock.DockableWindow, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        #region Attached Hidden Properties
        /// <summary>
        /// Staging collection that addDisMemberItemToRubrikListItemButtonClick fills and
        /// addRubrikButtonClick copies into the next Rubrik before clearing it. As an
        /// ObservableCollection, its adds and clears notify any list bound to it.
        /// </summary>
        public static DependencyProperty RubrikTempDisplayItemListProperty = DependencyProperty.Register("RubrikTempDisplayItemList",
                                                                                                            typeof(ObservableCollection<DisplayMemberItem>),
                                                                                                            typeof(PaneTemplateConfigurationPanel));
        public ObservableCollection<DisplayMemberItem> RubrikTempDisplayItemList
        {
            get
            {
                return (ObservableCollection<DisplayMemberItem>)GetValue(RubrikTempDisplayItemListProperty);

            }
            set
            {
                SetValue(RubrikTempDisplayItemListProperty, value);
            }
        }

        /// <summary>
        /// The Rubrik being assembled. addRubrikButtonClick appends it to RubrikList and then
        /// replaces it with a new empty Rubrik, so each entry in RubrikList is a distinct object.
        /// </summary>
        public static DependencyProperty TempRubrikItemProperty = DependencyProperty.Register("TempRubrikItem",
                                                                                                      typeof(Rubrik),
                                                                                                      typeof(PaneTemplateConfigurationPanel));

        public Rubrik TempRubrikItem
        {
            get
            {
                return (Rubrik)GetValue(TempRubrikItemProperty);
            }
            set
            {
                SetValue(TempRubrikItemProperty, value);
            }
        }

        /// <summary>
        /// Rubriks completed through addRubrikButtonClick, kept in the order they were added.
        /// </summary>
        public static DependencyProperty RubrikListProperty = DependencyProperty.Register("RubrikList", typeof(ObservableCollection<Rubrik>),
                                                                                          typeof(PaneTemplateConfigurationPanel));

        public ObservableCollection<Rubrik> RubrikList
        {
            get
            {
                return (ObservableCollection<Rubrik>) GetValue(RubrikListProperty);
            }
            set
            {
                SetValue(RubrikListProperty, value);
            }

        }

        /// <summary>
        /// Attached string property that any UIElement can carry through SetPropertyStringName and
        /// GetPropertyStringName. Without registered metadata its default is null, so reads return
        /// null until something sets it.
        /// </summary>
        public static DependencyProperty PropertyStringNameProperty = DependencyProperty.RegisterAttached("PropertyStringName",
                                                                                                           typeof(string),
                                                                                                           typeof(PaneTemplateConfigurationPanel));


        /// <summary>
        /// Folder that holds pane template files. The constructor gives it a relative value, so it
        /// resolves against the process working directory; getFileInDirectory lists it and
        /// saveButtonClick writes into it.
        /// </summary>
        public static DependencyProperty DirectoryPathProperty = DependencyProperty.Register("DiretoryPath", typeof(string), 
                                                                                             typeof(PaneTemplateConfigurationPanel));
        
        public string DirectoryPath {
            get
            {
                return (string)GetValue(DirectoryPathProperty);
            }
            set
            {
                SetValue(DirectoryPathProperty, value);
            }
        }


        /// <summary>
        /// Holds the template being edited. Each assignment of a different object, including the
        /// ones made in the constructor and by the load handlers, calls OnPaneTemplateValueChanged.
        /// </summary>
        public static DependencyProperty ConfigurationPaneValueProperty = DependencyProperty.Register("configurePaneTemplate",
                                                                                                       typeof(PaneTemplate),
                                                                                                       typeof(PaneTemplateConfigurationPanel),
                                                                                                       new PropertyMetadata(OnPaneTemplateValueChanged));

        /// <summary>
        /// The XAML item templates bind through this CLR name
        /// (configurePaneTemplate.AvailableDisplayInformationItems and
        /// AvailableFunctionItemsForPane), which is also the registered name.
        /// </summary>
        public PaneTemplate configurePaneTemplate
        {
            set
            {
                SetValue(ConfigurationPaneValueProperty,value);
            }
            get
            {
                return (PaneTemplate)GetValue(ConfigurationPaneValueProperty);
            }
        }


        private static void OnPaneTemplateValueChanged(DependencyObject depObject, DependencyPropertyChangedEventArgs e)
        {
            PaneTemplateConfigurationPanel paneConfigPanel = depObject as PaneTemplateConfigurationPanel;
            if (paneConfigPanel!=null)
            {
            PaneTemplate paneTemplateValue = e.NewValue as PaneTemplate;
            if (paneTemplateValue != null)
            {

            }

            }

        }


        /// <summary>
        /// XML files found by getFileInDirectory. targetPaneTemplateChanged expects a selected
        /// entry to be one of these FileInfo objects and loads that file.
        /// </summary>
        public static DependencyProperty PaneListProperty = DependencyProperty.Register("PaneList", typeof(ObservableCollection<FileInfo>), typeof(PaneTemplateConfigurationPanel));

        public ObservableCollection<FileInfo> PaneList
        {
            set
            {
                SetValue(PaneListProperty, value);
            }
            get
            {
                return (ObservableCollection<FileInfo>)GetValue(PaneListProperty);
            }
        }


        public static void SetPropertyStringName(UIElement element, string propertyName)
        {
            element.SetValue(PropertyStringNameProperty,propertyName);
        }
        public static string GetPropertyStringName(UIElement element)
        {
            return (string)element.GetValue(PropertyStringNameProperty);
        }


        /// <summary>
        /// Attached string property stored on an element. Unlike PropertyStringName, its accessors
        /// below are instance methods, so calling them needs a panel instance.
        /// </summary>
        public static DependencyProperty CurrentToConfigurePropertyNameProperty = DependencyProperty.RegisterAttached("CurrentToConfigurePropertyName", typeof(string), typeof(PaneTemplateConfigurationPanel));


        public string GetCurrentToConfigurePropertyName(UIElement element)
        {
            return (string)element.GetValue(CurrentToConfigurePropertyNameProperty);

        }

        public void SetCurrentToConfigurePropertyName(UIElement element, string propertyName)
        {
            element.SetValue(CurrentToConfigurePropertyNameProperty,propertyName);
        }


        #endregion


        private List<StringPropertyConfigurationReference> stringPropertyReference;
        private Dictionary<object, string> stringPropertyDictionary;


        /// <summary>
        /// Every public property of PaneTemplate, filled once in the constructor; the typed lists
        /// below are subsets of it.
        /// </summary>
        private List<PropertyInfo> paneTemplateProperties;

        public List<PropertyInfo> PaneTemplateProperties {
            get
            {
                return paneTemplateProperties;
            }
        }

        /// <summary>
        /// Typed subsets of paneTemplateProperties, filled in the constructor by exact PropertyType
        /// match. Each PaneTemplate property lands in at most one of them.
        /// </summary>
        private List<PropertyInfo> visibilityPaneTemplateProperties;
        private List<PropertyInfo> boolPaneTemplateProperties;
        private List<PropertyInfo> stringPaneTemplateProperties;
        private List<PropertyInfo> parameteredPaneTemplateProperties;
        private List<PropertyInfo> nestedPaneTemplateProperties;
        private List<PropertyInfo> displayMemberItemPaneTemplateProperties;
        private List<PropertyInfo> functionTemplatePaneTemplateProperties;

        private List<PropertyInfo> displayMemberItemListPaneTemplateProperties;
        private List<PropertyInfo> functionTemplateListPaneTemplateProperties;
        private ViewType viewTypeProperties;
        private List<PropertyInfo> stringListPaneTemplateProperties;



        public ViewType ViewTypeProperties {
            get
            {
                return viewTypeProperties;
            }
            set
            {
                viewTypeProperties = value;
            }
        }

        public List<PropertyInfo> StringListPaneTemplateProperties {
            get
            {
                return stringListPaneTemplateProperties;
            }
        }

        public List<PropertyInfo> DisplayMemberItemListPaneTemplateProperties {
            get
            {
                return displayMemberItemListPaneTemplateProperties;
            }
        }

        public List<PropertyInfo> FunctionTemplateListPaneTemplateProperties {
            get
            {
                return functionTemplateListPaneTemplateProperties;
            }
        }


        public List<PropertyInfo> VisibilityPaneTemplateProperties {
            get
            {
                return visibilityPaneTemplateProperties;
            }
        }

        public List<PropertyInfo> DisplayMemberItemPaneTemplateProperties {
            get
            {
                return displayMemberItemPaneTemplateProperties;
            }
        }

        public List<PropertyInfo> FunctionMemberItemPaneTemplateProperties {
            get
            {
                return functionTemplatePaneTemplateProperties;
            }
        }

        public List<PropertyInfo> BoolPaneTemplateProperties
        {
            get
            {
                return boolPaneTemplateProperties;
            }
        }
        public List<PropertyInfo> StringPaneTemplateProperties
        {
            get
            {
                return stringPaneTemplateProperties;
            }
        }
        public List<PropertyInfo> ParameterPaneTemplateProperties
        {
            get
            {
                return parameteredPaneTemplateProperties;
            }
        }
        public List<PropertyInfo> NestedPaneTemplateProperties
        {
            get
            {
                return nestedPaneTemplateProperties;
            }
        }


        private List<string> boolOptionListDisplay;
        public List<string> BoolOptionListDisplay
        {
            get
            {
                return boolOptionListDisplay;
            }
        }

        /// <summary>
        /// Every command key of CommandLibrary.CommandBindingDictionary, plus a trailing "No
        /// Command" entry added in the constructor. Handlers cast a combo box's selected item to
        /// RoutedUICommand, so a combo feeding those handlers must list RoutedUICommand objects.
        /// </summary>
        private List<RoutedUICommand> allAvailableCommands;

        public List<RoutedUICommand> AllAvailableCommands
        {
            get
            {
                return allAvailableCommands;
            }
        }


        private List<string> visibilityOptions;
        public List<string> VisibilityOptions {
            get
            {
                return visibilityOptions;
            }
        }

        private List<string> viewTypeOptions;
        public List<string> ViewTypeOptions {
            get
            {
                return viewTypeOptions;
            }
        }

        /// <summary>
        /// String-typed public properties of DisplayMemberItem and FunctionTemplate, collected in
        /// the constructor separately from the PaneTemplate lists.
        /// </summary>
        private List<PropertyInfo> displayItemStringProperties;
        private List<PropertyInfo> functionTemplateStringProperties;
        /// <summary>
        /// commandStringList holds only the names of the commands taken from CommandLibrary, not
        /// the "No Command" entry appended to allAvailableCommands.
        /// </summary>
        private List<string> commandStringList;
        private List<RoutedUICommand> commandList;

        public List<PropertyInfo> DisplayItemStringProperties
        {
            get
            {
                return displayItemStringProperties;
            }
        }
        public List<PropertyInfo> FunctionTemplateStringProperties
        {
            get
            {
                return functionTemplateStringProperties;
            }
        }
        public List<string> CommandStringList {
            get
            {
                return commandStringList;
            }
        }

        public List<RoutedUICommand> CommandList {
            get
            {
                return commandList;
            }
        }

        #region Miscellaneous Functions
        /// <summary>
        /// The folder is resolved relative to the working directory. A missing folder leaves
        /// PaneList empty.
        /// </summary>
        private void getFileInDirectory(string pathname)
        {
           // A relative path resolves against the current working directory. A folder that does
           // not exist is detected below through Exists.
           DirectoryInfo dirInfo =  new DirectoryInfo(pathname);
           // The existing collection is cleared in place rather than replaced, so anything bound
           // to PaneList keeps the same instance and sees the removals. A new collection is
           // created only on the first call, when the property still holds its null default.
           if (PaneList != null)
           {
               PaneList.Clear();
           }
           else
           {
               PaneList = new ObservableCollection<FileInfo>();
           }
           // Returning after the clear means a missing folder yields an empty list rather than an
           // error.
           if (!dirInfo.Exists)
           {
               return;
           }
           // Only the top level of the folder is searched, and files are added in the order
           // GetFiles returns them.
           FileInfo[] fileList = dirInfo.GetFiles("*.xml");
           for (int counter = 0; counter < fileList.Length; counter++ )
           {
               PaneList.Add(fileList[counter]);
           }
        }
        #endregion


        /// <summary>
        /// Builds all reflection-based and option lists before InitializeComponent, so nothing read
        /// while the markup loads finds them null.
        /// </summary>
        public PaneTemplateConfigurationPanel()
        {

            // These dependency properties start out null, so they are created first; the Rubrik
            // handlers add to and clear them.
            RubrikTempDisplayItemList = new ObservableCollection<DisplayMemberItem>();
            RubrikList = new ObservableCollection<Rubrik>();            
            TempRubrikItem = new Rubrik();

            // On a fresh instance this property still holds its null default, so this branch
            // always runs here.
            if (configurePaneTemplate == null)
            {
                configurePaneTemplate = new PaneTemplate();
            }

            // Relative folder name; getFileInDirectory and saveButtonClick resolve it against the
            // working directory.
            DirectoryPath = "PaneTemplate";

            paneTemplateProperties = new List<PropertyInfo>();
            // GetProperties with no flags returns the public instance and static properties of
            // PaneTemplate, inherited public ones included, in no guaranteed order.
            paneTemplateProperties.AddRange(typeof(PaneTemplate).GetProperties());

            // PaneList is created or refilled here, before the markup loads.
            getFileInDirectory(DirectoryPath);            
            stringPaneTemplateProperties = new List<PropertyInfo>();
            boolPaneTemplateProperties = new List<PropertyInfo>();
            nestedPaneTemplateProperties = new List<PropertyInfo>();
            parameteredPaneTemplateProperties = new List<PropertyInfo>();
            displayMemberItemPaneTemplateProperties = new List<PropertyInfo>();
            functionTemplatePaneTemplateProperties = new List<PropertyInfo>();
            visibilityPaneTemplateProperties = new List<PropertyInfo>();
            allAvailableCommands = new List<RoutedUICommand>();
            


            displayMemberItemListPaneTemplateProperties = new List<PropertyInfo>();
            functionTemplateListPaneTemplateProperties = new List<PropertyInfo>();
            stringListPaneTemplateProperties = new List<PropertyInfo>();
            displayItemStringProperties = new List<PropertyInfo>();
            functionTemplateStringProperties = new List<PropertyInfo>();

            boolOptionListDisplay = new List<string>();
            // The order matters: selectionListSelectionChanged maps the text "Yes" to true, and
            // any other selection, including none, to false.
            boolOptionListDisplay.Add("No");
            boolOptionListDisplay.Add("Yes");

            visibilityOptions = new List<string>();
            // The entries are the Visibility names, which are exactly the strings the visibility
            // handlers switch on; a selection outside these three leaves Visible in most handlers
            // and leaves the value unchanged in displayItemVisibilityChanged.
            visibilityOptions.Add(Visibility.Visible.ToString());
            visibilityOptions.Add(Visibility.Hidden.ToString());
            visibilityOptions.Add(Visibility.Collapsed.ToString());

            viewTypeOptions = new List<string>();
            // Six view type names, in the same order in which
            // defaultViewTypeComboBoxSelectionChanged tests them.
            viewTypeOptions.Add(ViewType.LIST.ToString());
            viewTypeOptions.Add(ViewType.GRAPHICAL.ToString());
            viewTypeOptions.Add(ViewType.CONTROL.ToString());
            viewTypeOptions.Add(ViewType.SEQUENCE.ToString());
            viewTypeOptions.Add(ViewType.DISPLAYBUTTON.ToString());
            viewTypeOptions.Add(ViewType.FUNCTIONBUTTON.ToString());

            commandStringList = new List<string>();

            // Both lists are filled in one pass over the dictionary, so index i of
            // commandStringList names index i of allAvailableCommands; the dictionary's
            // enumeration order sets that order.
            foreach (KeyValuePair<RoutedUICommand, CommandBinding> commandBind in CommandLibrary.CommandBindingDictionary)
            {
                allAvailableCommands.Add(commandBind.Key);
                commandStringList.Add(commandBind.Key.Name);

            }

            // Appended after the loop, so it is always last and has no name in commandStringList.
            // With five bound commands, allAvailableCommands holds six entries and
            // commandStringList five.
            allAvailableCommands.Add(new RoutedUICommand("No Command", "No Command", typeof(App)));


            

            // Sorting uses exact type equality, so a property declared as a subclass, an interface
            // or another collection type, for example ObservableCollection<DisplayMemberItem>,
            // matches none of the tests and is left out. Each continue keeps a property from
            // landing in two lists.
            foreach (PropertyInfo info in paneTemplateProperties)
            {
                if (info.PropertyType == typeof(string))
                {
                    stringPaneTemplateProperties.Add(info);
                    continue;
                }

                if (info.PropertyType == typeof(Visibility))
                {
                    visibilityPaneTemplateProperties.Add(info);
                    continue;
                }

                if (info.PropertyType == typeof(bool))
                {
                    boolPaneTemplateProperties.Add(info);
                    continue;
                }

                if (info.PropertyType == typeof(DisplayMemberItem))
                {
                    displayMemberItemPaneTemplateProperties.Add(info);
                    continue;
                }

                if (info.PropertyType == typeof(FunctionTemplate))
                {
                    functionTemplatePaneTemplateProperties.Add(info);
                    continue;
                }

                if (info.PropertyType == typeof(List<DisplayMemberItem>))
                {
                    displayMemberItemListPaneTemplateProperties.Add(info);
                    continue;
                }

                if (info.PropertyType == typeof(List<FunctionTemplate>))
                {
                    functionTemplateListPaneTemplateProperties.Add(info);
                    continue;
                }

                if (info.PropertyType == typeof(List<string>))
                {
                    stringListPaneTemplateProperties.Add(info);
                    continue;
                }

                // ViewType properties go into no list; DefaultView is set by
                // defaultViewTypeComboBoxSelectionChanged instead.
                if (info.PropertyType == typeof(ViewType))
                {
                    continue;
                }



            }

            // Only string properties of DisplayMemberItem and FunctionTemplate are collected;
            // their other property types get no list.
            foreach (PropertyInfo info in typeof(DisplayMemberItem).GetProperties())
            {
                if (info.PropertyType == typeof(string))
                {
                    displayItemStringProperties.Add(info);
                }
            }

            foreach (PropertyInfo info in typeof(FunctionTemplate).GetProperties())
            {
                if (info.PropertyType == typeof(string))
                {
                    functionTemplateStringProperties.Add(info);
                }
            }

            // Loads the markup. Named elements such as functionListListBox and NameEditControl
            // exist only after this call.
            InitializeComponent();
            // Replaces the template created above with another empty one after the markup has
            // loaded. Because the object differs, OnPaneTemplateValueChanged runs again.
            configurePaneTemplate = new PaneTemplate();
        }


        #region Action Panel Functionality
        //handlers for adding new string item to list
        private void stringListItemDelete(object sender, RoutedEventArgs e)
        {
            // Shows the sender's ToString text and changes no data.
            MessageBox.Show(sender.ToString());
        }

        /// <summary>
        /// Appends the row's edit box text to a List&lt;string&gt; property of
        /// configurePaneTemplate. The button must sit directly in the ContentPresenter of a
        /// data-template row, because TemplatedParent is cast to ContentPresenter and "editBox" and
        /// "stringListItem" are found in that row's template instance.
        /// </summary>
        private void addNewStringToList_Click(object sender, RoutedEventArgs e)
        {
            Button buttonObj = sender as Button;
            if (buttonObj != null)
            {
                ContentPresenter contentPresenter = (ContentPresenter)buttonObj.TemplatedParent;
                DataTemplate template = contentPresenter.ContentTemplate;
                TextBox editBox = (TextBox)template.FindName("editBox", contentPresenter);
                Expander expanderParent = (Expander)template.FindName("stringListItem", contentPresenter);

                string text = editBox.Text;
                // The Expander header text must be the exact name of a public PaneTemplate
                // property of type List<string>. For an unknown name GetProperty returns null and
                // the chained GetValue throws; for another type the cast throws.
                string propertyName = expanderParent.Header.ToString();
                List<string> paneTemplateTempList = (List<string>)configurePaneTemplate.GetType().GetProperty(propertyName).GetValue(configurePaneTemplate,null);

                // A null list is left alone, so text typed for a property whose list was never
                // created is dropped. Writing the same list back through SetValue keeps the same
                // reference and only runs the property's setter.
                if (paneTemplateTempList != null)
                {
                    paneTemplateTempList.Add(text);
                    configurePaneTemplate.GetType().GetProperty(propertyName).SetValue(configurePaneTemplate,paneTemplateTempList,null);
                }
            }

        }

        /// <summary>
        /// Builds a DisplayMemberItem from the row's three edit boxes and two combo boxes, then
        /// appends it to the List&lt;DisplayMemberItem&gt; property named in the row's
        /// "referenceHeader" Expander. If any of the eight named elements is missing or has another
        /// control type, the handler does nothing.
        /// </summary>
        private void addNewDisplayMemberItem_Click(object sender, RoutedEventArgs e)
        {
            Button buttonObj = sender as Button;
            if (buttonObj != null)
            {
                ContentPresenter contentPresenter = (ContentPresenter)buttonObj.TemplatedParent;
                DataTemplate      template = contentPresenter.ContentTemplate;
                object            nameObj =   template.FindName("stringElement1", contentPresenter);
                object            captionObj =   template.FindName("stringElement2", contentPresenter);
                object            descriptionObj =    template.FindName("stringElement3", contentPresenter);
                object            nameEditObj = template.FindName("stringElement1EditBox", contentPresenter);
                object            captionEditObj = template.FindName("stringElement2EditBox", contentPresenter);
                object            descriptionEditObj = template.FindName("stringElement3EditBox", contentPresenter);
                object            commandComboObj = template.FindName("commandComboBox", contentPresenter);
                object            visibilityComboObj = template.FindName("visibilityComboBox", contentPresenter);


                TextBlock nameLabel = nameObj as TextBlock;
                TextBlock captionLabel = captionObj as TextBlock;
                TextBlock descriptionLabel = descriptionObj as TextBlock;
                TextBox nameEditBox = nameEditObj as TextBox;
                TextBox captionEditBox = captionEditObj as TextBox;
                TextBox descriptionEditBox = descriptionEditObj as TextBox;
                ComboBox commandComboBox = commandComboObj as ComboBox;
                ComboBox visibilityComboBox = visibilityComboObj as ComboBox;

                if((nameEditBox != null) && (captionEditBox != null) && (descriptionEditBox != null) && (commandComboBox != null) && (visibilityComboBox != null) && (nameLabel != null) && (captionLabel != null) && (descriptionLabel != null))
                {
                    string label = nameLabel.Text;
                    string label2 = captionLabel.Text;
                    string label3 = descriptionLabel.Text;

                    string name = nameEditBox.Text;
                    string caption = captionEditBox.Text;
                    string desc = descriptionEditBox.Text;
                    // The selected item must be a string or the cast throws. A null selection or a
                    // name outside the three cases leaves vis at Visible; selecting "Collapsed"
                    // gives Visibility.Collapsed.
                    string visSelect = (string)visibilityComboBox.SelectedItem;
                    Visibility vis = Visibility.Visible;
                    switch (visSelect)
                    {
                        case "Visible":
                            vis = Visibility.Visible;
                            break;
                        case "Hidden":
                            vis = Visibility.Hidden;
                            break;
                        case "Collapsed":
                            vis = Visibility.Collapsed;
                            break;
                    }
                    // The selected item is cast directly, so the combo must list RoutedUICommand
                    // objects; with nothing selected the command is null.
                    RoutedUICommand command = (RoutedUICommand)commandComboBox.SelectedItem;

                    DisplayMemberItem newMember = new DisplayMemberItem();
                    newMember.Name = name;
                    newMember.Caption = caption;
                    newMember.Description = desc;
                    newMember.Visible = vis;
                    newMember.CommandCalledOnPropertyValueChanged = command;

                    object OwnerListBox = template.FindName("referenceHeader", contentPresenter);
                    Expander OwnerListExpander = OwnerListBox as Expander;

                    if (OwnerListExpander != null)
                    {
                        // The header must be a string holding a PaneTemplate property name. When
                        // that property's list is null the add is skipped and the new item is
                        // discarded.
                        string propertyName = (string)OwnerListExpander.Header;
                        List<DisplayMemberItem> memberItemList = (List<DisplayMemberItem>)configurePaneTemplate.GetType().GetProperty(propertyName).GetValue(configurePaneTemplate, null);
                        if (memberItemList != null)
                        {
                            memberItemList.Add(newMember);
                            configurePaneTemplate.GetType().GetProperty(propertyName).SetValue(configurePaneTemplate, memberItemList, null);
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Builds a FunctionTemplate from four edit boxes and the command combo, then appends it to
        /// the List&lt;FunctionTemplate&gt; property named by the "functionTemplatePropertyName"
        /// Expander. If a named element is missing or has another control type, the handler does
        /// nothing.
        /// </summary>
        private void addNewFunction_Click(object sender, RoutedEventArgs e)
        {
            Button buttonObj = sender as Button;
            if (buttonObj != null)
            {
                ContentPresenter contentPresenter = (ContentPresenter)buttonObj.TemplatedParent;
                DataTemplate template = contentPresenter.ContentTemplate;
                object nameEditObj = template.FindName("stringElement1EditBox", contentPresenter);
                object captionEditObj = template.FindName("stringElement2EditBox", contentPresenter);
                object descriptionEditObj = template.FindName("stringElement3EditBox", contentPresenter);
                object referenceIdEditObj = template.FindName("stringElement4EditBox", contentPresenter);
                object commandComboObj = template.FindName("commandComboBox", contentPresenter);
                object visibilityComboObj = template.FindName("visibilityComboBox", contentPresenter);

                TextBox nameEditBox = nameEditObj as TextBox;
                TextBox captionEditBox = captionEditObj as TextBox;
                TextBox descriptionEditBox = descriptionEditObj as TextBox;
                TextBox referenceIdEditBox = referenceIdEditObj as TextBox;
                ComboBox commandComboBox = commandComboObj as ComboBox;
                ComboBox visibilityComboBox = visibilityComboObj as ComboBox;

                if ((nameEditBox != null) && (captionEditBox != null) && (descriptionEditBox != null) && (commandComboBox != null) && (visibilityComboBox != null) && (referenceIdEditBox != null))
                {
                    string name = nameEditBox.Text;
                    string caption = captionEditBox.Text;
                    string desc = descriptionEditBox.Text;
                    string visSelect = (string)visibilityComboBox.SelectedItem;
                    // The reference id is kept as the typed text; no number parsing takes place.
                    string refNumber = referenceIdEditBox.Text;
                    RoutedUICommand command = (RoutedUICommand)commandComboBox.SelectedItem;

                    Visibility vis = Visibility.Visible;
                    switch (visSelect)
                    {
                        case "Visible":
                            vis = Visibility.Visible;
                            break;
                        case "Hidden":
                            vis = Visibility.Hidden;
                            break;
                        case "Collapsed":
                            vis = Visibility.Collapsed;
                            break;
                    }

                    FunctionTemplate newFunction = new FunctionTemplate();
                    newFunction.FunctionName = name;
                    newFunction.FunctionCaption = caption;
                    newFunction.FunctionDescription = desc;
                    newFunction.FunctionRefId = refNumber;
                    newFunction.CommandReference = command;

                    object OwnerListBox = template.FindName("functionTemplatePropertyName", contentPresenter);
                    Expander OwnerListExpander = OwnerListBox as Expander;

                    if (OwnerListExpander != null)
                    {
                        // The named property must already hold a list; a null value makes the Add
                        // call throw.
                        string propertyName = (string)OwnerListExpander.Header;
                        List<FunctionTemplate> functionTemplateList = (List<FunctionTemplate>)configurePaneTemplate.GetType().GetProperty(propertyName).GetValue(configurePaneTemplate, null);
                        functionTemplateList.Add(newFunction);
                        configurePaneTemplate.GetType().GetProperty(propertyName).SetValue(configurePaneTemplate, functionTemplateList, null);
                    }
                }
            }
        }

        /// <summary>
        /// Removes one DisplayMemberItem from the list property named in "propertyNameReference",
        /// chosen by the name shown in "referenceTextBlock". These named elements are cast
        /// directly, so a missing element or one of another type throws.
        /// </summary>
        private void dictionaryItemDelete_Click(object sender, RoutedEventArgs e)
        {
            Button buttonObj = sender as Button;
            if (buttonObj != null)
            {
                ContentPresenter contentPresenter = (ContentPresenter)buttonObj.TemplatedParent;
                DataTemplate template = contentPresenter.ContentTemplate;
                Label label = (Label)template.FindName("propertyNameLabel", contentPresenter);
                TextBox textbox = (TextBox)template.FindName("propertyValueTextBox", contentPresenter);
                TextBlock textbox2 = (TextBlock)template.FindName("referenceTextBlock", contentPresenter);
                TextBlock textNameRef = (TextBlock)template.FindName("propertyNameReference", contentPresenter);

                object currentPropertyObject = configurePaneTemplate.GetType().GetProperty(textNameRef.Text).GetValue(configurePaneTemplate, null);
                // When the named property is not a List<DisplayMemberItem>, the as-cast yields
                // null and nothing is removed.
                List<DisplayMemberItem> displayItemList = currentPropertyObject as List<DisplayMemberItem>;
                if (displayItemList != null)
                {
                    string referenceName = textbox2.Text;
                    // Only the first item with a matching Name is removed. The break leaves the
                    // foreach right after Remove, because enumerating further over a List changed
                    // by Remove would throw InvalidOperationException. With two items named "A",
                    // one of them stays.
                    foreach (DisplayMemberItem item in displayItemList)
                    {
                        if (item.Name == referenceName)
                        {
                            displayItemList.Remove(item);
                            break;
                        }
                    }
                }
            }
        }

        private void stringTextChangedEventHandler(object sender, RoutedEventArgs e)
        {
            TextBox textObject = sender as TextBox;
            if (textObject != null)
            {
                ContentPresenter contentPresenter = (ContentPresenter)textObject.TemplatedParent;
                DataTemplate template = contentPresenter.ContentTemplate;
            }
        }


        /// <summary>
        /// Reads the row's value text and property name, reads the current value of that property,
        /// and reports the typed text in a message box. configurePaneTemplate is not changed here;
        /// stringPropetyEditTextChanged writes each edit as it is typed.
        /// </summary>
        private void stringPropertyTemplateButtonClick(object sender, RoutedEventArgs e)
        {
            Button buttonObj = sender as Button;
            if (buttonObj != null)
            {
                ContentPresenter contentPresenter = (ContentPresenter)buttonObj.TemplatedParent;
                DataTemplate template = contentPresenter.ContentTemplate;
                object valueTextObj = template.FindName("valueTextBox", contentPresenter);
                TextBox valueTextBox = valueTextObj as TextBox;
                if (valueTextBox != null)
                {
                    string textField = valueTextBox.Text;
                    object propertyNameObj = template.FindName("propertyNameTextBlock", contentPresenter);
                    TextBlock propertyName = propertyNameObj as TextBlock;
                    if (propertyName != null)
                    {
                        string propertyRef = propertyName.Text;
                        
                        // The cast to string throws InvalidCastException when the named property
                        // is not string-typed.
                        string testValue = (string)configurePaneTemplate.GetType().GetProperty(propertyRef).GetValue(configurePaneTemplate, null);

                        MessageBox.Show(propertyRef + " set to " + textField);

                    }
                }
            }

        }

        /// <summary>
        /// Writes the text box content into the PaneTemplate property named by the row's
        /// "propertyNameTextBlock" on every text change, so the template holds whatever is
        /// currently typed. The property must be string-typed and writable, or SetValue throws.
        /// </summary>
        private void stringPropetyEditTextChanged(object sender, RoutedEventArgs e)
        {
            TextBox textObject = sender as TextBox;
            if (textObject != null)
            {
                ContentPresenter contentPresenter = (ContentPresenter)textObject.TemplatedParent;
                DataTemplate template = contentPresenter.ContentTemplate;
                object test = template.FindName("propertyNameTextBlock", contentPresenter);
                TextBlock textblockRef = test as TextBlock;
                if (textblockRef != null)
                {
                    string propertyInfo = textblockRef.Text;
                    string propertyValue = textObject.Text;
                    configurePaneTemplate.GetType().GetProperty(propertyInfo).SetValue(configurePaneTemplate, propertyValue, null);
                }
            }

        }

        /// <summary>
        /// Shows the current value of the row's named property through ToString; a null value makes
        /// the ToString call throw.
        /// </summary>
        private void testBoolValApply(object sender, RoutedEventArgs e)
        {
            Button buttonObj = sender as Button;
            if (buttonObj != null)
            {
                ContentPresenter contentPresenter = (ContentPresenter)buttonObj.TemplatedParent;
                DataTemplate template = contentPresenter.ContentTemplate;
                object test = template.FindName("propertyNameTextBlock", contentPresenter);
                TextBlock textblockRef = test as TextBlock;

                if (textblockRef != null)
                {
                    string propertyInfo = textblockRef.Text;
                    object stringVal = configurePaneTemplate.GetType().GetProperty(propertyInfo).GetValue(configurePaneTemplate, null);

                    MessageBox.Show(stringVal.ToString());

                }
            }
        }

        /// <summary>
        /// Sets a bool property of configurePaneTemplate from a Yes/No combo. Only the exact string
        /// "Yes" gives true; "No", any other text or no selection gives false.
        /// </summary>
        private void selectionListSelectionChanged(object sender, RoutedEventArgs e)
        {
            ComboBox comboBoxObj = sender as ComboBox;
            if (comboBoxObj != null)
            {
                ContentPresenter contentPresenter = (ContentPresenter)comboBoxObj.TemplatedParent;
                DataTemplate template = contentPresenter.ContentTemplate;
                object test = template.FindName("propertyNameTextBlock", contentPresenter);
                TextBlock textblockRef = test as TextBlock;

                if (textblockRef != null)
                {
                    string propertyInfo = textblockRef.Text;
                    string boolSelection = (string)comboBoxObj.SelectedItem;
                    bool val;
                    if (boolSelection == "Yes")
                    {
                        val = true;
                    }
                    else
                    {
                        val = false;
                    }
                    configurePaneTemplate.GetType().GetProperty(propertyInfo).SetValue(configurePaneTemplate, val, null);
                }
            }

        }

        /// <summary>
        /// Sets the Visibility property named in the row from the selected name. A selection
        /// outside Visible, Hidden and Collapsed writes Visible.
        /// </summary>
        private void visibilityOptionComboBoxSelectionChanged(object sender, RoutedEventArgs e)
        {
            ComboBox comboBoxObj = sender as ComboBox;

            if (comboBoxObj != null)
            {
                ContentPresenter contentPresenter = (ContentPresenter)comboBoxObj.TemplatedParent;
                DataTemplate template = contentPresenter.ContentTemplate;
                object test = template.FindName("propertyNameTextBlock", contentPresenter);
                TextBlock textblockRef = test as TextBlock;

                if (textblockRef != null)
                {
                    string propertyInfo = textblockRef.Text;
                    Visibility visible = Visibility.Visible;
                    string selectionString = (string)comboBoxObj.SelectedItem;
                    switch (selectionString)
                    {
                        case "Visible":
                            visible = Visibility.Visible;
                            break;
                        case "Hidden":
                            visible = Visibility.Hidden;
                            break;
                        case "Collapsed":
                            visible = Visibility.Collapsed;
                            break;
                    }


                    configurePaneTemplate.GetType().GetProperty(propertyInfo).SetValue(configurePaneTemplate, visible, null);
                }
            }
        }

        /// <summary>
        /// Same lookup and message as testBoolValApply: shows the named property's current value as
        /// text.
        /// </summary>
        private void isSetCorrectlyButtonClick(object sender, RoutedEventArgs e)
        {
            Button buttonObj = sender as Button;
            if (buttonObj != null)
            {
                ContentPresenter contentPresenter = (ContentPresenter)buttonObj.TemplatedParent;
                DataTemplate template = contentPresenter.ContentTemplate;
                object test = template.FindName("propertyNameTextBlock", contentPresenter);
                TextBlock textblockRef = test as TextBlock;

                if (textblockRef != null)
                {
                    string propertyInfo = textblockRef.Text;
                    object stringVal = configurePaneTemplate.GetType().GetProperty(propertyInfo).GetValue(configurePaneTemplate, null);

                    MessageBox.Show(stringVal.ToString());

                }
            }
        }


        /// <summary>
        /// Shows the sender's ToString text only.
        /// </summary>
        private void stringTemplateTestApplyButton(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(sender.ToString());
        }

        #endregion


        #region Save Actions
        //Save configuration untilise stream writer and xml serializer
        private void saveButtonClick(object sender, RoutedEventArgs e)
        {
            // Writes configurePaneTemplate to DirectoryPath/PaneName.xml. An empty PaneName skips
            // the save.
            if (configurePaneTemplate != null)
            {
                string pathname = configurePaneTemplate.PaneName;

                if (pathname != "")
                {

                    // With an empty DirectoryPath the file lands directly in the working directory
                    // as PaneName.xml.
                    if (DirectoryPath != "")
                    {

                        // Example: folder "PaneTemplate" and PaneName "Main" give
                        // "PaneTemplate/Main.xml".
                        pathname = DirectoryPath + Path.DirectorySeparatorChar + pathname;

                    }

                    // StreamWriter creates or overwrites the file. A folder that does not exist
                    // makes its constructor throw DirectoryNotFoundException, since
                    // getFileInDirectory does not create the folder.
                    XmlSerializer serializer = new XmlSerializer(typeof(PaneTemplate));
                    StreamWriter writer = new StreamWriter(pathname+".xml");
                    serializer.Serialize(writer, configurePaneTemplate);
                    writer.Close();

                }
            }
        }
        #endregion


        #region Load Actions
        //refresh pane template files within the preset directory
        private void refreshAvailablePaneTemplateContentButtonClick(object sender, RoutedEventArgs e)
        {
            // Rescans DirectoryPath, clearing and refilling PaneList in place so that files saved
            // since the last scan appear.
            getFileInDirectory(DirectoryPath);
        }

        //call file explorer to load the file with the existing directory.
        private void loadFileWithFileDialogButtonClick(object sender, RoutedEventArgs e)
        {
            // Lets the user pick any file. ShowDialog returns a nullable bool, so only an explicit
            // true goes on to load.
            Microsoft.Win32.OpenFileDialog dataDialog = new Microsoft.Win32.OpenFileDialog();

            if (dataDialog.ShowDialog() == true)
            {
                if (dataDialog.FileName != "")
                {

                    XmlSerializer serializer = new XmlSerializer(typeof(PaneTemplate));
                    using (StreamReader reader = new StreamReader(dataDialog.FileName))
                    {
                        try
                        {
                            // On success the deserialized object replaces configurePaneTemplate as
                            // a whole. XmlSerializer reports unreadable content as
                            // InvalidOperationException, which is shown while the current template
                            // stays in place; other exceptions, such as one from opening the file,
                            // are not caught here.
                            configurePaneTemplate = (PaneTemplate)serializer.Deserialize(reader);
                        }
                        catch (InvalidOperationException ex)
                        {
                            MessageBox.Show(ex.Message);
                        }
                    }
                }
            }
        }

        //test loading 
        private void testLoadTemplateButtonClick(object sender, RoutedEventArgs e)
        {
            //for testing only
            StreamReader reader = new StreamReader("paneTemplate.xml");
            XmlSerializer serializer = new XmlSerializer(typeof(PaneTemplate));
            PaneTemplate loadTemplateTest = (PaneTemplate)serializer.Deserialize(reader);
            reader.Close();

        }

        //method called when file within combo box is changed
        //this directory by default looks into the default preset directory.
        private void targetPaneTemplateChanged(object sender, RoutedEventArgs e)
        {
            // Loads the PaneList entry picked in the combo into configurePaneTemplate, with the
            // same error handling as the file dialog load.
            ComboBox targetComboBox = sender as ComboBox;

            if (targetComboBox != null)
            {
                object item = targetComboBox.SelectedItem;
                // A selection that is not a FileInfo is ignored, including a null selection, which
                // can occur after getFileInDirectory clears PaneList.
                FileInfo fileInfo = item as FileInfo;
                if (fileInfo != null)
                {
                    if (fileInfo.FullName != "")
                    {

                        XmlSerializer serializer = new XmlSerializer(typeof(PaneTemplate));
                        using (StreamReader reader = new StreamReader(fileInfo.FullName))
                        {
                            try
                            {
                                configurePaneTemplate = (PaneTemplate)serializer.Deserialize(reader);
                            }
                            catch (InvalidOperationException ex)
                            {
                                MessageBox.Show(ex.Message);
                            }
                        }

                    }
                }

            }
        }

        /// <summary>
        /// Writes configurePaneTemplate to the exact path chosen. Unlike saveButtonClick, no ".xml"
        /// is appended and PaneName plays no part.
        /// </summary>
        private void saveWithFileDialogButtonClick(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog dataDialog = new Microsoft.Win32.SaveFileDialog();
            if (dataDialog.ShowDialog() == true)
            {
                if (dataDialog.FileName != "")
                {

                    XmlSerializer serializer = new XmlSerializer(typeof(PaneTemplate));
                    StreamWriter writer = new StreamWriter(dataDialog.FileName);
                    serializer.Serialize(writer, configurePaneTemplate);
                    writer.Close();

                }
            }

        }
        #endregion

        private void expanderCollapsedEventHandler(object sender, RoutedEventArgs e)
        {
            // List<T> raises no change notifications, so items added through reflection would not
            // appear. Clearing ItemsSource and setting it back makes the ListBox rebuild its items
            // from the list's current contents.
            var items = functionListListBox.ItemsSource;
            functionListListBox.ItemsSource = null;
            functionListListBox.ItemsSource = items;
        }

        private void displayItemExpanderCollapsedEventHander(object sender, RoutedEventArgs e)
        {
            // The same rebuild for the display member list box, so items added or removed in its
            // backing List show up.
            var items = displayMemberListListBox.ItemsSource;
            displayMemberListListBox.ItemsSource = null;
            displayMemberListListBox.ItemsSource = items;
        }

        private void viewTypeSelectionChanged(object sender, RoutedEventArgs e)
        {

        }

        private void defaultViewTypeComboBoxSelectionChanged(object sender, RoutedEventArgs e)
        {
            ComboBox comboBoxObj = sender as ComboBox;
            if (comboBoxObj != null)
            {
                // Tests the selected item against each ViewType name in ViewTypeOptions order and
                // assigns the matching value to DefaultView. When nothing matches, DefaultView
                // keeps its value.
                if (comboBoxObj.SelectedItem == ViewType.LIST.ToString())
                {
                    configurePaneTemplate.DefaultView = ViewType.LIST;
                }
                else if (comboBoxObj.SelectedItem == ViewType.GRAPHICAL.ToString())
                {
                    configurePaneTemplate.DefaultView = ViewType.GRAPHICAL;
                }
                else if (comboBoxObj.SelectedItem == ViewType.CONTROL.ToString())
                {
                    configurePaneTemplate.DefaultView = ViewType.CONTROL;
                }
                else if (comboBoxObj.SelectedItem == ViewType.SEQUENCE.ToString())
                {
                    configurePaneTemplate.DefaultView = ViewType.SEQUENCE;
                }
                else if (comboBoxObj.SelectedItem == ViewType.DISPLAYBUTTON.ToString())
                {
                    configurePaneTemplate.DefaultView = ViewType.DISPLAYBUTTON;
                }
                else if (comboBoxObj.SelectedItem == ViewType.FUNCTIONBUTTON.ToString())
                {
                    configurePaneTemplate.DefaultView = ViewType.FUNCTIONBUTTON;
                }
            }
        }


        private void testContentButtonClick(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Applies the chosen visibility directly to the DisplayMemberItem held as the Content of
        /// the row's "objectRef" Label, so any list holding that object sees the change without a
        /// reflection lookup. TemplatedParent must still be a ContentPresenter or the cast throws;
        /// a null parent, template or label just ends the handler.
        /// </summary>
        private void displayItemVisibilityChanged(object sender, RoutedEventArgs e)
        {
            ComboBox comboBoxObj = sender as ComboBox;
            if (comboBoxObj != null)
            {
                ContentPresenter contentPresenter = (ContentPresenter)comboBoxObj.TemplatedParent;
                if (contentPresenter != null)
                {
                    DataTemplate template = contentPresenter.ContentTemplate;
                    if (template != null)
                    {
                        object test = template.FindName("objectRef", contentPresenter);
                        Label labelObject = test as Label;
                        if (labelObject != null)
                        {
                            // The cast throws if the Label holds anything other than a
                            // DisplayMemberItem. A selection outside the three names leaves
                            // Visible unchanged.
                            DisplayMemberItem reference = (DisplayMemberItem)labelObject.Content;
                            string selectString = (string)comboBoxObj.SelectedItem;
                            if (selectString == "Visible")
                                reference.Visible = Visibility.Visible;
                            else if (selectString == "Hidden")
                                reference.Visible = Visibility.Hidden;
                            else if (selectString == "Collapsed")
                                reference.Visible = Visibility.Collapsed;
                        }
                    }
                }
            }
        }



        /// <summary>
        /// Removes the row's DisplayMemberItem from
        /// configurePaneTemplate.AvailableDisplayInformationItems and rebuilds the list box so the
        /// removal shows.
        /// </summary>
        private void deleteExistingDisplayItemButtonClick(object sender, RoutedEventArgs e)
        {
            Button buttonObj = sender as Button;
            if (buttonObj != null)
            {
                ContentPresenter contentPresenter = (ContentPresenter)buttonObj.TemplatedParent;
                if (contentPresenter != null)
                {
                    DataTemplate template = contentPresenter.ContentTemplate;
                    if (template != null)
                    {
                        object test = template.FindName("objectRef", contentPresenter);
                        // The label is used without a null check, so the row template must contain
                        // a Label named "objectRef".
                        Label labelObject = test as Label;

                        DisplayMemberItem reference = (DisplayMemberItem)labelObject.Content;
                        // List.Remove drops the first element equal to the reference and does
                        // nothing when none matches.
                        configurePaneTemplate.AvailableDisplayInformationItems.Remove(reference);
                        var items = displayMemberListListBox.ItemsSource;
                        displayMemberListListBox.ItemsSource = null;
                        displayMemberListListBox.ItemsSource = items;
                    }
                }

            }
        }

        private void addRubrikButtonClick(object sender, RoutedEventArgs e)
        {
            // Nothing is added when RubrikList or TempRubrikItem is null.
            if(RubrikList != null)
            {
                if(TempRubrikItem != null)
                {
                    // The current TempRubrikItem takes a copy of the collected display items and is
                    // added first, then replaced below, so later edits never touch the Rubrik that
                    // is already in the list.
                    TempRubrikItem.DisplayItemList = new List<DisplayMemberItem>(RubrikTempDisplayItemList);
                    RubrikList.Add(TempRubrikItem);
                }
                
            }

            // Runs even when RubrikList is null, so the staged display items are discarded in that
            // case too. A Rubrik already added is unaffected because it holds its own list copy.
            RubrikTempDisplayItemList.Clear();
            TempRubrikItem = new Rubrik();

        }

        /// <summary>
        /// Stages a DisplayMemberItem built from the three named edit controls; only Name, Caption
        /// and Description are set, and the rest keep whatever DisplayMemberItem's constructor
        /// gives. Empty fields and repeated names are accepted, so every click adds one more item.
        /// </summary>
        private void addDisMemberItemToRubrikListItemButtonClick(object sender, RoutedEventArgs e)
        {
            if(RubrikTempDisplayItemList != null)
            {
                DisplayMemberItem displayItem = new DisplayMemberItem();
                displayItem.Name = NameEditControl.Text;
                displayItem.Caption = CaptionEditControl.Text;
                displayItem.Description = DescriptionEditControl.Text;
                
                RubrikTempDisplayItemList.Add(displayItem);
            }
        }


        /// <summary>
        /// Removes the row's FunctionTemplate from AvailableFunctionItemsForPane. It reads a Label
        /// named "refObject", a different name from the "objectRef" used for display items, and
        /// rebuilds functionListListBox so the removal shows.
        /// </summary>
        private void removeExistingFunctionButtonClick(object sender, RoutedEventArgs e)
        {
            Button buttonObj = sender as Button;
            if (buttonObj != null)
            {
                ContentPresenter contentPresenter = (ContentPresenter)buttonObj.TemplatedParent;
                if (contentPresenter != null)
                {
                    DataTemplate template = contentPresenter.ContentTemplate;
                    if (template != null)
                    {
                        object test = template.FindName("refObject", contentPresenter);
                        Label labelObject = test as Label;
                        if (labelObject != null)
                        {
                            FunctionTemplate reference = (FunctionTemplate)labelObject.Content;
                            configurePaneTemplate.AvailableFunctionItemsForPane.Remove(reference);
                            var items = functionListListBox.ItemsSource;
                            functionListListBox.ItemsSource = null;
                            functionListListBox.ItemsSource = items;
                        }

                    }
                }
            }
        }
    }

}
