/*
 * Converts between the program's SwmCurveSet/Track curve model and the surface water management
 * streams of the RCD data model, in both directions. On the write side, CreateSwmTrack prepends a
 * helper point to each track and builds per-track data records. It also builds a polyline shape
 * layer of point offsets with a per-point float vector stored as bytes, and attaches everything as
 * a ditch or levee track chosen by the curve set's type string. On the read side, LoadDitchTracks
 * and LoadDitchTracksWithProfile open the model for a folder, import its setup stream, walk every
 * importable surface water management stream and release the setup at the end. Each stream is
 * imported, turned into SwmCurveSet tracks and, for the profile variant, merged by DitchTrackID
 * with surface heights and drain designs, then released.
 */
using CommonLib.HelperCode;
using JohnDeere.EIC.Models;
using JohnDeere.EIC.Models.RCD;
using JohnDeere.EIC.Models.RCD.Displays.Common;
using JohnDeere.EIC.Models.RCD.Enums;
using JohnDeere.EIC.Models.RCD.Setup;
using JohnDeere.EIC.Models.RCD.Spatial;
using JohnDeere.EIC.ModelsImpl;
using JohnDeere.EIC.ModelsImpl.Factories;
using JohnDeere.EIC.SpatialTools.Interfaces;
using JohnDeere.RepresentationSystem;
using JohnDeere.UnitSystem;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DefPointShapeLayer = JohnDeere.EIC.SpatialTools.DefPointShapeLayer;
using DefLineShapeLayer = JohnDeere.EIC.SpatialTools.DefLineShapeLayer;
using DefPointStandAlone = JohnDeere.EIC.SpatialTools.DefPointStandAlone;
using DefShapeLayerBase = JohnDeere.EIC.SpatialTools.DefShapeLayerBase;

namespace JdEicHelpers
{
    public class SwmTracks
    {
        /// <summary>
        /// Host identifier passed to RcdHelpers.GetModelForPath by both load methods.
        /// </summary>
        public static readonly Guid _hostID = new Guid("{c152f4c6-0838-4431-a189-66f1868a3162}");
        /// <summary>
        /// Compared with SwmCurveSet.EicObjectType to pick the ditch branch when writing, and used
        /// as the type and bracketed name ("[Ditch Tracks]") of every curve set read back.
        /// </summary>
        static readonly string CURVE_DITCHTRACKS = "Ditch Tracks";
        static readonly string CURVE_LEVEETRACKS = "Levee Tracks";

        /// <summary>
        /// Builds a new stream for the field and fills either its DitchTrack or its LeveeTrack. If
        /// EicObjectType matches neither constant, the stream is returned with no track set. The
        /// curve set's tracks are changed in place before anything is built, so the caller sees the
        /// extra helper point afterwards.
        /// </summary>
        public static ISurfaceWaterManagementStream CreateSwmTrack(RcdModelFactory factory, IField field, SwmCurveSet curveSet)
        {
            // the first path point of each track is duplicated as a helper point, unless the first two points are already equal
            foreach (Track track in curveSet.Tracks)
            {
                // Every track needs at least two path points, or the index [1] throws. Once the
                // helper point exists, the first two points are equal, so running this again on
                // the same curve set inserts nothing more.
                if (!track.Path[0].Equals(track.Path[1]))
                {
                    // Example: a path A,B,C with NumberOfSegments 2 becomes A,A,B,C with
                    // NumberOfSegments 3.
                    track.Path.Insert(0, track.Path[0]);
                    track.NumberOfSegments++;
                }
            }
            var stream = factory.CreateSurfaceWaterManagementStream(field);
            // The bounding rectangle is taken over the paths after the helper points were
            // inserted. The duplicate point does not change its extent.
            var coordiantesList = curveSet.Tracks.Select(t => (t as Track).Path).ToList();
            IMBR mbr = RcdHelpers.GetMinimumBoundingRectangle(factory, coordiantesList);

            if (curveSet.EicObjectType == CURVE_DITCHTRACKS)
            {
                // The reference point is copied from the curve set, and the rectangle covers all
                // tracks together. Each track's own rectangle is built separately in
                // createDitchTrackData.
                IDitchTrack track = factory.CreateDitchTrack(mbr, factory.CreateSpatialPoint(curveSet.RefPoint.X, curveSet.RefPoint.Y));
                track.GeometryType = GeometryType.Line;
                track.SignalType = RcdHelpers.CreateDefinedTypeVal("dtSignalType",
                    curveSet.SignalType);
                track.TrackData = createDitchTrackData(factory, curveSet);
                // createTrackPath returns the line layer and hands back, through the out
                // parameter, the float vector it attached to that same layer. The vector is then
                // stored as the track's Slope.
                track.ShapeLayer = createTrackPath(curveSet, out ISpatialValueByteArray slopeByteArray);
                track.Slope = slopeByteArray;
                stream.DitchTrack = track;
            }
            else
                if (curveSet.EicObjectType == CURVE_LEVEETRACKS)
            {
                // Same assembly as the ditch branch, except the per-track records come from
                // createLeveeTrackData and the result goes to stream.LeveeTrack.
                ILeveeTrack track = factory.CreateLeveeTrack(mbr, factory.CreateSpatialPoint(curveSet.RefPoint.X, curveSet.RefPoint.Y));
                track.GeometryType = GeometryType.Line;
                track.SignalType = RcdHelpers.CreateDefinedTypeVal("dtSignalType",
                    curveSet.SignalType);
                track.TrackData = createLeveeTrackData(factory, curveSet);
                track.ShapeLayer = createTrackPath(curveSet, out ISpatialValueByteArray slopeByteArray);
                track.Slope = slopeByteArray;
                stream.LeveeTrack = track;
            }
            return stream;
        }

