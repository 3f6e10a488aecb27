/*
 * Keeps a static registry of open panes and connects them by pane name. Register records a pane in
 * Guid-keyed maps, lets every pane that is still waiting try to pick up the public persona of the
 * pane it listens to, then makes panes with the same name share one set of view controls.
 * DeRegister undoes the shared-view link and drops the pane's Guid-keyed entries. The two must be
 * called in pairs for the same pane, because the maps are static and live for the whole process.
 * The file also holds a small key/value holder, a test validation rule and a pass-through binding
 * converter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Data;
using System.Globalization;
using System.Windows;
using Weltezo.UI.Controls;
using Weltezo.Branolia.Titan;


namespace Weltezo.UI.GUI
{
    /// <summary>
    /// Holds parallel lists of property names and values plus name/value pairs, with a display name
    /// and display member for showing them.
    /// </summary>
    public class StringPropertyKeyValue
    {
        private List<string> propertyName;
        public List<string> PropertyName
        {
            get { return propertyName; }
            set { propertyName = value; }
        }

        private List<string> propertyValue;
         public List<string> PropertyValue
        {
            get { return propertyValue; }
            set { propertyValue = value; }
        }

        private List <StringValuePair> propertyStringValuePair;
        public List<StringValuePair> PropertyStringValuePair
        {
            get { return propertyStringValuePair; }
            set { propertyStringValuePair = value; }
        }

	    private string displayName;
        public string DisplayName
        {
            get { return displayName; }
            set { displayName = value; }
        }

        /// <summary>
        /// All three lists start empty here, so they are null only if a caller assigns null through
        /// a setter; DisplayMember is not set and starts null.
        /// </summary>
        public StringPropertyKeyValue()
        {
            propertyValue = new List<string>();
            propertyName = new List<string>();
            propertyStringValuePair = new List<StringValuePair>();

        }

        private DisplayMemberItem displayMember;
        public DisplayMemberItem DisplayMember
        {
            get { return displayMember; }
            set { displayMember = value; }
        }
    }

    /// <summary>
    /// All maps below are created once in the static constructor and shared by every pane in the
    /// process, so nothing here is per-window state.
    /// </summary>
    public static class PaneInterCommunication
    {
        /// <summary>
        /// Pane Guid to template name; panes whose template has no name are left out of this map,
        /// so the name-based matching never sees them.
        /// </summary>
        private static Dictionary<Guid, string> paneIdNameDictionary;
        private static Dictionary<Guid, GUIPane> paneIdPaneDictionary;
        /// <summary>
        /// Pane Guid to the persona of the pane it listens to, filled only once that persona has
        /// been found.
        /// </summary>
        private static Dictionary<Guid, ObservablePanePersona> paneIdDependentPersonaDictionary;
        /// <summary>
        /// Pane Guid to the persona the pane itself exposes to listeners.
        /// </summary>
        private static Dictionary<Guid, ObservablePanePersona> paneIdPublicPersonaDictionary;

        /// <summary>
        /// Template name to the name it listens to; only the first pane registered with a given
        /// name sets the entry.
        /// </summary>
        private static Dictionary<string, string> paneDependencyDictionary;
        /// <summary>
        /// Pane Guid to the name that this one pane listens to; DistributeDependentPersonas checks
        /// this before the name-keyed map above.
        /// </summary>
        private static Dictionary<Guid, string> pandDependencyExceptionDictionary;
        private static Dictionary<Guid, Guid> paneDependencySpeficDictionary;

	    private static Dictionary<string, CollectionViewSource> paneNameSharedCVS;
	    /// <summary>
	    /// Template name to the controls that every open instance with that name uses, present only
	    /// while two or more such instances exist.
	    /// </summary>
	    private static Dictionary<string, ListBox> paneNameSharedListBox;
        private static Dictionary<string, ListView> paneNameSharedListView;
        
        private static Dictionary<string, TextBox> paneNameSharedTestTextBox;
	    /// <summary>
	    /// Guids of panes that asked for a partner and have not yet received the partner's persona.
	    /// </summary>
	    private static List<Guid> singlePaneList;
	    private static List<GUIPane> activePaneList;

        private static ObservablePanePersona testPersona;
        private static ObservablePanePersona testTargetPersonaOne;
        private static ObservablePanePersona testTargetPersonaTwo;

        private static Dictionary<string, ObservablePanePersona> observablePanePersonaDictionary;




        /// <summary>
        /// Stores the persona under its PaneName; Dictionary.Add throws if a persona with that name
        /// is already stored. The other two arguments are not read.
        /// </summary>
        public static void Register(ObservablePanePersona observablePersona, string dependendToPaneName, GUIPane pane)
        {
            observablePanePersonaDictionary.Add(observablePersona.PaneName, observablePersona);
            

            
        }

        /// <summary>
        /// The pane always goes into activePaneList, but only a pane with a template gets the
        /// Guid-keyed entries that the other methods look up.
        /// </summary>
        public static void Register(GUIPane pane)
        {
            activePaneList.Add(pane);
            bool partnerWish = false;
            if (pane.paneTemplate != null)
            {
                paneIdPaneDictionary.Add(pane.Guid, pane);
                if (pane.paneTemplate.PaneName != null)
                    paneIdNameDictionary.Add(pane.Guid, pane.paneTemplate.PaneName); 

                paneIdPublicPersonaDictionary.Add(pane.Guid, pane.ObservablePersona);
                
                // A pane counts as wanting a partner only when it names a pane to listen to and
                // has a name of its own.
                if (pane.ListensToPaneWithName != null && pane.paneTemplate.PaneName != null)
                {
                    if (!paneDependencyDictionary.ContainsKey(pane.paneTemplate.PaneName))
                        paneDependencyDictionary.Add(pane.paneTemplate.PaneName, pane.ListensToPaneWithName);

                    pandDependencyExceptionDictionary.Add(pane.Guid, pane.ListensToPaneWithName);
    	            partnerWish = true;
                }
		    }
		
            // The order matters: first this and any earlier waiting panes may pick up their
            // personas, then the same-name panes are joined to shared controls.
            DistributeDependentPersonas(pane.Guid, partnerWish);
            LookForMultipleInstances(pane.Guid);
        }

        /// <summary>
        /// Finds every registered pane with the same name as paneId, the pane itself included. With
        /// more than one, each of the ListBox, ListView and TextBox is taken from the shared map if
        /// present, otherwise from this pane and stored as shared. Then every same-name pane is
        /// flagged and pointed at those controls. Example: X registers alone, count 1, nothing
        /// happens; Y with the same name registers, count 2, Y's controls become shared and X's are
        /// replaced by them; a later Z also receives Y's controls.
        /// </summary>
        public static void LookForMultipleInstances(Guid paneId)
        {
            if (paneIdNameDictionary.ContainsKey(paneId))
            {
                string paneName;    
                paneIdNameDictionary.TryGetValue(paneId, out paneName);

                List<Guid> multiplePartner = new List<Guid>();

                foreach (KeyValuePair<Guid, string> item in paneIdNameDictionary)
                {
                    if (item.Value == paneName)
                    {
                        multiplePartner.Add(item.Key);
                    }
                }
                if (multiplePartner.Count > 1)
                {
                    ListBox tempListBox = null;
                    ListView tempListView = null;

                   

                  

                    if (paneNameSharedListBox.ContainsKey(paneName))
                        paneNameSharedListBox.TryGetValue(paneName, out tempListBox);
                    else
                    {
                        GUIPane pane = null;
                        if (paneIdPaneDictionary.ContainsKey(paneId))
                            paneIdPaneDictionary.TryGetValue(paneId, out pane);
                        if (pane != null)
                        {
                            tempListBox = pane.mainViewControl;
                            paneNameSharedListBox.Add(paneName, tempListBox);


                        }
                    }
                    if (paneNameSharedListView.ContainsKey(paneName))
                        paneNameSharedListView.TryGetValue(paneName, out tempListView);
                    else
                    {
                        GUIPane pane = null;
                        if (paneIdPaneDictionary.ContainsKey(paneId))
                            paneIdPaneDictionary.TryGetValue(paneId, out pane);
                        if (pane != null)
                        {
                            tempListView = pane.spreadSheetView;
                            paneNameSharedListView.Add(paneName, tempListView);

                        }
                    }
                    TextBox tempTextBox = null;
                    if(paneNameSharedTestTextBox.ContainsKey(paneName))
                         paneNameSharedTestTextBox.TryGetValue(paneName, out tempTextBox);
                    else
                    {
                       GUIPane pane = null;
                       if(paneIdPaneDictionary.ContainsKey(paneId))
                            paneIdPaneDictionary.TryGetValue(paneId, out pane);
                       if (pane != null)
                       {
                           tempTextBox = pane.syncTestItem;
                           paneNameSharedTestTextBox.Add(paneName, tempTextBox);

                       }
                    }
                        


                    foreach (Guid paneToActivate in multiplePartner)
                    {
                        
                        if (paneIdPaneDictionary.ContainsKey(paneToActivate))
                        {
                            GUIPane pane;
                            paneIdPaneDictionary.TryGetValue(paneToActivate, out pane);
                            if (pane != null)
                            {
                                pane.IsMultipleInstance = true;

                                // A null shared control is not assigned, so that pane keeps its
                                // own control.
                                if (tempListBox != null)
                                {
                                    pane.mainViewControl = tempListBox; 
                                }
                                if (tempListView != null)
                                {
                                    pane.spreadSheetView = tempListView;
                                }
                                if (tempTextBox != null)
                                {
                                    pane.syncTestItem = tempTextBox;
                                }
                            }
                        }
                    }

                    
                }
            }
        }

        /// <summary>
        /// Returns testTargetPersonaOne whatever name is passed.
        /// </summary>
        public static ObservablePanePersona GetTargetPersona(string targetName)
        {
            return testTargetPersonaOne;
        }

        public static void PaneHasClosedEvent(Guid paneId)
        {

        }

        /// <summary>
        /// Reverses Register for one pane; DeRegister must run before the pane's Guid is reused or
        /// registered again, since the maps are filled with Add.
        /// </summary>
        public static void DeRegister(GUIPane pane)
        {
            Guid paneId;
            paneId = pane.Guid;

            if (paneIdNameDictionary.ContainsKey(paneId))
            {
                List<Guid> multiplePartner = new List<Guid>();
                string paneName;
                paneIdNameDictionary.TryGetValue(paneId, out paneName);

                foreach (KeyValuePair<Guid, string> item in paneIdNameDictionary)
                {
                    if (item.Value == paneName)
                    {
                        multiplePartner.Add(item.Key);
                    }
                }
                // Only when exactly two instances share the name, this pane and its one partner,
                // does closing leave a single instance; then both flags are cleared and the shared
                // controls are dropped. With three or more, the remaining panes keep the shared
                // controls and flags.
                if (multiplePartner.Count == 2)
                {
                    foreach (Guid idOfPartner in multiplePartner)
                    {
                        if (idOfPartner != paneId)
                        {
                            if (paneIdPaneDictionary.ContainsKey(idOfPartner))
                            {
                                GUIPane partnerPane;
                                paneIdPaneDictionary.TryGetValue(idOfPartner, out partnerPane);
                                if (partnerPane != null)
                                {
                                    partnerPane.IsMultipleInstance = false;
                                }
                            }
                        }
                    }
		            pane.IsMultipleInstance = false;

                    if (paneNameSharedTestTextBox.ContainsKey(paneName))
                    {
                        paneNameSharedTestTextBox.Remove(paneName);
                    }
                    if (paneNameSharedListBox.ContainsKey(paneName))
                    {
                        paneNameSharedListBox.Remove(paneName);
                    }
                    if (paneNameSharedListView.ContainsKey(paneName))
                    {
                        paneNameSharedListView.Remove(paneName);
                    }
                }
            }

                

            // Only the Guid-keyed maps are cleared; activePaneList, singlePaneList and the
            // name-keyed dependency map keep their entries.
            if (paneIdDependentPersonaDictionary.ContainsKey(paneId))
            {
                paneIdDependentPersonaDictionary.Remove(paneId);
            }
            if (paneIdPaneDictionary.ContainsKey(paneId))
            {
                paneIdPaneDictionary.Remove(paneId);
            }
            if (paneIdNameDictionary.ContainsKey(paneId))
            {
                paneIdNameDictionary.Remove(paneId);
            }
            if (paneIdPublicPersonaDictionary.ContainsKey(paneId))
            {
                paneIdPublicPersonaDictionary.Remove(paneId);
            }
            if (paneDependencySpeficDictionary.ContainsKey(paneId))
            {
                paneDependencySpeficDictionary.Remove(paneId);
            }
            if (pandDependencyExceptionDictionary.ContainsKey(paneId))
            {
                pandDependencyExceptionDictionary.Remove(paneId);
            }

        }

        private static void multiplePartnerFoundWhatToIDo(List<Guid> multiplePartner)
        {
        }

        /// <summary>
        /// Called on each registration, so a pane that registered before its target is retried
        /// whenever any later pane registers. It resolves the target name from the per-pane map
        /// first, then from the name-keyed map.
        /// </summary>
        public static void DistributeDependentPersonas(Guid paneId, bool partnerWish)
        {
            // A Guid is queued only once, and only when the caller asked for a partner; the loop
            // below still runs for panes queued earlier.
            if(!(singlePaneList.IndexOf(paneId) >= 0) && partnerWish)
                singlePaneList.Add(paneId);
            if (singlePaneList.Count > 0)
            {
                for (int runner = 0; runner < singlePaneList.Count; runner++)
                {
                    Guid paneIdToProcess = singlePaneList[runner];

                    
                    string targetPaneName = "";
                    if (pandDependencyExceptionDictionary.ContainsKey(paneIdToProcess))
                        pandDependencyExceptionDictionary.TryGetValue(paneIdToProcess, out targetPaneName);
                    else
                    {
                        if (paneIdNameDictionary.ContainsKey(paneIdToProcess))
                        {
                            string tempPaneName;
                            paneIdNameDictionary.TryGetValue(paneIdToProcess, out tempPaneName);
                            if (paneDependencyDictionary.ContainsKey(tempPaneName))
                                paneDependencyDictionary.TryGetValue(tempPaneName, out targetPaneName);
                        }
                    }
                    if (targetPaneName != "")
                    {
                        // If several panes have the target name, paneIdTarget ends as the last one
                        // enumerated, and that pane's persona is used.
                        if (paneIdNameDictionary.ContainsValue(targetPaneName))
                        {
                            Guid paneIdTarget = Guid.Empty;
                            List<Guid> multiplePartner = new List<Guid>();
                            foreach (KeyValuePair<Guid, string> item in paneIdNameDictionary)
                            {
                                if (item.Value == targetPaneName)
                                {
                                    paneIdTarget = item.Key;
                                    multiplePartner.Add(item.Key);
                                }
                            }
                            if (multiplePartner.Count > 1)
                            {
                                multiplePartnerFoundWhatToIDo(multiplePartner);
                            }
                            if (paneIdTarget != Guid.Empty)
                            {
                                if (paneIdPublicPersonaDictionary.ContainsKey(paneIdTarget))
                                {

                                    ObservablePanePersona dependentPersona = null;

                                    paneIdPublicPersonaDictionary.TryGetValue(paneIdTarget, out dependentPersona);

                                    // A null public persona leaves the pane queued so a later
                                    // registration can retry it.
                                    if (dependentPersona != null)
                                    {
                                        // Dictionary.Add throws if this pane already has a
                                        // dependent persona recorded.
                                        paneIdDependentPersonaDictionary.Add(paneIdToProcess, dependentPersona);
                                        singlePaneList.Remove(paneIdToProcess);
                                        // Removing the current entry shifts the next one into this
                                        // index; stepping back makes the loop's increment land on
                                        // it. Example: list [A, B], A resolves at runner 0, list
                                        // becomes [B], runner goes to -1 then 0, and B is
                                        // processed.
                                        runner--;
                                        if (paneIdPaneDictionary.ContainsKey(paneIdToProcess))
                                        {
                                            GUIPane tempPane = null;
                                            paneIdPaneDictionary.TryGetValue(paneIdToProcess, out tempPane);
                                            if (tempPane != null)
                                            {
                                                tempPane.DependendOnPersona = dependentPersona;
                                            }
                                        }
                                    }
                                }
                            }
                           
                        }
                    }               
                }
            }
                
        }

        public static ObservablePanePersona TestPersona
        {
            get { return testPersona; }
            set { testPersona = value; }
        }

        public static ObservablePanePersona TestTargetPersonaOne
        {
            get { return testTargetPersonaOne; }
            set { testTargetPersonaOne = value; }
        }

        public static ObservablePanePersona TestTargetPersonaTwo
        {
            get { return testTargetPersonaTwo; }
            set { testTargetPersonaTwo = value; }
        }

        /// <summary>
        /// Creates every collection before any static member is used; the two target personas get
        /// distinct TestString values so they can be told apart.
        /// </summary>
        static PaneInterCommunication()
        {
            testPersona = new ObservablePanePersona();
            testTargetPersonaOne = new ObservablePanePersona();
            testTargetPersonaOne.TestString = "test one";
            testTargetPersonaTwo = new ObservablePanePersona();
            testTargetPersonaTwo.TestString = "test two";
            activePaneList = new List<GUIPane>();
            paneIdNameDictionary = new Dictionary<Guid, string>();
            paneIdPaneDictionary = new Dictionary<Guid, GUIPane>();
            paneIdPublicPersonaDictionary = new Dictionary<Guid, ObservablePanePersona>();
            paneIdDependentPersonaDictionary = new Dictionary<Guid, ObservablePanePersona>();
            paneDependencyDictionary = new Dictionary<string, string>();
            paneDependencySpeficDictionary = new Dictionary<Guid, Guid>();
            pandDependencyExceptionDictionary = new Dictionary<Guid, string>();
            paneNameSharedCVS = new Dictionary<string, CollectionViewSource>();
            paneNameSharedListBox = new Dictionary<string, ListBox>();
            paneNameSharedListView = new Dictionary<string, ListView>();
            paneNameSharedTestTextBox = new Dictionary<string, TextBox>();
            singlePaneList = new List<Guid>();
            observablePanePersonaDictionary = new Dictionary<string, ObservablePanePersona>();
        }

        /// <summary>
        /// Every caller gets the same persona object, whose PaneName is overwritten by the latest
        /// call.
        /// </summary>
        public static ObservablePanePersona GetPersona(string paneName)
        {
            testPersona.PaneName = paneName;
            return testPersona;
        }

    

        public static Dictionary<string, ObservablePanePersona> ObservablePanePersonaDictionary
        {
            get { return observablePanePersonaDictionary; }
            set { observablePanePersonaDictionary = value; }
        }


    }

    /// <summary>
    /// Fails validation when the text contains the substring "error" anywhere; non-string values
    /// always pass.
    /// </summary>
    class UserInputValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            string str = value as string;
            if (str != null)
            {
                if (str.LastIndexOf("error") > -1)
                    return new ValidationResult(false, "error entered ---- test validation rule");
            }
            return ValidationResult.ValidResult;
        }
    }

    /// <summary>
    /// Returns the bound value unchanged in one-way bindings.
    /// </summary>
    class StringListConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (parameter != null && value != null)
            {
                string temp = value.ToString();

                PaneTemplate template = parameter as PaneTemplate;

                if (temp != null && temp != "")
                {
                }
            }
		    return value;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Writing back through this converter always throws, so it must only be used in
            // one-way bindings.
            throw new NotImplementedException("not intended to be send anything back");
        }
    }




}
