/*
 * Turns a Trimble Field Level II file, read through ReadDotGps, into map layers: a design surface,
 * a sign-flipped cut/fill surface, a combined elevation surface when both grids share one
 * envelope, a master bench point, benchmark points, and polyline overlays for sections and hinges.
 * The layer list is cached in _layers, and both the path-only GetElevations and GetUtmZone load it
 * on first use, so whichever runs first does the read. GetUtmZone then takes its zone from the
 * first elevation layer and records it in the base-class UTM fields. The projection overload of
 * GetElevations returns null.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using ControlOverlays;
using ControlOverlays.Models;
using DotSpatial.Data;
using DotSpatial.Projections;
using MapLib;
using System.ComponentModel;
using System.Runtime.Remoting.Channels;
using CommonLib.Models;
using CommonWindows;
using DotSpatialHelpers;
using netDxf;
using TrimbleDotGpsLib.HelperCode;

namespace ControlGradeDesign
{
    public class DotGpsReader : ElevationsReader
    {
        /// <summary>
        /// Layers from the first successful load; later calls return this same list, even when
        /// given a different path.
        /// </summary>
        List<LayerVariables> _layers;

        public override List<LayerVariables> GetElevations(string path, int utmZone = -1, string utmNs = null,
            ProgressChangedEventHandler progressCallback = null, double pixelSize = 2.0)
        {
            if (_layers == null)
            {
                // The callback shows each message from the reader in an OK-only exclamation
                // message box, with heading as the caption.
                _layers = LoadLayers(path, (string heading, string msg) =>
                {
                    CommonLib.HelperCode.MessageBoxHelper.ShowResult(msg, heading, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.None, null);
                });
            }
            return _layers;
        }

        public override List<LayerVariables> GetElevations(string path, ProjectionInfo projection, int targetUtmZone = -1, string targetUtmNs = null, ProgressChangedEventHandler progressCallback = null,
            double pixelSize = 2.0)
        {
            return null;
        }

        /// <summary>
        /// Returns the zone span and sets the out zone from cached base-class fields once detected.
        /// Otherwise it loads the layers if needed and uses the grid of the first
        /// ElevationLayerVariables found. If no such layer exists, the outputs keep their earlier
        /// base-class values.
        /// </summary>
        public override int GetUtmZone(string filename, out int utmZone, out string utmNs, ProjectionInfo existingProjection = null)
        {          
            utmZone = _utmZone;
            utmNs = _utmZoneNs;
            if (_utmDetected)
            {
                return _utmZonesSpan; // this file does not require a specific existing projection.
            }
            if (_layers == null)
            {
                _layers = LoadLayers(filename, (string heading, string msg) =>
                {
                    CommonLib.HelperCode.MessageBoxHelper.ShowResult(msg, heading, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.None, null);
                });
            }
            if (_layers != null)
            {
                // The first layer is the elevation surface when both surfaces exist, else cut/fill
                // or design; all come from one file, so one zone is taken and the span is fixed at
                // 1.
                foreach (var layer in _layers)
                {
                    if (layer is ElevationLayerVariables elev)
                    {
                        utmZone = elev.GridLayer.UtmZone;
                        utmNs = elev.GridLayer.UtmNS;
                        _utmZone = utmZone;
                        _utmZoneNs = utmNs;
                        _utmZonesSpan = 1;
                        _utmDetected = true;
                        break;
                    }
                }
            }

            return _utmZonesSpan;
        }

        /// <summary>
        /// Layer order in the result: Elevation Surface, Cut/Fill, Design, Master Bench,
        /// Benchmarks, Sections, Hinges. Each layer is present only when its data exists. The two
        /// Insert(0) calls put the derived surfaces ahead of the design surface.
        /// </summary>
        public List<LayerVariables> LoadLayers(string filename, Action<string,string> forMessages)
        {
            var layers = new List<LayerVariables>();
            
            var dotGps = new ReadDotGps();
            TrimbleDotGpsLib.HelperCode.GpsFileContents gpsFile = null;
            try
            {
                gpsFile = dotGps.Read(filename,forMessages);
            }
            catch (Exception e)
            {
                CommonLib.Telemetry.TrackException(e);
                // Any read failure is recorded with telemetry, then rethrown wrapped with the file
                // type in the message and the original exception as inner.
                throw new ExceptionTelemetryIgnored("Problem in reading Trimble Field Level II file: "+ e.Message,e);
            }

            SerializableGridLayer designGrid = null;
            SerializableGridLayer originalGrid = null;
            // Stays Rect.Empty when the file has no design surface; it is still passed when
            // building the cut/fill grid below.
            Rect designEnvelope = Rect.Empty;
            if (gpsFile.Design != null)
            {
                var elev = new ElevationLayerVariables(ReadDotGps.CreateRasterStore(gpsFile.Design, "Design surface"));
                elev.DisplayName = "Design surface";
                elev.SourceFile = filename;
                elev.DataUnits = "METERS";
                elev.SurfaceType = SurfaceType.DesignSurface;
                designGrid = elev.GridLayer;
                designEnvelope = designGrid.Envelope;
                layers.Add(elev);
            }

            if (gpsFile.Original != null)
            {
                var elev = new ElevationLayerVariables(ReadDotGps.CreateRasterStore(gpsFile.Original, "Cut/Fill surface", designEnvelope, true));
                elev.DisplayName = "Cut/Fill surface";
                elev.SourceFile = filename;
                elev.DataUnits = "METERS";
                // The cut/fill grid is multiplied by -1, with the grid's null value passed to the
                // helper, so its sign is reversed from the values stored in the file.
                elev.GridLayer.Grid = GridHelpers.MultiplyGridByValue(elev.GridLayer.Grid, elev.GridLayer.NullValue, -1);
                elev.SurfaceType = SurfaceType.DifferenceSurface;
                originalGrid = elev.GridLayer;
                layers.Insert(0, elev);
            }
            // Subtraction works cell by cell, so the combined surface is built only when both
            // grids cover exactly the same envelope; otherwise only the two separate surfaces are
            // returned.
            if (gpsFile.Design != null && gpsFile.Original != null && designGrid.Envelope == originalGrid.Envelope)
            {
                var elevationLayer = new RasterStore(RasterDataTypes.Double, "Elevation Surface")
                {
                    Envelope = designGrid.Envelope,
                    UTMZone = designGrid.UtmZone,
                    UTMNS = designGrid.UtmNS
                };
                elevationLayer.SetGrid(GridHelpers.SubtractGrids(designGrid.Grid,
                    originalGrid.Grid, designGrid.NullValue));
                var elev = new ElevationLayerVariables(elevationLayer);
                elev.DisplayName = "Elevation Surface";
                elev.SourceFile = filename;
                elev.DataUnits = "METERS";
                elev.SurfaceType = SurfaceType.OriginalSurface;
                layers.Insert(0,elev);
            }

            // The overlays take their zone from designGrid, which falls back to the original
            // surface grid when the file has no design surface.
            designGrid = designGrid ?? originalGrid;
            var ptOverlay = new PointOverlay {DisplayName = "Master Bench", UtmZone = designGrid.UtmZone, UtmNs = designGrid.UtmNS};
            var masterBenchLL = gpsFile.Field.MasterBench;
            var masterBench = CommonLib.HelperCode.CoordsConvert.ConvertLlToUtm(masterBenchLL);
            // Bench altitude in meters; every benchmark and polyline vertex height below is an
            // offset added to it.
            var originAlt = gpsFile.Field.BenchAltMeters;
            ptOverlay.AddItem(new PointLabel() { Location = masterBench, Label = "MB", Value = originAlt, ValueIsLocked = true});
            layers.Add(ptOverlay);

            // Metric files use a fixed 0.25 multiplier, others feet-to-meters, for every x, y and
            // z offset below. Example, metric: z = 200 gives 200 * 0.01 * 0.25 = 0.5 m above
            // originAlt.
            var conversion = gpsFile.Field.IsMetric ? 0.25 : Units.FEET_TO_METERS_MULTIPLIER;
            var rotationDegrees = gpsFile.Field.NorthDegrees;
            // Each inner line with at least two points becomes one part. PolylineIndices holds the
            // start offset of that part in Vertices. Example: lines of 3, 1 and 4 points give
            // indices 0 and 3 and seven vertices; the 1-point line is skipped.
            void convertPointList(string name, List<List<TrimbleDotGpsLib.Trimble.Real_3D_Point>> lines)
            {
                if (lines != null && lines.Count > 0)
                {
                    var polyline = new PolylineOverlay
                    {
                        DisplayName = name,
                        UtmZone = designGrid.UtmZone,
                        UtmNs = designGrid.UtmNS,
                        ShowDistances = false,
                        ShowAngles = false,
                        ShowSlopes = false,
                        UseRealUnitWidth = false
                    };

                    int count = 0;
                    foreach (var line in lines)
                    {
                        if (line != null && line.Count > 1)
                        {
                            polyline.PolylineIndices.Add(count);
                            count += line.Count;
                            foreach (var point in line)
                            {
                                // Points are stored as offsets from the master bench. The scaled x
                                // and y offsets, rotated by the field's north angle, are projected
                                // from the bench latitude/longitude with the Vincenty offset, then
                                // converted to UTM in the grid's zone.
                                var ll = SphericalCoordCalcs.VincentyOffsetPoint(masterBenchLL, point.x * conversion, point.y * conversion, rotationDegrees);
                                var utm = CommonLib.HelperCode.CoordsConvert.ConvertLlToUtm(ll, designGrid.UtmZone);
                                polyline.Vertices.Add(utm);
                                polyline.Values.Add(originAlt + (point.z * 0.01) * conversion);
                            }
                        }
                    }
                    // count stays 0 when every line is null or has fewer than two points, and no
                    // empty overlay is added.
                    if (count > 0)
                    {
                        layers.Add(polyline);
                    }
                }
            }

            if (gpsFile.Benches != null && gpsFile.Benches.Count > 0)
            {
                var ptOverlayBench = new PointOverlay {DisplayName = "Benchmarks", UtmZone = designGrid.UtmZone, UtmNs = designGrid.UtmNS};

                foreach (var item in gpsFile.Benches)
                {
                    var ll = SphericalCoordCalcs.VincentyOffsetPoint(masterBenchLL, item.benchmark.x * conversion, item.benchmark.y * conversion, rotationDegrees);
                    var bench = CommonLib.HelperCode.CoordsConvert.ConvertLlToUtm(ll, designGrid.UtmZone);
                    // Unlike the master bench point, benchmark values are not locked.
                    var newPoint = new PointLabel(){Location = bench, Label = item.name, Value = originAlt + (item.benchmark.z * 0.01) * conversion };
                    ptOverlayBench.AddItem(newPoint);
                }
                layers.Add(ptOverlayBench);
            }

            // Sections and hinges share the same conversion; each produces at most one polyline
            // overlay.
            convertPointList("Sections" , gpsFile.Sections);
            convertPointList("Hinges", gpsFile.Hinges);

            return layers;
        }
    }
}
