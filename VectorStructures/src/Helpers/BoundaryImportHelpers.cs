/*
 * Loads field boundaries from three kinds of file and groups their rings into MultiBoundary
 * objects through CreateBoundariesFromRings. The three kinds are KML read by path, a multiplane
 * file, and PCTV, which is KML bytes followed by a 16-byte MD5 checksum. The UTM zone and
 * hemisphere are passed by ref into the loaders, so whatever they write back is carried into the
 * returned BoundaryImportResult. Each import catches exceptions and reports them through
 * ErrorMessage rather than throwing. ConvertToNewUtm later reprojects a result's rings into
 * another UTM zone in place.
 */
using CommonLib;
using DotSpatial.Projections;
using DotSpatialHelpers;
using SharpKml.Dom;
using SharpKml.Engine;
using SharpKmlHelpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Point = System.Windows.Point;
using TrimbleDotGpsLib.Multiplane;
using VectorStructures.Boundaries;

namespace VectorStructures.Helpers
{
    public class BoundaryImportHelpers
    {
        /// <summary>
        /// The helper returns rings as arrays, which are turned into lists because
        /// CreateBoundariesFromRings takes a list of point lists. Any exception, including one from
        /// parsing, is sent to telemetry and its message becomes the error.
        /// </summary>
        public static BoundaryImportResult ImportBoundariesAsKmx(string filename, int utmZone = -1, string utmNs = "")
        {
            var errorMessage = "";
            List<MultiBoundary> boundaries = new List<MultiBoundary>();

            try
            {
                if (File.Exists(filename))
                {

                    // utmZone and utmNs go by ref, so any zone the helper writes here is what the
                    // result reports, even if a later step fails.
                    var boundary = SharpKmlHelpers.Boundaries.GetAllInnerAndOuterBoundariesInUtm(filename, ref utmZone, ref utmNs);

                    var boundaryList = boundary.Select(array => array.ToList()).ToList();

                    if (boundaryList.Count > 0)
                    {
                        (errorMessage, boundaries) = MultiBoundaryHelpers.CreateBoundariesFromRings(boundaryList);
                    }
                    else
                    {
                        errorMessage = "The file did not appear to have any boundaries present?";
                    }
                }
                else
                {
                    errorMessage = "The file did not exist! - " + filename;
                }
            }
            catch (Exception e)
            {
                Telemetry.TrackException(e);
                errorMessage = e.Message;
            }

            // A result is built on every path; Boundaries starts as an empty list, so a failed
            // import returns no boundaries rather than null.
            return new BoundaryImportResult()
            {
                ErrorMessage = errorMessage,
                Boundaries = boundaries,
                UtmZone = utmZone,
                UtmNS = utmNs
            };
        }

        

        /// <summary>
        /// The multiplane loader yields a single ring, which is wrapped in a one-element list. A
        /// null or empty ring is reported as "no boundary" instead of being passed on.
        /// </summary>
        public static BoundaryImportResult ImportMultiplaneBoundary(string filename, int utmZone = -1, string utmNs = "")
        {
            var errorMessage = "";
            List<MultiBoundary> boundaries = new List<MultiBoundary>();

            try
            {
                if (File.Exists(filename))
                {
                    var boundary = TrimbleMultiplaneHelpers.LoadBoundaryInUtm(filename, ref utmZone, ref utmNs);

                    if (boundary != null && boundary.Count > 0)
                    {
                        (errorMessage, boundaries) = MultiBoundaryHelpers.CreateBoundariesFromRings(new List<List<Point>> { boundary });
                    }
                    else
                    {
                        errorMessage = "The file did not appear to have a boundary present?";
                    }
                }
                else
                {
                    errorMessage = "The file did not exist! - " + filename;
                }
            }
            catch (Exception e)
            {
                Telemetry.TrackException(e);
                errorMessage = e.Message;
            }

            return new BoundaryImportResult()
            {
                ErrorMessage = errorMessage,
                Boundaries = boundaries,
                UtmZone = utmZone,
                UtmNS = utmNs
            };
        }

