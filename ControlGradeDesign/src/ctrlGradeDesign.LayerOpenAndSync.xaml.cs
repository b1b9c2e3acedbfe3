/*
 * Opens projects and layer files, builds region and boundary layers from other layers, and keeps
 * the map view ("mapper") and the per-layer editors in step with the project's layer collections.
 * Loading and creation requests are wrapped in actions and run through ActionManager, and a failed
 * creation is signalled with a warning beep. After a collection changes,
 * synchronizeMapperWithLayerList shows or hides the map and sets its UTM zone. For elevation
 * layers it goes on to synchronizeMapperWithElevationLayerList, which drops stale rasters and may
 * rebuild all bitmaps over one shared altitude range. Editor lists are first pruned of editors
 * whose layer has left the collection, then filled for layers that lack one. Saving writes to
 * ProjVars.Filename, falls back to Save As when none is set, and reports failures according to the
 * exception type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using ControlExpandLayers;
using ControlLayerManagement.HelperCode;
using ControlLayerManagement.Models;
using ControlOverlays;
using ControlOverlays.Models;
using ControlOverlays.SurfaceSweepTool;
using VelroRa.HelperCode;
using ControlRegionSelection;
using GradeDesignProjectVariables;
using MessageBox = System.Windows.MessageBox;

using PointCollection = System.Windows.Media.PointCollection;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using BusyStatus = CommonLib.HelperCode.BusyStatus;

using CommonLib;
using Messaging;
using OxyPlot;
using OxyPlot.Wpf;
using static MapLib.SerializableGridLayer;
using GlobalLib;
using GeoImageLib;
using Microsoft.Win32;
using ScriptableActions;
using Brushes = System.Windows.Media.Brushes;
using MapLib;
using Mapper;
using ControlFlowPath;
using Ookii.Dialogs.Wpf;

namespace ControlGradeDesign
{
	/// <summary>
	/// Interaction logic for ctrlGradeDesign.xaml
	/// </summary>
	public partial class ctrlGradeDesign : NotifyableUserControl
	{
		#region Methods


		#region File/Layer operations
		/// <summary>
		/// Starts loading the project through an asynchronous action, with completion and progress
		/// reported to onFileOpenCompleted and onFileOpenProgress; the wait cursor and
		/// ProjVars.SourceFilename are set right after the action is started.
		/// </summary>
		public void OpenFile(string filename)
		{
			// A null name throws before any notification is shown or action is queued.
			if (filename == null)
			{
				throw new ArgumentNullException("filename");
			}

            Notifier.Info("Project loading");
			Actions.Project.OpenProject action = new Actions.Project.OpenProject(filename);
			ActionManager.ExecuteAsync(
				action,
				onFileOpenCompleted, 
				onFileOpenProgress);
			Cursor = Cursors.Wait;
			ProjVars.SourceFilename = filename;
		}
		#endregion
		#region New Layer commands

		/// <summary>
		/// Lets the user pick several files and sorts them into .tordara files, accepted image
		/// files and the rest. Each .tordara file becomes its own OpenLayers action covering all of
		/// its layers. All image files share one action, and the rest are named in a single message
		/// at the end.
		/// </summary>
		private void openOverlayLayer(LayerVariablesCollection layerVariablesCollection)
		{
			OpenFileDialog openFileDialog = new OpenFileDialog
			{
				AddExtension = true,
				Filter =
					"Image Files|*" + String.Join(";*",
						GeoImageFactory.AcceptedImageExtensions) 
					+ "|BRIROREN Image files (*.tordara)|*.tordara|All files (*.*)|*.*",
				FilterIndex = 1,
				Multiselect = true,
				RestoreDirectory = true,
			};

			// ShowDialog returns a nullable bool; both null and false are treated as a cancel.
			if (!(openFileDialog.ShowDialog() ?? false))
				return;

			// A file is sorted by its extension only, ignoring case; anything neither .tordara nor an
			// accepted image type is reported as unsupported after the supported files are loaded.
			var tordaraLayers = openFileDialog.FileNames
				.Where(f => Path.GetExtension(f)
				                .Equals(".tordara", StringComparison.InvariantCultureIgnoreCase));
			// The extension is lowercased and includes its dot, so it only matches entries of
			// AcceptedImageExtensions written that way. The result is materialized so that its
			// Length can size the index array below.
			var imageLayers = openFileDialog.FileNames
				.Where(f => GeoImageFactory.AcceptedImageExtensions
					.Contains(Path.GetExtension(f).ToLowerInvariant())).ToArray();
			// tordaraLayers and unsupportedFiles are deferred queries, so they are evaluated again
			// every time they are enumerated.
			var unsupportedFiles = openFileDialog.FileNames.Except(tordaraLayers).Except(imageLayers);

			//tordara layers
			foreach (var tordaraFileName in tordaraLayers)
			{
				// One .tordara file can contain several layers; each one is opened by its own
				// filename and layer index.
				List<ILayerPreviewInfo> layers = TordaraLayerList.GetAllLayers(tordaraFileName);
				// A .tordara file with a null or empty layer list is skipped silently; because it
				// still matches the .tordara filter, it is not reported as unsupported either.
				if (layers != null && layers.Any())
				{
					var fileNames = layers
						.Select(f => f.Filename);
					var indexes = layers.Select(f => f.LayerIndex);
					// fileNames and indexes are parallel arrays, so the i-th filename is opened at
					// the i-th layer index. The result of Execute is not checked, so one file
					// failing does not stop the remaining files.
					var action = new Actions.Layers.OpenLayers(layerVariablesCollection,
						fileNames.ToArray(),
						indexes.ToArray(),
						0,
						true,
						ProjVars.UtmZone, 
						ProjVars.UtmNs); //Can't support a map zone for tordara's. 
					ActionManager.Execute(action);
				}
			}

			//image layers
			if (imageLayers != null && imageLayers.Any())
			{
				// Image files have a single layer each, so every index is 0; for example, three
				// selected images give the index array {0, 0, 0}.
				var action = new Actions.Layers.OpenLayers(layerVariablesCollection,
					imageLayers,
					Enumerable.Repeat(0, imageLayers.Length).ToArray(),
					0,
					true,
					ProjVars.UtmZone, 
					ProjVars.UtmNs);
				ActionManager.Execute(action);
			}

			// Example: picking a.tordara, b.PNG and c.txt (where ".png" is an accepted extension)
			// loads the first two and reports only c.txt.
			if (unsupportedFiles.Any())
			{
				MessageBox.Show("Some or all of the files provided aren't supported. Unable to load "
				                + String.Join(", ", unsupportedFiles));
			}
		}

		/// <summary>
		/// Opens every selected file in one OpenLayers action, including files picked through the
		/// "All files" filter, with a zero layer index for each file. The value 1 is passed where
		/// openOverlayLayer passes 0.
		/// </summary>
		private void openBoundaryLayer(LayerVariablesCollection layerVariablesCollection)
		{
			OpenFileDialog openFileDialog = new OpenFileDialog
			{
				AddExtension = true,
				Filter = "Boundary files (*.pctv)|*.pctv|All files (*.*)|*.*",
				FilterIndex = 1,
				Multiselect = true,
				RestoreDirectory = true,
			};

			if (!(openFileDialog.ShowDialog() ?? false))
				return;

			var action = new Actions.Layers.OpenLayers(layerVariablesCollection,
				openFileDialog.FileNames,
				new int[openFileDialog.FileNames.Length],
				1,
				true,
				ProjVars.UtmZone,
				ProjVars.UtmNs);
			ActionManager.Execute(action);
		}

		/// <summary>
		/// A null boundary does nothing. The new region is added to ProjVars.RegionLayers rather
		/// than to the collection parameter. On failure the method beeps and returns before any
		/// z-order change.
		/// </summary>
		private void createRegionLayerFromBoundary(LayerVariablesCollection layerVariablesCollection, BoundaryLayerVariables boundary = null)
		{
			if (boundary != null)
			{
                var action = new Actions.Regions.CreateRegionFromBoundary(
					ProjVars.RegionLayers,
					boundary);

				if (!ActionManager.Execute(action))
				{
					Beeper.Beep(WARNING_BEEP_FREQUENCY, WARNING_BEEP_DURATION);
					return;
				}

				// if this is our tab, set zIndex so it is on top.
                if (layersTabControl.SelectedIndex == 2) 
					setZIndex(_regionEditors, ACTIVE_EDITOR_Z_INDEX);
			}
		}

		/// <summary>
		/// Same flow as createRegionLayerFromBoundary, but the region is built from an elevation
		/// surface; a null elevation does nothing.
		/// </summary>
		private void createRegionLayerFromElevation(LayerVariablesCollection layerVariablesCollection, ElevationLayerVariables elevation = null)
		{
			if (elevation != null)
			{
                var action = new Actions.Regions.CreateRegionFromSurface(
                    ProjVars.RegionLayers,
					elevation);

                if (!ActionManager.Execute(action))
				{
					Beeper.Beep(WARNING_BEEP_FREQUENCY, WARNING_BEEP_DURATION);
					return;
				}

				// if this is our tab, set zIndex so it is on top.
                if (layersTabControl.SelectedIndex == 2) 
					setZIndex(_regionEditors, ACTIVE_EDITOR_Z_INDEX);
			}
		}

		/// <summary>
		/// Unlike the other create methods, this one has no null guard and adds to the collection
		/// passed in. Boundary editors are raised only when tab index 1 is selected.
		/// </summary>
		private void createBoundaryLayerFromRegion(LayerVariablesCollection boundariesCollection, RegionLayerVariables region)
		{
			var action = new Actions.Boundaries.CreateBoundaryFromRegion(
				boundariesCollection,
				region, ProjVars.UtmZone, ProjVars.UtmNs);

			if (!ActionManager.Execute(action))
			{
				Beeper.Beep(WARNING_BEEP_FREQUENCY, WARNING_BEEP_DURATION);
				return;
			}

			// if this is our tab, set zIndex so it is on top.
            if (layersTabControl.SelectedIndex == 1) 
				setZIndex(_boundaryEditors, ACTIVE_EDITOR_Z_INDEX);
		}

		/// <summary>
		/// Adds the boundary to ProjVars.BoundaryLayers; unlike createBoundaryLayerFromRegion, it
		/// does not raise the boundary editors after a successful creation.
		/// </summary>
		private void createBoundaryLayerFromElevation(LayerVariablesCollection layerVariablesCollection, ElevationLayerVariables elevation = null)
		{
			if (elevation != null)
			{
                var action = new Actions.Boundaries.CreateBoundaryFromSurface(
                    ProjVars.BoundaryLayers,
					elevation);

                if (!ActionManager.Execute(action))
				{
					Beeper.Beep(WARNING_BEEP_FREQUENCY, WARNING_BEEP_DURATION);
					return;
				}
			}
		}

		#endregion
		#endregion

		#region HelperCode functions
		#region Synchronize the mapper/map view to the project/layers

	    /// <remarks>The "mapper" updates the view only; the "layerCollection" holds the items to show</remarks>
	    /// <returns>TRUE if the Layers List has been updated</returns>
		private bool synchronizeMapperWithLayerList(LayerVariablesCollection layersCollection, bool reordered = false, bool setMapUtmZone = false)
		{
            // Get our all active layers.
            List<ElevationLayerVariables> activeElevationLayers = ProjVars.ElevationLayers.GetActive().Cast<ElevationLayerVariables>().ToList();
            // Active layers are gathered from all four collections, not only layersCollection,
            // because the emptiness check below needs the total across all of them.
            List<BoundaryLayerVariables> activeBoundaryLayers = ProjVars.BoundaryLayers.GetActive().Cast<BoundaryLayerVariables>().ToList();
            List<RegionLayerVariables> activeRegionLayers = ProjVars.RegionLayers.GetActive().Cast<RegionLayerVariables>().ToList();
            List<LayerVariables> activeOverlayLayers = ProjVars.OverlayLayers.GetActive();

            var elevationLayersChanged = false;

			// With nothing active, the map is emptied and hidden, and its UTMZone is reset to -1
			// so the next sync that finds a layer takes the project zone again. This path returns
			// true even if the map was already empty.
			if (activeElevationLayers.Count + activeBoundaryLayers.Count + activeRegionLayers.Count + activeOverlayLayers.Count == 0)
			{
				// There are no more active layers, clean up and get out of here!
				mapper.DeleteAllLayers();
				mapper.Visibility = Visibility.Collapsed;
                mapper.UTMZone = -1;
				return true;
			}

			mapper.Visibility = Visibility.Visible;

		    // A negative map zone means unset. Otherwise the map keeps its current zone unless the
		    // caller passes setMapUtmZone; the zone and hemisphere are copied together.
		    if (mapper.UTMZone < 0 || setMapUtmZone)
			{
				mapper.UTMZone = ProjVars.UtmZone;
                mapper.UTMNS = ProjVars.UtmNs;
			}

			// Collections are compared by reference. Only the elevation branch affects the return
			// value; a boundary or region collection only gets the visibility and zone handling
			// above.
			if (layersCollection == ProjVars.ElevationLayers)
			{
			    elevationLayersChanged = synchronizeMapperWithElevationLayerList(activeElevationLayers, reordered);
			}
			else if (layersCollection == ProjVars.OverlayLayers)
			{
				// The list is reversed so that the last active overlay gets DEFAULT_Z_INDEX and
				// each earlier one sits 100 higher. For example, active [A, B, C] gives C =
				// DEFAULT_Z_INDEX, B = +100 and A = +200.
				if (reordered)
				{
                    activeOverlayLayers.Reverse();
                    for (int i = 0; i < activeOverlayLayers.Count; i++)
				    {
				        var editor = activeOverlayLayers[i].Editor as OverlayEditor;
				        if (editor != null)
				        {
                            editor.ZIndex = OverlayEditor.DEFAULT_Z_INDEX + (i * 100);
				        }
				    }
				}
			}
		    return elevationLayersChanged;
		}

		/// <summary>
		/// Counts layers whether active or not; a null ProjVars counts as having none.
		/// </summary>
		private bool hasAnyLayers()
		{
		    if (ProjVars == null) return false;
            return ProjVars.ElevationLayers.Any() || ProjVars.BoundaryLayers.Any() || ProjVars.RegionLayers.Any() || ProjVars.OverlayLayers.Any();
		}

		/// <summary>
		/// Each group's active list is reversed and the groups are then joined in elevation,
		/// boundary, region, overlay order. For example, elevations [E1, E2] and overlays [O1] give
		/// [E2, E1, O1].
		/// </summary>
		private List<LayerVariables> getAllActiveLayers()
		{
            var ret = new List<LayerVariables>();
		    
            if (ProjVars == null) return ret;
		    
            var eLay = ProjVars.ElevationLayers.GetActive();
            eLay.Reverse();
            
            var bLay = ProjVars.BoundaryLayers.GetActive();
            bLay.Reverse();
            
            var rLay = ProjVars.RegionLayers.GetActive();
            rLay.Reverse();
            
            var oLay = ProjVars.OverlayLayers.GetActive();
            oLay.Reverse();

            ret.AddRange(eLay);
            ret.AddRange(bLay);
            ret.AddRange(rLay);
            ret.AddRange(oLay);

		    return ret;
		}

	    /// <param name="activeLayers">A list of the elevation layers to show</param>
	    /// <param name="orderChanged">Try and update instead of remove</param>
	    /// <returns>TRUE if the mapper has been updated, FALSE otherwise</returns>
		private bool synchronizeMapperWithElevationLayerList(IEnumerable<ElevationLayerVariables> activeLayers, bool orderChanged)
		{
		    bool added = false;
            bool removed = false;
			// The raster ids are read before anything is deleted, so the empty case below can
			// report whether the map had rasters before it was cleared.
			var mapperRasterLayerIds = mapper.RasterLayerNames;

			// With no active elevation layers, all rasters are removed and the method returns true
			// only if at least one raster existed.
			if (activeLayers.Count() == 0)
			{
				//no more active elevation layers
				mapper.DeleteAllRasterLayers();
			    return mapperRasterLayerIds.Count > 0;
			}


            // look for Mapper layers that are not in the list - remove them, update the count;
            foreach (string rasterLayerId in mapperRasterLayerIds)
            {
                // Any raster on the map whose id matches no active layer is deleted, and the
                // deletion is recorded as a removal.
                if (activeLayers.Where(l => l.MapperId == rasterLayerId).FirstOrDefault() == null)
                {
                    mapper.DeleteRasterLayer(rasterLayerId);
                    removed = true;
                }
            }

            // With the new, scaleless statically cached grids, we don't need to check the scaling value anymore, 
            // unless it has changed. For example, the default ranges and specific ranges will be different
            Tuple<double, double> rangeValues = ElevationLayerHelpers.GetRangeFromElevationLayers(getRealElevationLayers(activeLayers));
            double existingMin = rangeValues.Item1;
            double existingMax = rangeValues.Item2;
            bool rangeChanged = false;
            // When only the order changed, the range and "added" checks are skipped because a full
            // rebuild follows anyway. In that case AltitudeRangeMin/Max keep their old values.
            // Example: a stored range of 100–120 against real surfaces spanning 95–120 sets
            // rangeChanged and stores 95–120.
            if (orderChanged == false)
            {
                if (AltitudeRangeMin != existingMin || AltitudeRangeMax != existingMax)
                {
                    rangeChanged = true;
                    AltitudeRangeMin = existingMin;
                    AltitudeRangeMax = existingMax;
                }

                foreach (var layer in activeLayers)
                {
                    if (!mapper.RasterLayerExists(layer.MapperId))
                    {
                        added = true;
                        break;
                    }
                }
            }

            // A rebuild deletes every raster and re-adds the layers in reverse list order. Each
            // layer is redrawn with the same min/max, so colors stay comparable across layers, and
            // then gets its opacity. If nothing changed, the existing rasters are left as they
            // are.
            if (rangeChanged || orderChanged || added)
			{
				mapper.DeleteAllRasterLayers();
				foreach (ElevationLayerVariables layer in activeLayers.Reverse())
				{
                    if (!mapper.RasterLayerExists(layer.MapperId))
					{
                        updateElevationLayerBitmap(layer, existingMin, existingMax);
                        synchronizeMapperWithLayerItem(null, layer);
                    }
				}
			}
		    // Reports only changes in which layers are shown; a rebuild caused only by a range
		    // change or a reorder returns false.
		    return added || removed;
		}

        /// <summary>
        /// Keeps only original and design surfaces, so other surface types are drawn with the
        /// shared range but never widen it. A null input returns null.
        /// </summary>
        private List<ElevationLayerVariables> getRealElevationLayers(IEnumerable<ElevationLayerVariables> layers)
        {
            if (layers is null)
                return null;

            var ret = new List<ElevationLayerVariables>();
            foreach(var l in layers)
            {
                if (l.SurfaceType == SurfaceType.OriginalSurface || l.SurfaceType == SurfaceType.DesignSurface)
                {
                    ret.Add(l);
                }
            }
            return ret;
        }

		/// <summary>
		/// The bitmap is reconsidered when it is missing, when its cached range differs from
		/// altMin/altMax, or when the layer is active or temporary. Other surface types that
		/// already have a bitmap reuse it. In every case the bitmap is placed at the grid's
		/// envelope under the layer's MapperId.
		/// </summary>
		private void updateElevationLayerBitmap(ElevationLayerVariables layerVariables, double altMin, double altMax)
        {
            Rect location = layerVariables.GridLayer.Envelope;
            WriteableBitmap bitmap = layerVariables.ElevationBitmap;

            // if range is different from the bitmap, redo it
            if (bitmap == null || layerVariables.BitmapAltitudeRangeMin != altMin || layerVariables.BitmapAltitudeRangeMax != altMax || layerVariables.IsActive || layerVariables.IsTemporaryLayer)
            {
                /* For real surfaces, altitude present color has to be recomputed every time the color range changes, to keep it consistent
                 * For design surfaces, we need to re-create because colors are relative, and all designs have to have the same scale/colors
                 * For all others, correct all is only updated first time
                 */
                if (layerVariables.SurfaceType == SurfaceType.OriginalSurface || layerVariables.SurfaceType == SurfaceType.DesignSurface || bitmap == null)
                {
                    bitmap = layerVariables.CreateElevationBitmap(altMin, altMax);
                }
                layerVariables.ElevationBitmap = bitmap;
            }
            
            mapper.AddRasterData(layerVariables.MapperId, location, bitmap);
        }
		
		/// <summary>
		/// The first pass removes editors whose layer is no longer in the collection. The index
		/// advances only when an editor is kept, because Remove shifts later items down. The second
		/// pass adds an editor for each layer that lacks one, built with editorIndex.
		/// </summary>
		private void synchronizeGeometryEditors(LayerVariablesCollection layers, List<GeometryEditor2> editors, bool reordered, int editorIndex = 0)
		{
			int numEditors = editors.Count;
			for (int i = 0; i < numEditors; )
			{
				var editor = editors[i];
				var layer = editor.Layer;
				if (!layers.Contains(layer))
				{
					editor.EditMode = GeometryEditor2.EditState.None;
					editor.OnDeleted();
					editors.Remove(editor);
                    // Clearing the layer's Editor means a fresh editor is built if the same layer
                    // is added back later.
                    layer.Editor = null;
                    numEditors--;
				}
				else
				{
					i++;
				}
			}

			foreach (LayerVariables layerVariables in layers)
			{
				var editor = layerVariables.Editor as GeometryEditor2;
				if (editor == null)
                    editor = new GeometryEditor2(mapper, layerVariables, editorIndex);
                if (!editors.Contains(editor)) editors.Add(editor);
			}
		}

		/// <summary>
		/// Prunes editors against the layers argument in the same way as
		/// synchronizeGeometryEditors. It then walks all of ProjVars.OverlayLayers, active or not,
		/// in reverse order, so z-indexes here are spaced over every overlay, not only the active
		/// ones.
		/// </summary>
		private void synchronizeOverlayEditors(LayerVariablesCollection layers, bool reordered)
		{
			int numEditors = _overlayEditors.Count;
			for (int i = 0; i < numEditors; )
			{
				var editor = _overlayEditors[i];
				var layer = editor.Layer;
				if (!layers.Contains(layer))
				{
                    editor.EditMode = OverlayEditMode.None;
					editor.OnDeleted();
                    _overlayEditors.Remove(editor);
                    layer.Editor = null;
                    numEditors--;
				}
				else
				{
					i++;
				}
			}

            List<LayerVariables> activeOverlayLayers = ProjVars.OverlayLayers.ToList();
            activeOverlayLayers.Reverse();
			for (int i = 0; i < activeOverlayLayers.Count; i++)
			{
			    LayerVariables layerVariables = activeOverlayLayers[i];

                // Update the UtmZone if this layer doesn't have one and the project has one
                IGeometryLayer geometryLayer = layerVariables as IGeometryLayer;
			    // A layer zone of 0 or less counts as unset and is filled only when the project
			    // has a positive zone; the hemisphere is copied along with it.
			    if (geometryLayer != null && ProjVars.UtmZone > 0 && geometryLayer.UtmZone <= 0)
			    {
			        geometryLayer.UtmZone = ProjVars.UtmZone;
			        geometryLayer.UtmNs = ProjVars.UtmNs;
			    }

				var editor = layerVariables.Editor as OverlayEditor;
				if (editor == null)
				{
					editor = createOverlayEditor(mapper, layerVariables);
					// The thumbnail is refreshed only when a new editor is created, not on every
					// sync.
					layerVariables.UpdateThumbview();
				}

                editor.ZIndex = OverlayEditor.DEFAULT_Z_INDEX + (i * 100);
                
                if (!_overlayEditors.Contains(editor))
				{
                    _overlayEditors.Add(editor);
                    // The handler is attached only when the editor first joins _overlayEditors, so
                    // repeated syncs do not stack handlers. Any completed edit unchecks the active
                    // tool button.
                    editor.EditCompletedEvent += delegate(object s) { if (_activeToolButton != null) _activeToolButton.IsChecked = false; };
				}
			}
		}
		/// <summary>
		/// Types are tested in order and the first match wins, so if one listed type derives from
		/// another, the earlier test takes the layer. Layers that read surface data get the
		/// project's collections before their editor is built. An unmatched type returns null.
		/// </summary>
		private OverlayEditor createOverlayEditor(MapControl mapControl, LayerVariables layer)
		{
			OverlayEditor editor = null;

            if (layer is CircleOverlay)
			    editor = new CircleOverlayEditor(mapControl, layer as CircleOverlay);
            else if (layer is PointOverlay)
			    editor = new PointOverlayEditor(mapControl, layer as PointOverlay);
            else if (layer is LineOverlay)
			    editor = new LineOverlayEditor(mapControl, layer as LineOverlay);
			else if (layer is StripOverlay)
				editor = new StripOverlayEditor(mapControl, layer as StripOverlay);
			else if (layer is SweepSurfaceOverlay)
			{
				SweepSurfaceOverlay sweepLayer = layer as SweepSurfaceOverlay;
				sweepLayer.ElevationLayers = ProjVars.ElevationLayers;
				sweepLayer.OverlayLayers = ProjVars.OverlayLayers;
				editor = new SweepSurfaceEditor(mapControl, sweepLayer);
			}
			else if (layer is PolylineOverlay)
			{
				PolylineOverlay polylineLayer = layer as PolylineOverlay;
				polylineLayer.ElevationLayers = ProjVars.ElevationLayers;
				// When HackyContoursOverlay is a ContourBankData, it gets the same collections and
				// the current preview flag as its parent.
				var hackyLayer = polylineLayer.HackyContoursOverlay as ContourBankData;
				if (hackyLayer != null)
				{
					hackyLayer.ElevationLayers = ProjVars.ElevationLayers;
					hackyLayer.OverlayLayers = ProjVars.OverlayLayers;
					hackyLayer.IsInPreviewMode = IsInPreviewMode;
				}
				editor = new PolylineOverlayEditor(mapControl, polylineLayer);
			}
			else if (layer is DamOverlay)
				editor = new DamOverlayEditor(mapControl, layer as DamOverlay);
			else if (layer is PolygonOverlay)
				editor = new PolygonOverlayEditor(mapControl, layer as PolygonOverlay);
			else if (layer is ABLinesOverlay)
				editor = new ABLinesOverlayEditor(mapControl, layer as ABLinesOverlay);
			else if (layer is ElevationsGridOverlay)
			{
				var gridOverlay = layer as ElevationsGridOverlay;
				gridOverlay.ElevationLayers = ProjVars.ElevationLayers;
				editor = new ElevationsGridOverlayEditor(mapControl, gridOverlay);
			}
			else if (layer is SlopesGridOverlay)
			{
				var gridOverlay = layer as SlopesGridOverlay;
				gridOverlay.ElevationLayers = ProjVars.ElevationLayers;
				editor = new SlopesGridOverlayEditor(mapControl, gridOverlay);
			}
			else if (layer is SlopeIndicator)
			{
				var indicator = layer as SlopeIndicator;
				indicator.ElevationLayers = ProjVars.ElevationLayers;
				editor = new SlopeIndicatorEditor(mapControl, indicator);
			}
			else if (layer is ContourLinesOverlay)
			{
				var contourOverlay = layer as ContourLinesOverlay;
				contourOverlay.ElevationLayers = ProjVars.ElevationLayers;
				contourOverlay.BusyStatus = BusyOverlayStatus;
				editor = new ContourLinesOverlayEditor(mapControl, contourOverlay);
			}
			else if (layer is FlowPathOverlay)
			{
				var contourOverlay = layer as FlowPathOverlay;
				contourOverlay.ElevationLayers = ProjVars.ElevationLayers;
				contourOverlay.BusyStatus = BusyOverlayStatus;
				editor = new FlowPathEditor(mapControl, contourOverlay);
			}

			return editor;
		}

		#endregion

		#endregion//HelperCode functions
        public string ProjectToLoadOnBoot { get; set; }

        /// <summary>
        /// The ancestor Window is looked up on first use and cached in _parentWindow_. If none is
        /// found, it stays null and the lookup repeats on the next access. It serves as the owner
        /// of the save error boxes.
        /// </summary>
        private Window _parentWindow
        {
            get
            {
                if (_parentWindow_ == null)
                {
                    _parentWindow_ = CommonLib.HelperCode.UIHelper.FindAncestor<Window>(this);
                }
                return _parentWindow_;
            }
        }
        /// <summary>
        /// Given a layer, sets only that layer's opacity. Given a null layer, applies opacity to
        /// every active layer in the collection, and if both are null it does nothing. Opacity is
        /// stored as a percentage, so 75 becomes 0.75.
        /// </summary>
        private void synchronizeMapperWithLayerItem(IEnumerable<LayerVariables> layerCollection, LayerVariables layer)
        {
            if (layer == null)
            {
                if (layerCollection == null)
                    return;
                foreach (LayerVariables l in layerCollection)
                {
                    if (l.IsActive) mapper.SetLayerOpacity(l.MapperId, l.Opacity / 100d);
                }
            }
            else
            {
                mapper.SetLayerOpacity(layer.MapperId, layer.Opacity / 100.0);
            }
        }

        /// <summary>
        /// Refuses to save in preview mode, and hands off to saveProjectAs when the project has no
        /// filename. It returns true only after a successful write, and on any exception it shows a
        /// message and returns false.
        /// </summary>
        private bool saveProject()
        {
			if (IsInPreviewMode)
				return false;

            string filename = ProjVars.Filename;
            if (string.IsNullOrEmpty(filename))
            {
                return saveProjectAs();
            }

            try
            {
                ProjVars.Save(filename, false, false);
            }
            catch (Exception exc)
            {
	            switch (exc)
	            {
		            // Cases are matched in order. For a grid serialization failure, the elevation
		            // layer owning the failing grid is looked up; if none is found, ?. leaves the
		            // name empty. Only the default case sends the exception to telemetry.
		            case MapLib.SerializableGridLayer.GridSerializerException exception:
                        ElevationLayerVariables layer = ProjVars.ElevationLayers
                                .OfType<ElevationLayerVariables>()
                                .FirstOrDefault(l => l.GridLayer == exception.SerializableGridLayer);
                        MessageBox.Show(_parentWindow, $"One of the layers ({layer?.DisplayName}", "Saving file failed");
			            break;
		            case UnauthorizedAccessException unauthorized:
			            MessageBox.Show(_parentWindow, exc.Message + Environment.NewLine + "Try saving the file to a new filename using 'Save As'", "Is this a finalized project?"); 
			            break;
		            case IOException ioError:
			            MessageBox.Show(_parentWindow, exc.Message + Environment.NewLine + "Try saving the file to a new path using 'Save As'", "Saving file failed");
			            break;
		            default:
			            MessageBox.Show(_parentWindow, exc.Message);
			            Telemetry.TrackException(exc); 
			            break;
	            }

                return false;
            }
            
            // Update the window to remove the modification indicator (*) from the title
		    ProjVars.ResetModifiedFlag();
            Notifier.Info("Project saved.");

			ctrlRecentFileList.InsertFile(filename);
            return true;
        }
    }
}
