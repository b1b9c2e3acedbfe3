/*
 * Handles the grade design control's layer commands and its elevation-import event, mostly as
 * routed-command Executed/CanExecute pairs. Each CanExecute reads e.Parameter, usually a
 * LayerVariablesCollection, and checks it against ProjVars.OverlayLayers and its current
 * selection. Each Executed then does one of three things: runs an UndoableAction through
 * ActionManager, builds a tool-data object and overlay editor on the mapper, or sets shared flags
 * such as _createFromOverlay and then checks a toolbar toggle button. The flags are written before
 * IsChecked is set, so they are already in place when the button's check takes effect.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using CommonLib;
using ControlGradeDesign.Actions;
using ControlGradeDesign.Actions.Layers;
using ControlGradeDesign.Actions.Overlays;
using ControlGradeDesign.HelperCode;
using ControlGradeDesign.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;
using GlobalLib;
using CommonLib.HelperCode;
using System.Windows.Threading;
using ControlLayerManagement.Models;
using Mapper;
using ControlOverlays;
using ControlOverlays.Models;
using ControlPolylineToPolygon;
using ControlPolylineToMarkers;
using ControlPolylineOffset;
using MapLib;
using ScriptableActions;
using System.ComponentModel;

namespace ControlGradeDesign
{
	/// <summary>
	/// Interaction logic for ctrlGradeDesign.xaml
	/// </summary>
	public partial class ctrlGradeDesign
	{

		#region Event Handlers

		/// <summary>
		/// Validates the dialog's state and clones the chosen elevation layers. It converts feet
		/// data to meters, appends the dialog's non-elevation overlays, and imports everything as
		/// one ImportLayers action. It then syncs the mapper, zooms to full extent and reports
		/// success over the dialog.
		/// </summary>
		private void dialog_ImportSurfaceEvent(object sender, ImportSurfaceEventArgs importSurfaceEventArgs)
		{
			ImportElevationsWindow window = sender as ImportElevationsWindow;

			if (importSurfaceEventArgs is null)
			{
				throw new ArgumentNullException("importSurfaceEventArgs");
			}
			if (sender is null)
			{
				throw new ArgumentNullException("sender");
			}
			if (window.NonElevationOverlayList is null)
			{
				throw new ArgumentNullException("NonElevationOverlayList");
			}
			if (mapper is null)
			{
				throw new ArgumentNullException("mapper");
			}

			List<LayerVariables> layersToAdd;

			if (!window.ImportAllLayers)
			{
				layersToAdd = new List<LayerVariables>
				{
					(window.SelectedLayer as ElevationLayerVariables).Clone()
				};
			}
			else
			{
				layersToAdd = window.AllImportLayers.Cast<LayerVariables>().ToList();
			}

			List<LayerVariables> importLayers = new List<LayerVariables>();
			// With ImportAllLayers every layer from AllImportLayers is taken, otherwise only
			// SelectedLayer; each one is taken as a Clone(), and the feet conversion below scales
			// those clones.
			if (window.ImportAllLayers)
			{
				foreach (LayerVariables ele in window.AllImportLayers)
				{
					// The `as` cast yields null for any entry that is not ElevationLayerVariables,
					// and calling Clone() on null would then throw NullReferenceException.
					importLayers.Add((ele as ElevationLayerVariables).Clone());
				}
			}
			else
			{
				importLayers.Add((window.SelectedLayer as ElevationLayerVariables).Clone());
			}
			if (importLayers is null)
			{
				throw new ArgumentNullException("layersToAdd");
			}
			foreach (ElevationLayerVariables elevationLayer in importLayers.OfType<ElevationLayerVariables>())
			{
				// The unit check ignores case, so "feet" and "Feet" both match, while any other
				// unit is left untouched. After scaling, DataUnits is set to "METERS" so the layer
				// no longer reads as feet.
				if (elevationLayer.DataUnits.ToUpperInvariant() == "FEET")
				{
					elevationLayer.ScaleElevations(Units.FEET_TO_METERS_MULTIPLIER);
					elevationLayer.DataUnits = "METERS";
				}
			}

			// Overlays are appended after the elevation layers without cloning or unit conversion.
			// The window's list is then replaced with an empty one, so a later import from the
			// same dialog does not add them again.
			foreach (LayerVariables overlay in window.NonElevationOverlayList)
			{
				importLayers.Add(overlay);
			}
			window.NonElevationOverlayList = new List<LayerVariables>();

			// Elevation layers and overlays go to ActionManager together as a single ImportLayers
			// action.
			ImportLayers importAction = new ImportLayers(ProjVars, importLayers);


			// The mapper is synced only when the action succeeds, but the zoom and the success
			// message below run either way.
			if (ActionManager.Execute(importAction))
			{
				synchronizeMapperWithLayerList(ProjVars.ElevationLayers, false);
			}

			mapper.ZoomToFullExtent(false);
			MessageBox.Show(window, "The elevation surface was successfully imported. You can go ahead and import more fields if you have more data...", "", MessageBoxButton.OK, MessageBoxImage.Information);
		}

		/// <summary>
		/// Sets the profile flag before the profile button is checked.
		/// </summary>
		private void layerShowProfile_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			_showPolylineProfile = true;
			this.buttonSurfaceProfile.IsChecked = true;
		}

		private void layerShowProfile_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			// If the parameter is not a collection, the null-conditional makes the list null and
			// the command stays disabled. Otherwise it is enabled when at least one selected layer
			// implements IExportAsLinework.
			List<IExportAsLinework> exportLs = (e.Parameter as LayerVariablesCollection)?.GetSelected<IExportAsLinework>();
			e.CanExecute = exportLs is not null && exportLs.Any();
		}

		private void layerCreatePolygonsFromPolylines_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			Telemetry.TrackFunctionUsage("Design", "CreatePolygonsFromPolylines");

			// Index 0 relies on CanExecute having allowed exactly one selected PolylineOverlay; on
			// an empty selection this would throw.
			LayerVariables layer = ProjVars.OverlayLayers.GetSelected()[0];

			// The editor receives the project, UtmZone, UtmNs, the selected source layer and the
			// busy-status object through this data object.
			PolylineToPolygonData toolData = new PolylineToPolygonData
			{
				ProjVars = ProjVars,
				UtmZone = ProjVars.UtmZone,
				UtmNs = ProjVars.UtmNs,
				SourceLayer = layer,
				BusyStatus = BusyOverlayStatus
			};

			OverlayEditor newLayerEditor = new PolylineToPolygonEditor(mapper, toolData)
			{
				ZIndex = 1000100,
				EditMode = OverlayEditMode.Edit
			};
		}

		private void layerCreatePolygonsFromPolylines_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			LayerVariablesCollection overlayCollection = e.Parameter as LayerVariablesCollection;

			bool canExecute = false;

			// This is a reference comparison, so the command is enabled only when the parameter is
			// the project's own OverlayLayers collection, not the elevation list or any other
			// collection.
			if (ProjVars != null && overlayCollection == ProjVars.OverlayLayers)
			{
				//CanExecute if an overlay polyline is selected
				List<LayerVariables> selectedLayers = ProjVars.OverlayLayers.GetSelected();
				// Exactly one selected layer, and it must be a PolylineOverlay. Two selected
				// polylines, or one selected polygon-type overlay, leave the command disabled.
				if (selectedLayers.Count == 1 && selectedLayers[0] is PolylineOverlay)
				{
					canExecute = true;
				}
			}

			e.CanExecute = canExecute;
		}

		private void layerCreateMarkersAlongPolylines_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			Telemetry.TrackFunctionUsage("Design", "CreateMarkersAlongPolylines");

			// Like the polygon tool, this takes the single selected polyline that CanExecute
			// guarantees.
			LayerVariables layer = ProjVars.OverlayLayers.GetSelected()[0];

			PolylineToMarkersData toolData = new PolylineToMarkersData
			{
				ProjVars = ProjVars,
				UtmZone = ProjVars.UtmZone,
				UtmNs = ProjVars.UtmNs,
				SourceLayer = layer,
				BusyStatus = BusyOverlayStatus
			};
			// ToList takes a snapshot of the surfaces active at this moment, so activating or
			// deactivating a surface later does not change the list the tool holds.
			toolData.SelectedSurfaces = ProjVars.ElevationLayers.Where(l => l.IsActive).Select(l => l as ElevationLayerVariables).ToList();

			OverlayEditor newLayerEditor = new PolylineToMarkersEditor(mapper, toolData)
			{
				ZIndex = 1000100,
				EditMode = OverlayEditMode.Edit
			};
		}

		private void layerCreateMarkersAlongPolylines_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			// Same enablement rule as the polygon and offset tools: exactly one selected
			// PolylineOverlay in OverlayLayers.
			LayerVariablesCollection overlayCollection = e.Parameter as LayerVariablesCollection;

			bool canExecute = false;

			if (ProjVars != null && overlayCollection == ProjVars.OverlayLayers)
			{
				//CanExecute if an overlay polyline is selected
				List<LayerVariables> selectedLayers = ProjVars.OverlayLayers.GetSelected();
				if (selectedLayers.Count == 1 && selectedLayers[0] is PolylineOverlay)
				{
					canExecute = true;
				}
			}

			e.CanExecute = canExecute;
		}

		private void layerOffsetPolyline_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			Telemetry.TrackFunctionUsage("Design", "OffsetPolyline");

			LayerVariables layer = ProjVars.OverlayLayers.GetSelected()[0];

			PolylineOffsetData toolData = new PolylineOffsetData
			{
				ProjVars = ProjVars,
				UtmZone = ProjVars.UtmZone,
				UtmNs = ProjVars.UtmNs,
				SourceLayer = layer,
				BusyStatus = BusyOverlayStatus
			};
			// The offset tool gets the same snapshot of active surfaces as the markers tool.
			toolData.SelectedSurfaces = ProjVars.ElevationLayers.Where(l => l.IsActive).Select(l => l as ElevationLayerVariables).ToList();

			OverlayEditor newLayerEditor = new PolylineOffsetEditor(mapper, toolData)
			{
				ZIndex = 1000100,
				EditMode = OverlayEditMode.Edit
			};
		}

		private void layerOffsetPolyline_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			// Enabled under the same single-PolylineOverlay rule as the other polyline tools.
			LayerVariablesCollection overlayCollection = e.Parameter as LayerVariablesCollection;

			bool canExecute = false;

			if (ProjVars != null && overlayCollection == ProjVars.OverlayLayers)
			{
				//CanExecute if an overlay polyline is selected
				List<LayerVariables> selectedLayers = ProjVars.OverlayLayers.GetSelected();
				if (selectedLayers.Count == 1 && selectedLayers[0] is PolylineOverlay)
				{
					canExecute = true;
				}
			}

			e.CanExecute = canExecute;
		}

		private void layerCreateSweepFromGuidePaths_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			Telemetry.TrackFunctionUsage("Design", "CreateSweepFromGuidePaths");

			// The sweep tool is told to build from the selected overlay and to simplify its
			// polyline first.
			_createFromOverlay = true;
			_simplifyPolylineWhenCreatingDrainsFromOverlay = true;
			this.buttonCreateSweepSurface.IsChecked = true;
		}

		private void layerCreateSweepFromGuidePaths_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			// CanExecute is only ever set to true here, so a parameter that is not a collection
			// leaves it at its default of false. The selection must be a single linework layer
			// that is not itself a SweepSurfaceOverlay.
			if (e?.Parameter is LayerVariablesCollection overlays)
			{
				List<LayerVariables> selection = overlays.GetSelected();

				if (selection is not null && selection.Count == 1 && selection[0] is IExportAsLinework && !(selection[0] is ControlOverlays.SurfaceSweepTool.SweepSurfaceOverlay))
				{
					e.CanExecute = true;
				}
			}
		}

		/// <summary>
		/// Same as the sweep command above, except that it clears the simplify flag so the guide
		/// path is used as is.
		/// </summary>
		private void layerCreateSweepFromGuidePathsWithoutSimplifying_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			_createFromOverlay = true;
			_simplifyPolylineWhenCreatingDrainsFromOverlay = false;
			this.buttonCreateSweepSurface.IsChecked = true;
		}

		private void layerCreateDamFromPolylines_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			// Only the first selected linework layer is converted, even when several are selected.
			var enumLayer = ProjVars.OverlayLayers?.GetSelected<IExportAsLinework>();
			var lineWorkPaths = enumLayer?.First()?.ExportAsLinework();

			// Rejects the request when there are no paths or when every path has fewer than 3
			// points. For example, paths of 2 and 4 points pass because one of them qualifies.
			if ((lineWorkPaths is null || !lineWorkPaths.Any()) || lineWorkPaths.All(l => l.Path.CountIsLesserThan(3)))
			{
				MessageBoxHelper.ShowResult("The selected layer doesn't have any linework that can be converted into a dam. To be converted it needs to have at least 3 points",
					"Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
			}
			else
			{
				// This check returns before telemetry is tracked, so a refusal for lack of an
				// active real surface is not counted as a use.
				if (!ProjVars.ElevationLayers.Any(L => L.IsActiveRealSurface))
				{
					MessageBoxHelper.ShowResult("A dam can only be created on an existing surface layer. Please enable or import a surface.",
					"Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
					return;
				}
				
				Telemetry.TrackFunctionUsage("Design", "CreateDamFromPolylines");

				_createFromOverlay = true;

				this.buttonOverlayDam.IsChecked = true;
			}
		}

		private void layerCreateDamFromPolylines_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = false;

			// The command is disabled while an overlay editor is open. Otherwise it needs at least
			// one path across all selected linework layers; `== true` turns a null result into
			// false.
			if (_activeOverlayEditor is null)
			{
				var enumLayer = ProjVars.OverlayLayers?.GetSelected<IExportAsLinework>();
				var canExecute = enumLayer?.SelectMany(s => s.ExportAsLinework()).Any() == true;

				e.CanExecute = canExecute;
			}
		}

		#region Analyze Hauls

		/// <summary>
		/// In strict mode this returns a layer only when exactly one layer is selected and it is a
		/// DifferenceSurface. For example, selections [Diff, Diff] and [Original] both give null,
		/// and so does an empty selection. Non-strict mode then falls back to the first
		/// DifferenceSurface in the list, whatever is selected.
		/// </summary>
		private ElevationLayerVariables getSingleDifferenceLayer(bool strict)
		{
			ElevationLayerVariables difference = null;
			int count = 0;
			foreach (ElevationLayerVariables layer in ProjVars.ElevationLayers)
			{
				if (layer.IsSelected)
				{
					if (layer.SurfaceType == SurfaceType.DifferenceSurface)
					{
						difference = layer;
					}

					count++;
					// The check runs after counting, so a second selected layer of any type, or a
					// first one that is not a difference surface, cancels the match and stops the
					// loop.
					if (count > 1 || layer.SurfaceType != SurfaceType.DifferenceSurface)
					{
						difference = null;
						break;
					}
				}
			}

			if (!strict && difference is null)
			{
				difference = ProjVars.ElevationLayers.OfType<ElevationLayerVariables>().FirstOrDefault(L => L.SurfaceType == SurfaceType.DifferenceSurface);
			}

			return difference;
		}

		private void layerAnalyzeHauls_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = false;
			if (_activeOverlayEditor is null && ProjVars.ElevationLayers is not null)
			{
				// The strict lookup keeps the command disabled unless the selection is a single
				// difference layer.
				bool hasSingleDifference = getSingleDifferenceLayer(strict: true) is not null;
				// Any permission state other than Hidden enables the command, but Executed goes
				// on only when it is Enabled. In the remaining state (Disabled, preview) the command
				// is enabled and then shows the version message.
				e.CanExecute = Permissions.Ultimate2022v1 != Permission.Hidden && hasSingleDifference;
			}
		}

		private void layerAnalyzeHauls_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			//Not available in older versions
			if (Permissions.Ultimate2022v1 != Permission.Enabled)
			{
				MessageBoxHelper.ShowResult("This feature is only available in versions released from 2022.", "Analyze Hauls", MessageBoxButton.OK, MessageBoxImage.Information);
				return;
			}

			// The non-strict lookup here means a difference layer can still be found even if the
			// selection has changed since CanExecute ran.
			ElevationLayerVariables difference = getSingleDifferenceLayer(strict: false);
			if (difference is null)
			{
				MessageBoxHelper.ShowResult("An existing difference layer is required to analyze hauls. Please load a cut/fill layer or difference a design with its original elevations.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}

			// `difference` is non-null at this point, so the condition is simply "not active".
			// Cancel aborts; OK activates the layer before the tool starts.
			if (!difference?.IsActive ?? false)
			{
				var ret = MessageBoxHelper.ShowResult("The selected layer isn't active. Would you like to activate it to analyze hauls?", "Analyze Hauls", MessageBoxButton.OKCancel, MessageBoxImage.Information);
				if (ret == MessageBoxResult.Cancel)
					return;

				difference.IsActive = true;
			}

			// Analyze Hauls checks the same buttonOverlayDam as the dam command, after setting the
			// shared from-overlay flag.
			_createFromOverlay = true;

			this.buttonOverlayDam.IsChecked = true;
		}

		#endregion

		private void layerCreatePolylinesFromGuidePaths_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			Telemetry.TrackFunctionUsage("Design", "CreatePolylinesFromGuidePaths");

			// Quietly does nothing unless exactly one overlay is selected.
			List<LayerVariables> layers = ProjVars.OverlayLayers.GetSelected();
			if (layers.Count != 1)
			{
				return;
			}

			// The action takes the collection and an index rather than the layer, so the index is
			// looked up and the layer is re-read from it.
			int layer_index = ProjVars.OverlayLayers.IndexOf(layers[0]);
			var layer = ProjVars.OverlayLayers[layer_index];

			CreatePolylineFromOverlay action;
			// Contour, strip and AB line overlays give the new polyline a fixed name, and any
			// other layer passes on its DisplayName.
			if (layer is ContourLinesOverlay)
			{
				action = new CreatePolylineFromOverlay(ProjVars.OverlayLayers, layer_index, "Contour Lines");
			}
			else if (layer is StripOverlay)
			{
				action = new CreatePolylineFromOverlay(ProjVars.OverlayLayers, layer_index, "Strip Lines");
			}
			else if (layer is ABLinesOverlay)
			{
				action = new CreatePolylineFromOverlay(ProjVars.OverlayLayers, layer_index, "AB Lines");
			}
			else
			{
				action = new CreatePolylineFromOverlay(ProjVars.OverlayLayers, layer_index, layers[0].DisplayName);
			}

			// A failed action only beeps. Selection properties are refreshed in both cases, since
			// the action may have changed the overlay list.
			if (!ActionManager.Execute(action))
				Beeper.Beep(WARNING_BEEP_FREQUENCY, WARNING_BEEP_DURATION);

			updateLayerSelectionProperties();
		}

		private void layerCreatePolylinesFromGuidePaths_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			LayerVariablesCollection overlayCollection = e.Parameter as LayerVariablesCollection;

			bool canExecute = false;

			if (ProjVars != null && overlayCollection == ProjVars.OverlayLayers)
			{
				//CanExecute if an overlay polyline is selected
				var selectedLayers = ProjVars.OverlayLayers.GetSelected();
				// The single selected layer must implement both IExportAsLinework and
				// IGeometryLayer.
				canExecute = selectedLayers?.Count == 1 && selectedLayers[0] is IExportAsLinework && selectedLayers[0] is IGeometryLayer;
			}

			e.CanExecute = canExecute;
		}

		private void layerCreateMergedPolylinesFromGuidePaths_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			// Merging needs more than one selected overlay; otherwise the handler returns without
			// telemetry or beep.
			if (!(ProjVars.OverlayLayers.GetSelected().Count > 1))
			{
				return;
			}

			Telemetry.TrackFunctionUsage("Design", "CreateMergedPolylinesFromGuidePaths");

			if (!ActionManager.Execute(new CreateMergedPolylineFromOverlays(ProjVars.OverlayLayers, "Merged polylines")))
			{
				Beeper.Beep(WARNING_BEEP_FREQUENCY, WARNING_BEEP_DURATION);
			}

			updateLayerSelectionProperties();
		}

		private void layerCreateMergedPolylinesFromGuidePaths_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			LayerVariablesCollection overlayCollection = e.Parameter as LayerVariablesCollection;

			bool canExecute = false;

			if (ProjVars != null && overlayCollection == ProjVars.OverlayLayers)
			{
				//CanExecute if more than one overlay polyline is selected
				var selectedLayers = ProjVars.OverlayLayers.GetSelected();
				// At least two selected layers must implement both interfaces. For example, three
				// selected layers with only one qualifying leave the command disabled.
				canExecute = selectedLayers?.Count > 1 && selectedLayers?.Count((l) => l is IExportAsLinework && l is IGeometryLayer) > 1;
			}

			e.CanExecute = canExecute;
		}

		private void layerCreateWheelTracksFromGuidePaths_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			Telemetry.TrackFunctionUsage("Design", "CreateWheelTracksFromGuidePaths");
			// Only checks the wheel-tracks button. CanExecute has already required a single
			// selected PolylineOverlay or ABLinesOverlay.
			this.buttonWheelTracksNew.IsChecked = true;
		}

		private void layerCreateWheelTracksFromGuidePaths_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			LayerVariablesCollection overlayCollection = e.Parameter as LayerVariablesCollection;

			bool canExecute = false;

			if (ProjVars != null && overlayCollection == ProjVars.OverlayLayers)
			{
				//CanExecute if an overlay polyline / ab line is selected
				var selectedLayers = ProjVars.OverlayLayers.GetSelected();
				if (selectedLayers.Count == 1 && (selectedLayers[0] is PolylineOverlay || selectedLayers[0] is ABLinesOverlay))
				{
					canExecute = true;
				}
			}
			e.CanExecute = canExecute;
		}

		private void resetUndoRedo_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			ActionManager.Reset();
		}

		private void selectIndividual_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			// The parameter carries the collection, index, add and alternate flags. The handler
			// relies on CanExecute having accepted a non-null tuple, since a failed cast would
			// throw on Item1.
			Tuple<LayerVariablesCollection, int, bool, bool> tuple = e.Parameter as Tuple<LayerVariablesCollection, int, bool, bool>;
			LayerVariablesCollection layers = tuple.Item1;
			int index = tuple.Item2;
			bool add = tuple.Item3;
			bool alternate = tuple.Item4;

			// As with the other select commands, the selection change goes through ActionManager
			// as an UndoableAction rather than by setting flags directly.
			UndoableAction action = new SelectIndividualAt(layers, index, add, alternate);
			ActionManager.Execute(action);
		}

		private void selectIndividual_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			Tuple<LayerVariablesCollection, int, bool, bool> tuple = e.Parameter as Tuple<LayerVariablesCollection, int, bool, bool>;
			// Needs a tuple whose collection holds at least one layer.
			e.CanExecute = tuple != null && tuple.Item1.Count > 0;
		}

		private void selectAll_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			// Selects every layer in the collection passed as the parameter.
			UndoableAction action = new SelectAll(e.Parameter as LayerVariablesCollection);
			ActionManager.Execute(action);
		}

		private void selectAll_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			LayerVariablesCollection layers = e.Parameter as LayerVariablesCollection;
			e.CanExecute = layers != null && layers.Count > 0;
		}

		private void selectNone_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			// Clears the selection of the collection passed as the parameter.
			UndoableAction action = new SelectNone(e.Parameter as LayerVariablesCollection);
			ActionManager.Execute(action);
		}

		private void selectNone_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			LayerVariablesCollection layers = e.Parameter as LayerVariablesCollection;
			e.CanExecute = layers != null && layers.Count > 0;
		}

		private void selectActive_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			UndoableAction action = new SelectActive(e.Parameter as LayerVariablesCollection);
			ActionManager.Execute(action);
		}

		private void selectActive_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			LayerVariablesCollection layers = e.Parameter as LayerVariablesCollection;
			// Needs at least one active layer. For example, if every layer is inactive, this
			// command is disabled while select-inactive stays enabled.
			e.CanExecute = layers != null && layers.GetActive().Count > 0;
		}

		private void selectInactive_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			UndoableAction action = new SelectInactive(e.Parameter as LayerVariablesCollection);
			ActionManager.Execute(action);
		}

		private void selectInactive_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			LayerVariablesCollection layers = e.Parameter as LayerVariablesCollection;
			// Needs at least one inactive layer, so when every layer is active the command is
			// disabled.
			e.CanExecute = layers != null && layers.GetInactive().Count > 0;
		}

		private void selectInvert_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			// Inverts the selection; enabled for any non-empty collection.
			UndoableAction action = new SelectInvert(e.Parameter as LayerVariablesCollection);
			ActionManager.Execute(action);
		}

		private void selectInvert_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			LayerVariablesCollection layers = e.Parameter as LayerVariablesCollection;
			e.CanExecute = layers != null && layers.Count > 0;
		}

		#endregion

	}
}