        /// <summary>
        /// Unlike the other imports, the hemisphere always starts empty here, and the zone found is
        /// also stamped onto each created MultiBoundary.
        /// </summary>
        public static BoundaryImportResult ImportBoundariesAsPctv(string filename, int utmZone = -1)
        {
            var errorMessage = "";
            List<MultiBoundary> boundaries = new List<MultiBoundary>();
            string utmNs = "";
            const int hashLength = 16;

            try
            {
                if (File.Exists(filename))
                {
                    byte[] data = File.ReadAllBytes(filename);
                    // A file shorter than the checksum cannot hold one; the exception is caught
                    // below and its message becomes the error.
                    if (data.Length < hashLength)
                        throw new ArgumentException("Invalid PCTV file format.", "path");
                    byte[] hash = new byte[hashLength];
                    // The last 16 bytes are the stored hash and everything before them is the
                    // payload; a 1000-byte file gives hash bytes 984 to 999 and bytesLength 984.
                    Buffer.BlockCopy(data, data.Length - hashLength, hash, 0, hashLength);
                    int bytesLength = data.Length - hashLength;
                    var provider = new System.Security.Cryptography.MD5CryptoServiceProvider();
                    // The MD5 is computed over the payload only and compared byte by byte with the
                    // stored hash. On a mismatch, nothing is parsed and Boundaries stays empty.
                    if (!provider.ComputeHash(data, 0, bytesLength).SequenceEqual(hash))
                    {
                        errorMessage = "Invalid PCTV file hash.";
                    }
                    else
                    {

                        KmlFile kmlFile;
                        // The stream covers only the payload range of the same buffer, so the
                        // trailing hash bytes never reach the KML parser.
                        using (var stream = new MemoryStream(data, 0, bytesLength, writable: false))
                        {
                            kmlFile = KmlFile.Load(stream);
                        }

                        var boundary = SharpKmlHelpers.Boundaries.GetAllInnerAndOuterBoundariesInUtm(kmlFile.Root as Kml, ref utmZone, ref utmNs);

                        var boundaryList = boundary.Select(array => array.ToList()).ToList();

                        if (boundaryList.Count > 0)
                        {
                            (errorMessage, boundaries) = MultiBoundaryHelpers.CreateBoundariesFromRings(boundaryList);
                            // Runs after CreateBoundariesFromRings so every returned MultiBoundary
                            // carries the zone and hemisphere used for its coordinates.
                            foreach (var boundary1 in boundaries)
                            {
                                boundary1.UtmZone = utmZone;
                                boundary1.UtmNs = utmNs;
                            }
                        }
                        else
                        {
                            errorMessage = "The file did not appear to have any boundaries present?";
                        }
                    }
                }
                else
                {
                    errorMessage = "The file did not exist! - " + filename;
                }
            }
            catch (Exception e)
            {
                Telemetry.TrackException(e);
                errorMessage = e.Message;
            }

            return new BoundaryImportResult()
            {
                ErrorMessage = errorMessage,
                Boundaries = boundaries,
                UtmZone = utmZone,
                UtmNS = utmNs
            };
        }
    }

    /// <summary>
    /// Carries an import's boundaries together with the UTM zone and hemisphere their coordinates
    /// are in, plus any error text.
    /// </summary>
    public class BoundaryImportResult
    {
        public string ErrorMessage { get; set; }
        public List<MultiBoundary> Boundaries { get; set; }
        public int UtmZone { get; set; }
        public string UtmNS { get; set; }

        /// <summary>
        /// This is a no-op when both zone and hemisphere already match. Otherwise it rewrites every
        /// ring and updates the zone fields on each inner boundary, each MultiBoundary and this
        /// result, so all of them agree afterwards. For example, going from 17 "N" to 18 "N" moves
        /// every point from zone 17 to zone 18 coordinates.
        /// </summary>
        public void ConvertToNewUtm(int newUtmZone, string newUtmNs)
        {
            if(UtmZone != newUtmZone || UtmNS != newUtmNs)
            {
                var fromProjection = DotSpatialReprojectHelpers.GetUTMProjectionInfo(UtmZone, UtmNS);
                var toProjection = DotSpatialReprojectHelpers.GetUTMProjectionInfo(newUtmZone, newUtmNs);
                foreach (var multiBoundary in Boundaries)
                {
                    foreach (var bnd in multiBoundary.Boundaries)
                    {
                        // The outer ring is always reprojected; inner rings are reprojected only
                        // when the list is non-null.
                        bnd.Boundary = reprojectRing(bnd.Boundary, fromProjection, toProjection);
                        if (bnd.InnerRings != null)
                        {
                            bnd.InnerRings = bnd.InnerRings.Select(ring => reprojectRing(ring, fromProjection, toProjection)).ToList();
                        }
                        bnd.UtmZone = newUtmZone;
                        bnd.UtmNs = newUtmNs;
                    }
                    multiBoundary.UtmZone = newUtmZone;
                    multiBoundary.UtmNs = newUtmNs;
                }
                UtmZone = newUtmZone;
                UtmNS = newUtmNs;
            }
        }

        /// <summary>
        /// Flattens the ring into an interleaved array x0,y0,x1,y1,… with a zero height per point,
        /// and reprojects that array in place through the ref parameters. It then rebuilds the
        /// points by pairing indices 2i and 2i+1; a 3-point ring becomes 6 doubles and 3 heights.
        /// </summary>
        private static List<Point> reprojectRing(List<Point> ring, ProjectionInfo fromProjection, ProjectionInfo toProjection)
        {
            var xy = ring.SelectMany(p => new[] { p.X, p.Y }).ToArray();
            var zs = new double[ring.Count];
            DotSpatialReprojectHelpers.Reproject(ref xy, ref zs, fromProjection, toProjection);
            return Enumerable.Range(0, ring.Count).Select(i => new Point(xy[i * 2], xy[i * 2 + 1])).ToList();
        }
    }
}