        /// <summary>
        /// Builds one levee data record per track, in track order. The index in this list therefore
        /// matches the shape order produced by createTrackPath for the same curve set.
        /// </summary>
        static List<ILeveeTrackData> createLeveeTrackData(RcdModelFactory factory, SwmCurveSet curveSet)
        {
            var data = new List<ILeveeTrackData>(curveSet.Tracks.Count);
            foreach (Track track in curveSet.Tracks)
            {
                var aPoint = factory.CreateSpatialPoint(track.APoint.X, track.APoint.Y);
                var bPoint = factory.CreateSpatialPoint(track.BPoint.X, track.BPoint.Y);
                IMBR mbr = RcdHelpers.GetMinimumBoundingRectangle(factory, track.Path);
                // The heading, east shift and north shift go through RcdHelpers.CreateVariableNum
                // with fixed representation tags and units of arc degrees and centimetres.
                VariableNumber heading = RcdHelpers.CreateVariableNum(73, "arcdeg", track.Heading);
                VariableNumber east = RcdHelpers.CreateVariableNum(127, "cm", track.EastShiftComponent);
                VariableNumber north = RcdHelpers.CreateVariableNum(128, "cm", track.NorthShiftComponent);

                // The track name is passed unchanged here. The ditch variant truncates it.
                ILeveeTrackData trackData = factory.CreateLeveeTrackData(
                    track.Name, aPoint, bPoint, mbr, heading, east, north);
                trackData.SignalType = RcdHelpers.CreateDefinedTypeVal("dtSignalType", curveSet.SignalType);
                // The count is derived from the path length after the helper insertion. For
                // example, 4 points give 3 segments, which matches the NumberOfSegments
                // incremented in CreateSwmTrack.
                trackData.NumberOfSegments = track.Path.Count - 1;
                data.Add(trackData);
            }
            return data;
        }

        /// <summary>
        /// Builds a complete ditch track from a given bounding rectangle, using the same steps as
        /// the ditch branch of CreateSwmTrack.
        /// </summary>
        static IDitchTrack createDitchTrack(RcdModelFactory factory, IMBR mbr, SwmCurveSet curveSet)
        {
            var refPoint = factory.CreateSpatialPoint(curveSet.RefPoint.X, curveSet.RefPoint.Y);
            IDitchTrack track = factory.CreateDitchTrack(mbr, refPoint);
            track.GeometryType = GeometryType.Line;
            track.SignalType = RcdHelpers.CreateDefinedTypeVal("dtSignalType",
                curveSet.SignalType);
            track.TrackData = createDitchTrackData(factory, curveSet);
            track.ShapeLayer = createTrackPath(curveSet, out ISpatialValueByteArray slopeByteArray);
            track.Slope = slopeByteArray;
            return track;
        }

        /// <summary>
        /// Builds one ditch data record per track, in track order. The index lines up with the
        /// shapes that createTrackPath adds for the same curve set.
        /// </summary>
        static List<IDitchTrackData> createDitchTrackData(RcdModelFactory factory, SwmCurveSet curveSet)
        {
            var data = new List<IDitchTrackData>(curveSet.Tracks.Count);
            UnitOfMeasure arcDeg = UnitSystemManager.Instance.UnitOfMeasures["arcdeg"];
            foreach (Track track in curveSet.Tracks)
            {
                var aPoint = factory.CreateSpatialPoint(track.APoint.X, track.APoint.Y);
                var bPoint = factory.CreateSpatialPoint(track.BPoint.X, track.BPoint.Y);
                IMBR mbr = RcdHelpers.GetMinimumBoundingRectangle(factory, track.Path);
                VariableNumber heading = RcdHelpers.CreateVariableNum(73, "arcdeg", track.Heading);
                VariableNumber east = RcdHelpers.CreateVariableNum(127, "cm", track.EastShiftComponent);
                VariableNumber north = RcdHelpers.CreateVariableNum(128, "cm", track.NorthShiftComponent);

                // Names longer than 20 characters are cut to their first 20. A 25-character name
                // keeps characters 0 to 19, and a name of 20 or fewer characters passes unchanged.
                IDitchTrackData trackData = factory.CreateDitchTrackData(
                    track.Name.Length > 20 ? track.Name.Substring(0, 20) : track.Name, aPoint, bPoint, mbr, heading, east, north);
                trackData.SignalType = RcdHelpers.CreateDefinedTypeVal("dtSignalType", curveSet.SignalType);
                trackData.NumberOfSegments = track.Path.Count - 1;
                data.Add(trackData);
            }
            return data;
        }

