using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Divelements.SandDock;

namespace Weltezo.UI.GUI
{
    /// <summary>
    /// A docked pane built from a PaneTemplate. The template's rubriks are the pane's tabs and the
    /// children of the chosen rubrik are its rows, shown in each view the template makes visible; the
    /// template's functions are its buttons. The pane registers with PaneInterCommunication, publishes
    /// the name of its current row through ObservablePersona and shows what the pane it listens to
    /// publishes.
    /// </summary>
    public partial class GUIPane : DockableWindow
    {
        /// <summary>
        /// Set by PaneInterCommunication once the pane named ListensToPaneWithName is open.
        /// </summary>
        public static DependencyProperty DependendOnPersonaProperty = DependencyProperty.Register("DependendOnPersona", typeof(ObservablePanePersona), typeof(GUIPane));

        private PaneTemplate sourceTemplate;
        private Guid guid;
        private ObservablePanePersona observablePersona;
        private string listensToPaneWithName;
        private bool isMultipleInstance;
        private string filterString;
        private ICollectionView rowView;

        public PaneTemplate paneTemplate
        {
            get { return sourceTemplate; }
        }

        public Guid Guid
        {
            get { return guid; }
        }

        public ObservablePanePersona ObservablePersona
        {
            get { return observablePersona; }
        }

        public string ListensToPaneWithName
        {
            get { return listensToPaneWithName; }
        }

        public bool IsMultipleInstance
        {
            get { return isMultipleInstance; }
            set { isMultipleInstance = value; }
        }

        public ObservablePanePersona DependendOnPersona
        {
            get { return (ObservablePanePersona)GetValue(DependendOnPersonaProperty); }
            set { SetValue(DependendOnPersonaProperty, value); }
        }

        public string FilterString
        {
            get { return filterString; }
            set { filterString = value; }
        }

        public GUIPane(PaneTemplate template)
        {
            sourceTemplate = template;
            guid = Guid.NewGuid();
            listensToPaneWithName = template.ListensToPaneType;

            // Panes of one name publish through one persona, kept by name for the panes opened later.
            Dictionary<string, ObservablePanePersona> personas = PaneInterCommunication.ObservablePanePersonaDictionary;
            if (template.PaneName != null && personas.ContainsKey(template.PaneName))
                observablePersona = personas[template.PaneName];
            else
            {
                observablePersona = new ObservablePanePersona();
                observablePersona.PaneName = template.PaneName;
                if (template.PaneName != null)
                    PaneInterCommunication.Register(observablePersona, listensToPaneWithName, this);
            }

            foreach (FunctionTemplate function in template.AvailableFunctionItemsForPane)
                function.CommandReference = registeredCommand(function.CommandReference);
            foreach (DisplayMemberItem item in template.AvailableDisplayInformationItems)
                item.CommandCalledOnPropertyValueChanged = registeredCommand(item.CommandCalledOnPropertyValueChanged);
            prepareRubriks(template.RubrikList);

            InitializeComponent();

            ((DynamicBindingConverter)Resources["rowValuesConverter"]).DisplayItemList = template.AvailableDisplayInformationItems;
            ((DynamicBindingConverter)Resources["detailValuesConverter"]).DisplayItemList = template.DetailViewDisplayItems;
            foreach (DisplayMemberItem item in template.AvailableDisplayInformationItems)
            {
                if (item.Visible == Visibility.Visible)
                {
                    GridViewColumn column = new GridViewColumn();
                    column.Header = item.Caption;
                    column.DisplayMemberBinding = new Binding(item.Name);
                    spreadSheetColumns.Columns.Add(column);
                }
            }
            viewTabs.SelectedIndex = (int)template.DefaultView;
            rubrikTabs.ItemsSource = template.RubrikList;
            if (rubrikTabs.Items.Count > 0)
                rubrikTabs.SelectedIndex = 0;

            PaneInterCommunication.Register(this);
            Closed += paneClosed;
        }

