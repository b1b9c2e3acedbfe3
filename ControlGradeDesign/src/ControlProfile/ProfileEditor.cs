/*
 * Edits a profile line on the map and charts the raster values and slopes sampled along it.
 * Draggable nodes, a polyline and "A"/"B" labels are kept in step with the layer's points. Mouse
 * handlers turn clicks and drags into insert, delete and move actions on those points. When layer
 * properties change, Update redraws the map shapes and UpdateProfile resamples the rasters and
 * rebuilds whichever chart tab is selected. UpdateProfile keeps its sampled lists in fields that
 * ExportToCsv reads later, so an export holds the last profile computed. A red marker follows the
 * mouse near candidate insert positions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using ControlOverlays;
using Mapper;
using Mapper.HelperCode;
using NGettext.Wpf;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using Shapes;
using static CommonLib.HelperCode.Units;

namespace ControlProfile
{
  public class ProfileEditor : OverlayEditor
  {
    /// <summary>
    /// Drag events arrive for every draggable point on the map, so this name and the layer's
    /// MapperId prefix are how the handlers pick out this editor's points.
    /// </summary>
    private const string POTENTIAL_NODE_NAME = "ProfilePNode";
    private const string POTENTIAL_NODE_LAYER_NAME = "ProfilePotentialNode";
    private WindowProfile _controlWindow;
    /// <summary>
    /// Filled by UpdateProfile from Layer1 and read by ExportToCsv, which pairs entry i here with
    /// entry i in the matching slope list; the "2" lists come from Layer2 in the same way.
    /// </summary>
    private List<PointData> _distancesAndValues1;
    private List<PointData> _distancesAndSlopes1;
    private List<PointData> _distancesAndValues2;
    private List<PointData> _distancesAndSlopes2;

    /// <summary>
    /// Set by showPotentialNode. The index is -1 when no candidate is in range, and a left-click
    /// inserts between this index and the next.
    /// </summary>
    private Point _potentialPoint;
    private int _potentialPointIndex;

    private NodeList _nodes_;
    /// <summary>
    /// Created on first use and keyed by the layer's MapperId, so it depends on Layer being set by
    /// the base constructor.
    /// </summary>
    private NodeList _nodes => _nodes_ ?? (_nodes_ = new NodeList(Layer.MapperId));

    private DraggablePoint _potentialNode_;
    /// <summary>
    /// A single marker that is created once and then only moved; showPotentialNode changes its
    /// CenterUtm instead of making new points.
    /// </summary>
    private DraggablePoint _potentialNode => _potentialNode_ ?? (_potentialNode_ = new DraggablePoint
    {
      CenterUtm = new Point(0, 0),
      DisplayName = false,
      PointName = POTENTIAL_NODE_NAME,
      PointToolTip = "Click to insert vertex at this location",
      DraggablePointType = DraggablePointTypes.Circle,
      FillColor = Colors.Red,
      PixelWidth = 10.5,
      PixelHeight = 10.5
    });

    private ShapeText _pointAText_;
    /// <summary>
    /// The A and B labels get distinct Ids and are drawn 15 away from their location at 45 degrees;
    /// Update moves them to PointA and PointB.
    /// </summary>
    private ShapeText _pointAText => _pointAText_ ?? (_pointAText_ = new ShapeText(new Point(0, 0), "A", Colors.Black, null, 14) { Id = 2, Offset = 15, OffsetAngle = 45 });

    private ShapeText _pointBText_;
    private ShapeText _pointBText => _pointBText_ ?? (_pointBText_ = new ShapeText(new Point(0, 0), "B", Colors.Black, null, 14) { Id = 3, Offset = 15, OffsetAngle = 45 });

    private ShapePolyLine _polylineShape_;
    /// <summary>
    /// Starts with no points; Update copies the profile points in before each redraw.
    /// </summary>
    private ShapePolyLine _polylineShape => _polylineShape_ ?? (_polylineShape_ = new ShapePolyLine(new Point[0], Colors.Black, MeasurementThickness, DashStyles.Solid, PenLineCap.Flat, null, 1));

    /// <summary>
    /// Draws the map shapes at once, then refreshes the profile info only when FindSurfacesUnder
    /// returns true.
    /// </summary>
    public ProfileEditor(MapControl mapper, ProfileData layer)
      : base(mapper, layer)
    {
      var profileInfo = layer;

      Update();

      if (profileInfo.FindSurfacesUnder())
        profileInfo.UpdateProfileInfo();
    }

    public override MappingCursorType CreateCursor => MappingCursorType.Pencil;

    public override MappingCursorType EditCursor => MappingCursorType.Default;

    protected override void MapControl_DraggablePointMouseDown(object sender, KeyValuePair<string, Point> dragData)
    {
      var profile = Layer as ProfileData;

      var name = dragData.Key;
      // Skips points that belong to other layers, since their names start with neither prefix.
      if (!name.StartsWith(profile.MapperId) && !name.StartsWith(POTENTIAL_NODE_NAME))
        return;

      var leftClick = Mouse.LeftButton == MouseButtonState.Pressed;
      var rightClick = Mouse.RightButton == MouseButtonState.Pressed;

      // A click on the potential node never starts a drag. A left-click inserts _potentialPoint
      // between _potentialPointIndex and the next vertex; for example, index 2 inserts between
      // vertices 2 and 3.
      if (dragData.Key == POTENTIAL_NODE_NAME)
      {
        if (leftClick)
        {
          var command = new Tuple<LayerVariables, int, int, Point>(profile, _potentialPointIndex, _potentialPointIndex + 1, _potentialPoint);
          ControlOverlays.Commands.InsertVertex.Execute(command, MapControl);
        }
        return;
      }
      
      var index = _nodes.GetIndexByName(dragData.Key);
      if (rightClick)
      {
        // A delete only happens when it leaves at least three points; with exactly three, a
        // right-click does nothing.
        if (profile.Points.Count > 3)
        {
          var command = new Tuple<LayerVariables, int>(profile, index);
          ControlOverlays.Commands.DeleteVertex.Execute(command, MapControl);
        }
        return;
      }

      // The base handler starts the drag, and the vertex position from before the move is then
      // kept in DragUndoPoint.
      base.MapControl_DraggablePointMouseDown(sender, dragData);

      DragUndoPoint = profile.Points[index];
    }

    protected override void MapControl_DraggablePointDraggedEvent(object sender, KeyValuePair<string, Point> dragData)
    {
      var profile = Layer as ProfileData;
      var name = dragData.Key;
      if (!name.StartsWith(profile.MapperId) && !name.StartsWith(POTENTIAL_NODE_NAME))
        return;

      var index = _nodes.GetIndexByName(dragData.Key);
      var location = dragData.Value;
      // Moves the vertex live on each drag step, so the line follows the cursor.
      MoveVertex(index, location.X, location.Y);
    }

    protected override void MapControl_DraggablePointMouseUpEvent(object sender, KeyValuePair<string, Point> dragData)
    {
      var profile = Layer as ProfileData;
      var name = dragData.Key;
      if (!name.StartsWith(profile.MapperId) && !name.StartsWith(POTENTIAL_NODE_NAME))
        return;

      base.MapControl_DraggablePointMouseUpEvent(sender, dragData);

      var index = _nodes.GetIndexByName(dragData.Key);
      var location = dragData.Value;
      // Makes the same move as during the drag, but with the final argument false, after the base
      // handler has finished the drag.
      MoveVertex(index, location.X, location.Y, false);
    }

    protected override void MapControl_MouseMoveEvent(object sender, MapControl.OnMouseMoveEventArgs e)
    {
      // Each mouse move checks again whether a candidate insert point is close enough to show the
      // marker.
      showPotentialNode(e.location_Real);
    }

    public override void Update()
    {
      var profile = Layer as ProfileData;

      // Hides the marker on every redraw because the candidate positions may have changed with the
      // points.
      ShowPotentialNode(false);

      if (!IsInUnitTest)
        ExceptionHelper.ThrowIfArgNull(MapControl, nameof(MapControl));

      // Nodes are rebuilt only when the point count changes. Otherwise the existing nodes are
      // reused and only moved, and the old node layer is deleted before a rebuild so stale points
      // do not stay on the map.
      if (_nodes.Count != profile.Points.Count)
      {
        MapControl?.DeleteDraggablePointsLayers(MapperLayerNameNodes);
        createNodes(profile.Points.Count, profile.PointDIndex);
      }
      
      for (var i = 0; i < profile.Points.Count; i++)
        _nodes[i].CenterUtm = profile.Points[i];

      _pointAText.Location = profile.PointA;
      _pointBText.Location = profile.PointB;
      _polylineShape.Points = profile.Points.ToArray();

      // Passes a fresh copy of the node list rather than the NodeList itself.
      MapControl?.UpdateDraggablePointsLayer(MapperLayerNameNodes, new List<DraggablePoint>(_nodes.GetList()), true, true, 1.0);
      MapControl?.UpdateInteractiveShapes(MapperLayerNameShapes, new List<IShape> { _polylineShape, _pointAText, _pointBText });

      // Applies the z-order again after the layers are updated.
      SetZIndex(ZIndex);
    }

    protected override void SetZIndex(int zIndex)
    {
      MapControl?.SetLayerZIndex(MapperLayerNameShapes, zIndex);
      // Nodes sit one level above the line and labels, so they are drawn over them and stay
      // clickable.
      MapControl?.SetLayerZIndex(MapperLayerNameNodes, zIndex + 1);
    }

    // This method creates the nodes along the profile line, which the user can drag to change the line.
    private void createNodes(int nodes, int pointDIndex)
    {
      _nodes.Clear();

      for (var i = 0; i < nodes; i++)
      {
        // The node at pointDIndex is grey and smaller. For example, three nodes with pointDIndex 1
        // give white, grey, white, and an index outside 0..nodes-1 makes them all white.
        if (i == pointDIndex)
          _nodes.Add(DraggablePointTypes.Circle, Colors.Gray, 12);
        else
          _nodes.Add(DraggablePointTypes.Circle, Colors.White, 14);
      }
    }

    public override void Clear()
    {
      // Removes the node, marker and shape layers. Unlike Update, this uses MapControl without a
      // null check.
      _nodes.Clear();
      MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes);
      MapControl.DeleteDraggablePointsLayers(POTENTIAL_NODE_LAYER_NAME);
      MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
    }

    protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
    {
      base.OnLayerPropertyChanged(sender, args);

      // A change to the points moves the map shapes and the chart; the other listed settings only
      // affect the sampled chart.
      switch (args.PropertyName)
      {
        case nameof(ProfileData.Points):
          Update();
          UpdateProfile();
          break;

        case nameof(ProfileData.Layer1):
        case nameof(ProfileData.Layer2):
        case nameof(ProfileData.ProfileSampleDistance):
        case nameof(ProfileData.ProfileSampleKernelSize):
        case nameof(ProfileData.UseTwoLayers):
        case nameof(ProfileData.UseSecondaryAxis):
        case nameof(ProfileData.WeightingMethod):
        case nameof(ProfileData.SavitzkyGolayFilter):
          UpdateProfile();
          break;
      }
    }

    public override Window CreateControlWindow()
    {
      // The window is stored before UpdateProfile runs, because UpdateProfile returns early while
      // it is null (outside unit tests).
      _controlWindow = new WindowProfile
      {
        Data = Layer as ProfileData,
        Owner = ParentWindow
      };

      UpdateProfile();

      return _controlWindow;
    }

    public void UpdateProfile()
    {
      // With no window to draw into, sampling is skipped, except in unit tests.
      if (_controlWindow == null && !IsInUnitTest)
        return;

      var data = Layer as ProfileData;
      if (data?.Layer1 == null)
        return;

      var raster1 = data.Layer1.ToRasterStore();

      // This method is called before the the async tasks below were called the last time
      _distancesAndValues1 = null;
      _distancesAndSlopes1 = null;
  
      _distancesAndValues2 = null;
      _distancesAndSlopes2 = null;

      // Distances and elevations stay in meters here and are converted to display units only when
      // the axes and series are filled.
      var minElevation = 0.0;
      var maxElevation = 0.0;
      var minSecondaryElevation = 0.0;
      var maxSecondaryElevation = 0.0;
      var minDistance = 0.0;
      var maxDistance = data.DistanceAB;
      // The slope extremes start at the opposite limits and are replaced by the out values from
      // GetDistancesAndSlopes.
      var minSlope1 = double.MaxValue;
      var maxSlope1 = double.MinValue;
      var minSlope2 = double.MaxValue;
      var maxSlope2 = double.MinValue;

      // Run the below code in parallel since several lengthy calcs happen in each method
      var useTwoLayers = data.UseTwoLayers && data.Layer2 != null;
      if (useTwoLayers)
      {
        var raster2 = data.Layer2.ToRasterStore();

        // Each iteration writes its own field and its own locals, so no two tasks write the same
        // variable. Parallel.For returns only after every iteration has finished, so all results
        // are ready below.
        Parallel.For(0, 4, i =>
        {
          if (i == 0)
            _distancesAndValues1 = data.GetDistancesAndElevations(raster1);
          else if (i == 1)
            _distancesAndSlopes1 = data.GetDistancesAndSlopes(raster1, out minSlope1, out maxSlope1);
          else if (i == 2)
            _distancesAndValues2 = data.GetDistancesAndElevations(raster2);
          else if (i == 3)
            _distancesAndSlopes2 = data.GetDistancesAndSlopes(raster2, out minSlope2, out maxSlope2);
        });
      }
      else // two methods work best in Parallel
      {
        Parallel.For(0, 2, i =>
        {
          if (i == 0)
            _distancesAndValues1 = data.GetDistancesAndElevations(raster1);
          else if (i == 1)
            _distancesAndSlopes1 = data.GetDistancesAndSlopes(raster1, out minSlope1, out maxSlope1);
        });
      }

      // Only the selected tab is rebuilt: index 0 is the absolute chart and any other index is the
      // slope chart. With no window (unit tests), the comparison is false and the slope branch
      // runs.
      if (_controlWindow?.tabControlCharts.SelectedIndex == 0)
      {
        // >>>>>>>>>>>>> Rebuild absolute value chart <<<<<<<<<<<<<
        var absplot = data.PlotModelAbsolute;

        // Calculate the y-axes values

        // left axis
        if (useTwoLayers)
        {
          if (data.UseSecondaryAxis)
          {
            // A locked axis keeps its current on-screen range. That range is converted back to
            // meters so the later Meters2ChosenLengthUnits call gives the same numbers; an
            // unlocked axis uses the grid's statistics.
            maxElevation = data.LockAbsoluteYAxis ? ChosenLengthUnits2Meters((absplot.Axes[1] as LinearAxis).ActualMaximum) : data.Layer1.GridLayer.Stats.Maximum;
            minElevation = data.LockAbsoluteYAxis ? ChosenLengthUnits2Meters((absplot.Axes[1] as LinearAxis).ActualMinimum) : data.Layer1.GridLayer.Stats.Minimum;
            maxSecondaryElevation = data.LockAbsoluteY2Axis ? ChosenLengthUnits2Meters((absplot.Axes[2] as LinearAxis).ActualMaximum) : data.Layer2.GridLayer.Stats.Maximum;
            minSecondaryElevation = data.LockAbsoluteY2Axis ? ChosenLengthUnits2Meters((absplot.Axes[2] as LinearAxis).ActualMinimum) : data.Layer2.GridLayer.Stats.Minimum;
          }
          else
          {
            // A shared axis spans both layers. For example, ranges 10..50 and 20..80 give 10..80.
            maxElevation = data.LockAbsoluteYAxis ? ChosenLengthUnits2Meters((absplot.Axes[1] as LinearAxis).ActualMaximum) : Math.Max(data.Layer1.GridLayer.Stats.Maximum, data.Layer2.GridLayer.Stats.Maximum);
            minElevation = data.LockAbsoluteYAxis ? ChosenLengthUnits2Meters((absplot.Axes[1] as LinearAxis).ActualMinimum) : Math.Min(data.Layer1.GridLayer.Stats.Minimum, data.Layer2.GridLayer.Stats.Minimum);
            maxSecondaryElevation = maxElevation;
            minSecondaryElevation = minElevation;
          }
        }
        else
        {
          maxElevation = data.LockAbsoluteYAxis ? ChosenLengthUnits2Meters((absplot.Axes[1] as LinearAxis).ActualMaximum) : data.Layer1.GridLayer.Stats.Maximum;
          minElevation = data.LockAbsoluteYAxis ? ChosenLengthUnits2Meters((absplot.Axes[1] as LinearAxis).ActualMinimum) : data.Layer1.GridLayer.Stats.Minimum;
          maxSecondaryElevation = maxElevation;
          minSecondaryElevation = minElevation;
        }

        // Clear the current series
        absplot.Series.Clear();

        // x-axis values
        var xAxis = absplot.Axes[0] as LinearAxis;
        // Reset drops any user zoom or pan before the new limits are applied.
        xAxis.Reset();
        xAxis.Minimum = Meters2ChosenLengthUnits(minDistance);
        xAxis.Maximum = Meters2ChosenLengthUnits(maxDistance);

        // left axis values
        var leftAxis = absplot.Axes[1] as LinearAxis;
        leftAxis.Reset();
        leftAxis.Minimum = Meters2ChosenLengthUnits(minElevation);
        leftAxis.Maximum = Meters2ChosenLengthUnits(maxElevation);

        // Right axis values
        var rightAxis = absplot.Axes[2] as LinearAxis;
        // The right axis is only shown when the second layer has its own scale.
        rightAxis.IsAxisVisible = data.UseSecondaryAxis;

        // add first layer series
        var series1 = new LineSeries { Color = OxyColors.Blue };
        // The tracker shows the series title, then each axis title with its value, distance to two
        // decimals and value to three.
        series1.TrackerFormatString = "{0}\n{1}: {2:0.##}\n{3}: {4:0.###}";
        series1.YAxisKey = leftAxis.Key;
        // true also converts the sampled values to the chosen length unit, because here they are
        // elevations in meters.
        getOxyPlotSeries(_distancesAndValues1, series1, true);
        absplot.Series.Add(series1);

        // add second layer series
        if (useTwoLayers)
        {
          var series2 = new LineSeries { Color = OxyColors.Green };
          series2.TrackerFormatString = "{0}\n{1}: {2:0.##}\n{3}: {4:0.###}";

          getOxyPlotSeries(_distancesAndValues2, series2, true);

          if (data.UseSecondaryAxis)
          {
            rightAxis.Reset();
            rightAxis.Minimum = Meters2ChosenLengthUnits(minSecondaryElevation);
            rightAxis.Maximum = Meters2ChosenLengthUnits(maxSecondaryElevation);

            series2.YAxisKey = rightAxis.Key;
          }
          else
            series2.YAxisKey = leftAxis.Key;

          absplot.Series.Add(series2);
        }

        // false redraws with the series points set above and does not reload data from a source.
        _controlWindow.chartAbsolute.InvalidatePlot(false);
      }
      else
      {
        // >>>>>>>>>>>>> Rebuild slope chart <<<<<<<<<<<<<
        if (useTwoLayers)
        {
          // The slope chart ignores the lock settings and always fits the computed slope extremes.
          if (data.UseSecondaryAxis)
          {
            maxElevation = maxSlope1;
            minElevation = minSlope1;
            maxSecondaryElevation = maxSlope2;
            minSecondaryElevation = minSlope2;
          }
          else
          {
            maxElevation = Math.Max(maxSlope1, maxSlope2);
            minElevation = Math.Min(minSlope1, minSlope2);
            maxSecondaryElevation = maxElevation;
            minSecondaryElevation = minElevation;
          }
        }
        else
        {
          // Drops any slope list left from an earlier two-layer run, so export does not pair it
          // with new data.
          _distancesAndSlopes2 = null;

          maxElevation = maxSlope1;
          minElevation = minSlope1;
          maxSecondaryElevation = maxElevation;
          minSecondaryElevation = minElevation;
        }

        var sloplot = data.PlotModelSlope;

        // Clear the current series
        sloplot.Series.Clear();

        // x-axis values
        var xAxis = sloplot.Axes[0] as LinearAxis;
        xAxis.Reset();
        xAxis.Minimum = Meters2ChosenLengthUnits(minDistance);
        xAxis.Maximum = Meters2ChosenLengthUnits(maxDistance);

        // left axis values
        var leftAxis = sloplot.Axes[1] as LinearAxis;
        leftAxis.Reset();
        // Slopes are percentages, so the slope axis limits are not unit converted.
        leftAxis.Minimum = minElevation;
        leftAxis.Maximum = maxElevation;

        // Right axis values
        var rightAxis = sloplot.Axes[2] as LinearAxis;
        rightAxis.IsAxisVisible = data.UseSecondaryAxis;

        // add first layer series
        var series1 = new LineSeries { Color = OxyColors.Blue };
        series1.TrackerFormatString = "{0}\n{1}: {2:0.##}\n{3}: {4:0.###}";
        series1.YAxisKey = leftAxis.Key;
        getOxyPlotSeries(_distancesAndSlopes1, series1);
        sloplot.Series.Add(series1);

        // add second layer series
        if (useTwoLayers)
        {
          var series2 = new LineSeries { Color = OxyColors.Green };
          series2.TrackerFormatString = "{0}\n{1}: {2:0.##}\n{3}: {4:0.###}";
          

          // Slopes are added without unit conversion, unlike the absolute chart.
          getOxyPlotSeries(_distancesAndSlopes2, series2);

          if (data.UseSecondaryAxis)
          {
            rightAxis.Reset();
            rightAxis.Minimum = minSecondaryElevation;
            rightAxis.Maximum = maxSecondaryElevation;

            series2.YAxisKey = rightAxis.Key;
          }
          else 
            series2.YAxisKey = leftAxis.Key;

          sloplot.Series.Add(series2);
        }
        _controlWindow?.chartSlope.InvalidatePlot(false);
      }
    }

    /// <summary>
    /// Entries with a null value are skipped, so the line joins the samples on either side.
    /// Distance is always converted to display units, and the value only when valueIsDistance is
    /// true.
    /// </summary>
    private void getOxyPlotSeries(IEnumerable<PointData> points, LineSeries series, bool valueIsDistance = false)
    {
      series.Points.Clear();

      foreach (var pointData in points)
      {
        var elevation = pointData.Value;
        if (elevation != null)
        {
          if (valueIsDistance)
            elevation = Meters2ChosenLengthUnits((double)elevation);

          series.Points.Add(new OxyPlot.DataPoint(Meters2ChosenLengthUnits(pointData.Distance), (double)elevation));
        }
      }
    }
    
    public bool ExportToCsv(string filename)
    {
      var data = Layer as ProfileData;

      // Returns false when there is nothing to export, for example before UpdateProfile has
      // sampled Layer1.
      if (data.Layer1 == null || _distancesAndValues1 == null || _distancesAndValues1.Count == 0)
        return false;

      // Whether the second layer is exported depends on sampled data being present, not on the
      // UseTwoLayers setting.
      var useTwoLayers = data.Layer2 != null && _distancesAndValues2 != null && _distancesAndValues2.Count > 0;

      // Commas in the layer name become spaces so the header keeps its column count; an empty name
      // becomes "Layer1".
      var elevationName1 = string.IsNullOrEmpty(data.Layer1.DisplayName) ? "Layer1" : data.Layer1.DisplayName.Replace(',', ' ');
      string elevationName2 = null;
      if (useTwoLayers)
        elevationName2 = string.IsNullOrEmpty(data.Layer2.DisplayName) ? "Layer2" : data.Layer2.DisplayName.Replace(',', ' ');

      var units = CurrentLengthUnitAbbreviation();

      var strb = new StringBuilder();
      strb.Append("Longitude,Latitude,Distance from start (" + units + "),");
      strb.Append(elevationName1 + " (" + units + "),");
      strb.Append(elevationName1 + " Slope (%)");

      if (useTwoLayers)
        strb.Append("," + elevationName2 + "," + elevationName2 + " Slope");

      strb.AppendLine();

      // A row pairs each value with the slope at the same index, so lists of different lengths
      // stop the export with an exception.
      if (_distancesAndValues1.Count != _distancesAndSlopes1.Count 
        || (useTwoLayers && (_distancesAndValues2?.Count != _distancesAndSlopes2?.Count)))
      {
        throw new IndexOutOfRangeException(Translation._("The value/elevation and slope lists are different lengths so cannot be exported at this time. Please send a report."));
      }

      for (var i = 0; i < _distancesAndValues1.Count; i++)
      {
        var valueEntry = _distancesAndValues1[i];
        var slopeEntry = _distancesAndSlopes1[i];
        // Converts the sample's UTM position to latitude and longitude using Layer1's zone and
        // hemisphere.
        var llpos = CoordsConvert.ConvertUtmToLl(new Point(valueEntry.X, valueEntry.Y), data.Layer1.GridLayer.UtmZone + data.Layer1.GridLayer.UtmNS);

        var distanceFromStart = Meters2ChosenLengthUnits(valueEntry.Distance);
        var elevation = "";
        var slope = "";

        var value2 = "";
        var slope2 = "";

        // A missing value leaves both the value cell and the slope cell empty, even when a slope
        // exists.
        if (valueEntry.Value != null)
        {
          // Numbers use the invariant culture, so a culture with a decimal comma cannot split a
          // value across columns.
          elevation = Meters2ChosenLengthUnits((double)valueEntry.Value).ToString(CultureInfo.InvariantCulture);
          slope = slopeEntry.Value?.ToString(CultureInfo.InvariantCulture);
        }
        
        // Each row is written in header order: coordinates, distance, then the value and slope for
        // each layer.
        strb.Append(llpos.X.ToString(CultureInfo.InvariantCulture));
        strb.Append(",");
        strb.Append(llpos.Y.ToString(CultureInfo.InvariantCulture));
        strb.Append(",");
        strb.Append(distanceFromStart.ToString(CultureInfo.InvariantCulture));
        strb.Append(",");
        strb.Append(elevation);
        strb.Append(",");
        strb.Append(slope);
        
        if (useTwoLayers)
        {
          valueEntry = _distancesAndValues2[i];
          slopeEntry = _distancesAndSlopes2[i];

          if (valueEntry.Value != null)
          {
            value2 = Meters2ChosenLengthUnits((double)valueEntry.Value).ToString(CultureInfo.InvariantCulture);
            slope2 = slopeEntry.Value?.ToString(CultureInfo.InvariantCulture);
          }

          strb.Append(",");
          strb.Append(value2);
          strb.Append(",");
          strb.Append(slope2);
        }

        strb.AppendLine();
      }

      // Overwrites any existing file with the complete text.
      File.WriteAllText(filename, strb.ToString());

      return true;
    }

    #region potential node

    private void showPotentialNode(Point geoPosition, bool show = true)
    {
      if (!show)
      {
        ShowPotentialNode(false);
        return;
      }

      var profile = Layer as ProfileData;
      // Finds the nearest candidate insert position and its distance from the mouse.
      var index = GetClosestPoint(geoPosition, profile.PotentialPoints, out var distance);
      // Cleared first, so a click after the marker hides cannot insert at an old position.
      _potentialPointIndex = -1;

      // The marker is only offered when the nearest candidate is within 300 of the mouse.
      if (distance <= 300)
      {
        var loc = profile.PotentialPoints[index];
        _potentialNode.CenterUtm = loc;
        // Moves the marker's layer to the new position before it is made visible.
        MapControl.UpdateDraggablePointsLayer(POTENTIAL_NODE_LAYER_NAME, new List<DraggablePoint> { _potentialNode }, true, false, 1.0);
        _potentialPoint = loc;
        _potentialPointIndex = index;
        ShowPotentialNode(true);
      }
      else
        ShowPotentialNode(false);
    }

    public void ShowPotentialNode(bool show)
    {
      // The marker is hidden by setting opacity to zero rather than being removed, so its layer
      // can be shown again without rebuilding.
      MapControl?.SetLayerOpacity(POTENTIAL_NODE_LAYER_NAME, show ? 1 : 0);
    }

    #endregion
  }
}