        /// <summary>
        /// Builds a polyline layer with one single-part shape per track, plus a float vector per
        /// shape carrying one value per point.
        /// </summary>
        static ISpatialShapeLayer createTrackPath(SwmCurveSet curveSet, out ISpatialValueByteArray slopeByteArray)
        {
            // Both axes of the layer use arc degrees and a geographic source projection. The X/Y
            // values written below are therefore longitude/latitude differences.
            UnitOfMeasure arcDeg = UnitSystemManager.Instance.UnitOfMeasures["arcdeg"];
            DefLineShapeLayer lineLayer = new DefLineShapeLayer(arcDeg, arcDeg)
            {
                SourceProjection = new JohnDeere.EIC.SpatialTools.GeographicProjection()
            };

            // A single float vector is attached to the layer before any shape is added.
            slopeByteArray = lineLayer.AddSpatialvalueByteArray();
            foreach (Track track in curveSet.Tracks)
            {
                // Each track becomes one new shape with exactly one part. The reader in
                // openSwmTrackStream reports shapes that do not have one part.
                var part = lineLayer.NewShape().NewPart();
                // All points are stored relative to the track's first path point, so the first
                // point, and its duplicated helper, are written as (0,0).
                XYZPoint offset = track.Path[0];
                // first helper pathpoint entry per track set to "special" value, used in JD display (ignored)
                // then set number of slope vector entrie per track segment (currently normal height)
                var fillBytes = Enumerable.Repeat(1.0f, track.Path.Count).ToList();
                fillBytes[0] = 999.9f; // special value
                // One point is written per path entry, so the point count equals the number of
                // floats in fillBytes for that track.
                foreach (var xyPoint in track.Path)
                {
                    var point = part.NewPoint() as DefPointStandAlone;
                    point.SetXY(xyPoint.X - offset.X, xyPoint.Y - offset.Y);
                }
                // The float vector becomes this shape's byte blob of 4 bytes per value, in point
                // order.
                slopeByteArray.Value = FloatArrayToByteArray(fillBytes.ToArray());
            }
            // Rewinds the shape cursor after the shapes were added, so code that walks the
            // returned layer starts at its first shape.
            lineLayer.ResetShapeCursor();

            return lineLayer;
        }

        /// <summary>
        /// Builds a one-element list holding a ditch data record tied to trackId and to the given
        /// layer. It uses a fixed elevation of 10 ft and a fixed signal type. It adds an elevation
        /// value and a defined-type value to the layer, in that order.
        /// </summary>
        static IList<IDitchData> createDitchData(RcdModelFactory factory, IMBR mbr, Guid trackId, DefShapeLayerBase layer, ref DefinedTypeColumn defColumn)
        {
            var data = new List<IDitchData>();
            var ditchData = factory.CreateDitchData(mbr, trackId);
            ditchData.GeometryType = default(GeometryType);
            ditchData.SignalType = createDefinedTypeVal("dtSignalType", "dtiSignalTypeSF1");
            ditchData.ElevationColumn = createVariableRepresentationColumn("Column1", "ft", "vrElevation");
            // The spatial value is registered on the layer using the column's representation, with
            // its source unit given as both source and target unit.
            ditchData.ElevationSpatialValue = layer.AddSpatialValueRepresentationNumber(ditchData.ElevationColumn.VariableRepresentation,
                ditchData.ElevationColumn.SourceUnitOfMeasure, ditchData.ElevationColumn.SourceUnitOfMeasure);
            ditchData.ElevationSpatialValue.Value = createVariableNum("vrElevation", "ft", 10);
            ditchData.SignalTypeColumn = defColumn;
            ditchData.SignalTypeSpatialValue = layer.AddSpatialValueDefinedType(defColumn.DefinedRepresentation);
            ditchData.SignalTypeSpatialValue.Value = createDefinedTypeVal("dtSurfaceWaterManagementOpType", "dtiSWMDitches");
            ditchData.ShapeLayer = layer;
            data.Add(ditchData);
            return data;
        }

