/*
 * Lets the user export an elevation grid layer to DXF as points or as a simplified triangle mesh,
 * or to STL, with optional markers and polylines added to a DXF. Setting ToExport builds the full
 * mesh and its offset and picks the UTM zone. Changing TriangulationQuality clears the preview and
 * schedules a background simplification through the throttle created on Loaded. The OK handler
 * then writes the file, reusing that preview mesh when it is ready. Progress reaches BusyStatus
 * through Dispatcher.Invoke because file building runs on the thread pool.
 */
using ControlLayerManagement.Models;
using DotSpatialHelpers;
using DotSpatial.Projections;
using g3;
using CommonLib;
using CommonLib.HelperCode;
using MapLib;
using netDxf;
using netDxf.Entities;
using netDxf.Tables;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media.Media3D;
using CommonWindows;
using Brushes=System.Windows.Media.Brushes;
using Point=System.Windows.Point;
using Shapes=System.Windows.Shapes;

using System.Threading.Tasks;
using System.IO;
using System.Windows.Threading;
using Microsoft.Win32;

namespace ControlGradeDesign.Windows
{
  /// <summary>
  /// Interaction logic for WindowExportDxf.xaml
  /// </summary>
  public partial class WindowExportDxf : Window
  {
    /// <summary>
    /// Stays false unless an export finishes; cancelling the save dialog or the window leaves it
    /// false.
    /// </summary>
    public bool Succeeded = false;

    /// <summary>
    /// Offset returned with the mesh; vertex x and y are stored relative to it and it is added back
    /// before reprojection.
    /// </summary>
    private Point _meshOffset=new Point(0,0);

    public WindowExportDxf()
    {
      InitializeComponent();
      Loaded += windowExportDxf_Loaded;
      CoordinateParameters=new CoordinateParams();
    }

    private void windowExportDxf_Loaded(object sender, RoutedEventArgs e)
    {
      // Created on Loaded, not in the constructor. A quality change before Loaded finds no
      // throttle yet, and the change handler skips the kick.
      SimplifyThrottle=new DispatcherThrottle(250, previewQuality_Elapsed, true);
    }

    /// <summary>
    /// Provide a filename without prompting the user.
    /// </summary>
    /// <param name="chosenFileName"></param>
    /// <returns></returns>
    public WindowExportDxf PresetFileName(string chosenFileName) {
      // Returns the window so callers can chain this before showing it; a non-null name skips the
      // save dialog.
      _overrideFileName = chosenFileName;
      return this;
    }

    /// <summary>
    /// Provide a filename without prompting the user.
    /// </summary>
    private string _overrideFileName;

    public List<IExportAsMarkers> Markers { get; set; }
    public List<IExportAsLinework> Lines { get; set; }

    public static readonly DependencyProperty ToExportProperty =
      DependencyProperty.Register("ToExport", typeof(ElevationLayerVariables), typeof(WindowExportDxf),
                                   new PropertyMetadata(null, toExportProperty_Changed));

    public ElevationLayerVariables ToExport
    {
      get
      {
        return (ElevationLayerVariables)GetValue(ToExportProperty);
      }
      set
      {
        SetValue(ToExportProperty, value);
      }
    }

    private static void toExportProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var obj = d as WindowExportDxf;

      // Builds the full mesh and selects the UTM projection for the new layer; for a zone of 12
      // whose hemisphere value prints as N, ProjVarUtmZone becomes "12N".
      if (obj != null && obj.ToExport != null)
      {
        obj.populateMeshFrom(obj.ToExport);
        obj.ProjVarUtmZone = $"{obj.ToExport.GridLayer.UtmZone}{obj.ToExport.GridLayer.UtmNS}";
        obj.CoordinateParameters.SetProjectionToUtm(obj.ToExport.GridLayer.UtmZone,obj.ToExport.GridLayer.UtmNS);
      }
    }

    public static readonly DependencyProperty BusyStatusProperty =
      DependencyProperty.Register("BusyStatus", typeof(BusyStatus), typeof(WindowExportDxf),
                                   new PropertyMetadata(null));

    public BusyStatus BusyStatus
    {
      get
      {
        // Creates a BusyStatus on first read and stores it through the setter, so later reads
        // return the same instance.
        return (BusyStatus)GetValue(BusyStatusProperty) ?? (BusyStatus = new BusyStatus());
      }
      set
      {
        SetValue(BusyStatusProperty, value);
      }
    }

