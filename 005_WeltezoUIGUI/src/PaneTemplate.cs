using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml.Serialization;
using System.Windows.Controls;

namespace Weltezo.UI.GUI
{
    /// <summary>
    /// Pane definition read with XmlSerializer from the pane directory. Public read/write
    /// properties map to XML elements unless marked XmlIgnore.
    /// </summary>
    [XmlRoot("PaneTemplate")]
    public class PaneTemplate
    {
        private bool isDynamic = false;
        private bool isSync = false;
        private string listensToPaneType;

        private Visibility listView;
        private Visibility graphicView;
        private Visibility controlView;
        private Visibility representativeButtonView;
        private Visibility functionButton;
        private Visibility pageUp;
        private Visibility pageDown;
        private Visibility isDynamicButton;
        private Visibility isSyncButton;
        private Visibility tabs;
        private ViewType defaultView;

        private string paneName;
        private string paneCaption;
        private string paneDescription;
        private List<Rubrik> rubrikList;
        private List<DisplayMemberItem> availableDisplayInformationItems;
        private List<DisplayMemberItem> detailViewDisplayItems;
        private List<DisplayMemberItem> contextSensitveButtonList;
        /// <summary>
        /// A public field, so XmlSerializer serializes it too. It is separate from the private
        /// field of the same name above.
        /// </summary>
        public List<DisplayMemberItem> ContextSensitveButtonList;
        private List<FunctionTemplate> availableFunctionItmesForPane;

        /// <summary>
        /// basically a combination of the pane name and the open pane commands possible.
        /// binds a command that opens a pane on a specific dock site.
        /// </summary>
        private List<PaneOpenMenuDockOptions> paneOpenDockOptions;
        private PaneTemplate paneReference;

        /// <summary>
        /// the outlined name of the information / element / class that gets referenced in the underlying system
        /// </summary>
        private string informationCategoryName;

        /// <summary>
        /// alle zur information kategory - name vorhandenen Eigenschaften eines Objektes. 
        /// </summary>
        private List<String> displayInformationItems;

        /// <summary>
        /// currently displayed item collection. 
        /// </summary>
        private List<string> currentlyDisplayedInformationItems;

        /// <summary>
        /// default set of informationitems.
        /// </summary>
        private List<string> defaultDisplayInformationItems;

        /// <summary>
        /// displays all available functions. when the graphic mode gets enabled there are 
        /// ways to change the function values by dragging a participant over a button.
        /// </summary>
        private List<string> displayFunctionItems;

        /// <summary>
        /// displays all available function items depending on the the frist two types of 
        /// objects, e. g. using groups and no channels is not supported.
        /// </summary>
        private List<string> currentlyAvailableFunctionItems;
        private List<string> defaultFunctionItems;

        private DisplayMemberItem displayMemberItem;

        /// <summary>
        /// the pane name that is the parent and on whose content this pane depends.
        /// e. g. the current lighting state can be changed only when there is objects to
        /// control, so e =g. lptPersonaAvailableLightingStates is considered to be always 
        /// to be depending on the 'lptPersonaObject' so that we would write in this case:
        /// 
        /// lptPersonaAvailableLightingStates.dependentOnPropertyName = "lptPersonaObject: Object". <- looks like a field, but its not! just as an example
        /// </summary>
        private string dependentOnPropertyNameDependentPersona;

        /// <summary>
        /// in regular cases not known and thus not set. in some special cases the child class
        /// may behave in a different way. this can be found here, by parsing a special character  and 
        /// resolving to the corrosponding object.
        /// </summary>
        private string propertyReferenceNameWithin;

        #region Properties
        public bool IsDynamic
        {
            get { return isDynamic; }
            set { isDynamic = value; }
        }
        public bool IsSync
        {
            get { return isSync; }
            set { isSync = value; }
        }

        public string ListensToPaneType
        {
            get { return listensToPaneType; }
            set { listensToPaneType = value; }
        }
        public string PaneName
        {
        get{return paneName;}
        set{paneName = value;}
        }
        public string PaneCaption
        {
        get{return paneCaption;}
        set{paneCaption = value;}
        }
        public string PaneDescription
        {
            get{return paneDescription;}
            set{paneDescription = value;}
        }
        public List<Rubrik> RubrikList
        {
            get { return rubrikList; }
            set { rubrikList = value; }
        }