        /// <summary>
        /// Creates one drain design per ditch data entry, all sharing the same rectangle, track ID
        /// and layer. The cut depths, slopes, equipment width and cut volume are fixed numbers in
        /// feet, inches, percent and cubic yards.
        /// </summary>
        static List<IDrainDesign> createDrainDesign(RcdModelFactory factory, IMBR mbr, Guid trackId, DefShapeLayerBase layer, IList<IDitchData> ditchDataList, ref DefinedTypeColumn defColumn)
        {
            var data = new List<IDrainDesign>();
            foreach (var ditchData in ditchDataList)
            {
                var drainDesign = factory.CreateDrainDesign(mbr, createDefinedTypeVal("dtDrainType", "dtiDrainTypeBestFit"),
                    createVariableNum("vrEquipmentWidth", "ft", 10), createVariableNum("vrCutVolume", "yd3", 111), ditchData, trackId);
                drainDesign.GeometryType = GeometryType.Line;
                drainDesign.SignalType = createDefinedTypeVal("dtSignalType", "dtiSignalTypeSF1");
                drainDesign.MinBestFitDrainCutDepth = createVariableNum("vrMinBestFitDrainCutDepth", "in", 10);
                drainDesign.MaxBestFitDrainCutDepth = createVariableNum("vrMaxBestFitDrainCutDepth", "in", 20);
                drainDesign.MaxBestFitDrainSlope = createVariableNum("vrMaxBestFitDrainSlope", "prcnt", 30);
                drainDesign.MinBestFitDrainSlope = createVariableNum("vrMinBestFitDrainSlope", "prcnt", 40);

                // The elevation spatial value is added to the layer from a column named "Column3".
                // A separate "Column2" column is then assigned as the design's ElevationColumn.
                VariableRepresentationColumn variableColumn = createVariableRepresentationColumn("Column3", "ft", "vrElevation");
                drainDesign.ElevationSpatialValue = layer.AddSpatialValueRepresentationNumber(variableColumn.VariableRepresentation,
                    variableColumn.SourceUnitOfMeasure, variableColumn.SourceUnitOfMeasure);
                drainDesign.ElevationSpatialValue.Value = createVariableNum("vrElevation", "ft", 10);
                drainDesign.ElevationColumn = createVariableRepresentationColumn("Column2", "ft", "vrElevation");

                // Links the design back to the ditch track. The readers use this ID to merge
                // designs with tracks.
                drainDesign.DitchTrackID = trackId;
                DefinedTypeColumn definedColumn = createDefinedTypeColumn("DefColumn2", "dtSurfaceWaterManagementOpType");
                drainDesign.SignalTypeColumn = definedColumn;
                drainDesign.SignalTypeSpatialValue = layer.AddSpatialValueDefinedType(defColumn.DefinedRepresentation);
                drainDesign.SignalTypeSpatialValue.Value = createDefinedTypeVal("dtSurfaceWaterManagementOpType", "dtiSWMDitches");
                drainDesign.ShapeLayer = layer;

                data.Add(drainDesign);
            }
            return data;
        }

        /// <summary>
        /// Returns the ditch track curve sets of every importable surface water management stream
        /// found for the folder. Levee tracks are not read.
        /// </summary>
        public static List<IGuidancePath> LoadDitchTracks(string rcdFolder)
        {
            // _hostID is handed to the model lookup together with the folder.
            var card = RcdHelpers.GetModelForPath(rcdFolder, _hostID);

            ISetupStream setup = card.SetupStream;
            // The setup stream is imported before the other streams are opened, and released only
            // after all of them were read. This lets the per-stream readers take client, farm and
            // field names from stream.Setup.
            if (setup != null)
            {
                setup.Import();
            }
            var importStreams = card.GetAllImportableStreams();
            var allStreams = card.GetAllStreams();
            var paths = new List<IGuidancePath>();
            foreach (var ta in allStreams)
            {
                // A stream is read only if it is both in the importable set and of the surface
                // water management type.
                if (importStreams.Contains(ta) && ta.Type == TargetStreamType.SurfaceWaterManagementStream)
                {
                    System.Console.WriteLine("\r\r ::::::::::::::::::: SurfaceWaterManagement");
                    foreach (var pa in openSwmTrackStream(ta as ISurfaceWaterManagementStream))
                    {
                        paths.Add(pa);
                    }
                }
            }
            if (setup != null)
            {
                setup.Release();
            }
            // Returns a new list holding the collected paths.
            return new List<IGuidancePath>(paths);
        }

        /// <summary>
        /// Same walk over streams as LoadDitchTracks, but each stream yields DrainWithProfile
        /// entries that combine track curves with surface and design elevations.
        /// </summary>
        public static List<DrainWithProfile> LoadDitchTracksWithProfile(string rcdFolder)
        {
            var card = RcdHelpers.GetModelForPath(rcdFolder, _hostID);

            ISetupStream setup = card.SetupStream;
            if (setup != null)
            {
                setup.Import();
            }
            var importStreams = card.GetAllImportableStreams();
            var allStreams = card.GetAllStreams();
            var drains = new List<DrainWithProfile>();
            foreach (var ta in allStreams)
            {
                if (importStreams.Contains(ta) && ta.Type == TargetStreamType.SurfaceWaterManagementStream)
                {
                    System.Console.WriteLine("\r\r ::::::::::::::::::: SurfaceWaterManagement");
                    // Each stream contributes its merged list, keyed by DitchTrackID, as built by
                    // openDitchTrackWithProfileStream.
                    var dps = openDitchTrackWithProfileStream(ta as ISurfaceWaterManagementStream);
                    drains.AddRange(dps);
                }
            }
            if (setup != null)
            {
                setup.Release();
            }
            return drains;
        }

