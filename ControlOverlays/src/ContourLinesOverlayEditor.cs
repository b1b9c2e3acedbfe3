/*
 * Lets the user click a map point to set the base elevation for a ContourLinesOverlay, then draws
 * the layer's simplified contours as polylines and its elevation labels as text shapes in two map
 * vector layers. A left click in Create mode reads the top active surface's elevation at that
 * point and runs the create-contours command, while a right click clears the drawing. Update
 * builds or restyles the shapes on a BackgroundWorker and swaps them onto the map when the worker
 * finishes. Layer property changes decide how much is rebuilt. The cached shape lists persist
 * between updates, and OnClosing keeps a pending result off the map.
 */
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using CommonLib.HelperCode;
using Mapper;
using Shapes;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;


namespace ControlOverlays
{
  public class ContourLinesOverlayEditor : OverlayEditor
  {
    /// <summary>
    /// Polylines built from the layer's simplified contours, kept between updates so a style-only
    /// change can restyle them instead of rebuilding them.
    /// </summary>
    private List<IShape> _contourShapes;
    /// <summary>
    /// Text shapes for the labels; createContourShapes sets this to null on recalculation so the
    /// next update rebuilds them.
    /// </summary>
    private List<IShape> _contourLabels;
    /// <summary>
    /// Set by OnClosing and read when the background work completes; Update resets it to false each
    /// time it starts.
    /// </summary>
    private volatile bool _isClosing = false;

    public ContourLinesOverlayEditor(MapControl mapper, ContourLinesOverlay layer)
      : base(mapper, layer)
    {}

    public override Mapper.HelperCode.MappingCursorType CreateCursor => Mapper.HelperCode.MappingCursorType.InspectCircle;

    public override Mapper.HelperCode.MappingCursorType EditCursor => Mapper.HelperCode.MappingCursorType.Default;

    protected override void MapControl_MouseDownEvent(object sender, MapControl.OnMouseUpOrDownEventArgs e)
    {
      if (this.EditMode != OverlayEditMode.Create) return;

      Point mouseLocation = e.location_Real;
      this.processMouseDown(mouseLocation);
    }

    protected override void MapControl_ShapeMouseDownEvent(object sender, OnShapeMouseButtonEventArgs e) { }
    

    private void processMouseDown(Point geoLocation)
    {
      ContourLinesOverlay layer = this.Layer as ContourLinesOverlay;

      // A right click removes the node, contour and label layers instead of picking a new base
      // point.
      if (Mouse.RightButton == MouseButtonState.Pressed)
        this.Clear();
      else
      {
        // determine the start elevation to use for contour lines
        List<ElevationLayerVariables> elevationLayers = 
          layer.ElevationLayers.GetActive().Cast<ElevationLayerVariables>().ToList();
        // The topmost active elevation layer at the clicked point supplies the elevation that
        // becomes the starting contour level.
        ElevationLayerVariables topElevationLayer = 
          ElevationLayerVariables.FindTopSurface(geoLocation, elevationLayers, true);

        double? elevation = null;
        if (topElevationLayer != null)
          elevation = topElevationLayer.GetElevation(geoLocation, true);

        // With no surface under the point, or no elevation there, the click only beeps and
        // returns, leaving CreateState as it was.
        if (!elevation.HasValue)
        {
          Beeper.Beep(400, 100);
          return;
        }

        layer.BasePointUtm = geoLocation;  // may as well store for use by point editor
        layer.StartElevation = elevation.Value;
        
        // Leaving Create mode before running the command means further clicks are ignored until
        // Create mode is entered again.
        EditMode = OverlayEditMode.None;
        Commands.CreateContourLines.Execute(layer, this.MapControl);
      }
      this.CreateState = 0;
    }

    
    public override void Update()
    {
      this.Update(false, false);
    }

