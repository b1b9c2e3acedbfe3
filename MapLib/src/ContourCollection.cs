/*
 * Models generated contour lines, each a 2D polyline with an elevation, an optional label and the
 * settings used to make it. It converts them to and from ContoursInfo, which keeps the same data
 * as parallel lists indexed alike, and writes them as CSV text. ContourCollection is built from
 * those parallel lists, and GetContoursInfo flattens it back into them. Each type has a Clone that
 * copies points and labels into new objects, so a clone's lines can be changed without touching
 * its source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;



using CommonLib.HelperCode;
using CommonLib;


using static CommonLib.HelperCode.IEnumerableExtensions;

namespace MapLib
{
    public class ContourLabel : ICloneable
    {
        #region properties

        public double Elevation { get; set; }
        public Point LabelPoint { get; set; }
        public double LabelAngle { get; set; }
        public string LabelText { get; set; }

        #endregion

        #region public functions

        /// <summary>
        /// Gives a separate label object; Point is a value type, so the new Point is a plain copy
        /// of the coordinates.
        /// </summary>
        public object Clone()
        {
            return new ContourLabel
            {
                Elevation = this.Elevation,
                LabelPoint = new Point(this.LabelPoint.X, this.LabelPoint.Y),
                LabelAngle = this.LabelAngle,
                LabelText = this.LabelText
            };
        }

        public override string ToString()
        {
            return $"{LabelText} @elevation:{Elevation}";
        }

        #endregion
    }

    public class ContourData : ICloneable
    {
        #region public functions
        public ContourData()
        {
        }
        #endregion

        #region properties

        /// <summary>
        /// NaN defaults, rather than zero, keep an unassigned value visible, because it spreads as
        /// NaN through any arithmetic that uses it.
        /// </summary>
        public double Elevation { get; set; } = double.NaN;
        public List<Point> Line { get; set; }
        public ContourLabel Label { get; set; }

        public double StartElevation { get; set; } = double.NaN;
        public double VerticalInterval { get; set; } = double.NaN;

        public double SmoothStrength { get; set; } = double.NaN;

        public double MinContourSize { get; set; } = double.NaN;

        public bool ReverseNumbering { get; set; }

        public int? RegionId { get; set; }

        #endregion

        #region public functions

        public object Clone()
        {
            return new ContourData
            {
                Elevation = this.Elevation,
                Line = this.Line?.Select(v => new Point(v.X, v.Y))?.ToList(),
                Label = (ContourLabel)this.Label?.Clone(),
                StartElevation = this.StartElevation,
                VerticalInterval = this.VerticalInterval,
                SmoothStrength = this.SmoothStrength,
                MinContourSize = this.MinContourSize,
                ReverseNumbering = this.ReverseNumbering,
                RegionId = this.RegionId
            };
        }

        /// <summary>
        /// True only when both sides of the bounding extent are below the limit. For example, a 3
        /// by 8 extent with a limit of 5 gives false, because the height of 8 is not below 5.
        /// </summary>
        public bool IsSmallerThan(double minContourSize)
        {
            var rect = Line.GetExtent();
            return rect.Width < minContourSize && rect.Height < minContourSize;
        }

        #endregion


    }

    public class ContourCollection : ICloneable
    {
        #region public functions

        public ContourCollection()
        {
            // Contours stays null, not empty, when there is nothing to hold, and the list-based
            // constructor keeps to the same rule.
            Contours = null;
        }

        public ContourCollection(ContoursInfo contours) : this(contours.Elevations, contours.Lines, contours.Labels)
        {
        }

        /// <summary>
        /// The lines list sets the contour count, so a null or empty lines list leaves Contours
        /// null.
        /// </summary>
        public ContourCollection(List<double> elevations, List<System.Windows.Point[]> lines, List<ContourLabel> labels)
        {
            Contours = null;
            if (lines == null)
            {
                return;
            }

            var lineCount = lines.Count;

            if (lineCount == 0)
            {
                return;
            }

            Contours = new List<ContourData>();

            for (int lineIndex = 0; lineIndex < lineCount; lineIndex++)
            {
                Contours.Add(new ContourData
                {
                    Elevation = elevations == null || lineIndex >= elevations.Count
                        ? double.NaN : elevations[lineIndex],
                    Line = lines[lineIndex].ToList(),
                    Label = labels == null || lineIndex >= labels.Count
                        ? null : labels[lineIndex],
                    RegionId = null
                });
            }
        }

        /// <summary>
        /// Returns null when there are no contours. Otherwise it adds one entry per contour to each
        /// list, in order, so index i in all three lists refers to the same contour.
        /// </summary>
        public ContoursInfo GetContoursInfo()
        {
            if (Contours == null || Contours.Any() != true)
            {
                return null;
            }

            ContoursInfo result = new ContoursInfo
            {
                Elevations = new List<double>(),
                Labels = new List<ContourLabel>(),
                Lines = new List<Point[]>()
            };

            Contours.ForEach(contour =>
            {
                result.Elevations.Add(contour.Elevation);
                result.Labels.Add(contour.Label);
                result.Lines.Add(contour.Line.ToArray());
                // These overwrite on every contour, so the result keeps the last contour's
                // StartElevation and VerticalInterval.
                result.StartElevation = contour.StartElevation;
                result.VerticalInterval = contour.VerticalInterval;
            });

            return result;
        }

        public object Clone()
        {
            return new ContourCollection
            {
                Contours = this.Contours?.Select(v => (ContourData)v.Clone())?.ToList()
            };
        }

        /// <summary>
        /// Writes one "x,y,elevation" row per point with invariant-culture numbers, so the decimal
        /// separator is always a point. Rows are separated by newlines, a blank line separates
        /// contours, and no newline follows the last row.
        /// </summary>
        public string ToCSV(bool exportLatLon, int utmZone, string utmNs)
        {
            var sb = new StringBuilder();
            double defaultLat = 0, defaultLon = 0;
            // Zone and hemisphere letter are joined into one string; for example, zone 33 with "N"
            // gives "33N".
            string hemisphere = $"{utmZone}{utmNs}";
            for (int c = 0; c < Contours.Count; c++)
            {
                if (c > 0)
                {
                    // The first line break ends the previous contour's last row, and the second
                    // leaves a blank line between contours.
                    sb.AppendLine();
                    sb.AppendLine();
                }

                var contour = Contours[c];
                var points = contour.Line;
                var contourElevation = contour.Elevation;
                for (int i = 0; i < points.Count; i++)
                {
                    if (i > 0)
                    {
                        sb.AppendLine();
                    }

                    var point = points[i];
                    if (exportLatLon)
                    {
                        // The converted values land in defaultLat and defaultLon and then replace
                        // the point's coordinates. Because Point is a value type, only the local
                        // copy changes and the stored line keeps its projected coordinates.
                        CommonLib.HelperCode.CoordsConvert.IUTM2LatLon(point.Y, point.X, hemisphere, ref defaultLat, ref defaultLon);
                        point.X = defaultLon;
                        point.Y = defaultLat;
                    }
                    sb.Append(FormattableString.Invariant($"{point.X},{point.Y},{contourElevation}"));
                }
            }

            return sb.ToString();
        }

        #endregion

        #region properties

        public List<ContourData> Contours { get; set; }

        #endregion

    }

    [Obsolete("Only for Cutter V1 support")]
    public class ContoursInfo : ICloneable
    {
        #region public functions

        public ContoursInfo()
        {
        }

        public ContoursInfo(List<double> elevations, List<Point[]> lines, List<ContourLabel> labels)
        {
            Elevations = elevations;
            Lines = lines;
            Labels = labels;
        }

        public object Clone()
        {
            // Copies the lists and clones each line array and label, so the clone shares no
            // mutable objects with the source.
            return new ContoursInfo
            {
                Elevations = this.Elevations.ToList(),
                Lines = this.Lines.Select(v => (Point[])v.Clone()).ToList(),
                Labels = this.Labels.Select(v => (ContourLabel)v.Clone()).ToList(),
                StartElevation = this.StartElevation,
                VerticalInterval = this.VerticalInterval
            };
        }

        #endregion

        #region properties

        public List<double> Elevations { get; set; }
        public List<Point[]> Lines { get; set; }
        public List<ContourLabel> Labels { get; set; }

        public double StartElevation { get; set; }
        public double VerticalInterval { get; set; }

        #endregion
    }
}
