/*
 * Rasterizes the 3D faces of DXF polyface meshes into a 2D elevation grid in UTM coordinates.
 * getExtent loads the document, caches it in _dxfDoc, reprojects every face vertex, and snaps the
 * bounding box outward to the cell size. The first vertex fixes the UTM zone when none has been
 * detected. Read fills a grid with NULL_VALUE and writes, for each cell point inside a face's
 * footprint, the height on the plane through that face's first three vertices. GetElevations wraps
 * the grid in a RasterStore, resampling when needed. Extent, CellWidth, _dxfDoc and the base-class
 * UTM fields carry state between calls, so one instance serves one file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DotSpatial.Data;
using MapLib;
using ControlLayerManagement.Models;
using DotSpatial.Projections;
using DotSpatialHelpers;
using netDxf;
using netDxf.Entities;
using System.ComponentModel;
using CommonLib.HelperCode;
using Shapes2DHelper;
using Point = System.Windows.Point;

namespace ControlGradeDesign
{
    public class DxfPolyFaceMeshReader : ElevationsReader
    {
        /// <summary>
        /// Fill value for cells that no face covers.
        /// </summary>
        public const double NULL_VALUE = 1e38;
        /// <summary>
        /// Loaded once by whichever of getExtent or Read runs first; later calls reuse it and
        /// ignore the filename.
        /// </summary>
        DxfDocument _dxfDoc;
        public int Rows { get; private set; }
        public int Columns { get; private set; }
        public double CellWidth { get; private set; }
        public double CellHeight { get; private set; }

        public double ExtentAreaM2 => Extent.Width * Extent.Height;

        public Rect Extent { get; private set; } = Rect.Empty;

        /// <summary>
        /// True when the extent fits within longitude -180..180 and latitude -90..90, whatever
        /// units it is in. Example: X from -100 to -98 and Y from 40 to 42 counts as lon/lat.
        /// </summary>
        bool _isLonLat
        {
            get
            {
                var left = Extent.X;
                var bottom = Extent.Y;
                var right = left + Extent.Width;
                var top = bottom + Extent.Height;

                return left >= -180 && left <= 180 &&
                       right >= -180 && right <= 180 &&
                       bottom >= -90 && bottom <= 90 &&
                       top >= -90 && top <= 90;
            }
        }

        public override List<LayerVariables> GetElevations(string path, int utmZone = -1, string utmNs = null, ProgressChangedEventHandler progressCallback = null,
            double pixelSize = 2.0)
        {
            return null;
        }

        /// <summary>
        /// Reads the grid at pixelSize, sets the extent and detected zone on a RasterStore, and
        /// resamples to pixelSize only if the store's cells come out smaller than requested. The
        /// result is a single elevation layer in meters.
        /// </summary>
        public override List<LayerVariables> GetElevations(string path, ProjectionInfo projection, int targetUtmZone = -1, string targetUtmNs = null, ProgressChangedEventHandler progressCallback = null,
            double pixelSize = 2.0)
        {
            var grid = Read(path, projection, pixelSize);

            CellWidth = pixelSize;
            CellHeight = pixelSize;

            RasterStore rasterStore = new RasterStore() { Envelope = Extent };
            rasterStore.SetGrid(grid);
            rasterStore.UTMZone = _utmZone;
            rasterStore.UTMNS = _utmZoneNs;
            var resamplStore = rasterStore;
            if (rasterStore.CellWidth < CellWidth || rasterStore.CellHeight < CellHeight)
            {
                resamplStore = RasterMorphs.ResampleRasterStore(rasterStore, CellWidth);
            }
            var elevationLayer = new ElevationLayerVariables(resamplStore);
            elevationLayer.DisplayName = "Elevations";
            elevationLayer.SourceFile = path;
            elevationLayer.DataUnits = "METERS";
            return new List<LayerVariables>{ elevationLayer };
        }

        /// <summary>
        /// Returns the zone span, with the zone in the out parameters. On first use, computing the
        /// extent with a 2.0 cell size also detects the zone, which is why the outputs are
        /// refreshed from the fields afterwards. An extent that looks like lon/lat is then handed
        /// to ImportUtility to compute the zone and span.
        /// </summary>
        public override int GetUtmZone(string filename, out int utmZone, out string utmNs, ProjectionInfo existingProjection = null)
        {
            utmZone = _utmZone;
            utmNs = _utmZoneNs;
            if (_utmDetected)
            {
                return _utmZonesSpan; // this file does not require a specific existing projection.
            }

            if(Extent == Rect.Empty)
            { 
                // call to have extent and utm zone set.
                Extent = getExtent(filename, 2.0, existingProjection);
                utmZone = _utmZone;
                utmNs = _utmZoneNs;
            }

            if (_isLonLat)
            {
                _utmZonesSpan = ImportUtility.GetLonLatUtmZone(Extent,out utmZone, out utmNs);
                _utmZone = utmZone;
                _utmZoneNs = utmNs;
                _utmDetected = true;
            }

            return _utmZonesSpan;
        }

        /// <summary>
        /// Throws when the document holds no polyface meshes. Each face vertex is reprojected from
        /// existingProjection into the UTM projection, and min/max are tracked. The box is then
        /// widened outward to whole multiples of pixelSize.
        /// </summary>
        Rect getExtent(string filename, double pixelSize, ProjectionInfo existingProjection)
        {
            if (_dxfDoc == null)
            {
                _dxfDoc = DxfDocument.Load(filename);
            }

            double left = double.MaxValue;
            double right = double.MinValue;
            double bottom = double.MaxValue;
            double top = double.MinValue;
            var extent = new Rect();

            bool isFrstIteration = true;
            ProjectionInfo utmProjection = null;
            if (_dxfDoc != null && _dxfDoc.PolyfaceMeshes.Any())
            {
                foreach (var mesh in _dxfDoc.PolyfaceMeshes)
                {
                    foreach (var meshFace in mesh.Faces)
                    {
                        foreach (short vertexIndex in meshFace.VertexIndexes)
                        {
                            var indx = Math.Abs(vertexIndex);
                            // DXF face vertex indexes are 1-based, hence the minus one. A negative
                            // index, used by DXF for hidden edges, refers to the same vertex by
                            // its absolute value.
                            var ind = mesh.Vertexes[indx - 1];
                            var x = ind.Position.X;
                            var y = ind.Position.Y;
                            var z = ind.Position.Z;
                            
                            if (isFrstIteration)
                            {
                                // A previously detected zone is reused; otherwise the first vertex
                                // is taken to WGS84 lon/lat to choose the zone, with N or S from
                                // the sign of its latitude.
                                if (_utmDetected)
                                {
                                    var projStr = "WGS1984UTMZone" + _utmZone.ToString() + _utmZoneNs;
                                    utmProjection = KnownCoordinateSystems.Projected.UtmWgs1984.GetProjection(projStr);
                                }
                                else
                                {
                                    utmProjection = KnownCoordinateSystems.Geographic.World.WGS1984;
                                    var latLon =
                                        DotSpatialReprojectHelpers.Reproject(ind.Position.X, ind.Position.Y,
                                            ind.Position.Z, existingProjection, utmProjection);
                                    x = latLon.Item1;
                                    y = latLon.Item2;

                                    _utmZone = CoordsConvert.GetUtmZone(new Point(x, y));
                                    _utmZoneNs = (y >= 0) ? "N" : "S";
                                    _utmDetected = true;
                                    var projStr = "WGS1984UTMZone" + _utmZone.ToString() + _utmZoneNs;
                                    utmProjection = KnownCoordinateSystems.Projected.UtmWgs1984.GetProjection(projStr);
                                }
                                isFrstIteration = false;
                            }

                            // The first vertex is reprojected again here from its original
                            // coordinates, so the lon/lat values from the detection step only
                            // choose the zone.
                            if (utmProjection != null)
                            {
                                var xy = DotSpatialReprojectHelpers.Reproject(ind.Position.X, ind.Position.Y,
                                    ind.Position.Z, existingProjection, utmProjection);
                                x = xy.Item1;
                                y = xy.Item2;
                            }

                            if (x < left)
                            {
                                left = x;
                            }

                            if (y < bottom)
                            {
                                bottom = y;
                            }

                            if (x > right)
                            {
                                right = x;
                            }

                            if (y > top)
                            {
                                top = y;
                            }
                        }
                    }
                }

                // Snapping example with pixelSize 2: left 101.3 gives X 100, and right 107.1 gives
                // ceil(53.55) * 2 = 108, so Width is 8.
                extent.X = Math.Floor(left / pixelSize) * pixelSize;
                extent.Y = Math.Floor(bottom / pixelSize) * pixelSize;
                extent.Width = Math.Ceiling(right / pixelSize) * pixelSize - extent.X;
                extent.Height = Math.Ceiling(top / pixelSize) * pixelSize - extent.Y;
                // Recording the cell size lets Read tell whether the cached extent was built for
                // the same pixelSize.
                CellWidth = pixelSize;
                CellHeight = pixelSize;
                if (_isLonLat && !_utmDetected)
                {
                    _utmZonesSpan = ImportUtility.GetLonLatUtmZone(new Rect(left, bottom, right - left, top - bottom), out int tzone, out string tzoneNs);
                    _utmZone = tzone;
                    _utmZoneNs = tzoneNs;
                    _utmDetected = true;
                }
            }
            else
            {
                throw new Exception("There are no PolyfaceMeshes present in this file. You will need to use a different import method to read this file.");
            }
            return extent;
        }

        /// <summary>
        /// Returns a grid indexed [column, row], with NULL_VALUE where no face lies. Throws when
        /// the document has no polyface meshes. The extent is rebuilt when missing or when
        /// pixelSize differs from the cell size it was built with.
        /// </summary>
        public double[,] Read(string filename, ProjectionInfo existingProjection, double pixelSize = 2.0)
        {
            double left = double.MaxValue;
            double right = double.MinValue;
            double bottom = double.MaxValue;
            double top = double.MinValue;
            double[,] grid = null;
            if (_dxfDoc == null)
            {
                _dxfDoc = DxfDocument.Load(filename);
            }

            if (_dxfDoc.PolyfaceMeshes.Any())
            {
                if (Extent == Rect.Empty || CellWidth != pixelSize)
                {
                    Extent = getExtent(filename, pixelSize, existingProjection);
                }
                var newEnvelope = Extent;
                // The helper may adjust the envelope it is given, so Extent is replaced with the
                // returned one; GetGridLocation below must use the same envelope as the grid.
                grid = GridHelpers.InitializeGridBasedonEnvelope(ref newEnvelope, NULL_VALUE, pixelSize);
                if (newEnvelope != Extent)
                {
                    Extent = newEnvelope;
                }

                ProjectionInfo utmProjection = null;

                // Without a source projection, vertices are used as they are in the file.
                if (existingProjection != null)
                {
                    string projStr = "WGS1984UTMZone" + _utmZone.ToString() + _utmZoneNs;
                    utmProjection = KnownCoordinateSystems.Projected.UtmWgs1984.GetProjection(projStr);
                }

                foreach (var mesh in _dxfDoc.PolyfaceMeshes)
                {
                    foreach (var meshFace in mesh.Faces)
                    {
                        var points = new List<XYZPoint>(3);
                        foreach (short vertexIndex in meshFace.VertexIndexes)
                        {
                            var indx = Math.Abs(vertexIndex);
                            var ind = mesh.Vertexes[indx - 1];

                            if (existingProjection != null)
                            {
                                var newxyz = DotSpatialReprojectHelpers.Reproject(ind.Position.X, ind.Position.Y,
                                    ind.Position.Z, existingProjection, utmProjection);
                                var x = newxyz.Item1;
                                var y = newxyz.Item2;
                                var z = newxyz.Item3;
                                ind = new PolyfaceMeshVertex(x, y, z);
                            }

                            points.Add(new XYZPoint(ind.Position.X, ind.Position.Y, ind.Position.Z));
                        }

                        // Only x and y define the face footprint for the scan-line helper, which
                        // is given pixelSize.
                        var polyPoints = PolygonMath.GetPointsWithinPolygonByScanLineOblique(points.Select(p => new Point(p.X,p.Y)).ToList(), pixelSize);
                        if (polyPoints.Count > 0)
                        {
                            foreach (var point in polyPoints)
                            {
                                // The height comes from the plane through the face's first three
                                // vertices, so a fourth vertex only shapes the footprint. Where
                                // faces overlap, the face processed last sets the cell.
                                var v = PlaneHelpers.ValueOn3PointPlaneByNormal(point,
                                    new Point(points[0].X, points[0].Y),
                                    new Point(points[1].X, points[1].Y),
                                    new Point(points[2].X, points[2].Y),
                                    points[0].Z, points[1].Z, points[2].Z);

                                var gridLoc = GridHelpers.GetGridLocation(Extent, grid, point);
                                grid[gridLoc.X, gridLoc.Y] = v;
                            }
                        }
                    }
                }
            }
            else
            {
                throw new Exception("There are no PolyfaceMeshes present in this file. You will need to use a different import method to read this file.");
            }

            CellWidth = pixelSize;
            CellHeight = pixelSize;
            // The first grid dimension runs along x and the second along y, hence Columns from 0
            // and Rows from 1.
            Columns = grid.GetLength(0);
            Rows = grid.GetLength(1);
            if (_isLonLat && !_utmDetected)
            {
                _utmZonesSpan = ImportUtility.GetLonLatUtmZone(new Rect(left, bottom, right - left, top - bottom), out int tzone, out string tzoneNs);
                _utmZone = tzone;
                _utmZoneNs = tzoneNs;
                _utmDetected = true; 
            }

            return grid;
        }
    }

    /// <summary>
    /// Data exception type that carries a message and, optionally, an inner exception.
    /// </summary>
    public class No3dFacesFoundException : System.Data.DataException
    {
        public No3dFacesFoundException(string message) : base(message)
        {

        }

        public No3dFacesFoundException(string message, Exception innerException) : base(message, innerException)
        {

        }
    }
}