        /// <summary>
        /// Builds one entry per ditch track, then overlays surface heights and drain designs that
        /// share its DitchTrackID. A later match removes the earlier entry and appends the new one
        /// at the end of the list. Nothing is returned for a stream without a DitchTrack.
        /// </summary>
        static List<DrainWithProfile> openDitchTrackWithProfileStream(ISurfaceWaterManagementStream stream)
        {
            stream.Import();
            // Each setup list needs at least one client, farm and field, or these indexers throw.
            // Only the first of each is used.
            var client = stream.Setup.Clients[0].Name;
            var farm = stream.Setup.Farms[0].Name;
            var field = stream.Setup.Fields[0].Name;
            var returnPaths = new List<DrainWithProfile>();
            var names = new List<string>();

            if (stream.DitchTrack != null)
            {
                var paths = openSwmTrackStream(client, farm, field, stream.DitchTrack);
                foreach (var p in paths)
                {
                    foreach (var track in p.Tracks)
                    {
                        names.Add((track as Track).Name);
                        // The first entry per track has only a curve, built from the track's path
                        // points, which include the stored Z values. Both elevation lists are
                        // null.
                        returnPaths.Add(new DrainWithProfile
                        {
                            DitchTrackDataSetID = p.ID,
                            DitchTrackID = (track as Track).ID,
                            ID = p.ID,
                            Client = client,
                            Farm = farm,
                            Field = field,
                            Name = (track as Track).Name,
                            Curve = (track as Track).Path.Select(pt => new Point(pt.X, pt.Y)).ToList(),
                            DesignElevation = null,
                            SurfaceElevation = null
                        });
                    }
                }
                if (stream.DitchData != null)
                {
                    // Each ditch data record becomes one DrainHeights object carrying points and
                    // elevations.
                    var surfaceData = openSwmDitchDataStream(stream.DitchData);
                    int num = 0;
                    foreach (var surface in surfaceData)
                    {
                        // The name is prefixed with client, farm and field, for example "C/F/Fld:
                        // Drain1". The First() lookup throws if no track entry carries this
                        // DitchTrackID.
                        DrainWithProfile drainWithProfile = new DrainWithProfile
                        {
                            DitchTrackDataSetID = surface.DitchTrackDataSetID,
                            DitchTrackID = surface.DitchTrackID,
                            ID = surface.ID,
                            Client = client,
                            Farm = farm,
                            Field = field,
                            Name = client + "/" + farm + "/" + field + ": " + returnPaths.Where(d => d.DitchTrackID == surface.DitchTrackID).First().Name,
                            Curve = surface.Path.Select(p => new Point(p.X, p.Y)).ToList(),
                            SurfaceElevation = surface.Path.Select(p => p.Z).ToList(),
                            DesignElevation = null
                        };
                        // Replaces the track's entry so that at most one entry per DitchTrackID
                        // remains. The replacement moves to the end of the list.
                        var exist = returnPaths.Where(d => d.DitchTrackID == drainWithProfile.DitchTrackID).FirstOrDefault();
                        if (exist != null)
                        {
                            returnPaths.Remove(exist);
                        }
                        returnPaths.Add(drainWithProfile);
                        num++;
                    }
                    // Drain designs are read only when ditch data exists as well, and only when
                    // the design list is not empty.
                    if (stream.DrainDesign != null && stream.DrainDesign.Count > 0)
                    {
                        var designs = openSwmDitchDrainDesignStream(stream.DrainDesign);
                        foreach (var design in designs)
                        {
                            var ditchTrackID = design.DitchTrackID;
                            // The design is matched against the current list. After the surface
                            // step this is the surface entry, so the curve, the surface elevation
                            // and the prefixed name are carried over.
                            var matching = returnPaths.Where(d => d.DitchTrackID == ditchTrackID).FirstOrDefault();
                            if (matching != null)
                            {
                                // The design entry keeps the matched curve and surface elevation
                                // and adds the design's Z values as DesignElevation together with
                                // its parameters.
                                DrainWithProfile drainDesign = new DrainWithProfile
                                {
                                    DitchTrackDataSetID = design.DitchTrackDataSetID,
                                    DitchTrackID = design.DitchTrackID,
                                    ID = design.ID,
                                    Client = client,
                                    Farm = farm,
                                    Field = field,
                                    Name = matching.Name,
                                    Curve = matching.Curve,
                                    SurfaceElevation = matching.SurfaceElevation,
                                    DesignElevation = design.Path.Select(p => p.Z).ToList(),
                                    Params = design.Params,
                                };
                                var exist = returnPaths.Where(d => d.DitchTrackID == drainDesign.DitchTrackID).FirstOrDefault();
                                if (exist != null)
                                {
                                    returnPaths.Remove(exist);
                                }
                                returnPaths.Add(drainDesign);
                            }
                            else
                            {
                                // A design without a matching track is logged and dropped.
                                System.Console.WriteLine("Could not find a ditch track corresponding to the assigned id.");
                            }
                        }
                    }
                }
            }
            // Release comes after every reader for this stream has run.
            stream.Release();
            return returnPaths;
        }