    public void Update(bool recreateContours, bool recreateLabels)
    {
      this._isClosing = false;
      if (!this.Layer.IsActive) return;

      ContourLinesOverlay layer = this.Layer as ContourLinesOverlay;
      // Opacity is a percentage; 75 becomes 0.75 for the map layers.
      double layerOpacity = 0.01 * layer.Opacity;
      // No contours can be built without a positive interval, so a suggested interval is stored if
      // there is one, and this pass draws nothing.
      if (layer.VerticalInterval <= 0)
      {
        // prompt to enter a value for contour interval 
        double? interval = layer.SuggestInterval();

        if (interval.HasValue)
          layer.VerticalInterval = interval.Value;
        return;
      }

      layer.BusyStatus.BusyIndicatorText = "Generating contours";
      layer.BusyStatus.ShowBusyIndicator = true;
      
      // create a background worker to create contours
      var worker = new BackgroundWorker();
      // Runs off the UI thread and only builds shape lists; all map changes wait for
      // RunWorkerCompleted.
      worker.DoWork += (o, ea) => 
      {
        // create the contours
        if ((_contourShapes == null) | recreateContours)
        {
          _contourShapes = this.createContourShapes(recreateContours);
          // Without contours the handler stops here, so no labels are built and the completion
          // step leaves the map empty.
          if (_contourShapes == null) return;
        }
        else
        {
          // update just the colors
          foreach (IShape shape in _contourShapes)
          {
            ShapePolyLine polyline = shape as ShapePolyLine;
            polyline.LineColor = layer.LineColor;
            polyline.LineWidth = layer.LineThickness;
          }
        }

        // After a recalculation createContourShapes has set _contourLabels to null, so labels are
        // rebuilt even when recreateLabels is false.
        if ((_contourLabels == null) | recreateLabels)
          _contourLabels = createContourLabels();
      };

      worker.RunWorkerCompleted += (o, ea) => 
      {
        layer.BusyStatus.ShowBusyIndicator = false;
        // While closing, the indicator is still hidden but the map is left untouched.
        if (_isClosing) return;

        // Both old layers are removed first so the new lists replace what was drawn instead of
        // adding to it.
        this.MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
        this.MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);
        
        if (_contourShapes != null)
        {
          // update the map
          this.MapControl.UpdateInteractiveShapes(MapperLayerNameShapes, _contourShapes);

          this.MapControl.SetLayerOpacity(MapperLayerNameShapes, layerOpacity);

          // Labels go in the second layer so SetZIndex can stack them above the lines.
          if (_contourLabels != null)
          {
            // update the labels
            this.MapControl.UpdateInteractiveShapes(MapperLayerNameShapes2, _contourLabels);
            this.MapControl.SetLayerOpacity(MapperLayerNameShapes2, layerOpacity);
          }
          
          this.SetZIndex(this.ZIndex);
          
          // The thumbnail is not refreshed for a print editor or while a node is being dragged.
          if (!_isPrintEditor && !this.IsDraggingNode)
            layer.UpdateThumbview();
        }
      };
      
      worker.RunWorkerAsync();
    }

    protected override void SetZIndex(int zIndex)
    {
      this.MapControl.SetLayerZIndex(this.MapperLayerNameShapes, zIndex);
      // Labels sit one step above the lines; ZIndex 5 puts the lines at 5 and the labels at 6.
      this.MapControl.SetLayerZIndex(this.MapperLayerNameShapes2, zIndex + 1);
    }
    

    public override void Clear()
    {
      this.MapControl.DeleteDraggablePointsLayers(this.MapperLayerNameNodes);
      this.MapControl.DeleteInteractiveVectorLayer(this.MapperLayerNameShapes);
      this.MapControl.DeleteInteractiveVectorLayer(this.MapperLayerNameShapes2);
    }

