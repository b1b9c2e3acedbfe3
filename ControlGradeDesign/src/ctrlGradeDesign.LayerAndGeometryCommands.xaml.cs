/*
 * Routed command handlers for the grade design control, covering the layer lists, undo/redo,
 * geometry editing, region and boundary splitting, and overlay creation. Each Executed handler
 * unpacks e.Parameter (a Tuple or an overlay object) into the arguments of an UndoableAction from
 * ControlGradeDesign.Actions and passes it to ActionManager.Execute, the single place that runs,
 * records and undoes actions. The CanExecute handlers enable a command by checking the parameter's
 * shape and the collection's count or selection, or by checking that the project has a UTM zone. A
 * failed Execute, Undo or Redo returns false and is signalled with a warning beep instead of an
 * exception. A sliding update turns off undo, script logging and info notification on its action,
 * while a non-sliding update can pass the pre-change value to SetUndoData.
 */
using System;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Xceed.Wpf.Toolkit;
using GradeDesignProjectVariables;
using CommonLib;
using Mapper;
using GlobalLib;
using CommonLib.HelperCode;
using CommonWindows;
using CommonWindows.HelperCode;
using OxyPlot;
using OxyPlot.Series;
using DotSpatial.Topology;
using System.Collections.Concurrent;
using ControlRegionSelection;
using ControlLayerManagement.Models;
using ControlLayerManagement;
using MapLib;
using TwoDTree;
using System.ComponentModel;
using System.Windows.Markup;
using System.Windows.Media.Media3D;
using TrimbleDotGpsLib;
using ControlOverlays;
using ControlOverlays.Models;
using JdEicHelpers;
using ScriptableActions;

namespace ControlGradeDesign
{
    public partial class ctrlGradeDesign : NotifyableUserControl
    {
        #region Layer Commands

        private void activateIndividual_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The parameter must be exactly this four-item Tuple: collection, layer index, new
            // active state and an activate-all flag. Any other shape makes the 'as' cast null, and
            // the handler throws.
            var parameters = (e.Parameter as Tuple<LayerVariablesCollection, int, bool, bool>);
            if (parameters == null)
                throw new ArgumentException("Error occurred whilst trying to show this layer");

            var layerVarsCollection = parameters.Item1;
            var index = parameters.Item2;
            var isActive = parameters.Item3;
            var activateAll = parameters.Item4;

            // All four values go unchanged to ActivateIndividualAt. This handler does no index
            // checking of its own.
            UndoableAction action =
                new ControlGradeDesign.Actions.Layers.ActivateIndividualAt(
                    layerVarsCollection, index, 
                    isActive, activateAll);
            ActionManager.Execute(action);
        }

