/*
 * Declares the application's WPF routed UI commands as private static fields and exposes each one
 * through a read-only static property. registerCommands pairs each command with its Executed and
 * CanExecute handlers in a CommandBinding and attaches the binding to the main Haptic window. It
 * also records the bindings in a shared dictionary keyed by command, which stays null until
 * registerCommands runs. Only the Test, Patch Fixture and four pane-opening commands have handlers
 * that do anything; the pane handlers turn a PaneTemplate command parameter into a docked GUIPane
 * on the window's dock site.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows;
namespace Weltezo.UI.GUI
{
    /// <summary>
    /// Static holder for the shared command instances and their handler methods; it keeps no
    /// per-window state apart from the binding dictionary, so every window bound through
    /// registerCommands shares the same command objects.
    /// </summary>
    public static class CommandLibrary
    {
        #region RoutedCommand
        //all routed commands that is need to be handled in the GUI should be declared here for the sake of structure. Creating commands in other classes is also allowed
        static RoutedUICommand TestCommand = new RoutedUICommand("Test", "Test", typeof(CommandLibrary));

        /// <summary>
        /// Each RoutedUICommand takes its display Text first, then its Name, then CommandLibrary as
        /// owner type; the fields are created once when the type initialises and are never
        /// reassigned.
        /// </summary>
        static RoutedUICommand OpenPaneLeftCommand = new RoutedUICommand("OpenPaneLeft", "OpenPaneLeft", typeof(CommandLibrary));
        static RoutedUICommand OpenPaneRightCommand = new RoutedUICommand("OpenPaneRight", "OpenPaneRight", typeof(CommandLibrary));
        static RoutedUICommand OpenPaneTopCommand = new RoutedUICommand("OpenPaneTop", "OpenPaneTop", typeof(CommandLibrary));
        static RoutedUICommand OpenPaneBottomCommand = new RoutedUICommand("OpenPaneBottom", "OpenPaneBottom", typeof(CommandLibrary));
        /// <summary>
        /// The first argument is the Text that a bound menu item or button can show as its caption;
        /// the second is the Name used to identify the command.
        /// </summary>
        static RoutedUICommand PatchFixtureCommand = new RoutedUICommand("Patch Fixture", "Patch Fixture", typeof(CommandLibrary));
        static RoutedUICommand SetLegendCommand = new RoutedUICommand("Set Legend","Set Legend",typeof(CommandLibrary));
        static RoutedUICommand SetUserNuCommand = new RoutedUICommand("Set User Number","Set User Number",typeof(CommandLibrary));
        /// <summary>
        /// Text and Name are separate strings here, so a change to one does not change the other.
        /// </summary>
        static RoutedUICommand RepatchCommand = new RoutedUICommand("Repatch Fixture", "Reatch Fixture", typeof(CommandLibrary));
        static RoutedUICommand DeleteCommand = new RoutedUICommand("Delete","Delete",typeof(CommandLibrary));
        static RoutedUICommand SetDMXCommand = new RoutedUICommand("Set DMX Address", "Set DMX Address", typeof(CommandLibrary));
        static RoutedUICommand FixtureExchangeCommand = new RoutedUICommand("Fixture Exchange", "Fixture Exchange", typeof(CommandLibrary));
        static RoutedUICommand SetIntensityCommand = new RoutedUICommand("Set Intensity","Set Intensity",typeof(CommandLibrary));
        static RoutedUICommand LocateCommand = new RoutedUICommand("Locate","Locate",typeof(CommandLibrary));
        static RoutedUICommand HiLightCommand = new RoutedUICommand("Hi Light","Hi Light",typeof(CommandLibrary));
        static RoutedUICommand SetAttributeCommand = new RoutedUICommand("Set Attributes","Set Attributes",typeof(CommandLibrary));
        static RoutedUICommand RecordPaletteCommand = new RoutedUICommand("Record Palette", "Record Palette", typeof(CommandLibrary));
        static RoutedUICommand SetModeCommand = new RoutedUICommand("Set Mode", "Set Mode", typeof(CommandLibrary));
        static RoutedUICommand SetTimesCommand = new RoutedUICommand("Set Times", "Set Times", typeof(CommandLibrary));
        /// <summary>
        /// Go, Pause, Reverse and GoTo each get their own command object, so each can be bound and
        /// enabled separately even though their Executed handlers share the same empty shape.
        /// </summary>
        static RoutedUICommand GoCommand = new RoutedUICommand("Go", "Go", typeof(CommandLibrary));
        static RoutedUICommand PauseCommand = new RoutedUICommand("Pause", "Pause", typeof(CommandLibrary));
        static RoutedUICommand ReverseCommand = new RoutedUICommand("Reverse", "Reverse", typeof(CommandLibrary));
        static RoutedUICommand GoToCommand = new RoutedUICommand("Go To", "Go To", typeof(CommandLibrary));
        static RoutedUICommand InsertCueCommand = new RoutedUICommand("Insert Cue", "Insert Cue", typeof(CommandLibrary));
        static RoutedUICommand SetShapeCommand = new RoutedUICommand("Set Shape", "Set Shape", typeof(CommandLibrary));
        static RoutedUICommand SetFixtureOrderCommand = new RoutedUICommand("Set Fixture Order", "Set Fixture Order", typeof(CommandLibrary));
        static RoutedUICommand ParkFixturesCommand = new RoutedUICommand("Park Fixtures", "Park Fixtures", typeof(CommandLibrary));
        static RoutedUICommand InvertChannelCommand = new RoutedUICommand("Invert Channel", "Invert Channel", typeof(CommandLibrary));
        static RoutedUICommand ClearCommand = new RoutedUICommand("Clear", "Clear", typeof(CommandLibrary));
        static RoutedUICommand BlindModeCommand = new RoutedUICommand("Blind Mode", "Blind Mode", typeof(CommandLibrary));
        static RoutedUICommand RecordGroupCommand = new RoutedUICommand("Record Group", "Record Group", typeof(CommandLibrary));
        static RoutedUICommand UpdateCommand = new RoutedUICommand("Update", "Update", typeof(CommandLibrary));
        static RoutedUICommand SelIfCommand = new RoutedUICommand("Sel if", "Sel if", typeof(CommandLibrary));
        static RoutedUICommand UnfoldCommand = new RoutedUICommand("Unfold", "Unfold", typeof(CommandLibrary));

        /// <summary>
        /// These commands, like those above, only reach their handlers after registerCommands has
        /// attached their bindings to the window.
        /// </summary>
        static RoutedUICommand UpdateFixturesCommand = new RoutedUICommand("Update Fixtures", "Update Fixtures", typeof(CommandLibrary));
        static RoutedUICommand RecordCueCommand = new RoutedUICommand("Record Cue", "Record Cue", typeof(CommandLibrary));
        static RoutedUICommand RecordPlaybackCommand = new RoutedUICommand("Record Palyback", "Record Playback", typeof(CommandLibrary));

        /// <summary>
        /// The caption a control shows comes from the first argument and the identifier from the
        /// second; the field and the property name follow neither string exactly.
        /// </summary>
        static RoutedUICommand SetFixtureIntensityCommand = new RoutedUICommand("Set Intensyty", "Set Intensity", typeof(CommandLibrary));
        static RoutedUICommand SetFixturePropertyValueCommand = new RoutedUICommand("Set Attribute Value", "Set Attribute Value", typeof(CommandLibrary));
        static RoutedUICommand AddFixtureToGroupCommand = new RoutedUICommand("Add Fixture To Group", "Add Fixture To Group", typeof(CommandLibrary));
        static RoutedUICommand AddFixtureToShapeCommand = new RoutedUICommand("Add Fixture To Shape", "Add Fixture To Shape", typeof(CommandLibrary));
        static RoutedUICommand LoadShapeCommand = new RoutedUICommand("Load Shape", "Load Shape", typeof(CommandLibrary));
        static RoutedUICommand ConnectPlaybackCommand = new RoutedUICommand("Connect Playback", "Connect Playback", typeof(CommandLibrary));

        #endregion
        #region CommandBindingDictionary
        /// <summary>
        /// Shared lookup from command to binding; it stays null until registerCommands assigns a
        /// new dictionary, so reading it through CommandBindingDictionary before that returns null.
        /// </summary>
        static Dictionary<RoutedUICommand,CommandBinding> commandBindingDictionary;
        #endregion
        #region PublicAccessor

        /// <summary>
        /// use this accessor if you want use a command delcared in this library
        /// </summary>
        /// 

        #region CommandRevers
        public static RoutedUICommand ConnectPlayback
        {
            // Returns the same static instance on every call, so a control that references this
            // property uses the very object that registerCommands binds.
            get { return ConnectPlaybackCommand; }
        }

        /// <summary>
        /// Empty body: once the binding routes execution here, nothing happens and the command has
        /// no effect.
        /// </summary>
        public static void ConnectPlaybackExecuted(object sender, ExecutedRoutedEventArgs e)
        {

        }
        /// <summary>
        /// Sets Handled but never sets CanExecute, which keeps its default of false, so sources
        /// bound to this command report it as disabled and the query stops routing at this binding.
        /// </summary>
        public static void ConnectPlaybackCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Exposes the load-shape command; its binding is added to the window straight after it is
        /// created in registerCommands rather than in the later batch.
        /// </summary>
        public static RoutedUICommand LoadShape
        {
            get { return LoadShapeCommand; }
        }

        public static void LoadShapeExecuted(object sender, ExecutedRoutedEventArgs e)
        {

        }
        /// <summary>
        /// As with the other stubs, leaving CanExecute at false means Execute is never routed to
        /// LoadShapeExecuted through a command source.
        /// </summary>
        public static void LoadShapeCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Exposes the add-fixture-to-shape command; in the dictionary it is stored under
        /// AddFixtureToShapeCommand, the same instance this property returns.
        /// </summary>
        public static RoutedUICommand AddFixtureToShape
        {
            get { return AddFixtureToShapeCommand; }
        }

        public static void AddFixtureToShapeExecuted(object sender, ExecutedRoutedEventArgs e)
        {

        }
        public static void AddFixtureToShapeCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Exposes the record-group command; its binding is created among the output commands in
        /// registerCommands and attached with the later batch.
        /// </summary>
        public static RoutedUICommand RecordGroup
        {
            get { return RecordGroupCommand; }
        }

        public static void RecordGroupExecuted(object sender, ExecutedRoutedEventArgs e)
        {

        }
        public static void RecordGroupCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// The property uses the singular Fixture, while the local binding variable in
        /// registerCommands is named AddFixturesToGroupCommandBinding; both refer to
        /// AddFixtureToGroupCommand.
        /// </summary>
        public static RoutedUICommand AddFixtureToGroup
        {
            get { return AddFixtureToGroupCommand; }
        }

        public static void AddFixtureToGroupExecuted(object sender, ExecutedRoutedEventArgs e)
        {

        }
        public static void AddFixtureToGroupCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// The property name differs from the command's Text, which is "Set Attribute Value"; code
        /// looking up the command should go through this property or the field.
        /// </summary>
        public static RoutedUICommand SetFixturePropertyValue
        {
            get { return SetFixturePropertyValueCommand; }
        }

        public static void SetFixturePropertyValueExecuted(object sender, ExecutedRoutedEventArgs e)
        {

        }
        public static void SetFixturePropertyValueCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Exposes a command separate from SetIntensity; each has its own object, binding and
        /// dictionary entry.
        /// </summary>
        public static RoutedUICommand SetFixtureIntensity
        {
            get { return SetFixtureIntensityCommand; }
        }

        public static void SetFixtureIntensityExecuted(object sender, ExecutedRoutedEventArgs e)
        {

        }
        public static void SetFixtureIntensityCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// registerCommands passes this property, not the field, when it builds the binding; both
        /// give the same instance, so the dictionary key used later matches the binding's command.
        /// </summary>
        public static RoutedUICommand RecordPlayback
        {
            get { return RecordPlaybackCommand; }
        }

        public static void RecordPlaybackExecuted(object sender, ExecutedRoutedEventArgs e)
        {

        }
        public static void RecordPlaybackCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Exposes the record-cue command, bound with the stub handlers below.
        /// </summary>
        public static RoutedUICommand RecordCue
        {
            get { return RecordCueCommand; }
        }

        public static void RecordCueExecuted(object sender, ExecutedRoutedEventArgs e)
        {

        }
        public static void RecordCueCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Exposes the update-fixtures command; the binding variable for it is spelled
        /// UpdatefixturesCommandBinding in registerCommands.
        /// </summary>
        public static RoutedUICommand UpdateFixtures
        {
            get { return UpdateFixturesCommand; }
        }

        public static void UpdateFixturesExecuted(object sender, ExecutedRoutedEventArgs e)
        {

        }
        public static void UpdateFixturesCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Exposes the unfold command, bound with the stub handlers below.
        /// </summary>
        public static RoutedUICommand Unfold
        {
            get { return UnfoldCommand; }
        }

        public static void UnfoldExecuted(object sender, ExecutedRoutedEventArgs e)
        {

        }
        public static void UnfoldCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
        }

        public static RoutedUICommand SelIf
        {
            get { return SelIfCommand; }
        }

        public static void SelIfExecuted(object sender, ExecutedRoutedEventArgs e)
        {

        }
        public static void SelIfCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Exposes Update, a command separate from UpdateFixtures above; each is bound to its own
        /// handlers.
        /// </summary>
        public static RoutedUICommand Update
        {
            get { return UpdateCommand; }
        }

        public static void UpdateExecuted(object sender, ExecutedRoutedEventArgs e)
        {

        }
        public static void UpdateCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Exposes the blind-mode command with the same stub pattern: empty Executed, CanExecute
        /// left false.
        /// </summary>
        public static RoutedUICommand BlindMode
        {
            get { return BlindModeCommand; }
        }

        public static void BlindModeExecuted(object sender, ExecutedRoutedEventArgs e)
        {

        }
        public static void BlindModeCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Exposes Clear; being a separate object from any built-in application command, only this
        /// library's binding handles it.
        /// </summary>
        public static RoutedUICommand Clear
        {
            get { return ClearCommand; }
        }

        public static void ClearExecuted(object sender, ExecutedRoutedEventArgs e)
        {

        }
        public static void ClearCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
        }

        public static RoutedUICommand InvertChannel
        {
            get { return InvertChannelCommand; }
        }

        public static void InvertChannelExecuted(object sender, ExecutedRoutedEventArgs e)
        {

        }
        public static void InvertChannelCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// The property is named ParkFixture in the singular while the field and handler methods
        /// use ParkFixtures.
        /// </summary>
        public static RoutedUICommand ParkFixture
        {
            get { return ParkFixturesCommand; }
        }

        public static void ParkFixturesExecuted(object sender, ExecutedRoutedEventArgs e)
        {

        }
        /// <summary>
        /// The window's binding for ParkFixturesCommand is built with PatchFixtureCanExecute
        /// instead of this method, so that binding reports Park Fixtures as enabled even though its
        /// Executed handler is empty.
        /// </summary>
        public static void ParkFixturesCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Exposes the set-fixture-order command, bound with the stub handlers below.
        /// </summary>
        public static RoutedUICommand SetFixtureOrder
        {
            get { return SetFixtureOrderCommand; }
        }

        public static void SetFixtureOrderExecuted(object sender, ExecutedRoutedEventArgs e)
        {

        }
        public static void SetFixtureOrderCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
        }

        public static RoutedUICommand SetShape
        {
            get { return SetShapeCommand; }
        }

        public static void SetShapeExecuted(object sender, ExecutedRoutedEventArgs e)
        {

        }
        public static void SetShapeCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Exposes the insert-cue command, bound with the stub handlers below.
        /// </summary>
        public static RoutedUICommand InsertCue
        {
            get { return InsertCueCommand; }
        }

        public static void InsertCueExecuted(object sender, ExecutedRoutedEventArgs e)
        {

        }
        public static void InsertCueCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
        }

        public static RoutedUICommand SetMode
        {
            get { return SetModeCommand; }
        }

        public static void SetModeExecuted(object sender, ExecutedRoutedEventArgs e)
        {

        }
        public static void SetModeCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Exposes the go-to command, bound with the stub handlers below.
        /// </summary>
        public static RoutedUICommand GoTo
        {
            get { return GoToCommand; }
        }

        public static void GoToExecuted(object sender, ExecutedRoutedEventArgs e)
        {

        }
        public static void GoToCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
        }

        public static RoutedUICommand Reverse
        {
            get { return ReverseCommand; }
        }

        public static void ReverseExecuted(object sender, ExecutedRoutedEventArgs e)
        {

        }
        public static void ReverseCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
        }

        public static RoutedUICommand Pause
        {
            get { return PauseCommand; }
        }

        public static void PauseExecuted(object sender, ExecutedRoutedEventArgs e)
        {

        }
        public static void PauseCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Exposes the go command; GoExecuted below is empty, so even a forced execution does
        /// nothing.
        /// </summary>
        public static RoutedUICommand Go
        {
            get { return GoCommand; }
        }

        public static void GoExecuted(object sender, ExecutedRoutedEventArgs e)
        {

        }
        public static void GoCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
        }

        public static RoutedUICommand SetTimes
        {
            get { return SetTimesCommand; }
        }

        public static void SetTimesExecuted(object sender, ExecutedRoutedEventArgs e)
        {

        }
        public static void SetTimesCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Exposes the record-palette command; the field is declared among the earlier commands but
        /// bound in the later group of registerCommands.
        /// </summary>
        public static RoutedUICommand RecordPalette
        {
            get { return RecordPaletteCommand; }
        }

        public static void RecordPaletteExecuted(object sender, ExecutedRoutedEventArgs e)
        {

        }
        public static void RecordPaletteCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Exposes the set-attributes command, bound with the stub handlers below.
        /// </summary>
        public static RoutedUICommand SetAttribute
        {
            get { return SetAttributeCommand; }
        }

        public static void SetAttributeExecuted(object sender, ExecutedRoutedEventArgs e)
        {

        }
        public static void SetAttributeCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
        }


        /// <summary>
        /// Exposes the hi-light command, bound with the stub handlers below.
        /// </summary>
        public static RoutedUICommand HiLight
        {
            get { return HiLightCommand; }
        }

        public static void HiLightExecuted(object sender, ExecutedRoutedEventArgs e)
        {

        }
        public static void HiLightCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Exposes Locate; registerCommands builds two separate bindings for LocateCommand and
        /// attaches both to the window.
        /// </summary>
        public static RoutedUICommand Locate
        {
            get { return LocateCommand; }
        }

        /// <summary>
        /// Empty, so executing Locate through either of its bindings does nothing.
        /// </summary>
        public static void LocateExecuted(object sender, ExecutedRoutedEventArgs e)
        {

        }
        public static void LocateCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
        }

        public static RoutedUICommand SetIntensity
        {
            get { return SetIntensityCommand; }
        }

        public static void SetIntensityExecuted(object sender, ExecutedRoutedEventArgs e)
        {

        }
        public static void SetIntensityCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Exposes the fixture-exchange command, bound with the stub handlers below.
        /// </summary>
        public static RoutedUICommand FixtureExchange
        {
            get { return FixtureExchangeCommand; }
        }

        public static void FixtureExchangeExecuted(object sender, ExecutedRoutedEventArgs e)
        {

        }
        public static void FixtureExchangeCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
        }


        /// <summary>
        /// Exposes the set-DMX-address command under a shorter property name than its field.
        /// </summary>
        public static RoutedUICommand SetDMX
        {
            get { return SetDMXCommand; }
        }

        public static void SetDMXExecuted(object sender, ExecutedRoutedEventArgs e)
        {

        }
        public static void SetDMXCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Exposes this library's own Delete command object, which only this library's binding
        /// handles.
        /// </summary>
        public static RoutedUICommand Delete
        {
            get { return DeleteCommand; }
        }

        public static void DeleteExecuted(object sender, ExecutedRoutedEventArgs e)
        {

        }
        public static void DeleteCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
        }



        /// <summary>
        /// Exposes the repatch command, bound with the stub handlers below.
        /// </summary>
        public static RoutedUICommand Repatch
        {
            get { return RepatchCommand; }
        }

        public static void RepatchExecuted(object sender, ExecutedRoutedEventArgs e)
        {

        }
        public static void RepatchCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Exposes the set-user-number command under the shortened name SetUserNu.
        /// </summary>
        public static RoutedUICommand SetUserNu
        {
            get { return SetUserNuCommand; }
        }

        public static void SetUserNuExecuted(object sender, ExecutedRoutedEventArgs e)
        {

        }
        /// <summary>
        /// Like the other stubs, it marks the query handled without setting CanExecute, so the
        /// command stays disabled.
        /// </summary>
        public static void SetUserNuCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {

            e.Handled = true;
        }

        /// <summary>
        /// Exposes the set-legend command, bound with the stub handlers below.
        /// </summary>
        public static RoutedUICommand SetLegend
        {
            get { return SetLegendCommand; }
        }

        public static void SetLegendExecuted(object sender, ExecutedRoutedEventArgs e)
        {

        }
        public static void SetLegendCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Exposes Patch Fixture, whose handlers further down are among the few in this file that
        /// set CanExecute or act on execution.
        /// </summary>
        public static RoutedUICommand PatchFixture
        {
            get { return PatchFixtureCommand; }
        }

        #endregion

        /// <summary>
        /// The four OpenPane properties expose the commands whose handlers create and dock a pane
        /// on the matching side of the window.
        /// </summary>
        public static RoutedUICommand OpenPaneLeft
        {
            get { return OpenPaneLeftCommand; }
        }

        public static RoutedUICommand OpenPaneRight
        {
            get { return OpenPaneRightCommand; }
        }
        public static RoutedUICommand OpenPaneTop
        {
            get { return OpenPaneTopCommand; }
        }

        public static RoutedUICommand OpenPaneBottom
        {
            get { return OpenPaneBottomCommand; }
        }

        /// <summary>
        /// Exposes the Test command, which registerCommands binds to the window directly to the
        /// TestCommand handlers.
        /// </summary>
        public static RoutedUICommand Test
        {
            get { return TestCommand; }
        }

        /// <summary>
        /// Dictonary which allows to lookup the corresponding command binding for a routedUIcommand.
        /// </summary>
        public static Dictionary<RoutedUICommand, CommandBinding> CommandBindingDictionary
        {
            // Returns whatever dictionary is currently stored, which is null before
            // registerCommands runs.
            get
            {
                return commandBindingDictionary;
            }
            // Replaces the shared dictionary for all callers; a later call to registerCommands
            // overwrites it again with a fresh one.
            set
            {
                commandBindingDictionary = value;
            }
        }
        #endregion
        /// <summary>
        /// Reports Patch Fixture as always executable without setting Handled; registerCommands
        /// also uses it for the Park Fixtures binding.
        /// </summary>
        public static void PatchFixtureCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        #region commandActions
        /// <summary>
        /// Shows two modal message boxes, one after the other; the second appears only after the
        /// first is closed.
        /// </summary>
        public static void TestCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            MessageBox.Show("triggered tested for working");
            MessageBox.Show("Test Command is working");
        }

        /// <summary>
        /// Always enabled, so any source bound to Test can run it at any time.
        /// </summary>
        public static void TestCommandCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// The four pane CanExecute handlers always return true; whether a pane actually opens is
        /// decided later by the checks in the Executed handlers.
        /// </summary>
        public static void OpenPaneLeftCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        public static void OpenPaneRightCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }
        public static void OpenPaneTopCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }
        public static void OpenPaneBottomCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Executing Patch Fixture shows only a confirmation message box; sender and parameter are
        /// ignored.
        /// </summary>
        public static void PatchFixtureExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            MessageBox.Show("Patched");
        }

        /// <summary>
        /// Opens a pane docked on the left only if the command parameter is a PaneTemplate and the
        /// handling element is a Haptic window; if either check fails it returns silently, with no
        /// pane and no error.
        /// </summary>
        public static void OpenPaneLeftExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (sender != null && e.Parameter != null)
            {
                // The as-cast yields null for any parameter that is not a PaneTemplate, which the
                // next check filters out.
                PaneTemplate temp = e.Parameter as PaneTemplate;
                if (temp != null)
                {
                    // For a CommandBinding handler, sender is the element whose CommandBindings
                    // holds the binding; registerCommands attaches these bindings to the Haptic
                    // main window, so the cast succeeds when routing reaches that window.
                    Haptic tempHaptic = sender as Haptic;
                    if (tempHaptic != null)
                    {
                        // Each execution creates a new GUIPane from the template, so running the
                        // command twice with the same template opens two panes.
                        GUIPane p = new GUIPane(temp);
                        p.Title = temp.PaneCaption;
                        // Caption and description come from the template, so the title and tooltip
                        // are only as filled in as the PaneTemplate passed as parameter.
                        p.ToolTip = temp.PaneDescription;
                        // The dock site must be set before Dock is called, because docking places
                        // the pane into the window's dock site.
                        p.DockSite = tempHaptic.dockSite;
                        // Opens the pane with the SandDock OnScreenActivate method on the left
                        // edge; the right, top and bottom handlers differ only in this Dock value.
                        p.Dock(Divelements.SandDock.WindowOpenMethod.OnScreenActivate, System.Windows.Controls.Dock.Left);
                    }
                }
            }

        }
        /// <summary>
        /// Same checks and steps as the left handler, but docks the new pane on the right edge.
        /// </summary>
        public static void OpenPaneRightExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (sender != null && e.Parameter != null)
            {
                PaneTemplate temp = e.Parameter as PaneTemplate;
                if (temp != null)
                {
                    Haptic tempHaptic = sender as Haptic;
                    if (tempHaptic != null)
                    {
                        GUIPane p = new GUIPane(temp);
                        p.Title = temp.PaneCaption;
                        p.ToolTip = temp.PaneDescription;
                        p.DockSite = tempHaptic.dockSite;
                        // Dock.Right is the only difference from the left-pane handler.
                        p.Dock(Divelements.SandDock.WindowOpenMethod.OnScreenActivate, System.Windows.Controls.Dock.Right);
                    }
                }
            }
        }
        /// <summary>
        /// Same checks and steps as the left handler, but docks the new pane along the top edge.
        /// </summary>
        public static void OpenPaneTopExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (sender != null && e.Parameter != null)
            {
                PaneTemplate temp = e.Parameter as PaneTemplate;
                if (temp != null)
                {
                    Haptic tempHaptic = sender as Haptic;
                    if (tempHaptic != null)
                    {
                        GUIPane p = new GUIPane(temp);
                        p.Title = temp.PaneCaption;
                        p.ToolTip = temp.PaneDescription;
                        p.DockSite = tempHaptic.dockSite;
                        // Dock.Top is the only difference from the left-pane handler.
                        p.Dock(Divelements.SandDock.WindowOpenMethod.OnScreenActivate, System.Windows.Controls.Dock.Top);
                    }
                }
            }
        }

        /// <summary>
        /// Same checks and steps as the left handler, but docks the new pane along the bottom edge.
        /// </summary>
        public static void OpenPaneBottomExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (sender != null && e.Parameter != null)
            {
                PaneTemplate temp = e.Parameter as PaneTemplate;
                if (temp != null)
                {
                    Haptic tempHaptic = sender as Haptic;
                    if (tempHaptic != null)
                    {
                        GUIPane p = new GUIPane(temp);
                        p.Title = temp.PaneCaption;
                        p.ToolTip = temp.PaneDescription;
                        p.DockSite = tempHaptic.dockSite;
                        // Dock.Bottom is the only difference from the left-pane handler.
                        p.Dock(Divelements.SandDock.WindowOpenMethod.OnScreenActivate, System.Windows.Controls.Dock.Bottom);
                    }
                }
            }
        }

        #endregion


        /// <summary>
        /// Attaches a binding for each command to the given window and fills the shared dictionary;
        /// it must run before any command can reach its handlers or before CommandBindingDictionary
        /// is read. Calling it again on the same window adds another set of bindings to the window,
        /// while the dictionary is replaced rather than extended.
        /// </summary>
        public static void registerCommands(Haptic mainWindow)
        {
            // A fresh dictionary on every call, so the Add calls below start from an empty map and
            // do not meet keys left over from an earlier call.
            commandBindingDictionary = new Dictionary<RoutedUICommand, CommandBinding>();
            // This binding for Locate goes straight into the window's collection and is not stored
            // in the dictionary.
            mainWindow.CommandBindings.Add(new CommandBinding(LocateCommand, LocateExecuted, LocateCanExecute));
            // The Test binding is attached directly and is not stored in the dictionary, so
            // CommandBindingDictionary has no entry for TestCommand.
            mainWindow.CommandBindings.Add(new CommandBinding(TestCommand, TestCommandExecuted, TestCommandCanExecute));
            // Despite its name, this variable binds LocateCommand; it is later attached to the
            // window and stored in the dictionary under LocateCommand.
            CommandBinding testCommandBinding = new CommandBinding(LocateCommand, LocateExecuted, LocateCanExecute);
            #region CommandBindings
            // Bindings are built first and attached in a later block; each pairs one command with
            // its Executed and CanExecute handlers.
            CommandBinding OpenPaneLeftCommandBinding = new CommandBinding(OpenPaneLeftCommand, OpenPaneLeftExecuted, OpenPaneLeftCanExecute);
            CommandBinding OpenPaneRightCommandBinding = new CommandBinding(OpenPaneRightCommand, OpenPaneRightExecuted, OpenPaneRightCanExecute);
            CommandBinding OpenPaneBottomCommandBinding = new CommandBinding(OpenPaneBottomCommand, OpenPaneBottomExecuted, OpenPaneBottomCanExecute);
            CommandBinding OpenPaneTopCommandBinding = new CommandBinding(OpenPaneTopCommand, OpenPaneTopExecuted, OpenPaneTopCanExecute);
            // Patch Fixture's binding uses the two handlers that actually act, so it is enabled
            // and shows a message when run.
            CommandBinding PatchFixtureCommandBinding = new CommandBinding(PatchFixtureCommand, PatchFixtureExecuted, PatchFixtureCanExecute);

            #region OutputCommands
            // Output command bindings; each uses the empty Executed and Handled-only CanExecute
            // stubs declared above.
            CommandBinding SetLegendCommandBinding = new CommandBinding(SetLegendCommand, SetLegendExecuted, SetLegendCanExecute);
            CommandBinding RepatchCommandBinding = new CommandBinding(RepatchCommand, RepatchExecuted, RepatchCanExecute);
            CommandBinding SetDMXCommandBinding = new CommandBinding(SetDMXCommand, SetDMXExecuted, SetDMXCanExecute);
            CommandBinding SetIntensityCommandBinding = new CommandBinding(SetIntensityCommand, SetIntensityExecuted, SetIntensityCanExecute);
            CommandBinding SetUserNuCommandBinding = new CommandBinding(SetUserNuCommand, SetUserNuExecuted, SetUserNuCanExecute);
            CommandBinding DeleteCommandBinding = new CommandBinding(DeleteCommand, DeleteExecuted, DeleteCanExecute);
            CommandBinding FixtureExchangeCommandBinding = new CommandBinding(FixtureExchangeCommand, FixtureExchangeExecuted, FixtureExchangeCanExecute);
            CommandBinding HiLightCommandBinding = new CommandBinding(HiLightCommand, HiLightExecuted, HiLightCanExecute);
            CommandBinding SetAttributeCommandBinding = new CommandBinding(SetAttributeCommand, SetAttributeExecuted, SetAttributeCanExecute);

            CommandBinding SetModeCommandBinding = new CommandBinding(SetModeCommand, SetModeExecuted, SetModeCanExecute);
            CommandBinding SetTimesCommandBinding = new CommandBinding(SetTimesCommand, SetTimesExecuted, SetTimesCanExecute);
            CommandBinding GoCommandBinding = new CommandBinding(GoCommand, GoExecuted, GoCanExecute);
            CommandBinding PauseCommandBinding = new CommandBinding(PauseCommand, PauseExecuted, PauseCanExecute);
            CommandBinding ReverseCommandBinding = new CommandBinding(ReverseCommand, ReverseExecuted, ReverseCanExecute);
            CommandBinding GoToCommandBinding = new CommandBinding(GoToCommand, GoToExecuted, GoToCanExecute);
            CommandBinding InsertCueCommandBinding = new CommandBinding(InsertCueCommand, InsertCueExecuted, InsertCueCanExecute);
            CommandBinding SetShapeCommandBinding = new CommandBinding(SetShapeCommand, SetShapeExecuted, SetShapeCanExecute);
            CommandBinding SetFixtureOrderCommandBinding = new CommandBinding(SetFixtureOrderCommand, SetFixtureOrderExecuted, SetFixtureOrderCanExecute);
            // Uses PatchFixtureCanExecute, so Park Fixtures is reported as enabled while its
            // Executed handler stays empty.
            CommandBinding ParkFixturesCommandBinding = new CommandBinding(ParkFixturesCommand, ParkFixturesExecuted, PatchFixtureCanExecute);
            CommandBinding InvertChannelCommandBinding = new CommandBinding(InvertChannelCommand, InvertChannelExecuted, InvertChannelCanExecute);
            CommandBinding ClearCommandBinding = new CommandBinding(ClearCommand, ClearExecuted, ClearCanExecute);

            CommandBinding BlindModeCommandBinding = new CommandBinding(BlindModeCommand, BlindModeExecuted, BlindModeCanExecute);
            CommandBinding RecordGroupCommandBinding = new CommandBinding(RecordGroupCommand, RecordGroupExecuted, RecordGroupCanExecute);
            CommandBinding UpdateCommandBinding = new CommandBinding(UpdateCommand, UpdateExecuted, UpdateCanExecute);
            CommandBinding SelIfCommandBinding = new CommandBinding(SelIfCommand, SelIfExecuted, SelIfCanExecute);
            CommandBinding UnfoldCommandBinding = new CommandBinding(UnfoldCommand, UnfoldExecuted, UnfoldCanExecute);
            CommandBinding UpdatefixturesCommandBinding =new CommandBinding(UpdateFixturesCommand, UpdateFixturesExecuted, UpdateFixturesCanExecute);
            CommandBinding RecordCueCommandBinding = new CommandBinding(RecordCueCommand, RecordCueExecuted, RecordCueCanExecute);
            // Passes the RecordPlayback property, which returns the RecordPlaybackCommand field,
            // so the later dictionary key refers to the same command as this binding.
            CommandBinding RecordPlaybackCommandBinding = new CommandBinding(RecordPlayback, RecordPlaybackExecuted, RecordPlaybackCanExecute);
            CommandBinding RecordPaletteCommandBinding = new CommandBinding(RecordPaletteCommand, RecordPaletteExecuted, RecordPaletteCanExecute);
            CommandBinding SetFixtureIntensityCommandBinding = new CommandBinding(SetFixtureIntensityCommand, SetFixtureIntensityExecuted, SetFixtureIntensityCanExecute);
            CommandBinding SetFixturePropertyValueCommandBinding = new CommandBinding(SetFixturePropertyValueCommand, SetFixturePropertyValueExecuted, SetFixturePropertyValueCanExecute);
            #endregion
            #region newCommandBindings
            // These four bindings are built here; three are attached at once below, and
            // ConnectPlayback's binding is attached at the end of the window block.
            CommandBinding AddFixturesToGroupCommandBinding = new CommandBinding(AddFixtureToGroupCommand, AddFixtureToGroupExecuted, AddFixtureToGroupCanExecute);
            CommandBinding AddFixtureToShapeCommandBinding = new CommandBinding(AddFixtureToShapeCommand, AddFixtureToShapeExecuted, AddFixtureToShapeCanExecute);
            CommandBinding LoadShapeCommandBinding = new CommandBinding(LoadShapeCommand, LoadShapeExecuted, LoadShapeCanExecute);
            CommandBinding ConnectPlaybackCommandBinding = new CommandBinding(ConnectPlaybackCommand, ConnectPlaybackExecuted, ConnectPlaybackCanExecute);
            // Attached before the main block, so in the window's collection these follow the
            // Locate and Test bindings but precede the rest.
            mainWindow.CommandBindings.Add(AddFixturesToGroupCommandBinding);
            mainWindow.CommandBindings.Add(AddFixtureToShapeCommandBinding);
            mainWindow.CommandBindings.Add(LoadShapeCommandBinding);


            #endregion
            #endregion

            //add the bindings to the window
            mainWindow.CommandBindings.Add(testCommandBinding);
            // Window attachment block; a command whose binding is built above but not added here
            // would never reach its handlers from this window.
            mainWindow.CommandBindings.Add(OpenPaneBottomCommandBinding);
            mainWindow.CommandBindings.Add(OpenPaneLeftCommandBinding);
            mainWindow.CommandBindings.Add(OpenPaneRightCommandBinding);
            mainWindow.CommandBindings.Add(OpenPaneTopCommandBinding);
            mainWindow.CommandBindings.Add(PatchFixtureCommandBinding);
            //add outPutCommands
            mainWindow.CommandBindings.Add(SetLegendCommandBinding);
            mainWindow.CommandBindings.Add(RepatchCommandBinding);
            mainWindow.CommandBindings.Add(SetDMXCommandBinding);
            mainWindow.CommandBindings.Add(SetIntensityCommandBinding);
            mainWindow.CommandBindings.Add(SetUserNuCommandBinding);

            mainWindow.CommandBindings.Add(DeleteCommandBinding);
            mainWindow.CommandBindings.Add(FixtureExchangeCommandBinding);
            mainWindow.CommandBindings.Add(HiLightCommandBinding);
            mainWindow.CommandBindings.Add(SetAttributeCommandBinding);

            // SetModeCommandBinding is built above but is not among the bindings added in this
            // block.
            mainWindow.CommandBindings.Add(SetTimesCommandBinding);
            mainWindow.CommandBindings.Add(GoCommandBinding);
            mainWindow.CommandBindings.Add(PauseCommandBinding);
            mainWindow.CommandBindings.Add(ReverseCommandBinding);
            mainWindow.CommandBindings.Add(GoToCommandBinding);

            mainWindow.CommandBindings.Add(InsertCueCommandBinding);
            mainWindow.CommandBindings.Add(SetShapeCommandBinding);
            mainWindow.CommandBindings.Add(SetFixtureOrderCommandBinding);
            mainWindow.CommandBindings.Add(ParkFixturesCommandBinding);
            mainWindow.CommandBindings.Add(InvertChannelCommandBinding);

            mainWindow.CommandBindings.Add(ClearCommandBinding);
            mainWindow.CommandBindings.Add(BlindModeCommandBinding);
            mainWindow.CommandBindings.Add(RecordGroupCommandBinding);
            mainWindow.CommandBindings.Add(UpdateCommandBinding);
            mainWindow.CommandBindings.Add(SelIfCommandBinding);

            mainWindow.CommandBindings.Add(UnfoldCommandBinding);
            mainWindow.CommandBindings.Add(UpdatefixturesCommandBinding);
            mainWindow.CommandBindings.Add(RecordCueCommandBinding);
            mainWindow.CommandBindings.Add(RecordPaletteCommandBinding);
            mainWindow.CommandBindings.Add(RecordPlaybackCommandBinding);

            mainWindow.CommandBindings.Add(SetFixtureIntensityCommandBinding);
            mainWindow.CommandBindings.Add(SetFixturePropertyValueCommandBinding);

            // ConnectPlayback's binding, built in the newer group, is attached last.
            mainWindow.CommandBindings.Add(ConnectPlaybackCommandBinding);

            //register to dictionary too
            commandBindingDictionary.Add(LocateCommand, testCommandBinding);
            // Dictionary.Add throws ArgumentException on a duplicate key, so each command can
            // appear only once in this block; a second entry for the same command would stop
            // registerCommands partway.
            commandBindingDictionary.Add(OpenPaneLeftCommand, OpenPaneLeftCommandBinding);
            commandBindingDictionary.Add(OpenPaneRightCommand, OpenPaneRightCommandBinding);
            commandBindingDictionary.Add(OpenPaneTopCommand, OpenPaneTopCommandBinding);
            commandBindingDictionary.Add(OpenPaneBottomCommand, OpenPaneBottomCommandBinding);
            commandBindingDictionary.Add(PatchFixtureCommand, PatchFixtureCommandBinding);

            // The output commands are stored under their field instances, the same objects the
            // public properties return, so lookups through the properties find these entries.
            commandBindingDictionary.Add(SetLegendCommand, SetLegendCommandBinding);
            commandBindingDictionary.Add(RepatchCommand, RepatchCommandBinding);
            commandBindingDictionary.Add(SetDMXCommand, SetDMXCommandBinding);
            commandBindingDictionary.Add(SetIntensityCommand, SetIntensityCommandBinding);
            commandBindingDictionary.Add(SetUserNuCommand, SetUserNuCommandBinding);
            commandBindingDictionary.Add(DeleteCommand, DeleteCommandBinding);
            commandBindingDictionary.Add(FixtureExchangeCommand, FixtureExchangeCommandBinding);
            commandBindingDictionary.Add(HiLightCommand, HiLightCommandBinding);
            commandBindingDictionary.Add(SetAttributeCommand, SetAttributeCommandBinding);
            commandBindingDictionary.Add(SetTimesCommand, SetTimesCommandBinding);
            commandBindingDictionary.Add(GoCommand, GoCommandBinding);
            commandBindingDictionary.Add(PauseCommand, PauseCommandBinding);
            commandBindingDictionary.Add(ReverseCommand, ReverseCommandBinding);
            commandBindingDictionary.Add(GoToCommand, GoToCommandBinding);
            commandBindingDictionary.Add(InsertCueCommand, InsertCueCommandBinding);
            commandBindingDictionary.Add(SetShapeCommand, SetShapeCommandBinding);
            commandBindingDictionary.Add(SetFixtureOrderCommand, SetFixtureOrderCommandBinding);
            // Stored under the field ParkFixturesCommand, which is the object the ParkFixture
            // property returns.
            commandBindingDictionary.Add(ParkFixturesCommand, ParkFixturesCommandBinding);
            commandBindingDictionary.Add(InvertChannelCommand, InvertChannelCommandBinding);
            commandBindingDictionary.Add(ClearCommand, ClearCommandBinding);
            commandBindingDictionary.Add(BlindModeCommand, BlindModeCommandBinding);
            commandBindingDictionary.Add(RecordGroupCommand, RecordGroupCommandBinding);
            commandBindingDictionary.Add(UpdateCommand, UpdateCommandBinding);
            commandBindingDictionary.Add(SelIfCommand, SelIfCommandBinding);
            commandBindingDictionary.Add(UnfoldCommand,UnfoldCommandBinding);
            commandBindingDictionary.Add(UpdateFixturesCommand, UpdatefixturesCommandBinding);
            commandBindingDictionary.Add(RecordCueCommand, RecordCueCommandBinding);
            commandBindingDictionary.Add(RecordPaletteCommand, RecordPaletteCommandBinding);
            // Keyed by the field, while the binding was built with the RecordPlayback property;
            // both are the same instance, so the lookup matches.
            commandBindingDictionary.Add(RecordPlaybackCommand , RecordPlaybackCommandBinding);
            commandBindingDictionary.Add(SetFixtureIntensityCommand, SetFixtureIntensityCommandBinding);
            commandBindingDictionary.Add(SetFixturePropertyValueCommand, SetFixturePropertyValueCommandBinding);
            // The shape and group entries are stored in the reverse order of their binding
            // creation; order has no effect on dictionary lookup.
            commandBindingDictionary.Add(AddFixtureToShapeCommand, AddFixtureToShapeCommandBinding);
            commandBindingDictionary.Add(AddFixtureToGroupCommand, AddFixturesToGroupCommandBinding);
            commandBindingDictionary.Add(LoadShapeCommand, LoadShapeCommandBinding);
            // ConnectPlayback is the last entry; SetModeCommand is among the commands with no
            // entry in the dictionary.
            commandBindingDictionary.Add(ConnectPlaybackCommand, ConnectPlaybackCommandBinding);
            
        }



    }
}
