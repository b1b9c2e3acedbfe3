/*
 * Holds the routed UI commands used for overlays: creating and deleting overlays, vertex edits,
 * and a notice that design parameters changed. The static constructor builds each command once
 * with a display text, a name and Commands as the owner type. The properties have private setters,
 * so nothing outside this class can replace them. CreateFlowPaths has no setter and reaches its
 * private readonly field through a second getter. Callers such as the circle editor execute these
 * commands with the overlay as the parameter.
 */
using System.Windows;
using System.Windows.Input;

namespace ControlOverlays
{
	public class Commands
	{
        /// <summary>
        /// Being readonly, this field can be assigned only in the static constructor. It backs both
        /// flow-path getters.
        /// </summary>
        private static readonly RoutedUICommand OVERLAYCREATEFLOWPATHS;
        
        /// <summary>
        /// The runtime runs this constructor before the first access to any static member, so every
        /// command exists by the time it is read.
        /// </summary>
        static Commands()
		{
			// Most command names carry an "Overlay" prefix. The slope-indicator and flow-paths
			// commands do not.
			CreateCircle = new RoutedUICommand("Create circle overlay", "OverlayCreateCircle", typeof(ControlOverlays.Commands));
			CreateLine = new RoutedUICommand("Create line overlay", "OverlayCreateLine", typeof(ControlOverlays.Commands));
			// The display text speaks of a line label, although the property is named DeleteLine.
			DeleteLine = new RoutedUICommand("Delete line label", "OverlayDeleteLine", typeof(ControlOverlays.Commands));
			CreateStrip = new RoutedUICommand("Create strip overlay", "OverlayCreateStrip", typeof(ControlOverlays.Commands));
			CreatePolyline = new RoutedUICommand("Create polyline overlay", "OverlayCreatePolyline", typeof(ControlOverlays.Commands));
			CreatePolygon = new RoutedUICommand("Create polygon overlay", "OverlayCreatePolygon", typeof(ControlOverlays.Commands));
			CreateDam = new RoutedUICommand("Create dam", "OverlayCreateDam", typeof(ControlOverlays.Commands));
			CreateABLines = new RoutedUICommand("Create AB lines overlay", "OverlayCreateABLines", typeof(ControlOverlays.Commands));
			CreateElevationsGrid = new RoutedUICommand("Create elevations grid overlay", "OverlayCreateElevationsGrid", typeof(ControlOverlays.Commands));
			CreateSlopesGrid = new RoutedUICommand("Create slopes grid overlay", "OverlayCreateSlopesGrid", typeof(ControlOverlays.Commands));
			CreateContourLines = new RoutedUICommand("Create contour lines overlay", "OverlayCreateContourLines", typeof(ControlOverlays.Commands));
            CreatePoint = new RoutedUICommand("Create point label overlay", "OverlayCreatePointLabel", typeof(ControlOverlays.Commands));
            DeletePoint = new RoutedUICommand("Delete point label", "OverlayDeletePointLabel", typeof(ControlOverlays.Commands));
			MoveVertex = new RoutedUICommand("Move overlay vertex", "OverlayMoveVertex", typeof(ControlOverlays.Commands));
			DeleteVertex = new RoutedUICommand("Delete overlay vertex", "OverlayDeleteVertex", typeof(ControlOverlays.Commands));
			InsertVertex = new RoutedUICommand("Insert overlay vertex", "OverlayInsertVertex", typeof(ControlOverlays.Commands));
			// The command name "OverlayReplace" does not follow the property name, so code that
			// matches on Name must use this string.
			UpdateGeometryParameters = new RoutedUICommand("Updated design parameters", "OverlayReplace", typeof(ControlOverlays.Commands));
			AddVertex = new RoutedUICommand("Add overlay vertex", "OverlayAddVertex", typeof(ControlOverlays.Commands));
			CreateSlopeIndicator = new RoutedUICommand("Create slope indicator", "CreateSlopeIndicator", typeof(ControlOverlays.Commands));
			OVERLAYCREATEFLOWPATHS = new RoutedUICommand("Create flow paths guide", "CreateFlowPaths", typeof(ControlOverlays.Commands));
		}

		// Create circle overlay command
		public static RoutedUICommand CreateCircle { get; private set; }

		// Create and delete line overlay commands
		public static RoutedUICommand CreateLine { get; private set; }
		/// <summary>
		/// This is built in the same way as CreateLine and differs only in its text and name.
		/// </summary>
		public static RoutedUICommand DeleteLine { get; private set; }

		// Create Strip overlay routed command
		public static RoutedUICommand CreateStrip { get; private set; }
		
		// Create polyline and polygon overlay routed commands
		public static RoutedUICommand CreatePolyline { get; private set; }
		public static RoutedUICommand CreatePolygon { get; private set; }

		// Create dam routed command
		public static RoutedUICommand CreateDam { get; private set; }

		// Create AB line overlay routed command
		public static RoutedUICommand CreateABLines { get; private set; }

		// Create elevations grid overlay routed command
		public static RoutedUICommand CreateElevationsGrid { get; private set; }

		// Create slopes grid overlay routed command
		public static RoutedUICommand CreateSlopesGrid { get; private set; }

		// Create contour lines overlay routed command
		public static RoutedUICommand CreateContourLines { get; private set; }

		// Create and delete point overlay routed command
		public static RoutedUICommand CreatePoint { get; private set; }
		public static RoutedUICommand DeletePoint { get; private set; }

		// Vertex modification routed commands
		public static RoutedUICommand MoveVertex { get; private set; }
		public static RoutedUICommand DeleteVertex { get; private set; }
		public static RoutedUICommand InsertVertex { get; private set; }
		public static RoutedUICommand AddVertex { get; private set; }

		/// <summary>
		/// Routed commend to notify that appropriate input design parameters have been updated so all parts of the design 
		/// geometry can be recalculated.
		/// </summary>
		public static RoutedUICommand UpdateGeometryParameters { get; private set; }

		public static RoutedUICommand CreateSlopeIndicator { get; private set; }
		/// <summary>
		/// This getter returns the same instance as OVERLAYCREATEFLOWPATHS1, so either property can
		/// be used to bind or execute the command.
		/// </summary>
		public static RoutedUICommand CreateFlowPaths { get { return OVERLAYCREATEFLOWPATHS1; } }
		/// <summary>
		/// Both public getters end at the one private field, so only one flow-paths command object
		/// exists.
		/// </summary>
		public static RoutedUICommand OVERLAYCREATEFLOWPATHS1 { get { return OVERLAYCREATEFLOWPATHS; } }
	}
}