        /// <summary>
        /// Imports the stream, reads only its ditch track, if there is one, into curve sets, and
        /// releases the stream.
        /// </summary>
        static List<IGuidancePath> openSwmTrackStream(ISurfaceWaterManagementStream stream)
        {
            stream.Import();
            var returnPaths = new List<IGuidancePath>();
            var client = stream.Setup.Clients[0].Name;
            var farm = stream.Setup.Farms[0].Name;
            var field = stream.Setup.Fields[0].Name;
            if (stream.DitchTrack != null)
            {
                returnPaths.AddRange(openSwmTrackStream(client, farm, field, stream.DitchTrack));
            }
            stream.Release();
            return returnPaths;
        }

        /// <summary>
        /// Turns one ditch track into a single SwmCurveSet with one Track per shape. Tracks are
        /// paired with TrackData by index, so TrackData needs at least as many entries as the layer
        /// has shapes.
        /// </summary>
        static List<SwmCurveSet> openSwmTrackStream(string client, string farm, string field, IDitchTrack path)
        {
            var returnPaths = new List<SwmCurveSet>();

            // Blank client, farm or field names are replaced with "Unnamed ..." defaults, and a
            // missing signal type becomes "dtiSignalTypeUnknown".
            var setThisPath = new SwmCurveSet(CURVE_DITCHTRACKS)
            {
                ID = path.ID,
                Client = string.IsNullOrWhiteSpace(client) ? "Unnamed client" : client,
                Farm = string.IsNullOrWhiteSpace(farm) ? "Unnamed farm" : farm,
                Field = string.IsNullOrWhiteSpace(field) ? "Unnamed field" : field,
                LastModified = path.LastModified,
                Name = "[" + CURVE_DITCHTRACKS + "]",
                FileName = path.FileName,
                RefPoint = new XYZPoint(path.RefPoint.Longitude.SourceValue, path.RefPoint.Latitude.SourceValue),
                GeometryType = path.GeometryType.ToString(),
                SignalType = ((path.SignalType == null) ? "dtiSignalTypeUnknown" : path.SignalType.ToString())
            };

            // The set is added to the result before its tracks are filled, and the tracks are
            // appended to it afterwards.
            returnPaths.Add(setThisPath);

            var shapeLayer = path.ShapeLayer;
            // ShapeCount is copied and used as the initial capacity of the track list.
            setThisPath.ShapeCount = shapeLayer.ShapeCount;
            setThisPath.Tracks = new List<IAbLine>((int)setThisPath.ShapeCount);
            int trackIterator = 0;
            shapeLayer.ResetShapeCursor();
            while (shapeLayer.MoveToNextShape())
            {
                // The slope bytes are decoded again for every shape, 4 bytes per float. Example:
                // 12 bytes give 3 floats. The byte order is the machine's, matching
                // Buffer.BlockCopy in FloatArrayToByteArray.
                var slopeBytes = path.Slope.Value;
                List<float> convertArray = new List<float>();
                for (int i = 0; i < slopeBytes.Length; i += 4)
                {
                    convertArray.Add(System.BitConverter.ToSingle(slopeBytes, i));
                }
                // Heading uses the target value, while the shift components are read back in their
                // own source units.
                Track track = new Track
                {
                    ID = path.TrackData[trackIterator].ID,
                    Name = string.IsNullOrWhiteSpace(path.TrackData[trackIterator].Name) ? "Unnamed path" : path.TrackData[trackIterator].Name,
                    NumberOfSegments = path.TrackData[trackIterator].NumberOfSegments,
                    APoint = new XYZPoint(path.TrackData[trackIterator].APoint.Longitude.SourceValue, path.TrackData[trackIterator].APoint.Latitude.SourceValue),
                    BPoint = new XYZPoint(path.TrackData[trackIterator].BPoint.Longitude.SourceValue, path.TrackData[trackIterator].BPoint.Latitude.SourceValue),
                    Heading = path.TrackData[trackIterator].Heading.TargetValue,
                    EastShiftComponent = path.TrackData[trackIterator].EastShiftComponent.GetValue(path.TrackData[trackIterator].EastShiftComponent.SourceUnitOfMeasure),
                    NorthShiftComponent = path.TrackData[trackIterator].NorthShiftComponent.GetValue(path.TrackData[trackIterator].NorthShiftComponent.SourceUnitOfMeasure)
                };
                // A shape that is not a single-part polyline is only logged, and its points are
                // still read.
                if (shapeLayer.CurrentShape.PartCount != 1 || shapeLayer.CurrentShape.ShapeType != ShapeType.Polyline)
                {
                    System.Console.WriteLine("shapeLayer.CurrentShape.PartCount " + shapeLayer.CurrentShape.PartCount.ToString());
                    System.Console.WriteLine("shapeLayer.CurrentShape.ShapeType " + shapeLayer.CurrentShape.ShapeType.ToString());
                }
                shapeLayer.CurrentShape.ResetPartCursor();
                while (shapeLayer.CurrentShape.MoveToNextPart())
                {
                    // The counter restarts for each part and indexes the decoded float list. A
                    // part with more points than floats throws here.
                    int pointIterator = 0;
                    shapeLayer.CurrentShape.CurrentPart.ResetPointCursor();
                    while (shapeLayer.CurrentShape.CurrentPart.MoveToNextPoint())
                    {
                        var xyzPoint = new XYZPoint(shapeLayer.CurrentShape.CurrentPart.CurrentPoint.X.TargetValue, shapeLayer.CurrentShape.CurrentPart.CurrentPoint.Y.TargetValue);
                        // The absolute position is rebuilt by adding the stored offset to the
                        // track's A point, and the float at the same index becomes the point's Z.
                        var pointWithMetadata = new XYZPoint(
                            path.TrackData[trackIterator].APoint.Longitude.TargetValue + shapeLayer.CurrentShape.CurrentPart.CurrentPoint.X.TargetValue,
                            path.TrackData[trackIterator].APoint.Latitude.TargetValue + shapeLayer.CurrentShape.CurrentPart.CurrentPoint.Y.TargetValue,
                            convertArray[pointIterator]);
                        // Path starts out null and is created with the first point, so a shape
                        // without points leaves Path null.
                        if (track.Path == null)
                        {
                            track.Path = new List<XYZPoint>();
                        }
                        track.Path.Add(pointWithMetadata);
                        pointIterator++;
                    }
                }
                // Tracks are appended in shape order, which keeps them aligned with trackIterator.
                setThisPath.Tracks.Add(track);
                trackIterator++;
            }
            return returnPaths;
        }

