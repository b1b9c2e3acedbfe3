/*
 * Describes a grid of StripCount strips by SegmentCount segments, centred on UtmCenter and turned
 * by Bearing, and turns it into map coordinates. Every setter stores its value and then raises
 * PropertyChanged, so bound views see each change. SliceLines builds the interior divider lines
 * and Boundary the closed outer ring. Both lay points out in a local frame centred on the origin,
 * pass each with Bearing to UnitConversions.RotatePointAroundOrigin, and then add UtmCenter. They
 * read the property values at call time, so they reflect every earlier set.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

using CommonLib.HelperCode;

namespace GlobalLib;

public class StripsAndSegments : INotifyPropertyChanged
{
    #region Additional members and functions

    #region Additional Members

    private bool _allowMultipleSegments;

    private double _stripWidth;
    private double _segmentLength;

    private int _stripCount;
    /// <summary>
    /// Defaults to one segment, so SliceLines makes no cross lines and the grid length equals
    /// SegmentLength until this changes.
    /// </summary>
    private int _segmentCount = 1;
    private double _bearing = 90;

    private Point _utmCenter;

    #endregion

    #region Constructors

    /// <summary>
    /// Width, count and length go straight to the fields, so only the UtmCenter assignment raises
    /// PropertyChanged, and no handler can be attached yet. SegmentCount and Bearing keep their
    /// defaults of 1 and 90.
    /// </summary>
    public StripsAndSegments(double stripWidth, int stripCount, double segmentLength, Point center)
    {
        _stripWidth = stripWidth;
        _stripCount = stripCount;
        _segmentLength = segmentLength;

        UtmCenter = center;
    }

    #endregion Constructors

    public int UTMZone { get; set; } = -1;
    public string UTMNS { get; set; } = "N";

    #region Properties

    public bool AllowMultipleSegments
    {
        get => _allowMultipleSegments;
        set
        {
            _allowMultipleSegments = value;

            OnPropertyChanged(nameof(AllowMultipleSegments));
        }
    }
    public double StripWidth
    {
        get => _stripWidth;
        set
        {
            _stripWidth = value;
            OnPropertyChanged(nameof(StripWidth));
        }
    }

    public double SegmentLength
    {
        get => _segmentLength;
        set
        {
            _segmentLength = value;

            OnPropertyChanged(nameof(SegmentLength));
        }
    }

    public int StripCount
    {
        get => _stripCount;
        set
        {
            _stripCount = value;

            OnPropertyChanged(nameof(StripCount));
        }
    }

    public int SegmentCount
    {
        get => _segmentCount;
        set
        {
            _segmentCount = value;
            OnPropertyChanged(nameof(SegmentCount));
        }
    }

    public double Bearing
    {
        get => _bearing;
        set
        {
            _bearing = value;
            OnPropertyChanged(nameof(Bearing));
        }
    }

    public Point UtmCenter
    {
        get => _utmCenter;
        set
        {
            _utmCenter = value;
            OnPropertyChanged(nameof(UtmCenter));
        }
    }

    #endregion

    #region PropertyChanged

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Raises the event only when a handler is attached, and the setters call it even when the new
    /// value equals the old one.
    /// </summary>
    protected virtual void OnPropertyChanged(string propName)
    {
        if (PropertyChanged != null)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
    }

    #endregion

    #region Application Functions

    /// <summary>
    /// Returns one two-point list per divider. The first StripCount - 1 lines run the full grid
    /// length at a fixed local x, and then SegmentCount - 1 lines run the full width at a fixed
    /// local y. A count of 1 or less gives no lines of that kind.
    /// </summary>
    public List<List<Point>> SliceLines()
    {
        var points = new List<List<Point>>();
        var stripDividerCount = StripCount - 1;
        var segmentDividerCount = SegmentCount - 1;
        // Full extents of the grid; each divider ends on the outer edges at plus and minus half of
        // these.
        var width = StripCount * StripWidth;
        var length = SegmentCount * SegmentLength;
        // First interior divider. With StripCount 4 and StripWidth 10, stripDividerCount is 3 and xStart is
        // -10. The lines fall at -10, 0 and 10, inside the outer edges at -20 and 20.
        var xStart = -0.5 * StripWidth * (stripDividerCount - 1);
        // With SegmentCount 3 and SegmentLength 20, the two cross lines fall at -10 and 10, inside
        // edges at -30 and 30. With the default count of 1 the second loop never runs.
        var yStart = -0.5 * SegmentLength * (segmentDividerCount - 1);
        double x, y;
        Point pUtm, p3, p4;

        // Parallel lines from top to bottom (first index)
        for (var i = 0; i < stripDividerCount; i++)
        {
            x = xStart + i * StripWidth;
            y = -0.5 * length;

            p3 = UnitConversions.RotatePointAroundOrigin(Bearing, new Point(x, y));

            x = xStart + i * StripWidth;
            y = 0.5 * length;

            p4 = UnitConversions.RotatePointAroundOrigin(Bearing, new Point(x, y));

            points.Add(new List<Point>());
            // Each end is rotated about the origin first and only then offset by UtmCenter, so the
            // centre itself is never rotated.
            pUtm = UtmCenter;
            points[points.Count - 1].Add(new Point(pUtm.X + p3.X, pUtm.Y + p3.Y));
            pUtm = UtmCenter;
            points[points.Count - 1].Add(new Point(pUtm.X + p4.X, pUtm.Y + p4.Y));
        }
        // Parallel lines from left to right
        for (var i = 0; i < segmentDividerCount; i++)
        {
            x = -0.5 * width;
            y = yStart + i * SegmentLength;

            var p1 = UnitConversions.RotatePointAroundOrigin(Bearing, new Point(x, y));

            x = 0.5 * width;
            y = yStart + i * SegmentLength;

            var p2 = UnitConversions.RotatePointAroundOrigin(Bearing, new Point(x, y));

            points.Add(new List<Point>());
            pUtm = UtmCenter;
            points[points.Count - 1].Add(new Point(pUtm.X + p1.X, pUtm.Y + p1.Y));
            pUtm = UtmCenter;
            points[points.Count - 1].Add(new Point(pUtm.X + p2.X, pUtm.Y + p2.Y));
        }
        return points;
    }

    /// <summary>
    /// Reads sliceVariables rather than this instance and returns five points: the four corners in
    /// order around the edge, then the first corner again to close the ring. With StripCount 4,
    /// StripWidth 10, SegmentCount 1 and SegmentLength 50, the local corners are (-20,-25),
    /// (-20,25), (20,25) and (20,-25) before rotation and offset.
    /// </summary>
    public List<Point> Boundary(StripsAndSegments sliceVariables)
    {
        var width = sliceVariables.StripCount * sliceVariables.StripWidth;
        var length = sliceVariables.SegmentCount * sliceVariables.SegmentLength;

        var x = -0.5 * width;
        var y = -0.5 * length;

        var p1 = UnitConversions.RotatePointAroundOrigin(sliceVariables.Bearing, new Point(x, y));

        y = 0.5 * length;

        var p2 = UnitConversions.RotatePointAroundOrigin(sliceVariables.Bearing, new Point(x, y));

        x = 0.5 * width;
        y = 0.5 * length;

        var p3 = UnitConversions.RotatePointAroundOrigin(sliceVariables.Bearing, new Point(x, y));

        y = -0.5 * length;

        var p4 = UnitConversions.RotatePointAroundOrigin(sliceVariables.Bearing, new Point(x, y));

        var utm = new List<Point>();
        var pUtm = sliceVariables.UtmCenter;
        utm.Add(new Point(pUtm.X + p1.X, pUtm.Y + p1.Y));
        pUtm = sliceVariables.UtmCenter;
        utm.Add(new Point(pUtm.X + p2.X, pUtm.Y + p2.Y));
        pUtm = sliceVariables.UtmCenter;
        utm.Add(new Point(pUtm.X + p3.X, pUtm.Y + p3.Y));
        pUtm = sliceVariables.UtmCenter;
        utm.Add(new Point(pUtm.X + p4.X, pUtm.Y + p4.Y));
        pUtm = sliceVariables.UtmCenter;
        utm.Add(new Point(pUtm.X + p1.X, pUtm.Y + p1.Y));

        return utm;
    }
    #endregion

    #endregion
}