        private void activateIndividual_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Enabled only when the parameter has the expected Tuple shape and its collection
            // holds at least one layer. The index and both flags are not consulted.
            var parameters = (e.Parameter as Tuple<LayerVariablesCollection, int, bool, bool>);
            e.CanExecute = (parameters != null && parameters.Item1.Count > 0);
        }


        private void activeAll_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // A parameter that is not a LayerVariablesCollection becomes null through 'as'.
            // activeAll_CanExecute keeps the command disabled in that case.
            UndoableAction action = 
                    new ControlGradeDesign.Actions.Layers.ActiveAll(e.Parameter as LayerVariablesCollection);
            ActionManager.Execute(action);
        }

        private void activeAll_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var layerVarsCollection = (e.Parameter as LayerVariablesCollection);
            // Needs a non-null collection with at least one layer. Selection does not matter for
            // the all/none commands.
            e.CanExecute = (layerVarsCollection != null && layerVarsCollection.Count > 0);
        }


        private void activeNone_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Mirrors activeAll_Executed, using the ActiveNone action on the same collection
            // parameter.
            UndoableAction action =
                    new ControlGradeDesign.Actions.Layers.ActiveNone(e.Parameter as LayerVariablesCollection);
            ActionManager.Execute(action);
        }

        private void activeNone_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var layerVarsCollection = (e.Parameter as LayerVariablesCollection);
            e.CanExecute = (layerVarsCollection != null && layerVarsCollection.Count > 0);
        }

        private void activateSelected_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The whole collection is passed to the action, not just the selected layers.
            UndoableAction action =
                new ControlGradeDesign.Actions.Layers.ActivateSelected(
                    e.Parameter as LayerVariablesCollection);
            ActionManager.Execute(action);
        }

        private void activateSelected_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Unlike the all/none commands, this one needs at least one selected layer, as counted
            // by GetSelected, not just a non-empty collection.
            var layerVarsCollection = (e.Parameter as LayerVariablesCollection);
            e.CanExecute = (layerVarsCollection != null && (layerVarsCollection.GetSelected().Count > 0));
        }



        private void deactivateSelected_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Counterpart of activateSelected_Executed. The same collection-level parameter goes
            // to DeactivateSelected.
            UndoableAction action =
                    new ControlGradeDesign.Actions.Layers.DeactivateSelected(
                        e.Parameter as LayerVariablesCollection);
            ActionManager.Execute(action);
        }

        private void deactivateSelected_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var layerVarsCollection = (e.Parameter as LayerVariablesCollection);
            // Uses the same selection-based guard as activateSelected_CanExecute.
            e.CanExecute = (layerVarsCollection != null && (layerVarsCollection.GetSelected().Count > 0));
        }


        private void visibilityAll_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The visibility-all and visibility-none commands share the VisibilityChange action
            // and differ only in the value passed: 100 here, 0 in visibilityNone_Executed.
            UndoableAction action =
                    new ControlGradeDesign.Actions.Layers.VisibilityChange(
                        e.Parameter as LayerVariablesCollection, 100d);
            ActionManager.Execute(action);
        }

        private void visibilityAll_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var layerVarsCollection = (e.Parameter as LayerVariablesCollection);
            e.CanExecute = (layerVarsCollection != null && layerVarsCollection.Count > 0);
        }


        private void visibilityNone_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Same action as visibilityAll_Executed, but with 0 as the visibility value.
            UndoableAction action =
                    new ControlGradeDesign.Actions.Layers.VisibilityChange(
                        e.Parameter as LayerVariablesCollection, 0d);
            ActionManager.Execute(action);
        }

        private void visibilityNone_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var layerVarsCollection = (e.Parameter as LayerVariablesCollection);
            e.CanExecute = (layerVarsCollection != null && layerVarsCollection.Count > 0);
        }


        private void visibilitySet_Executed(object sender, ExecutedRoutedEventArgs e)
        {
             // Parameter Tuple: collection, layer index, new visibility, a sliding flag, and the
             // visibility from before the change (nullable). This handler does not null-check the
             // cast, so it relies on visibilitySet_CanExecute.
             var parameters = (e.Parameter as Tuple<LayerVariablesCollection, int, double, bool, double?>);
             LayerVariablesCollection layerVariablesCollection = parameters.Item1;
             int index = parameters.Item2;
             double newVis = parameters.Item3;
             bool sliding = parameters.Item4;
             double? previousVis = parameters.Item5;
             var lvs = layerVariablesCollection[index];

        // The action receives only the collection, index and new value. The sliding flag and
        // previous value are applied to the action afterwards.
        ControlGradeDesign.Actions.Layers.VisibilitySetAt action = new
                    ControlGradeDesign.Actions.Layers.VisibilitySetAt(parameters.Item1, parameters.Item2, parameters.Item3);
            // While the value is sliding, each intermediate step runs without undo, script logging
            // or info notification, so none of these steps enters the history.
            if (sliding == true)
            {
                action.UndoEnabled = false;
                action.ScriptLogEnabled = false;
                action.InfoNotificationEnabled = false;
            } 
            else
            {
                // A non-sliding call with a previous value records that value as undo data. When
                // previousVis is null, SetUndoData is not called.
                if (previousVis != null)
                    action.SetUndoData(previousVis.Value);
            }
            ActionManager.Execute(action);
        }

        private void visibilitySet_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var parameters = (e.Parameter as Tuple<LayerVariablesCollection, int, double, bool, double?>);
            // Enabled for a well-shaped Tuple with a non-empty collection and a non-negative
            // index. For example, an index of -1 disables the command.
            e.CanExecute = (parameters != null && parameters.Item1 != null 
                            && parameters.Item1.Count > 0 
                            && parameters.Item2 >= 0);
        }


        private void visibilitySetAll_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Parameter Tuple: the collection and the single visibility value that
            // VisibilitySetAll receives for it.
            var parameters = (e.Parameter as Tuple<LayerVariablesCollection, double>);
            UndoableAction action =
                    new ControlGradeDesign.Actions.Layers.VisibilitySetAll(parameters.Item1, parameters.Item2);
            ActionManager.Execute(action);
        }

        private void visibilitySetAll_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var parameters = (e.Parameter as Tuple<LayerVariablesCollection, double>);
            // Needs the Tuple shape, a non-null collection and at least one layer.
            e.CanExecute = (parameters != null && parameters.Item1 != null && parameters.Item1.Count > 0);
        }

        private void layerMove_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // A wrong parameter shape or a null collection makes this handler return quietly, with
            // no exception and no beep.
            var parameters = (e.Parameter as Tuple<LayerVariablesCollection, int, int>);
            if (parameters != null)
            {
                var layerVarsCollection = parameters.Item1;
                var oldIndex = parameters.Item2;
                var newIndex = parameters.Item3;
                if (layerVarsCollection != null)
                {
                    // The old and new indices go to MoveLayerAt as given. For example, (2, 2)
                    // still executes, only without undo and script logging.
                    UndoableAction action =
                        new Actions.Layers.MoveLayerAt(layerVarsCollection, oldIndex, newIndex);
                    // A move to the same index is the layer lists' refresh: it stays off the undo
                    // stack and the script log.
                    if (oldIndex == newIndex)
                    {
                        action.UndoEnabled = false;
                        action.ScriptLogEnabled = false;
                    }
                    ActionManager.Execute(action);
                }
            }
        }


        private void layerSetDisplayName_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Parameter Tuple: collection, layer index and the new display name, which goes
            // unchanged to DisplayNameSetAt.
            var parameters = (e.Parameter as Tuple<LayerVariablesCollection, int, string>);
            var layerVarsCollection = parameters.Item1;
            var index = parameters.Item2;
            var newName = parameters.Item3;
            UndoableAction action =
                    new Actions.Layers.DisplayNameSetAt(layerVarsCollection, index, newName);
            ActionManager.Execute(action);
        }

        private void layerSetDisplayName_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var parameters = (e.Parameter as Tuple<LayerVariablesCollection, int, string>);
            // Checks only the Tuple shape and that the collection is non-empty. The index and name
            // are not checked here.
            e.CanExecute = (parameters != null && parameters.Item1.Count > 0);
        }



        #endregion

        #region Application Commands
        #region Undo/Redo

        private void undo_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Undo reports failure by returning false, which becomes a warning beep with the
            // shared frequency and duration constants.
            if (!ActionManager.Undo())
            {
                Beeper.Beep(WARNING_BEEP_FREQUENCY, WARNING_BEEP_DURATION);
            }
        }

        private void undo_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // The command's enabled state follows ActionManager.CanUndo directly.
            e.CanExecute = ActionManager.CanUndo;
        }

        /// <summary>
        /// Undo when the undo command is executed
        /// </summary>
        private void undoBeep_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Delegates to undo_Executed, so both command bindings share the beep-on-failure
            // behaviour.
            undo_Executed(sender, e);
        }



        private void redo_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Same pattern as undo: a false result from Redo becomes a warning beep.
            if (!ActionManager.Redo())
            {
                Beeper.Beep(WARNING_BEEP_FREQUENCY, WARNING_BEEP_DURATION);
            }
        }

        private void redo_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // The enabled state follows ActionManager.CanRedo.
            e.CanExecute = ActionManager.CanRedo;
        }

        /// <summary>
        /// Redo when the redo command is executed
        /// </summary>
        private void redoBeep_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Delegates to redo_Executed, so the beep-on-failure behaviour lives in one place.
            redo_Executed(sender, e);
        }
        #endregion
        #endregion

        #region Geometry Commands
        private void geometryMoveVertex_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Parameter Tuple: layer, node index, node sub-index, new position, sliding flag and
            // the position before the move. Only the X and Y of the new position reach MoveVertex.
            var parameters = e.Parameter as Tuple<LayerVariables, int, int, System.Windows.Point, bool, System.Windows.Point>;
            var layerVars = parameters.Item1;
            var nodeIndex = parameters.Item2;
            var nodeSubIndex = parameters.Item3;
            var newPosition = parameters.Item4;
            var sliding = parameters.Item5;
            var oldPosition = parameters.Item6;

            ControlGradeDesign.Actions.Geometry.MoveVertex action = new
                ControlGradeDesign.Actions.Geometry.MoveVertex(layerVars, nodeIndex, nodeSubIndex, newPosition.X, newPosition.Y);
            // A sliding move runs with undo, script logging and notifications all turned off, so
            // dragging does not fill the history.
            if (sliding)
            {
                action.UndoEnabled = false;
                action.ScriptLogEnabled = false;
                action.InfoNotificationEnabled = false;

                // When a sliding move fails, no beep sounds. If an editor is active, it updates
                // the node whose index is read from action.TargetData as an int.
                if (!ActionManager.Execute(action))
                {
                    if (this._activeGeometryEditor != null)
                        this._activeGeometryEditor.UpdateNode((int)action.TargetData);
                }
            }
            else
            {
                // A non-sliding move records oldPosition as undo data. A failure here is not
                // beeped.
                action.SetUndoData(oldPosition);
                ActionManager.Execute(action);
            }
        }

        
        private void geometryAddVertex_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Parameter Tuple: layer, new point and insertion index. The point is split into X and
            // Y for AddVertex.
            var parameters = e.Parameter as Tuple<LayerVariables, System.Windows.Point, int>;
            var layerVars = parameters.Item1;
            var newPosition = parameters.Item2;
            var insertIndex = parameters.Item3;

            UndoableAction action = new
                Actions.Geometry.AddVertex(layerVars, newPosition.X, newPosition.Y, insertIndex);
            ActionManager.Execute(action);
        }

        private void updateGeometryParameters_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Both the old and the new GeometryState are passed, so the action holds each side of
            // the parameter change.
            var parameters = e.Parameter as Tuple<LayerVariables,
                                                  GeometryState,
                                                  GeometryState>;
            var layerVars = parameters.Item1;
            var oldState = parameters.Item2;
            var newState = parameters.Item3;

            UndoableAction action = new
                Actions.Geometry.UpdateGeometryParameters(layerVars, oldState, newState);

            ActionManager.Execute(action);
        }
        private void geometryInsertVertex_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Parameter Tuple: layer, node index, node sub-index and position. These go unchanged
            // to InsertVertex.
            var parameters = e.Parameter as Tuple<LayerVariables, int, int, System.Windows.Point>;
            var layerVars = parameters.Item1;
            var nodeIndex = parameters.Item2;
            var nodeSubIndex = parameters.Item3;
            var newPosition = parameters.Item4;

            UndoableAction action =
                new Actions.Geometry.InsertVertex(layerVars, nodeIndex, nodeSubIndex, newPosition.X, newPosition.Y);
            ActionManager.Execute(action);
        }

        private void geometryDeleteVertex_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var parameters = e.Parameter as Tuple<LayerVariables, int>;
            var layerVars = parameters.Item1;
            var nodeIndex = parameters.Item2;

            // The action gets only the layer and node index. No sub-index is used for a delete.
            UndoableAction action =
                new ControlGradeDesign.Actions.Geometry.DeleteVertex(layerVars, nodeIndex);

            // Failure beeps with a fixed 200 duration rather than WARNING_BEEP_DURATION. The
            // split, edge and region handlers below do the same.
            if (!ActionManager.Execute(action))
                Beeper.Beep(WARNING_BEEP_FREQUENCY, 200);
        }

        private void regionDeleteEdge_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Unlike the vertex commands, this handler expects GeometryLayerVariables as the
            // Tuple's first item.
            var parameters = e.Parameter as Tuple<GeometryLayerVariables, int, int>;
            GeometryLayerVariables layerVars = parameters.Item1;
            int nodeIndex = parameters.Item2;
            int nodeSubIndex = parameters.Item3;

            // A null layer or -1 in either index is rejected with a beep before any action is
            // created.
            if (layerVars == null || nodeIndex == -1 || nodeSubIndex == -1)
            {
                Beeper.Beep(WARNING_BEEP_FREQUENCY, 200);
                return;
            }

            UndoableAction action =
                new Actions.Geometry.DeleteEdge(layerVars, nodeIndex, nodeSubIndex);

            if (!ActionManager.Execute(action))
                Beeper.Beep(WARNING_BEEP_FREQUENCY, 200);
        }


        private void regionSplit_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The Tuple's first item is not read. The target collection comes from the layers tab
            // instead.
            var parameters = e.Parameter as Tuple<LayerVariables, System.Windows.Point, System.Windows.Point, bool>;
            var startPoint = parameters.Item2;
            var endPoint = parameters.Item3;
            var cutInvertedRegions = parameters.Item4;
            // Tab index 1 selects the boundary layers, and any other index selects the region
            // layers. For example, index 0 or 2 splits regions.
            LayerVariablesCollection layerVarsCollection =
                 (layersTabControl.SelectedIndex == 1) ? ProjVars.BoundaryLayers : ProjVars.RegionLayers;

            UndoableAction action = null;

            // The collections are compared by reference. Only the region split receives the
            // cutInvertedRegions flag.
            if (layerVarsCollection == ProjVars.RegionLayers)
            {
                action = new Actions.Regions.SplitRegion(layerVarsCollection, startPoint.X, startPoint.Y, endPoint.X, endPoint.Y, cutInvertedRegions);
            }
            else if (layerVarsCollection == ProjVars.BoundaryLayers)
            {
                action = new Actions.Boundaries.SplitBoundary(layerVarsCollection, startPoint.X, startPoint.Y, endPoint.X, endPoint.Y);
            }

            // Returns with no beep when neither collection matched and no action was built.
            if (action == null)
                return;

            if (!ActionManager.Execute(action))
                Beeper.Beep(WARNING_BEEP_FREQUENCY, 200);
        }

        private void regionMultiSplit_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Unlike regionSplit_Executed, this handler takes the target collection from the
            // parameter. The cut line is supplied as a double array.
            var parameters = e.Parameter as Tuple<LayerVariablesCollection, double[]>;
            var layerVarsCollection = parameters.Item1;
            var polyline = parameters.Item2;

            UndoableAction action = null;

            // Reference comparison against the project's collections. Any other collection leaves
            // action null, and the handler returns quietly.
            if (layerVarsCollection == ProjVars.RegionLayers)
            {
                action = new Actions.Regions.MultiSplitRegion(layerVarsCollection, polyline);
            }
            else if (layerVarsCollection == ProjVars.BoundaryLayers)
            {
                action = new Actions.Boundaries.MultiSplitBoundary(layerVarsCollection, polyline);
            }

            if (action == null)
                return;

            if (!ActionManager.Execute(action))
                Beeper.Beep(WARNING_BEEP_FREQUENCY, 200);
        }

        private void regionAddGeometry_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var parameters = e.Parameter as Tuple<LayerVariables, System.Windows.Point[]>;
            var points = parameters.Item2;
            // The picked points are converted to a double[] by pointsToDoubles before being handed
            // to the create actions.
            double[] polygon = pointsToDoubles(points);
            // The target collection is chosen by the same tab rule as regionSplit_Executed: index
            // 1 means boundaries, anything else means regions.
            LayerVariablesCollection layerVarsCollection =
                 (layersTabControl.SelectedIndex == 1) ? ProjVars.BoundaryLayers : ProjVars.RegionLayers;
            // The project's UtmZone and UtmNs values are passed into the new geometry.
            // regionAddGeometry_CanExecute requires the UTM zone to be defined.
            var utmZone = ProjVars.UtmZone;
            var utmNs = ProjVars.UtmNs;

            UndoableAction action = null;
            var selectedLayers = layerVarsCollection.GetSelected();
            // A layer is passed only when exactly one layer is selected. Zero or several selected
            // layers give null.
            var selectedLayer = selectedLayers.Count == 1 ? selectedLayers[0] as GeometryLayerVariables : null;
            if (layerVarsCollection == ProjVars.RegionLayers)
            {
                // The 'as' cast gives null if the selected layer is not a RegionLayerVariables.
                // CreateBoundary below does the same with BoundaryLayerVariables.
                action = new Actions.Regions.CreateRegion(layerVarsCollection, selectedLayer as RegionLayerVariables, utmZone, utmNs, polygon);
            }
            else
            {
                action = new Actions.Boundaries.CreateBoundary(layerVarsCollection, selectedLayer as BoundaryLayerVariables, utmZone, utmNs, polygon);
            }

            if (!ActionManager.Execute(action))
                Beeper.Beep(WARNING_BEEP_FREQUENCY, 200);
        }

        private void regionAddGeometry_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Creating geometry is enabled only once the project exists and has a defined UTM
            // zone. The overlay create commands use the same guard.
            e.CanExecute = (ProjVars != null && ProjVars.IsUtmZoneDefined);
        }

        // Overlay
        private void overlayCreateCircle_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The parameter is the CircleOverlay object itself. It is set as the action's
            // NewLayer, and its Center and RadiusPoint coordinates are passed separately.
            var layerVars = e.Parameter as CircleOverlay;
            System.Windows.Point center = layerVars.Center;
            System.Windows.Point radiusPoint = layerVars.RadiusPoint;
            var action = new Actions.Overlays.CreateCircle(ProjVars.OverlayLayers,
                                                           center.X, center.Y, radiusPoint.X, radiusPoint.Y) { NewLayer = layerVars };
            // The selection is cleared before Execute, so after a successful creation only the new
            // layer is marked selected.
            ProjVars.OverlayLayers.ClearSelection();
            var result = ActionManager.Execute(action);
            if (!result)
            {
                Beeper.Beep(WARNING_BEEP_FREQUENCY, WARNING_BEEP_DURATION);
            }
            else
            {
                //set IsSelected though it should happen in CreateLayer
                layerVars.IsSelected = true;

                // Go to edit mode after creation
                buttonOverlayEdit.IsChecked = true;
            }
        }

        private void overlayCreateCircle_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Same UTM-zone guard as the other create commands.
            e.CanExecute = (ProjVars != null && ProjVars.IsUtmZoneDefined);
        }


        private void overlayCreatePoint_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The parameter is a PointOverlay whose SelectedItem carries the location, value and
            // label of the point being placed.
            var layerVars = e.Parameter as PointOverlay;

            var layers = ProjVars.OverlayLayers.GetSelected();
            PointOverlay pointOverlay = null;
            // The point is added to an existing layer only when exactly one layer is selected,
            // that layer is active, and it is a PointOverlay. In every other case a new layer is
            // created.
            if (layers.Count == 1 && layers[0].IsActive && layers[0] is PointOverlay)
            {
                pointOverlay = layers[0] as PointOverlay;
            }
            
            bool result;

            if (pointOverlay != null)
            {
                (layerVars.Editor as ControlOverlays.PointOverlayEditor).Clear();
                // Before adding, the passed overlay's editor is cleared. The location, value and
                // label are then copied from its SelectedItem into the action.
                var action = new Actions.Overlays.AddPoint(ProjVars.OverlayLayers,
                                                           pointOverlay,
                                                           layerVars.SelectedItem.Location.X, layerVars.SelectedItem.Location.Y,
                                                           layerVars.SelectedItem.Value,
                                                           layerVars.SelectedItem.Label);
                
                result = ActionManager.Execute(action);

                if (result)
                {
                    buttonOverlayEdit.IsChecked = true;
                }

            }
            else
            {
                // The new-layer path also passes the project's UTM zone and UtmNs, and it uses the
                // parameter object itself as NewLayer.
                var action = new Actions.Overlays.CreatePoint(ProjVars.OverlayLayers,
                                                              layerVars.SelectedItem.Location.X, layerVars.SelectedItem.Location.Y,
                                                              layerVars.SelectedItem.Value,
                                                              layerVars.SelectedItem.Label,
                                                              ProjVars.UtmZone, ProjVars.UtmNs) { NewLayer = layerVars };

                // As with circles, clearing the selection first leaves only the new layer selected
                // after success.
                ProjVars.OverlayLayers.ClearSelection();
                result = ActionManager.Execute(action);
                if (result)
                {
                    //set IsSelected though it should happen in CreateLayer
                    layerVars.IsSelected = true;

                    // Go to edit mode after creation
                    buttonOverlayEdit.IsChecked = true;
                }
            }


            // Both paths share one failure beep, driven by the result of whichever action ran.
            if (!result)
            {
                Beeper.Beep(WARNING_BEEP_FREQUENCY, WARNING_BEEP_DURATION);
            }

            // Runs after both paths, whether or not the action succeeded.
            updateLayerSelectionProperties();
        }

        private void overlayCreatePoint_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (ProjVars != null && ProjVars.IsUtmZoneDefined);
        }

        private void overlayDeletePoint_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Parameter Tuple: the PointOverlay layer and the index of the point to remove.
            var parameters = e.Parameter as Tuple<PointOverlay, int>;
            var layerVars = parameters.Item1;
            var index = parameters.Item2;

            var action = new Actions.Overlays.DeletePointAt(
                                    ProjVars.OverlayLayers, layerVars, index);
            // Failure beeps with the standard warning duration, unlike the 200 used by the
            // geometry deletes.
            var result = ActionManager.Execute(action);
            if (!result)
            {
                Beeper.Beep(WARNING_BEEP_FREQUENCY, WARNING_BEEP_DURATION);
            }
        }

        private void overlayCreateLine_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The parameter is a LineOverlay. Its SelectedItem supplies the endpoints, label and
            // arrow flags of the line being placed.
            var layerVars = e.Parameter as LineOverlay;

            var layers = ProjVars.OverlayLayers.GetSelected();
            LineOverlay lineOverlay = null;
            // Same rule as points: append to a single, active, selected LineOverlay, or otherwise
            // create a new line layer.
            if (layers.Count == 1 && layers[0].IsActive && layers[0] is LineOverlay)
            {
                lineOverlay = layers[0] as LineOverlay;
            }

            // These values are read before branching, because both the AddLine and CreateLine
            // paths need them.
            System.Windows.Point start = layerVars.SelectedItem.StartPoint;
            System.Windows.Point end = layerVars.SelectedItem.EndPoint;
            string label = layerVars.SelectedItem.Label;
            bool arrowAtStart = layerVars.SelectedItem.ArrowAtStart;
            bool arrowAtEnd = layerVars.SelectedItem.ArrowAtEnd;
            bool result;

            if (lineOverlay != null)
            {
                (layerVars.Editor as ControlOverlays.LineOverlayEditor).Clear();
                // The append path does not set IsSelected. It only switches to edit mode on
                // success.
                var action = new Actions.Overlays.AddLine(ProjVars.OverlayLayers, lineOverlay,
                                                           start.X, start.Y, end.X, end.Y, label, arrowAtStart, arrowAtEnd);
                result = ActionManager.Execute(action);

                if (result)
                {
                    // Go to edit mode after creation
                    buttonOverlayEdit.IsChecked = true;
                }

            }
            else
            {
                // Unlike CreatePoint, CreateLine receives no UTM zone or UtmNs arguments.
                var action = new Actions.Overlays.CreateLine(ProjVars.OverlayLayers,
                                                              start.X, start.Y, end.X, end.Y, label, arrowAtStart, arrowAtEnd) { NewLayer = layerVars };

                ProjVars.OverlayLayers.ClearSelection();
                result = ActionManager.Execute(action);
                if (result)
                {
                    //set IsSelected though it should happen in CreateLayer
                    layerVars.IsSelected = true;

                    // Go to edit mode after creation
                    buttonOverlayEdit.IsChecked = true;
                }

            }

            // A single beep covers failure on either path.
            if (!result)
            {
                Beeper.Beep(WARNING_BEEP_FREQUENCY, WARNING_BEEP_DURATION);
            }

            // As in overlayCreatePoint_Executed, this runs whatever the result.
            updateLayerSelectionProperties();
        }

        private void overlayCreateLine_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (ProjVars != null && ProjVars.IsUtmZoneDefined);
        }



        private void overlayDeleteLine_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Parameter Tuple: the LineOverlay layer and the index of the line to remove.
            var parameters = e.Parameter as Tuple<LineOverlay, int>;

            var layerVars = parameters.Item1;
            var index = parameters.Item2;

            var action = new Actions.Overlays.DeleteLineAt(
                                    ProjVars.OverlayLayers, layerVars, index);
            // A false result from DeleteLineAt gives the standard warning beep.
            var result = ActionManager.Execute(action);
            if (!result)
            {
                Beeper.Beep(WARNING_BEEP_FREQUENCY, WARNING_BEEP_DURATION);
            }
        }

        private void overlayCreateStrip_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The parameter is the StripOverlay. Its origin, length, width and bearing are passed
            // to CreateStrip, and the object itself becomes NewLayer.
            var layerVars = e.Parameter as StripOverlay;

            var action = new Actions.Overlays.CreateStrip(ProjVars.OverlayLayers,
                                                           layerVars.Origin.X, layerVars.Origin.Y, layerVars.Length, layerVars.Width, layerVars.Bearing) { NewLayer = layerVars };
            // Clearing the selection before Execute leaves only the new strip selected after
            // success.
            ProjVars.OverlayLayers.ClearSelection();
            var result = ActionManager.Execute(action);
            if (!result)
            {
                Beeper.Beep(WARNING_BEEP_FREQUENCY, WARNING_BEEP_DURATION);
            }
            else
            {
                //set IsSelected though it should happen in CreateLayer
                layerVars.IsSelected = true;

                // Go to edit mode after creation
                buttonOverlayEdit.IsChecked = true;
            }
            // Unlike the circle handler, strip creation refreshes the layer selection properties
            // after every attempt.
            updateLayerSelectionProperties();
        }

        private void overlayCreateStrip_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Strip creation uses the same project and UTM-zone guard as the other overlay create
            // commands.
            e.CanExecute = (ProjVars != null && ProjVars.IsUtmZoneDefined);
        }
        #endregion

    }
}