        /// <summary>
        /// Turns each ditch data record into a DrainHeights object, keeping its IDs and all of its
        /// points.
        /// </summary>
        static List<DrainHeights> openSwmDitchDataStream(IList<IDitchData> data)
        {
            var returnHeights = new List<DrainHeights>();

            foreach (var dit in data)
            {
                var sd = new DrainHeights
                {
                    ID = dit.ID,
                    DitchTrackDataSetID = dit.DitchTrackDataSetID,
                    DitchTrackID = dit.DitchTrackID,
                    Path = new List<XYZPoint>()
                };
                // The layer is cast with as, so a layer of another type leaves shapeLayer null and
                // the next call throws.
                var shapeLayer = dit.ShapeLayer as DefPointShapeLayer;
                shapeLayer.ResetShapeCursor();
                while (shapeLayer.MoveToNextShape())
                {
                    // Unexpected part counts or polyline shapes are only logged, and their points
                    // are still read.
                    if (shapeLayer.CurrentShape.PartCount != 1 || shapeLayer.CurrentShape.ShapeType == ShapeType.Polyline)
                    {
                        System.Console.WriteLine("shapeLayer.CurrentShape.PartCount " + shapeLayer.CurrentShape.PartCount.ToString());
                        System.Console.WriteLine("shapeLayer.CurrentShape.ShapeType " + shapeLayer.CurrentShape.ShapeType.ToString());
                    }
                    shapeLayer.CurrentShape.ResetPartCursor();
                    while (shapeLayer.CurrentShape.MoveToNextPart())
                    {
                        shapeLayer.CurrentShape.CurrentPart.ResetPointCursor();
                        while (shapeLayer.CurrentShape.CurrentPart.MoveToNextPoint())
                        {
                            // The Z of each point is read from the elevation spatial value while
                            // the cursor sits on that point.
                            var xyzPoint = new XYZPoint(shapeLayer.CurrentShape.CurrentPart.CurrentPoint.X.TargetValue, shapeLayer.CurrentShape.CurrentPart.CurrentPoint.Y.TargetValue, dit.ElevationSpatialValue.Number.SourceValue);
                            sd.Path.Add(xyzPoint);
                        }
                    }
                }
                returnHeights.Add(sd);
            }
            return returnHeights;
        }