        public List<DisplayMemberItem> AvailableDisplayInformationItems
        {
            get { return availableDisplayInformationItems; }
            set { availableDisplayInformationItems = value; }
        }
        public List<DisplayMemberItem> DetailViewDisplayItems 
        {
            get { return detailViewDisplayItems; }
            set { detailViewDisplayItems = value; }
        }
        public List<FunctionTemplate> AvailableFunctionItemsForPane
        {
            get { return availableFunctionItmesForPane; }
            set { availableFunctionItmesForPane = value; }
        }

        /// <summary>
        /// the dock information becomes visible to the controlling binding element or the 
        /// command. this way the command can be checked to incooperate the right reference
        /// to the docking behaviour.
        /// </summary>
        [XmlIgnore]
        public List<PaneOpenMenuDockOptions> PaneOpenDockOptions
        {
            get { return paneOpenDockOptions; }
            set { paneOpenDockOptions = value; }
        }

        /// <summary>
        /// the pane reference is needet always when there is a item with the same name in the whole set. as far 
        /// as i can tell it is always needet, when the same target 'model' needs to be accessed twice!
        /// e. g. 'PersonaObject' in the group section is the same as 'PersonaObject' in the second channel section
        /// </summary>
        public PaneTemplate PaneReference
        {
            get { return paneReference; }
            set { paneReference = value; }
        }

        /// <summary>
        /// this is the category of the object the information displays. this maps to actual classes in the underlying
        /// system. as this host dosnt instanciate any of these classes, this is just a string, and requires resolving
        /// in the coresponding object and pane. this is so that calling methodes that got generated for this pane can be 
        /// acessed.
        /// </summary>
        public string InformationCategoryName
        {
            get { return informationCategoryName; }
            set { informationCategoryName = value; }
        }

        /// <summary>
        /// gets all available informationcategorys and its feasable properties.
        /// this is needet for wildcard resolving (for drag-drop purposes) maybe obsolute.
        /// </summary>
        public List<string> DisplayInformationItems
        {
            get { return displayInformationItems; }
            set { displayInformationItems = value; }
        }
        /// <summary>
        /// all currently available informationsob/ informationsattribut
        /// </summary>
        public List<string> CurrentlyDisplayedInformationItems
        {
            get { return currentlyDisplayedInformationItems; }
            set { currentlyDisplayedInformationItems = value; }
        }

        /// <summary>
        /// a collection of default information items chosen by the designer for each individual
        /// DisplayInformationItem set. when views change the individual sets get compared extended
        /// or cut to fit up.
        /// but it shall be always checked if there is enough space to fit all items into the current
        /// viewing order, and when not then it shall be diminised or there shall be some arrows.
        /// </summary>
        public List<string> DefaultDisplayInformationItems
        {
            get { return defaultDisplayInformationItems; }
            set { defaultDisplayInformationItems = value; }
        }

        /// <summary>
        /// temporarely used member in the persona template view grid
        /// </summary>
        public DisplayMemberItem DisplayTestMember
        {
            get { return displayMemberItem; }
            set { displayMemberItem = value; }
        }

        public List<string> DisplayFunctionNames
        {
            get { return displayFunctionItems; }
            set { displayFunctionItems = value; }
        }

        /// <summary>
        /// List of functions from the currently selected persona.
        /// (Updates when thepersona is changed!)
        /// </summary>
        public List<string> CurrentlyAvailableFunctionItems
        {
            get { return currentlyAvailableFunctionItems; }
            set { currentlyAvailableFunctionItems = value; }
        }

        /// <summary>
        /// List of standart functions to display in the rersentative function button grid
        /// This List is for the persona type.
        /// </summary>
        public List<string> DefaultFunctionItems
        {
            get { return defaultFunctionItems; }
            set { defaultFunctionItems = value; }
        }

        public Visibility ListView
        {
            get { return listView; }
            set { listView = value; }
        }

        public Visibility GraphicView
        {
            get { return graphicView; }
            set { graphicView = value; }
        }

        public Visibility ControlView
        {
            get { return controlView; }
            set { controlView = value; }
        }

        public Visibility RepresentationButtonView
        {
            get { return representativeButtonView; }
            set { representativeButtonView = value; }

        }
        public Visibility FunctionButtonView
        {
            get { return functionButton; }
            set { functionButton = value; }
        }

        public Visibility PageUp
        {
            get { return pageUp; }
            set { pageUp = value; }
        }

        public Visibility PageDown
        {
            get { return pageDown; }
            set { pageDown = value; }
        }
        public Visibility IsDynamicButton
        {
            get { return isDynamicButton; }
            set { isDynamicButton = value; }
        }

