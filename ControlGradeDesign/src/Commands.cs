/*
 * Defines the application's routed UI commands as static properties with private setters, all
 * created in the static constructor. That constructor runs once, the first time any member of
 * Commands is touched. Each command gets display text, a name and Commands as its owner type, and
 * some also get keyboard gestures. The constructor also adds F12 and Ctrl+Shift+S to the built-in
 * ApplicationCommands.SaveAs, so those shortcuts exist only after Commands has been initialized.
 */
using System.Windows.Input;

namespace ControlGradeDesign
{
    public class Commands
    {  
        // Interactive editing
        public static RoutedUICommand RegionMoveVertex   { get; private set; }
        public static RoutedUICommand RegionInsertVertex { get; private set; }
        public static RoutedUICommand RegionAddVertex    { get; private set; }
        public static RoutedUICommand RegionDeleteVertex { get; private set; }
        public static RoutedUICommand RegionDeleteEdge   { get; private set; }
        public static RoutedUICommand RegionSplit        { get; private set; }
        public static RoutedUICommand RegionMultiSplit   { get; private set; }
        public static RoutedUICommand RegionAddGeometry  { get; private set; }

        // Undo/redo
        public static RoutedUICommand UndoBeep { get; private set; }
        /// <summary>
        /// These carry the Ctrl+Z and Ctrl+Y gestures assigned in the static constructor.
        /// </summary>
        public static RoutedUICommand RedoBeep { get; private set; }

        // Model
        public static RoutedUICommand Show3DViewer      { get; private set; }
        public static RoutedUICommand ShowWaterFlowViewer      { get; private set; }

        // Import/Export
        public static RoutedUICommand ExportTo           { get; private set; }
        public static RoutedUICommand ExportActiveToKml  { get; private set; }
        public static RoutedUICommand ImportPctgdpLayers { get; private set; }
 
        // Updates
        public static RoutedUICommand MakeProjectFileReadOnly { get; private set; }
        public static RoutedUICommand OnlineUpdate            { get; private set; }

        // map view navigation
        public static RoutedUICommand PanCommand     { get; private set; }
        public static RoutedUICommand ZoomCommand    { get; private set; }
        public static RoutedUICommand ZoomAllCommand { get; private set; }
        /// <summary>
        /// The gestures come from the constructor's InputGestureCollection: F3 pans, F4 zooms, F5
        /// zooms to full extent and F2 runs EditGuide.
        /// </summary>
        public static RoutedUICommand EditGuideCommand { get; private set; }

        static Commands()
        {
            // Interactive edits
            RegionMoveVertex   = new RoutedUICommand("Move",         "RegionMoveVertex",   typeof(Commands));
            // The Region commands get no input gestures. Their first argument is the text a menu
            // item bound to the command can show.
            RegionInsertVertex = new RoutedUICommand("InsertVertex", "RegionInsertVertex", typeof(Commands));
            RegionAddVertex    = new RoutedUICommand("AddVertex",    "RegionAddVertex",    typeof(Commands));
            RegionDeleteVertex = new RoutedUICommand("DeleteVertex", "RegionDeleteVertex", typeof(Commands));
            RegionDeleteEdge   = new RoutedUICommand("DeleteEdge",   "RegionDeleteEdge",   typeof(Commands));
            RegionSplit        = new RoutedUICommand("Split",        "RegionSplit",        typeof(Commands));
            RegionMultiSplit   = new RoutedUICommand("MultiSplit",   "RegionMultiSplit",   typeof(Commands));
            RegionAddGeometry  = new RoutedUICommand("AddGeometry",  "RegionAddGeometry",  typeof(Commands));

            // Model
            Show3DViewer         = new RoutedUICommand("Show3DViewer",     "Show3DViewer",     typeof(Commands));
            // Like the Region commands, the viewer commands have no shortcut and use their names
            // as display text.
            ShowWaterFlowViewer  = new RoutedUICommand("ShowWaterFlowViewer", "ShowWaterFlowViewer",     typeof(Commands));

            // Imports/exports
            ExportTo           = new RoutedUICommand("ExportTo",    "ExportTo",           typeof(Commands));
            ExportActiveToKml  = new RoutedUICommand("ExportActiveToKml",    "ExportActiveToKml",           typeof(Commands));
            ImportPctgdpLayers = new RoutedUICommand("ImportPctgdpLayers",    "ImportPctgdpLayers",           typeof(Commands));
            // Ctrl+Alt+O triggers ImportPctgdpLayers.
            ImportPctgdpLayers.InputGestures.Add(new KeyGesture(Key.O, ModifierKeys.Control | ModifierKeys.Alt));
            // These gestures go onto the process-wide SaveAs command, so they apply wherever
            // SaveAs is bound. Because a static constructor runs once, they are added only once.
            ApplicationCommands.SaveAs.InputGestures.Add(new KeyGesture(Key.F12));
            ApplicationCommands.SaveAs.InputGestures.Add(new KeyGesture(Key.S, ModifierKeys.Control | ModifierKeys.Shift));

            // Updates
            MakeProjectFileReadOnly = new RoutedUICommand("MakeProjectFileReadOnly", "MakeProjectFileReadOnly", typeof(Commands));
            // Neither update command gets a gesture; they can be triggered only through bindings
            // or code.
            OnlineUpdate            = new RoutedUICommand("OnlineUpdate",            "OnlineUpdate",            typeof(Commands));

            // undo/redo
            UndoBeep = new RoutedUICommand("UndoBeep", "UndoBeep", typeof(Commands));
            // The third KeyGesture argument is the display string for the shortcut, such as
            // "Ctrl+Z" shown beside a menu item.
            UndoBeep.InputGestures.Add(new KeyGesture(Key.Z, ModifierKeys.Control, "Ctrl+Z"));
            RedoBeep = new RoutedUICommand("RedoBeep", "RedoBeep", typeof(Commands));
            RedoBeep.InputGestures.Add(new KeyGesture(Key.Y, ModifierKeys.Control, "Ctrl+Y"));

            // map view navigation
            PanCommand = new RoutedUICommand("Pan the map view", 
                                             "PanCommand", 
                                              typeof(Commands), 
                                             new InputGestureCollection() { new KeyGesture(Key.F3, ModifierKeys.None, "F3") });
            ZoomCommand = new RoutedUICommand("Magnify",
                                              "ZoomCommand",
                                              typeof(Commands),
                                             new InputGestureCollection() { new KeyGesture(Key.F4, ModifierKeys.None, "F4") });
            // Passing gestures to the constructor gives the same result as adding them to
            // InputGestures afterwards, as done for UndoBeep.
            ZoomAllCommand = new RoutedUICommand("Zoom to full extent",
                                                "ZoomAllCommand",
                                                typeof(Commands),
                                               new InputGestureCollection() { new KeyGesture(Key.F5, ModifierKeys.None, "F5") });
            EditGuideCommand = new RoutedUICommand("EditGuide",
                                                   "EditGuideCommand",
                                                   typeof(Commands),
                                                  new InputGestureCollection() { new KeyGesture(Key.F2, ModifierKeys.None, "F2") });
        }
    }
}