        /// <summary>
        /// Converts each drain design into a DrainDesign holding its IDs, parameters and point
        /// path. Only the parameter group that matches its drain type is filled.
        /// </summary>
        static List<DrainDesign> openSwmDitchDrainDesignStream(IList<IDrainDesign> designs)
        {
            var returnDesigns = new List<DrainDesign>(designs.Count);
            // The foreach casts every element to the concrete DrainDesignType class, and any other
            // implementation throws an InvalidCastException.
            foreach (JohnDeere.EIC.ModelsImpl.DataModels.RCD.Displays.Common.DrainDesignType design in designs)
            {
                var dp = new DrainDesign
                {
                    Params = new DrainDesignParams
                    {
                        CutVolume = design.CutVolume.SourceValue,
                        EquipmentWidth = design.EquipmentWidth.SourceValue,
                        DrainType = design.DrainType.EnumerationMember.Name == "Linear Drain" ? DrainDesignType.LinearFit : DrainDesignType.BestFit
                    },
                    ID = design.ID,
                    DitchDataID = design.DitchDataID,
                    DitchTrackDataSetID = design.DitchTrackDataSetID,
                    DitchTrackID = design.DitchTrackID,
                };
                // The drain type comes from the enumeration member name: only "Linear Drain"
                // counts as linear fit, and every other name is treated as best fit.
                if (dp.Params.DrainType == DrainDesignType.LinearFit)
                {
                    dp.Params.LinearFitDrainOffset = design.LinearFitDrainOffset.SourceValue;
                    dp.Params.LinearFitDrainSlope = -1.0 * design.LinearFitDrainSlope.SourceValue; //sign is different to cab display, so change it here
                }
                else
                {
                    dp.Params.MaxBestFitDrainCutDepth = design.MaxBestFitDrainCutDepth.SourceValue;
                    dp.Params.MaxBestFitDrainSlope = -1.0 * design.MaxBestFitDrainSlope.SourceValue;//sign is different to cab display, so change it here
                    dp.Params.MinBestFitDrainCutDepth = design.MinBestFitDrainCutDepth.SourceValue;
                    dp.Params.MinBestFitDrainSlope = -1.0 * design.MinBestFitDrainSlope.SourceValue;//sign is different to cab display, so change it here
                }
                dp.Path = new List<XYZPoint>();
                // The layer is expected to be a point layer. Otherwise the cast yields null and
                // the cursor call throws.
                DefPointShapeLayer shapeLayer = design.ShapeLayer as DefPointShapeLayer;
                shapeLayer.ResetShapeCursor();
                while (shapeLayer.MoveToNextShape())
                {
                    if (shapeLayer.CurrentShape.PartCount != 1 || shapeLayer.CurrentShape.ShapeType == ShapeType.Polyline)
                    {
                        System.Console.WriteLine("shapeLayer.CurrentShape.PartCount " + shapeLayer.CurrentShape.PartCount.ToString());
                        System.Console.WriteLine("shapeLayer.CurrentShape.ShapeType " + shapeLayer.CurrentShape.ShapeType.ToString());
                    }
                    shapeLayer.CurrentShape.ResetPartCursor();
                    while (shapeLayer.CurrentShape.MoveToNextPart())
                    {
                        shapeLayer.CurrentShape.CurrentPart.ResetPointCursor();
                        while (shapeLayer.CurrentShape.CurrentPart.MoveToNextPoint())
                        {
                            // As with ditch data, Z is taken from the elevation spatial value at
                            // the current point.
                            var xyzPoint = new XYZPoint(shapeLayer.CurrentShape.CurrentPart.CurrentPoint.X.TargetValue, shapeLayer.CurrentShape.CurrentPart.CurrentPoint.Y.TargetValue, design.ElevationSpatialValue.Number.SourceValue);
                            dp.Path.Add(xyzPoint);
                        }
                    }
                }
                returnDesigns.Add(dp);
            }
            return returnDesigns;
        }

        /// <summary>
        /// Copies the raw float memory into a byte array four times the length. For example, 3
        /// floats give 12 bytes in machine byte order, which the reader decodes with
        /// BitConverter.ToSingle.
        /// </summary>
        static byte[] FloatArrayToByteArray(float[] array)
        {
            byte[] bytes = new byte[array.Length * 4];
            System.Buffer.BlockCopy(array, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        /// <summary>
        /// Creates a DefinedTypeColumn from a column ID and a representation domain ID.
        /// </summary>
        static DefinedTypeColumn createDefinedTypeColumn(string columnId, string repDomainId)
        {
            return new DefinedTypeColumn(columnId, repDomainId);
        }

        /// <summary>
        /// Looks up the unit by name in the unit system and wraps the value in a VariableNumber
        /// identified by a representation name string.
        /// </summary>
        static VariableNumber createVariableNum(string rep, string uom, double val)
        {
            BaseNumber num = new BaseNumber(val, UnitSystemManager.Instance.UnitOfMeasures[uom]);
            return new VariableNumber(rep, num);
        }

        static VariableRepresentationColumn createVariableRepresentationColumn(string columnId, string uom, string repDomainId)
        {
            return new VariableRepresentationColumn(columnId, uom, repDomainId);
        }

        /// <summary>
        /// Same as createVariableNum, but identifies the representation by an integer tag instead
        /// of a name.
        /// </summary>
        static VariableNumber createVariableNumber(int repDomainTag, string uom, double num)
        {
            BaseNumber baseNum = new BaseNumber(num, UnitSystemManager.Instance.UnitOfMeasures[uom]);
            return new VariableNumber(repDomainTag, baseNum);
        }

        /// <summary>
        /// Looks up a defined representation by name and picks one of its enumeration members by
        /// name.
        /// </summary>
        static DefinedTypeValue createDefinedTypeVal(string rep, string enumRep)
        {
            // The lookup uses as, so a representation that is not a DefinedRepresentation yields
            // null, and the member lookup on the next line throws.
            DefinedRepresentation repDomain = RepresentationManager.Instance.Representations[rep] as DefinedRepresentation;
            EnumerationMember enumerationMember = repDomain.EnumerationMembers[enumRep];
            return new DefinedTypeValue(repDomain, enumerationMember);
        }
    }
}