    // layer property changed
    protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
    {
      base.OnLayerPropertyChanged(sender, args);
      switch (args.PropertyName)
      {
        // A new start level or interval changes the contour levels, so contours and labels are
        // both recalculated.
        case "StartElevation":
        case "VerticalInterval":
          this.Update(true, true);
          break;
        // Shapes and labels are rebuilt here, on the calling thread, from the layer's current
        // contour data without calling CreateContours; Update(false, false) then only restyles and
        // redraws them.
        case "SmoothStrength":
        case "MinContourSize":
        case "DPTolerance":
          _contourShapes = createContourShapes(false);
          _contourLabels = createContourLabels();
          this.Update(false, false);
          break;
        // Label settings rebuild only the text shapes, and the polylines are just restyled.
        case "IndexOffset":
        case "LabelsType":
        case "TextSize":
        case "PositiveOnly":
          this.Update(false, true);
          break;
        case "LineColor":
        case "LineThickness":
          this.Update(false, false);
          break;
      }
    }

    // create the control window
    public override Window CreateControlWindow()
    {
      Window window = new WindowContourLinesControls()
      {
        DataContext = this.Layer,
        Owner = this.ParentWindow
      };

      return window;
    }

    // create the shapes
    private List<IShape> createContourShapes(bool recalculate)
    {
      ContourLinesOverlay layer = this.Layer as ContourLinesOverlay;            
      // Recalculating replaces the layer's contour data, so labels built from the old data are
      // dropped to force their rebuild.
      if (recalculate)
      {
        layer.CreateContours();
        _contourLabels = null;
      }

      // Null tells callers there is nothing to draw: there are no contours, or there is no
      // simplified version of them.
      if (layer.Contours == null || layer.Contours.Count == 0 || layer.SimplifiedContours == null) 
        return null;

      List<IShape> shapes = new List<IShape>();

      int id = 1;
      foreach (Point[] polyline in layer.SimplifiedContours)
      {
        ShapePolyLine shape = new ShapePolyLine(
          polyline.ToArray(),
          layer.LineColor, layer.LineThickness,
          System.Windows.Media.DashStyles.Solid,
          System.Windows.Media.PenLineCap.Flat, null, id++);
        shapes.Add(shape);
      }

      return shapes;
    }

    // create the shape labels
    private List<IShape> createContourLabels()
    {
      ContourLinesOverlay layer = this.Layer as ContourLinesOverlay;
      // Null means no label layer is drawn: there are no contours, labels are turned off, or there
      // is no label list.
      if (layer.Contours == null || layer.Contours.Count == 0) 
        return null;

      // don't add labels
      if (layer.LabelsType == ContourLabelType.None)
        return null;
      
      // get the labels
      var labels = layer.Labels;
      if (labels == null)
        return null;

      List<IShape> shapes = new List<IShape>();

      for (int i = 0; i < labels.Count; i++)
      {
        var label = labels[i];

        Point pt = label.LabelPoint;
        double elev = label.Elevation;

        // Labels at an X of zero are skipped, yet ids still follow the index as i + 1, so skipped
        // labels leave gaps in the ids.
        if (pt.X != 0)
        {
          string text = layer.FormatLabel(elev);
          
          // TextSize is in points and is converted to map units for the shape.
          double textSize = PointsToUnits(layer.TextSize);
          ShapeText shape = new ShapeText(pt, text, System.Windows.Media.Colors.Black, null, textSize);
          shape.Id = i + 1;

          shape.TextAngle = Utility.GetTextAngle(label.LabelAngle);
          
          // The offset is -0.6 of the point size, and the offset angle is 90 below the text angle,
          // wrapped into 0 to 360; TextSize 10 gives -6, and a text angle of 30 gives -60, which
          // becomes 300.
          shape.Offset = -layer.TextSize * 0.6;
          shape.OffsetAngle = shape.TextAngle - 90;
          if (shape.OffsetAngle < 0)
            shape.OffsetAngle += 360;

          shapes.Add(shape);
        }
      }
      
      return shapes;
    }

    public void OnClosing()
    {
      // Makes any running update discard its result, and hides the busy indicator at once.
      this._isClosing = true;
      this.Layer.BusyStatus.ShowBusyIndicator = false;
    }
  }
}
