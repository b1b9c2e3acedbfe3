/*
 * Turns caller-supplied lists of XYZPoint into guidance path objects for the SWM, Adaptive Curve
 * and AB Curve shapes. Each builder replaces a blank client, farm, field or path name with an
 * "Unnamed ..." placeholder, stamps LastModified with DateTime.Now, and fixes the geometry type to
 * line, the signal type to unknown and the shifts to zero. The single-path SWM overload wraps its
 * input and delegates to the multi-path overload, which builds one Track per path. The IEnumerable
 * overloads map each named path through the single-path builder of the same shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonLib.HelperCode;

namespace JdEicHelpers
{
    public class SwmCurveSet : IGuidancePath, IEicObject
    {
        /// <summary>
        /// The constructor overwrites this empty default with the caller's path type, so the object
        /// type is chosen per instance rather than fixed like the other EIC classes.
        /// </summary>
        public string EicObjectType { get; set; } = String.Empty;

        public SwmCurveSet(string pathType)
        {
            EicObjectType = pathType;
        }

        public Guid ID { get; set; }

        #region IGuidancePath
        public string Client { get; set; }
        public string Farm { get; set; }
        public string Field { get; set; }
        public string Name { get; set; }
        public string FileName { get; set; }
        public string GeometryType { get; set; }
        public string SignalType { get; set; }
        public DateTime LastModified { get; set; }
        public XYZPoint RefPoint { get; set; }
        public long ShapeCount { get; set; }
        /// <summary>
        /// Filled by CreateSwmTrack with one Track per input path, in input order.
        /// </summary>
        public List<IAbLine> Tracks { get; set; }
        #endregion
    }

    public class Track : IAbLine
    {
        public Guid ID { get; set; }
        public string Name { get; set; }
        public XYZPoint APoint { get; set; }
        public XYZPoint BPoint { get; set; }
        public double Heading { get; set; }
        public double EastShiftComponent { get; set; }
        public double NorthShiftComponent { get; set; }
        public TramLineAttribute TramLineAttribute { get; set; }
        public long NumberOfSegments { get; set; }
        public List<XYZPoint> Path { get; set; }
    }

    /// <summary>
    /// Data pairs a LogMetadata with nested lists of strings, and the object type is fixed as
    /// "Log".
    /// </summary>
    public class Log : IEicObject
    {
        public string Client { get; set; }
        public string Farm { get; set; }
        public string Field { get; set; }
        public string Name { get; set; }

        public Tuple<LogMetadata, List<List<string>>> Data { get; set; }

        public string EicObjectType => "Log";
    }

    public class CreatePathFromPoints
    {
        public static IGuidancePath CreateSwmTrack(string client, string farm, string field, List<XYZPoint> path, string pathName, string swmTrackType)
        {
            // Wraps the single path in a one-element list, so the result has ShapeCount 1 and
            // exactly one Track.
            return CreateSwmTrack(client, farm, field, new List<Tuple<string, List<XYZPoint>>>() { Tuple.Create(pathName, path) }, swmTrackType);
        }

        public static IGuidancePath CreateSwmTrack(string client, string farm, string field, List<Tuple<string, List<XYZPoint>>> paths, string swmTrackType)
        {
            // RefPoint reads paths[0].Item2[0], so an empty paths list or an empty first path
            // throws ArgumentOutOfRangeException. The object's Name is the track type in square
            // brackets, while each caller-supplied path name goes to its own Track.
            var pathObj = new SwmCurveSet(swmTrackType)
            {
                Client = string.IsNullOrWhiteSpace(client) ? "Unnamed client" : client,
                Farm = string.IsNullOrWhiteSpace(farm) ? "Unnamed farm" : farm,
                Field = string.IsNullOrWhiteSpace(field) ? "Unnamed field" : field,
                LastModified = DateTime.Now,
                Name = "[" + swmTrackType + "]",
                FileName = String.Empty,
                RefPoint = paths[0].Item2[0],
                GeometryType = JohnDeere.EIC.Models.RCD.Enums.GeometryType.Line.ToString(),
                SignalType = JohnDeere.EIC.Models.RCD.Enums.DtiSignalType.dtiSignalTypeUnknown.ToString(),
                ShapeCount = paths.Count
            };

            // Capacity is preset to the number of paths; the cast back from long cannot overflow
            // because ShapeCount came from an int Count.
            pathObj.Tracks = new List<IAbLine>((int)pathObj.ShapeCount);

            foreach (var path in paths)
            {
                var name = path.Item1;
                var list = path.Item2;
                // Every path needs at least one point. A 5-point path gives 4 segments, while a
                // 1-point path gives 0 segments with the same point as both APoint and BPoint.
                var track = new Track()
                {
                    Name = string.IsNullOrWhiteSpace(name) ? "Unnamed path" : name,
                    NumberOfSegments = list.Count - 1,
                    APoint = list[0],
                    BPoint = list[list.Count - 1]
                };
                // Heading depends only on the two end points, so bends in between do not change
                // it.
                track.Heading = SphericalCoordCalcs.HaversineBearing(track.APoint.X, track.APoint.Y, track.BPoint.X, track.BPoint.Y);
                track.EastShiftComponent = 0;
                track.NorthShiftComponent = 0;
                // Copies the list, so adding or removing items in the caller's list afterwards
                // leaves Track.Path unchanged.
                track.Path = new List<XYZPoint>(list);
                pathObj.Tracks.Add(track);
            }

            return pathObj;
        }
        /// <summary>
        /// Creates a collection of adaptive curve guidance path objects.
        /// </summary>
        public static IEnumerable<IGuidancePath> CreateAdaptiveCurveSet(string client, string farm, string field, IEnumerable<Tuple<string, List<XYZPoint>>> paths)
        {
            // Select is deferred, so the objects are built only on enumeration, and each
            // enumeration builds new ones with a fresh LastModified.
            return paths.Select(item => CreateAdaptiveCurveSet(client, farm, field, item.Item1, item.Item2));
        }

        /// <summary>
        /// Creates a JD EIC AdaptiveCurveSet object.
        /// </summary>
        /// <param name="client">The dealer code to which this object belongs</param>
        /// <param name="farm">The farm code to which this object belongs</param>
        /// <param name="field">The field name to which this object belongs</param>
        /// <param name="pathname">The name of the path that appears on the display</param>
        /// <param name="path">The path data</param>
        /// <returns>Returns the JD EIC IGuidancePath object that implements an AdaptiveCurveSet.</returns>
        public static IGuidancePath CreateAdaptiveCurveSet(string client, string farm, string field, string pathname, List<XYZPoint> path)
        {
            // Unlike CreateSwmTrack, Curve keeps the caller's own list, so later edits to it show
            // through. RefPoint is built from only the first point's X and Y, and an empty path
            // throws.
            return new AdaptiveCurveSet()
            {
                Client = string.IsNullOrWhiteSpace(client) ? "Unnamed client" : client,
                Farm = string.IsNullOrWhiteSpace(farm) ? "Unnamed farm" : farm,
                Field = string.IsNullOrWhiteSpace(field) ? "Unnamed field" : field,
                Name = string.IsNullOrWhiteSpace(pathname) ? "Unnamed path" : pathname,
                FileName = string.Empty,
                GeometryType = JohnDeere.EIC.Models.RCD.Enums.GeometryType.Line.ToString(),
                SignalType = JohnDeere.EIC.Models.RCD.Enums.DtiSignalType.dtiSignalTypeUnknown.ToString(),
                RefPoint = new XYZPoint(path[0].X, path[0].Y),
                EastShiftComponent = 0,
                NorthShiftComponent = 0,
                LastModified = DateTime.Now,
                ShapeCount = 1,
                Curve = path
            };
        }
        /// <summary>
        /// Creates a collection of AB curve guidance path objects.
        /// </summary>
        public static IEnumerable<IGuidancePath> CreateABCurveSet(string client, string farm, string field, IEnumerable<Tuple<string, List<XYZPoint>>> paths)
        {
            // Deferred like the Adaptive Curve overload: each enumeration creates new ABCurveSet
            // objects.
            return paths.Select(path => CreateABCurveSet(client, farm, field, path.Item1, path.Item2));
        }
        /// <summary>
        /// Creates a JD EIC ABCurveSet object
        /// </summary>
        /// <param name="client">The dealer code to which this object belongs</param>
        /// <param name="farm">The farm code to which this object belongs</param>
        /// <param name="field">The field name to which this object belongs</param>
        /// <param name="pathname">The name of the path that appears on the display</param>
        /// <param name="path">The path data</param>
        /// <returns>Returns the JD EIC IGuidancePath object that implements an ABCurveSet.</returns>
        public static IGuidancePath CreateABCurveSet(string client, string farm, string field, string pathname, List<XYZPoint> path)
        {
            // APoint and BPoint are the path's first and last points, and CenterCurve is the
            // caller's list itself. LeftCurves and RightCurves are not set, and an empty path
            // throws.
            var curveSetObject = new ABCurveSet()
            {
                Client = string.IsNullOrWhiteSpace(client) ? "Unnamed client" : client,
                Farm = string.IsNullOrWhiteSpace(farm) ? "Unnamed farm" : farm,
                Field = string.IsNullOrWhiteSpace(field) ? "Unnamed field" : field,
                Name = string.IsNullOrWhiteSpace(pathname) ? "Unnamed path" : pathname,
                FileName = string.Empty,
                GeometryType = JohnDeere.EIC.Models.RCD.Enums.GeometryType.Line.ToString(),
                SignalType = JohnDeere.EIC.Models.RCD.Enums.DtiSignalType.dtiSignalTypeUnknown.ToString(),
                EastShiftComponent = 0,
                NorthShiftComponent = 0,
                LastModified = DateTime.Now,
                APoint = path[0],
                BPoint = path[path.Count - 1],
                ShapeCount = 1,
                CenterCurve = path
            };
            // Set after the initializer because it is derived from CenterCurve; for example, 10
            // points give 9 segments.
            curveSetObject.NumberOfSegments = curveSetObject.CenterCurve.Count - 1;

            return curveSetObject;
        }
    }
}
