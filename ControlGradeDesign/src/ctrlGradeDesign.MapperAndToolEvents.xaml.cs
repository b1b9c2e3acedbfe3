/*
 * Routes the map toolbar, mapper events and the tool buttons to the map and the project layers.
 * Toolbar presses either set a cursor override on the mapper or run a one-shot map action.
 * Multi-slice lines are flattened into coordinates and sent to the region multi-split command. The
 * check and uncheck handlers share the active-tool fields: _activeGeometryEditor,
 * _activeGeometryToolButton, _activeOverlayEditor, _activeToolButton and _activeChildWindow.
 * Unchecking tears down at most one of them, checking them in the order geometry editor, overlay
 * editor, child window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using CommonLib;
using ControlOverlays;

namespace ControlGradeDesign
{
    public partial class ctrlGradeDesign : CommonWindows.HelperCode.NotifyableUserControl
    {
        /// <summary>
        /// Every press is recorded to telemetry first. Arrow removes the cursor override, while
        /// Ruler, Hand and Magnifier replace it. The remaining tools act once and leave the cursor
        /// mode unchanged, and unlisted tools are ignored.
        /// </summary>
        private void mappertoolbar_ToolClickedEvent(object sender, MapperToolbar.ToolClickEventArgs e)
        {
            Telemetry.TrackFunctionUsage("Map Tools", e.Tool.ToString());
            switch (e.Tool)
            {
                case MapperToolbar.ToolTypes.Arrow:
                    mapper.TypeOfCursorOverride = null;
                    break;
                case MapperToolbar.ToolTypes.Ruler:
                    mapper.TypeOfCursorOverride = Mapper.HelperCode.MappingCursorType.Ruler;
                    break;
                case MapperToolbar.ToolTypes.Hand:
                    mapper.TypeOfCursorOverride = Mapper.HelperCode.MappingCursorType.Pan;
                    break;
                case MapperToolbar.ToolTypes.Magnifier:
                    mapper.TypeOfCursorOverride = Mapper.HelperCode.MappingCursorType.Magnifier;
                    break;
                case MapperToolbar.ToolTypes.Expand:
                    mapper.ZoomToFullExtent(false);
                    break;
                case MapperToolbar.ToolTypes.Crosshairs:
                    mapper.ShowCrosshairs = !mapper.ShowCrosshairs;
                    break;
                case MapperToolbar.ToolTypes.Rotate:
                    // Each press adds 90 degrees to the current rotation through AngleAdd rather
                    // than setting a fixed angle.
                    mapper.MapRotation = CommonLib.HelperCode.AngleCalcs.AngleAdd(mapper.MapRotation, 90);
                    break;
                case MapperToolbar.ToolTypes.FileCapture:
                    mapper.SaveGeoreferencedSnapShot("Snapshot");
                    break;
                case MapperToolbar.ToolTypes.GoogleEarth:
                    mapper.ExportKmz();
                    break;
                case MapperToolbar.ToolTypes.ToggleLayers:
                    mapper.ToggleLayerWindow();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// An elevation source is attached only when the layer has none, so an existing provider is
        /// never replaced; a null layer is ignored.
        /// </summary>
        private void mapper_MeasurementChangedEvent(object sender, Mapper.Layers.MeasurementLayer layer)
        {
            if (layer != null)
            {
                if (layer.GetElevation == null)
                {
                    // The lambda reads ProjVars.ElevationLayers each time it is called, so lookups
                    // use whatever elevation layers are current then, not those present when it
                    // was attached.
                    layer.GetElevation = utmPoint => { 
                        return ProjVars.ElevationLayers.GetElevation(utmPoint); 
                    };
                }
            }
        }

        private void mapper_OnMouseMoveEvent(object sender, Mapper.MapControl.OnMouseMoveEventArgs e)
        {
            setLocationView(e.location_Real);
        }

        private void mapper_OnMouseLeaveEvent(object sender, MouseEventArgs e)
        {
            // If the pointer left the map onto the cursor panel itself, the panel stays visible;
            // collapsing it then would pull it out from under the mouse.
            if (!stackPanelMapperCursor.IsMouseOver)
            {
                stackPanelMapperCursor.Visibility = Visibility.Collapsed;
            }
        }


        private void ctrlMultiSplitRegionButton_Apply(object sender, List<List<Point>> e)
        {
            applyMultiSlice(ProjVars.RegionLayers, e);
        }

        private void ctrlMultiSplitBoundaryButton_Apply(object sender, List<List<Point>> e)
        {
            applyMultiSlice(ProjVars.BoundaryLayers, e);
        }

        private void applyMultiSlice(ControlLayerManagement.Models.LayerVariablesCollection layers, List<List<Point>> sliceLines)
        {
            // Each slice line adds four doubles x0,y0,x1,y1 taken from its first two points, so
            // every line needs at least two points. For example, lines (0,0)-(10,0) and
            // (5,-5)-(5,5) give 0,0,10,0,5,-5,5,5.
            double[] linesv = new double[sliceLines.Count * 4];
            int vi = 0;

            foreach (var line in sliceLines)
            {
                linesv[vi++] = line[0].X;
                linesv[vi++] = line[0].Y;
                linesv[vi++] = line[1].X;
                linesv[vi++] = line[1].Y;
            }

            // The target layer collection and the flat coordinates travel together as the single
            // command parameter.
            var tuple = Tuple.Create(layers, linesv);
            Commands.RegionMultiSplit.Execute(tuple, this);
        }

        private void onActiveToolUnchecked(object sender, RoutedEventArgs args)
        {
            RegionSelectButtons.UnselectAll();
            mapper.ClearSelection();

            // Both multi-split buttons are unchecked, except the one raising this event.
            if (sender != ctrlMultiSplitRegionButton)
            {
                ctrlMultiSplitRegionButton.IsChecked = false;
            }
            if (sender != ctrlMultiSplitBoundaryButton)
            {
                ctrlMultiSplitBoundaryButton.IsChecked = false;
            }

            if (_activeGeometryEditor != null)
            {
                // The geometry editor is shut down only when its own button is the sender; another
                // button unchecking leaves it active and still resets the cursor below.
                if (sender == _activeGeometryToolButton)
                {
                    _activeGeometryEditor.EditMode = GeometryEditor2.EditState.None;
                    _activeGeometryEditor = null;

                    if (_activeGeometryToolButton != null)
                    {
                        _activeGeometryToolButton.IsChecked = false;
                        _activeGeometryToolButton = null;
                    }
                }
            }
            else if (_activeOverlayEditor != null)
            {
                if (
                       _activeOverlayEditor is ContourBankEditor
                    || _activeOverlayEditor is ControlOverlays.SurfaceSweepTool.SweepSurfaceEditor
                    || _activeOverlayEditor is DamOverlayEditor
                    )
                {
                    // these are handled by the sider bar,
                    // need to keep the sider bar toggled on
                    if (_activeToolButton != null
                        && _activeToolButton.IsChecked == true)
                    {
                        // The early return also skips the cursor reset, so the side-bar tool keeps
                        // its cursor.
                        return;
                    }
                }

                if (_activeOverlayEditor.EditMode == OverlayEditMode.Edit)
                {
                    // Only an editor in Edit mode has in-progress content cleared.
                    _activeOverlayEditor.Clear();
                }

                if (_activeOverlayEditor is DamOverlayEditor dam)
                {
                    // The dam editor hides its window instead of having its mode set to None, so
                    // its mode afterwards depends on that call.
                    dam.HideControlWindow();
                }
                else
                {
                    _activeOverlayEditor.EditMode = OverlayEditMode.None;
                }
                // An editor still in an edit mode keeps its fields and button as they are and
                // skips the cursor reset.
                if (_activeOverlayEditor != null && _activeOverlayEditor.EditMode != OverlayEditMode.None)
                {
                    // keep button down because the tool is still activated
                    return;
                }
                _activeOverlayEditor = null;
                uncheckActiveToolButton();
            }
            else if (_activeChildWindow != null)
            {
                _activeChildWindow.Close();
                // The window is closed and the reference to its button dropped, but the button is
                // not unchecked here.
                _activeToolButton = null;
            }

            // This is reached on every path except the early returns above.
            mapper.TypeOfCursor = Mapper.HelperCode.MappingCursorType.Default;
        }

        /// <summary>
        /// the perspective tab handles all clicked events of the buttons here
        /// </summary>
        private void onActiveToolChecked(object sender, RoutedEventArgs args)
        {
            // While a contour bank, sweep surface or dam editor is editing, switching tools is
            // refused. Its side-bar button is re-checked, and telemetry and the tool switch below
            // are skipped.
            if (_activeOverlayEditor != null && _activeOverlayEditor.EditMode != OverlayEditMode.None)
            {
                // cannot change the tool select while a tool is activated
                // in the perspective tab

                if (
                    _activeOverlayEditor is ContourBankEditor
                    || _activeOverlayEditor is ControlOverlays.SurfaceSweepTool.SweepSurfaceEditor
                    || _activeOverlayEditor is DamOverlayEditor
                   )
                {
                    // these are handled by the sider bar,
                    // need to keep the sider bar toggled on
                    if (_activeToolButton != null)
                        _activeToolButton.IsChecked = true;

                    return;
                }
            }

            // Telemetry is recorded only for radio-button senders, using the button's Tag as the
            // feature name.
            if (sender is RadioButton radioButton)
            {
                // we want to track tool usage, not editing/making sure button tools work correct
                var tracker = radioButton.Tag?.ToString();

                // multi-slice, handle 2 possible scenarios
                if (radioButton.Name == "buttonMultiSlice")
                {
                    // The shared multi-slice button reports the boundary tag when the boundary
                    // splitter is checked, and the region tag otherwise.
                    tracker = ctrlMultiSplitBoundaryButton.IsChecked == true ?
                        ctrlMultiSplitBoundaryButton.Tag?.ToString() :
                        ctrlMultiSplitRegionButton.Tag?.ToString();
                }

                if (string.IsNullOrEmpty(tracker))
                {
                    // This fallback name is used when the Tag is missing or empty.
                    tracker = "Active Tool";
                }
                Telemetry.TrackFunctionUsage(tracker, radioButton.Name);
            }

            // Reached for radio-button and other senders alike once the editing guard has passed.
            onActiveToolChecked();
        }
    }
}