    private void populateMeshFrom(ElevationLayerVariables toExport)
    {
      // Item1 is the mesh and Item2 the offset that the preview error check and the DXF export add
      // back to x and y.
      var m = MeshHelpers.ToMesh(toExport.GridLayer);

      _completeMesh = m.Item1;
      _meshOffset = m.Item2;
    }

    public bool ExportPoints
    {
      get { return (bool)GetValue(ExportPointsProperty); }
      set { SetValue(ExportPointsProperty, value); }
    }

    public static readonly DependencyProperty ExportPointsProperty =
      DependencyProperty.Register("ExportPoints", typeof(bool), typeof(WindowExportDxf), new PropertyMetadata(false));

    public double TriangulationQuality
    {
      get { return (double)GetValue(TriangulationQualityProperty); }
      // Clamps to 1..100 only in this wrapper, so 150 becomes 100 and 0 becomes 1; values written
      // through SetValue or a binding reach the property unclamped.
      set { SetValue(TriangulationQualityProperty, Math.Max(1,Math.Min(value,100))); }
    }

    public static readonly DependencyProperty TriangulationQualityProperty =
      DependencyProperty.Register("TriangulationQuality", typeof(double), typeof(WindowExportDxf), new PropertyMetadata(100.0, onTriangulationQualityProperty_Changed));