        /// <summary>
        /// Filters the rows of mainViewControl, and with them every view showing the same rows, to
        /// those in which the value of a display item contains FilterString, whatever the case. An
        /// empty filter shows all rows.
        /// </summary>
        public void refreshFilter()
        {
            if (mainViewControl.ItemsSource != null)
                CollectionViewSource.GetDefaultView(mainViewControl.ItemsSource).Filter = rowPassesFilter;
        }

        private bool rowPassesFilter(object row)
        {
            if (String.IsNullOrEmpty(filterString))
                return true;
            foreach (DisplayMemberItem item in sourceTemplate.AvailableDisplayInformationItems)
            {
                object value = rowValue(row, item.Name);
                if (value != null && value.ToString().IndexOf(filterString, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        private static object rowValue(object row, string propertyName)
        {
            PropertyInfo property = row.GetType().GetProperty(propertyName);
            return property != null ? property.GetValue(row, null) : null;
        }

        /// <summary>
        /// A command read from a template file is a new RoutedUICommand that keeps only its Text, so
        /// no binding of the main window handles it: it is swapped for the registered command of that
        /// text.
        /// </summary>
        private static RoutedUICommand registeredCommand(RoutedUICommand command)
        {
            if (command != null)
            {
                foreach (RoutedUICommand registered in CommandLibrary.CommandBindingDictionary.Keys)
                {
                    if (registered.Text == command.Text)
                        return registered;
                }
            }
            return command;
        }

        private static void prepareRubriks(List<Rubrik> rubriks)
        {
            if (rubriks != null)
            {
                foreach (Rubrik rubrik in rubriks)
                {
                    rubrik.addChildren();
                    prepareRubriks(rubrik.SubRubrikList);
                }
            }
        }

        /// <summary>
        /// The children of the chosen rubrik become the rows of every view.
        /// </summary>
        private void rubrikSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Rubrik rubrik = rubrikTabs.SelectedItem as Rubrik;
            if (rowView != null)
                rowView.CurrentChanged -= currentRowChanged;
            rowView = null;
            viewTabs.DataContext = null;
            if (rubrik != null)
            {
                rowView = CollectionViewSource.GetDefaultView(rubrik.Children);
                rowView.CurrentChanged += currentRowChanged;
                viewTabs.DataContext = rubrik.Children;
            }
            refreshFilter();
            currentRowChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Publishes the name of the current row to the panes listening to this one and shows the
        /// row's detail values.
        /// </summary>
        private void currentRowChanged(object sender, EventArgs e)
        {
            object row = rowView != null ? rowView.CurrentItem : null;
            observablePersona.TestString = row != null ? Convert.ToString(rowValue(row, "Name")) : null;
            detailValues.ItemsSource = row != null ? (IEnumerable)((DynamicBindingConverter)Resources["detailValuesConverter"]).Convert(row, typeof(IEnumerable), null, CultureInfo.CurrentCulture) : null;
        }

        private void displayButtonClick(object sender, RoutedEventArgs e)
        {
            if (rowView != null)
                rowView.MoveCurrentTo(((Button)sender).DataContext);
        }

        private void pageUpClick(object sender, RoutedEventArgs e)
        {
            ScrollViewer viewer = findScrollViewer(viewTabs.SelectedContent as DependencyObject);
            if (viewer != null)
                viewer.PageUp();
        }

        private void pageDownClick(object sender, RoutedEventArgs e)
        {
            ScrollViewer viewer = findScrollViewer(viewTabs.SelectedContent as DependencyObject);
            if (viewer != null)
                viewer.PageDown();
        }

        private static ScrollViewer findScrollViewer(DependencyObject element)
        {
            if (element == null || element is ScrollViewer)
                return element as ScrollViewer;
            for (int child = 0; child < VisualTreeHelper.GetChildrenCount(element); child++)
            {
                ScrollViewer viewer = findScrollViewer(VisualTreeHelper.GetChild(element, child));
                if (viewer != null)
                    return viewer;
            }
            return null;
        }

        private void paneClosed(object sender, EventArgs e)
        {
            if (rowView != null)
                rowView.CurrentChanged -= currentRowChanged;
            PaneInterCommunication.DeRegister(this);
        }
    }
}
