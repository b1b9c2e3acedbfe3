/*
 * Turns the 3D faces of a DXF into an elevation grid in metres, for the elevation import.
 * readTriangles loads the faces and splits each four-cornered face into two triangles. When a
 * projection is given, it also reprojects every vertex into one UTM zone and keeps that zone on
 * the instance for GetUtmZone and the raster. Read snaps the triangles' bounding box outward to
 * whole cells. It then writes a plane-interpolated height into every cell whose sample point lies
 * inside a triangle.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using DotSpatial.Projections;
using DotSpatialHelpers;
using MapLib;
using netDxf;
using netDxf.Entities;
using Shapes2DHelper;
using Point = System.Windows.Point;

namespace ControlGradeDesign
{
    /// <summary>
    /// Rasterises the 3D faces of a DXF into an elevation grid by sampling each face's plane at
    /// pixel centres. A four-cornered face is taken as two triangles. Points are reprojected into
    /// the UTM zone of the first vertex when the file's projection is given.
    /// </summary>
    public class Dxf3dFacesReader : ElevationsReader
    {
        /// <summary>
        /// Cells that no triangle covers keep this value, and the raster reports it as its null
        /// value.
        /// </summary>
        public const double NULL_VALUE = 1e38;

        /// <summary>
        /// Stays empty until Read runs, and then holds the snapped grid envelope.
        /// </summary>
        public Rect Extent { get; private set; } = Rect.Empty;

        public override List<LayerVariables> GetElevations(string path, int utmZone = -1, string utmNs = null, ProgressChangedEventHandler progressCallback = null,
            double pixelSize = 2.0)
        {
            return null;
        }

        public override List<LayerVariables> GetElevations(string path, ProjectionInfo projection, int targetUtmZone = -1, string targetUtmNs = null, ProgressChangedEventHandler progressCallback = null,
            double pixelSize = 2.0)
        {
            // The faces are read with the given projection, and the result is wrapped as the only
            // layer of the list.
            var rasterStore = Read(path, projection, pixelSize);
            var elevationLayer = new ElevationLayerVariables(rasterStore)
            {
                DisplayName = "Elevations",
                SourceFile = path,
                DataUnits = "METERS"
            };
            return new List<LayerVariables> { elevationLayer };
        }

        public override int GetUtmZone(string filename, out int utmZone, out string utmNs, ProjectionInfo existingProjection = null)
        {
            // The zone is detected only while reading with a projection, so once it is found,
            // later calls return the stored values without loading the DXF again.
            if (!_utmDetected)
            {
                readTriangles(filename, existingProjection);
            }
            utmZone = _utmZone;
            utmNs = _utmZoneNs;
            // Once a zone is detected, the span is 1.
            return _utmZonesSpan;
        }

        /// <summary>
        /// The faces as a grid of the given cell size, snapped outward to whole cells.
        /// </summary>
        public RasterStore Read(string filename, ProjectionInfo existingProjection, double pixelSize = 2.0)
        {
            // readTriangles throws when the file has no faces, so the Min and Max calls below
            // never see an empty list.
            var triangles = readTriangles(filename, existingProjection);
            var all = triangles.SelectMany(t => t).ToList();
            // With pixelSize 2, X from 3.5 to 10.2 gives left = floor(1.75)·2 = 2 and right =
            // ceil(5.1)·2 = 12. That makes a width of 10, which is 5 cells.
            double left = Math.Floor(all.Min(p => p.X) / pixelSize) * pixelSize;
            double bottom = Math.Floor(all.Min(p => p.Y) / pixelSize) * pixelSize;
            var envelope = new Rect(left, bottom,
                Math.Ceiling(all.Max(p => p.X) / pixelSize) * pixelSize - left,
                Math.Ceiling(all.Max(p => p.Y) / pixelSize) * pixelSize - bottom);
            var grid = GridHelpers.InitializeGridBasedonEnvelope(ref envelope, NULL_VALUE, pixelSize);
            // The envelope is passed by ref, so Extent takes it as it stands after grid
            // initialisation.
            Extent = envelope;

            foreach (var t in triangles)
            {
                var corners = t.Select(p => new Point(p.X, p.Y)).ToList();
                // Sample points come only from the triangle's XY outline; where triangles share a
                // cell, the later triangle's value stands.
                foreach (var point in PolygonMath.GetPointsWithinPolygonByScanLineOblique(corners, pixelSize))
                {
                    // The height is interpolated on the plane through the three corners, using
                    // their Z values.
                    var v = PlaneHelpers.ValueOn3PointPlaneByNormal(point, corners[0], corners[1], corners[2], t[0].Z, t[1].Z, t[2].Z);
                    var gridLoc = GridHelpers.GetGridLocation(Extent, grid, point);
                    grid[gridLoc.X, gridLoc.Y] = v;
                }
            }

            // The raster carries the zone found by readTriangles.
            var rasterStore = new RasterStore { Envelope = Extent, NullValue = NULL_VALUE, UTMZone = _utmZone, UTMNS = _utmZoneNs, DataUnits = "METERS" };
            rasterStore.SetGrid(grid);
            return rasterStore;
        }

        /// <summary>
        /// The faces as triangles in UTM (or as they stand without a projection).
        /// </summary>
        private List<XYZPoint[]> readTriangles(string filename, ProjectionInfo existingProjection)
        {
            var faces = DxfDocument.Load(filename).Faces3d.ToList();
            if (faces.Count == 0)
            {
                throw new No3dFacesFoundException("There are no 3D faces in this file. You will need to use a different import method to read this file.");
            }

            ProjectionInfo utmProjection = null;
            // Without a projection, the DXF coordinates pass through unchanged.
            XYZPoint convert(Vector3 v)
            {
                if (existingProjection == null)
                {
                    return new XYZPoint(v.X, v.Y, v.Z);
                }
                if (utmProjection == null)
                {
                    // The zone comes from the first vertex, and every vertex is projected into it.
                    if (!_utmDetected)
                    {
                        var latLon = DotSpatialReprojectHelpers.Reproject(v.X, v.Y, v.Z, existingProjection, KnownCoordinateSystems.Geographic.World.WGS1984);
                        _utmZone = CoordsConvert.GetUtmZone(new Point(latLon.Item1, latLon.Item2));
                        // The hemisphere comes from the sign of the second geographic coordinate,
                        // and zero counts as north.
                        _utmZoneNs = latLon.Item2 >= 0 ? "N" : "S";
                        _utmZonesSpan = 1;
                        _utmDetected = true;
                    }
                    // The projection is built once per call, but the detected zone stays on the
                    // instance, so later reads project into the zone found first.
                    utmProjection = KnownCoordinateSystems.Projected.UtmWgs1984.GetProjection("WGS1984UTMZone" + _utmZone + _utmZoneNs);
                }
                var xyz = DotSpatialReprojectHelpers.Reproject(v.X, v.Y, v.Z, existingProjection, utmProjection);
                return new XYZPoint(xyz.Item1, xyz.Item2, xyz.Item3);
            }

            var triangles = new List<XYZPoint[]>();
            foreach (var face in faces)
            {
                var p1 = convert(face.FirstVertex);
                var p2 = convert(face.SecondVertex);
                var p3 = convert(face.ThirdVertex);
                triangles.Add(new[] { p1, p2, p3 });
                // A face whose fourth vertex equals its third is a triangle. Otherwise the quad
                // ABCD is split along A–C into ABC and ACD.
                if (!face.FourthVertex.Equals(face.ThirdVertex))
                {
                    triangles.Add(new[] { p1, p3, convert(face.FourthVertex) });
                }
            }
            return triangles;
        }
    }
}