    // handle triangulation quality changed event
    private static void onTriangulationQualityProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var obj = d as WindowExportDxf;
      if (obj != null)
      {
        // Clears the stale preview so the OK handler re-simplifies if the throttle has not
        // finished.
        obj.SimplifiedMesh = null;
        obj.SimplifyThrottle?.Kick();
      }
    }


    public DispatcherThrottle SimplifyThrottle
    {
      get { return (DispatcherThrottle)GetValue(SimplifyThrottleProperty); }
      set { SetValue(SimplifyThrottleProperty, value); }
    }

    public static readonly DependencyProperty SimplifyThrottleProperty =
      DependencyProperty.Register("SimplifyThrottle", typeof(DispatcherThrottle), typeof(WindowExportDxf), new PropertyMetadata(null));

    private async Task previewQuality_Elapsed(CancellationToken canceller=default(CancellationToken))
    {
      // Read on the UI thread before the await, so a later change does not alter this run.
      var quality = TriangulationQuality;

      SimplifiedMesh = await simplifyTheMesh(_completeMesh,quality,true,canceller);
    }

    private async Task<DMesh3> simplifyTheMesh(DMesh3 meshToSimplify, double quality,bool withErrorCalculation,CancellationToken canceller=default(CancellationToken)) {
      // Simplifies on the thread pool; the awaits resume on the UI thread, so the dependency
      // properties below are set there.
      var mesh = await Task.Run(() => MeshHelpers.SimplifyMeshByTrianglePercentage(meshToSimplify, quality, null, canceller));
      if (withErrorCalculation && quality < 100)
      {
        // Read before Task.Run because a dependency property can only be read on the window's
        // thread.
        var gridLayer = ToExport.GridLayer;
        var p = await Task.Run(() => MeshHelpers.AverageDiffFromGridLayer(mesh, _meshOffset, gridLayer, null, canceller));
        // Converts the average difference to chosen volume units and divides by one square meter
        // in chosen area units, giving volume per unit area.
        ErrorDirtPerAreaChosenUnits = Units.CubicMeters2ChosenVolumeUnits(p)/Units.SquareMeters2ChosenAreaUnits(1);
      }
      else
      {
        // At quality 100 no triangles are removed, so the error is reported as zero without
        // computing it.
        ErrorDirtPerAreaChosenUnits= 0;
      }
      return mesh;
    }

    public double ErrorDirtPerAreaChosenUnits
    {
      get { return (double)GetValue(ErrorDirtPerAreaChosenUnitsProperty); }
      set { SetValue(ErrorDirtPerAreaChosenUnitsProperty, value); }
    }

    public static readonly DependencyProperty ErrorDirtPerAreaChosenUnitsProperty =
      DependencyProperty.Register("ErrorDirtPerAreaChosenUnits", typeof(double), typeof(WindowExportDxf), new PropertyMetadata(0.0));

    public DMesh3 SimplifiedMesh
    {
      get { return (DMesh3)GetValue(SimplifiedMeshProperty); }
      set { SetValue(SimplifiedMeshProperty, value); }
    }

    public static readonly DependencyProperty SimplifiedMeshProperty =
      DependencyProperty.Register("SimplifiedMesh", typeof(DMesh3), typeof(WindowExportDxf), new PropertyMetadata(null));

    public CoordinateParams CoordinateParameters
    {
      get { return (CoordinateParams)GetValue(CoordinateParametersProperty); }
      set { SetValue(CoordinateParametersProperty, value); }
    }

    public static readonly DependencyProperty CoordinateParametersProperty =
      DependencyProperty.Register("CoordinateParameters", typeof(CoordinateParams), typeof(WindowExportDxf), new PropertyMetadata(null));


    public string ProjVarUtmZone
    {
      get { return (string)GetValue(ProjVarUtmZoneProperty); }
      set { SetValue(ProjVarUtmZoneProperty, value); }
    }

    public static readonly DependencyProperty ProjVarUtmZoneProperty =
      DependencyProperty.Register("ProjVarUtmZone", typeof(string), typeof(WindowExportDxf), new PropertyMetadata(String.Empty));


    private DMesh3 _completeMesh;


    private async void buttonOk_Click(object sender, RoutedEventArgs e)
    {
      //ask for output file
      var filename= _overrideFileName;

      // With no preset name, the dialog decides; cancelling it closes the window and leaves
      // Succeeded false.
      if (_overrideFileName == null)
      {
        var dialog = new SaveFileDialog
        {
          Filter = ExportPoints ? "DXF files (*.dxf)|*.dxf|All files (*.*)|*.*" : "DXF files (*.dxf)|*.dxf|Stereolithography files (*.stl)|*.stl|All files (*.*)|*.*",
          AddExtension = true,
          FilterIndex = 1,
          RestoreDirectory = true,
          OverwritePrompt = true
        };

        if (dialog.ShowDialog() == true)
        {
          filename = dialog.FileName;
        }
        else
        {
          Close();
          return;
        }
      }

      // STL is used only for mesh export and only when the chosen name ends in .stl, ignoring
      // case.
      var exportToSTL = (!ExportPoints)&&(filename.EndsWith(".STL", StringComparison.InvariantCultureIgnoreCase));

      try
      {
        var piUtm = LayerVariables.GetUTMProjectionInfo(ToExport.GridLayer.UtmZone, ToExport.GridLayer.UtmNS);
        var piTo = piUtm;

        // Coordinates start in the layer's UTM zone; LatLon switches to EPSG 4326, a named system
        // uses its projection, and any other type keeps UTM.
        switch (CoordinateParameters.CoordinateSystemType)
        {
          
          case ScopedCoordinateSystemTypes.LatLon:
            piTo = ProjectionInfo.FromEpsgCode(4326);
            break;
          case ScopedCoordinateSystemTypes.NamedSystem:
            piTo = CoordinateParameters.SelectedProjection.Projection;
            break;
        }
        
        if (ExportPoints)
        {
          // Points are reprojected to the target system here; a null or empty result falls through
          // to the failure message.
          var listOfPoints = ToExport.GridPointsToPoints3D(piTo);

          if (listOfPoints?.Any() == true)
          {
            using (BusyStatus.Start("Exporting..."))
            {
              var totalCount = ToExport.GridLayer.Stats.Count;

              await Task.Run(() =>
              {
                var doc = new DxfDocument();

                doc.Comments.AddRange(new List<string>
                {
                  "Created in SOLRORA Design.",
                  "www.solrora.com",
                  $"Projection: {piTo.Name}",
                  $"Elevation Units: {piTo.Unit.Name}"
                });

                int progress = 0, oldProgress = 0;

                int i = 0;

                foreach (var p in listOfPoints)
                {
                  var item = new netDxf.Entities.Point(p.X, p.Y, p.Z);

                  doc.AddEntity(item);

                  // Points fill 0..80 of the progress bar; with totalCount 1000 and i 250 this
                  // gives 20.
                  progress = (int)(i * 80.0 / totalCount);

                  if (progress != oldProgress)
                  {
                    // Invoke is synchronous, so the captured progress still holds this iteration's
                    // value when the UI thread reads it.
                    Dispatcher.Invoke(() => BusyStatus.BusyIndicatorProgressValue = progress);
                    oldProgress = progress;
                  }

                  i++;
                }

                foreach (var item in getMarkers(Markers))
                {
                  doc.AddEntity(item);
                }

                foreach (var item in getLines(Lines))
                {
                  doc.AddEntity(item);
                }

                Dispatcher.Invoke(() => BusyStatus.BusyIndicatorProgressValue = 90);
                Dispatcher.Invoke(() => BusyStatus.BusyIndicatorText = "Saving to disk");


                doc.Save(filename);
              });

              MessageBox.Show(this, filename + " created.", "Export to DXF Succeeded", MessageBoxButton.OK, MessageBoxImage.Asterisk);
              Succeeded = true;
              Close();
              return;
            }
          }

          MessageBox.Show(this, "Export to DXF has failed: No valid points could be found.", "Export to DXF", MessageBoxButton.OK, MessageBoxImage.Asterisk);
          Succeeded = false;
          Close();
          return;
        }


        //mesh is over, shrink it
        SimplifyThrottle.Cancel();
        
        // Uses the finished preview if there is one; otherwise simplifies now, skipping the error
        // calculation since nothing would show it.
        var quantizedMesh = SimplifiedMesh ?? await simplifyTheMesh(_completeMesh,TriangulationQuality,false);

        if (exportToSTL)
        {
          // Normalizes the extension so a name ending in .STL is written as .stl.
          filename = Path.ChangeExtension(filename, ".stl");
          var scale = MessageBoxHelper.ShowResult(
            "Congratulations on finding this hidden feature. Should we export at 1:1000 (1m ⇒ 1mm) scale to make it easier to work with?",
            "Choose export scale",
            MessageBoxButton.YesNo)==MessageBoxResult.Yes;
          var solid = MessageBoxHelper.ShowResult(
                        "Should we close the surface to form a solid?",
                        "Choose solid form",
                        MessageBoxButton.YesNo)==
                      MessageBoxResult.Yes;
          
          // Mutates the mesh in place, so a reused preview mesh is changed as well.
          if (solid)
          {
            MeshHelpers.CloseSolid(quantizedMesh);
          }

          // Scales every vertex by 0.001, so 250 m becomes 0.25, which reads as 250 mm in a
          // millimetre-based tool.
          if (scale)
          {
            foreach (var i in quantizedMesh.VertexIndices())
            {
              var item = quantizedMesh.GetVertex(i);
              item.x *= 0.001;
              item.y *= 0.001;
              item.z *= 0.001;
              quantizedMesh.SetVertex(i, item);
            }
          }

          var writer = new StandardMeshWriter();

          // Writes the mesh as stored, relative to _meshOffset and without reprojection.
          writer.Write(filename, new List<WriteMesh>() {new WriteMesh(quantizedMesh)}, WriteOptions.Defaults);

          MessageBox.Show(this, filename + " created.", "Export to STL Succeeded", MessageBoxButton.OK, MessageBoxImage.Asterisk);
          Succeeded = true;
          Close();
          return;
        }

        using (BusyStatus.Start("Exporting..."))
        {
          await Task.Run(() =>
          {
            var doc = new DxfDocument();

            doc.Comments.AddRange(new List<string>
              {
                "Created in SOLRORA Design.",
                "www.solrora.com",
                $"Projection: {piTo.Name}",
                $"Elevation Units: {piTo.Unit.Name}"
              });

            var verticesAsPoints = new List<Vector3>(quantizedMesh.VertexCount);

            var progress = 0;
            var oldProgress = 0;

            int i = 0;
            int max = quantizedMesh.VertexCount;

            // Maps vertex ids to positions in verticesAsPoints, since ids may have gaps; ids 0, 2
            // and 5 map to 0, 1 and 2.
            var indices = new int[quantizedMesh.MaxVertexID];

            foreach (var vid in quantizedMesh.VertexIndices())
            {
              indices[vid] = i;
              i++;

              var item = quantizedMesh.GetVertex(vid);

              // Adds the offset back to recover UTM coordinates, then reprojects them into the
              // chosen target system.
              var newPoint = DotSpatialReprojectHelpers.Reproject(new XYZPoint(_meshOffset.X + item.x, _meshOffset.Y + item.y, item.z), piUtm, piTo);

              verticesAsPoints.Add(new Vector3(newPoint.X, newPoint.Y, newPoint.Z));

              // Vertex reprojection fills 0..20 of the progress bar.
              progress = (int)(i * 20.0 / max);

              if (progress != oldProgress)
              {
                Dispatcher.Invoke(() => BusyStatus.BusyIndicatorProgressValue = progress);
                oldProgress = progress;
              }
            }

            foreach (var item in getMarkers(Markers))
            {
              doc.AddEntity(item);
            }

            foreach (var item in getLines(Lines))
            {
              doc.AddEntity(item);
            }


            var tc = quantizedMesh.TriangleCount;

            var tcomp = 0;

            foreach (var tri in quantizedMesh.Triangles())
            {
              // Triangle corners are vertex ids, translated through indices into the reprojected
              // positions.
              var posA = verticesAsPoints[indices[tri.a]];
              var posB = verticesAsPoints[indices[tri.b]];
              var posC = verticesAsPoints[indices[tri.c]];

              var triangle = new Face3d(posA, posB, posC);
              doc.AddEntity(triangle);

              // Triangles fill 30..90; with 1000 triangles, the 500th gives 30 + 30 = 60.
              progress = 30+(int)(tcomp * 60.0 / tc);

              if (progress != oldProgress)
              {
                Dispatcher.Invoke(() => BusyStatus.BusyIndicatorProgressValue = progress);
                oldProgress = progress;
              }

              tcomp++;
            }

            Dispatcher.Invoke(() => BusyStatus.BusyIndicatorProgressValue = 90);
            Dispatcher.Invoke(() => BusyStatus.BusyIndicatorText = "Saving to disk");

            doc.Save(filename);
          });

          MessageBox.Show(this, filename + " created.", "Export to DXF Succeeded", MessageBoxButton.OK, MessageBoxImage.Asterisk);
          Succeeded = true;
          Close();
          return;
        }
      }
      catch (Exception ex)
      {
        // Any failure in reprojection, meshing or saving is recorded, reported to the user, and
        // closes the window with Succeeded false.
        Telemetry.TrackException(ex);

        MessageBox.Show(this, "Export to DXF has failed: "+ex.Message, "Export to DXF", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        Succeeded = false;
        Close();
        return;
      }
    }

    /// <summary>
    /// Returns an empty list for null input; otherwise two entities per marker, a point whose Z is
    /// the marker value and its label text at the same position.
    /// </summary>
    public static List<EntityObject> getMarkers(List<IExportAsMarkers> markers)
    {
      List<EntityObject> points=new List<EntityObject>();

      if (markers == null)
        return points;

      foreach (var rangeOfmarkers in markers)
      {
        foreach (var marker in rangeOfmarkers.ExportMarkers())
        {
          netDxf.Entities.Point pointPos = new netDxf.Entities.Point(marker.Location.X, marker.Location.Y, marker.Value)
          {
            Color = AciColor.Default
          };

          points.Add(pointPos);

          // Text sits at the point's position, anchored bottom-centre so the label appears above
          // the marker, with height 5.
          Text textPos = new Text(marker.Label, pointPos.Position, 5)
          {
            Alignment = netDxf.Entities.TextAlignment.BottomCenter,
            Color = AciColor.Default,
            Height = 5,
            Width = 1
          };

          points.Add(textPos);
        }
      }

      return points;
    }

    /// <summary>
    /// Returns an empty list for null input; otherwise one open polyline per exported path.
    /// </summary>
    private List<EntityObject> getLines(List<IExportAsLinework> lines)
    {
      List<EntityObject> polys=new List<EntityObject>();
      
      if(lines==null)
        return polys;

      var toSend = new List<Tuple<string, System.Windows.Media.Color,List<XYZPoint>>>();

      foreach (var line in lines)
      {
        foreach (var exportLine in line.ExportAsLinework())
        {
          // Copies each path into XYZPoint values together with its label and colour before any
          // DXF entities are built.
          toSend.Add(Tuple.Create(exportLine.Label, exportLine.LineColor,exportLine.Path.Select(p=>new XYZPoint(p.X,p.Y,p.Z)).ToList()));
        }
      }
      
      foreach (var line in toSend) {
        Polyline item2 = new Polyline();

        var linkColor = line.Item2;

        // Builds the DXF colour from the path's red, green and blue channels; alpha is dropped.
        item2.Color = new AciColor(linkColor.R, linkColor.G, linkColor.B);
        item2.IsClosed = false;
        item2.IsVisible = true;
        // Uses the label as both the linetype name and its description.
        item2.Linetype = new Linetype(line.Item1, line.Item1);

        var polyline = item2;

        foreach (var v in line.Item3) {
          polyline.Vertexes.Add(new PolylineVertex(v.X,v.Y,v.Z));
        }

        polys.Add(polyline);
      }

      return polys;
    }

    private void buttonCancel_Click(object sender, RoutedEventArgs e)
    {
      // Closes without exporting; any file already written is left in place.
      Succeeded=false;
      Close();
    }
  }
}