        public Visibility IsSyncButton
        {
            get { return isSyncButton; }
            set { isSyncButton = value; }
        }

        /// <summary>
        /// contains the information if the pane in question has the possibility to switch its tabs.
        /// optometry tabs: list, persona, groups, masters, functions
        /// groups tab: list, multipatch, color, dimmer, position, beam, colormacro, gobo, prism
        /// points tab: list,
        /// functions tab; list,
        /// see the Tabs in the render panel
        /// </summary>
        public Visibility Tabs
        {
            get { return tabs; }
            set { tabs = value; }
        }

        /// <summary>
        /// the default initial view at which the pane is first shown.
        /// </summary>
        public ViewType DefaultView
        {
            get { return defaultView; }
            set { defaultView = value; }
        }

        public string DependentOnPropertyNameDependentPersona
        {
            get { return dependentOnPropertyNameDependentPersona; }
            set { dependentOnPropertyNameDependentPersona = value; }
        }

        public string PropertyReferenceNameWithin
        {
            get { return  propertyReferenceNameWithin; }
            set { propertyReferenceNameWithin = value; }
        }

        #endregion

        public PaneTemplate() {
            // These five defaults are set before XmlSerializer fills in values from the file, so
            // any view the XML leaves out stays Visible. The remaining Visibility fields start at
            // the enum default, which is Visible.
            listView = Visibility.Visible;
            graphicView = Visibility.Visible;
            controlView = Visibility.Visible;
            functionButton = Visibility.Visible;
            representativeButtonView = Visibility.Visible;

            //initialise the paneOpenDockOptions;
            paneOpenDockOptions = new List<PaneOpenMenuDockOptions>();
            PaneOpenMenuDockOptions optionsLeft = new PaneOpenMenuDockOptions();
            PaneOpenMenuDockOptions optionsRight = new PaneOpenMenuDockOptions();
            PaneOpenMenuDockOptions optionsTop = new PaneOpenMenuDockOptions();
            PaneOpenMenuDockOptions optionsBottom = new PaneOpenMenuDockOptions();

            optionsLeft.Name = "paneOpenLeft";
            optionsRight.Name = "paneOpenRight";
            optionsTop.Name = "paneOpenTop";
            optionsBottom.Name = "paneOpenBottom";
            optionsLeft.Caption = "Left";
            optionsRight.Caption = "Right";
            optionsTop.Caption = "Top";
            optionsBottom.Caption = "Bottom";
            // PaneCaption is still null at this point during construction, so these descriptions
            // never include the caption, even after the XML has been loaded.
            optionsLeft.Description = "opens " + PaneCaption + " towards the left";
            optionsRight.Description = "opens " + PaneCaption + " towards the right";
            optionsTop.Description = "opens " + PaneCaption + " towards the top";
            optionsBottom.Description = "opens " + PaneCaption + " towards the bottom";
            // Stub commands taken from CommandLibrary. Haptic.createCommandsInPane later rebinds
            // them by Name to the instances in CommandBindingDictionary.
            optionsLeft.CommandReference = CommandLibrary.OpenPaneLeft;
            optionsRight.CommandReference = CommandLibrary.OpenPaneRight;
            optionsTop.CommandReference = CommandLibrary.OpenPaneTop;
            optionsBottom.CommandReference = CommandLibrary.OpenPaneBottom;
            paneOpenDockOptions.Add(optionsLeft);
            paneOpenDockOptions.Add(optionsRight);
            paneOpenDockOptions.Add(optionsTop);
            paneOpenDockOptions.Add(optionsBottom);



            //changed for overall definition of all items. setAvailable is used later on when the user
            //defines the pane around its own ideas - e. g. changing items on the fly - as opposite to
            //defining it through an xml configuration file.

            displayInformationItems = new List<string>();
            // Lists are created here so that code reading them gets an empty list rather than null
            // when the XML omits them. rubrikList, detailViewDisplayItems and defaultFunctionItems
            // are not created here.
            defaultDisplayInformationItems = new List<string>();
            currentlyDisplayedInformationItems = new List<string>();
            displayFunctionItems = new List<string>();
            currentlyAvailableFunctionItems = new List<string>();

            availableDisplayInformationItems = new List<DisplayMemberItem>();
            availableFunctionItmesForPane = new List<FunctionTemplate>();
        }
        
    }
}
