/*
 * Holds one region of a field as a source raster and an output raster, each available both as a
 * live RasterStoreFast and as a SerializableGridLayer. The serializable form is built on first
 * read and cached. Assigning either form replaces the other and clears the caches derived from it.
 * The outline-with-center list and the total area are also computed on first read and kept until
 * the raster they come from changes. The remaining members are notifying settings for the region's
 * grading, a display name derived from UserFriendlyId, ordering by Id, and a static count of
 * over-deep cut cells.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows;
using System.Xml.Serialization;
using CommonLib.HelperCode;
using Newtonsoft.Json;
using NGettext.Wpf;

namespace MapLib
{
    /// <summary>
    /// Change notification comes from the NotifyPropertyChanged base through setValue and
    /// onPropertyChanged. Ordering through IComparable uses Id, not UserFriendlyId.
    /// </summary>
    public class PolyRegion : NotifyPropertyChanged, IComparable
    {
        private int _userFriendlyId;

        public int UserFriendlyId
        {
            get => _userFriendlyId;
            set => setValue(ref _userFriendlyId, value);
        }

        private int _id;


        public int Id
        {
            get => _id;
            set
            {
                // A zero Id is only reported to telemetry; the value is still stored.
                if (value == 0)
                {
                    CommonLib.Telemetry.Warn("Invalid region ID (0)");
                }
                setValue(ref _id, value);
            }
        }

        private bool _isDeleted;

        public bool IsDeleted
        {
            get => _isDeleted;
            set => setValue(ref _isDeleted, value);
        }

        private RasterStoreFast _sourceRaster;

        [XmlIgnore]
        public RasterStoreFast SourceRaster
        {
            get => _sourceRaster;
            set
            {
                // Assigning the same reference returns early, so the caches below survive a
                // redundant assignment.
                if (_sourceRaster == value)
                {
                    return;
                }

                setValue(ref _sourceRaster, value);
                // Zero marks the total area as not yet computed, so TotalArea recomputes from the
                // new raster on its next read.
                _totalArea = 0;
                // The outline cache prefers the source raster, and the serializable copy was built
                // from the old raster, so both must be rebuilt.
                _clumpsOutlineWithCenter = null;
                _serializableSourceRaster = null;
                onPropertyChanged(nameof(SourceRaster), nameof(SerializableSourceRaster), nameof(ClumpsOutlineWithCenter));
            }
        }

        private SerializableGridLayer _serializableSourceRaster;

        public SerializableGridLayer SerializableSourceRaster
        {
            get
            {
                // Built lazily and only when a source raster exists, so this returns null while
                // SourceRaster is null.
                if (_serializableSourceRaster == null && _sourceRaster != null)
                {
                    _serializableSourceRaster = new SerializableGridLayer
                    {
                        UtmNS = _sourceRaster.UTMNS,
                        UtmZone = _sourceRaster.UTMZone,
                        NullValue = _sourceRaster.NullValue,
                        PixelSize = _sourceRaster.CellWidth,
                        Origin = new Point(_sourceRaster.Envelope.X, _sourceRaster.Envelope.Y),
                        Grid = _sourceRaster.GetGrid(),
                        GridStringFormat = SerializableGridLayer.GridStringFormats.Encoded,
                    };
                }

                return _serializableSourceRaster;
            }
            set
            {
                if (_serializableSourceRaster == value)
                {
                    return;
                }
                setValue(ref _serializableSourceRaster, value);
                // The SourceRaster setter clears _serializableSourceRaster again, so the object
                // assigned here is not kept. The next read rebuilds a layer from the converted
                // raster.
                SourceRaster = _serializableSourceRaster == null
                    ? null
                    : SerializableGridLayerHelpers.ToRasterStore(_serializableSourceRaster, "Serialized Grid");
            }
        }

        private RasterStoreFast _outputRaster;

        [XmlIgnore]
        public RasterStoreFast OutputRaster
        {
            get => _outputRaster;
            set
            {
                if (_outputRaster == value)
                {
                    return;
                }

                // Only a change reported by setValue clears the caches. TotalArea is left alone
                // because it depends only on the source raster.
                if (setValue(ref _outputRaster, value))
                {
                    // The outline cache falls back to this raster when there is no source raster,
                    // so it is stale once this raster changes.
                    _clumpsOutlineWithCenter = null; //only clear this if our output raster changed or is nulled out.
                    _serializableOutputRaster = null;
                }
                onPropertyChanged(nameof(OutputRaster), nameof(SerializableOutputRaster));
            }
        }

        private SerializableGridLayer _serializableOutputRaster;

        public SerializableGridLayer SerializableOutputRaster
        {
            get
            {
                if (_serializableOutputRaster == null && _outputRaster != null)
                {
                    _serializableOutputRaster = new SerializableGridLayer
                    {
                        UtmNS = _outputRaster.UTMNS,
                        UtmZone = _outputRaster.UTMZone,
                        NullValue = _outputRaster.NullValue,
                        PixelSize = _outputRaster.CellWidth,
                        Origin = new Point(_outputRaster.Envelope.X, _outputRaster.Envelope.Y),
                        Grid = _outputRaster.GetGrid(),
                        GridStringFormat = SerializableGridLayer.GridStringFormats.Encoded,
                    };
                }

                return _serializableOutputRaster;
            }
            set
            {
                if (_serializableOutputRaster == value)
                {
                    return;
                }
                setValue(ref _serializableOutputRaster, value);
                // Same round trip as SerializableSourceRaster: the OutputRaster setter clears the
                // field just set, and the getter later rebuilds it from the converted raster.
                OutputRaster = _serializableOutputRaster == null
                    ? null
                    : SerializableGridLayerHelpers.ToRasterStore(_serializableOutputRaster, "Serialized Grid");
            }
        }

        /// <summary>
        /// Compares the four envelope edges of the two rasters and reports a mismatch when any edge
        /// differs by 0.5 or more. For example, both X at 100 and both widths 50 gives 0 on both X
        /// edges, while an output X of 101 gives 1.0. The result is false when either raster is
        /// missing.
        /// </summary>
        public bool HasEnvelopeMismatch
        {
            get
            {
                var sourceRaster = SourceRaster;
                if (sourceRaster == null)
                {
                    return false;
                }
                var outputRaster = OutputRaster;
                if (outputRaster == null)
                {
                    return false;
                }

                var minXdiff = Math.Abs(outputRaster.Envelope.X - sourceRaster.Envelope.X);
                var maxXdiff = Math.Abs(outputRaster.Envelope.X + outputRaster.Envelope.Width
                    - sourceRaster.Envelope.X - sourceRaster.Envelope.Width);
                var minYdiff = Math.Abs(outputRaster.Envelope.Y - sourceRaster.Envelope.Y);
                var maxYdiff = Math.Abs(outputRaster.Envelope.Y + outputRaster.Envelope.Height
                    - sourceRaster.Envelope.Y - sourceRaster.Envelope.Height);
                return (minXdiff >= 0.5 || maxXdiff >= 0.5  || minYdiff >= 0.5 || maxYdiff >= 0.5);
            }
        }

        /// <summary>
        /// Cache of pairs: an interior label point and the closed outline it labels. Null means not
        /// yet computed.
        /// </summary>
        private List<(Point outsideCenter, List<Point> outsideLine)> _clumpsOutlineWithCenter;

        [XmlIgnore]
        public List<(Point outsideCenter, List<Point> outsideLine)> ClumpsOutlineWithCenter
        {
            get
            {
                if (_clumpsOutlineWithCenter == null)
                {
                    // The source raster is used first, and the output raster only when no source
                    // raster is set.
                    var raster = _sourceRaster ?? _outputRaster;
                    if (raster == null)
                    {
                        return null;
                    }

                    // Outlines whose extent height times width is 10 or less are dropped. For
                    // example, a 3 by 3 extent (9) is skipped and a 4 by 3 extent (12) is kept.
                    var simpleRasters =
                        RasterMorphs.GetRasterOutsideLinesSimplified(raster).Where(
                            v => v.GetExtent().Size.Height * v.GetExtent().Size.Width > 10).ToList();

                    var outsideLines = new List<(Point outsideCenter, List<Point> outsideLine)>();

                    foreach (var line in simpleRasters)
                    {
                        // The label point is computed from the outline as a single ring of float
                        // pairs, before the ring is closed, so the repeated first point is not
                        // included.
                        var point = PolyLabel.GetPolyLabel(new[] { line.Select(v1 => new[] { (float)v1.X, (float)v1.Y }).ToArray() });
                        // Appends the first point to close the ring, which changes the list in
                        // place.
                        line.Add(line[0]);
                        outsideLines.Add((new Point(point[0], point[1]), line));
                    }

                    // An empty list is cached as well, so the outlines are not searched again.
                    // Only a missing raster returns null without caching.
                    _clumpsOutlineWithCenter = outsideLines;
                }

                return _clumpsOutlineWithCenter;
            }
        }

        /// <summary>
        /// Starts with a default instance so readers get an object until one is assigned.
        /// </summary>
        private PlaneOfBestFitParameters _bestFitParameters = new PlaneOfBestFitParameters();

        public PlaneOfBestFitParameters BestFitParameters
        {
            get => _bestFitParameters;
            set => setValue(ref _bestFitParameters, value);
        }

        private ConstrainedSlopeVariables _slopeVariables = new ConstrainedSlopeVariables();

        public ConstrainedSlopeVariables SlopeVariables
        {
            get => _slopeVariables;
            set => setValue(ref _slopeVariables, value);
        }

        private double? _outputCutFillRatio;

        [XmlIgnore] //this gets set after publish
        public double? OutputCutFillRatio
        {
            get => _outputCutFillRatio;
            set => setValue(ref _outputCutFillRatio, value);
        }

        private double _appliedOffSet;

        [XmlIgnore] //this gets set after publish
        public double AppliedOffSet
        {
            get => _appliedOffSet;
            set => setValue(ref _appliedOffSet, value);
        }

        /// <summary>
        /// Both the ratio and the maximum cut depth start at 1.
        /// </summary>
        private double _cutFillRatio = 1;

        public double CutFillRatio
        {
            get => _cutFillRatio;
            set => setValue(ref _cutFillRatio, value);
        }

        private double _maxCutDepth = 1;

        public double MaxCutDepth
        {
            get => _maxCutDepth;
            set => setValue(ref _maxCutDepth, value);
        }

        private double _importVolume;

        public double ImportVolume
        {
            get => _importVolume;
            set => setValue(ref _importVolume, value);
        }

        private string _stats;

        public string Stats
        {
            get => _stats;
            set => setValue(ref _stats, value);
        }

        [XmlIgnore]
        public double TotalArea
        {
            get
            {
                // With no source raster the area is 0, and nothing is cached.
                if (SourceRaster == null)
                {
                    return 0;
                }
                // Zero doubles as the not-computed marker, so a raster whose count gives zero area
                // recomputes on every read. Example: a cell area of 4 and a ZStatistics.Count of
                // 250 gives 1000.
                if (_totalArea == 0)
                {
                    var cellArea = SourceRaster.CellArea;
                    //go ahead and update this
                    TotalArea = cellArea * SourceRaster.ZStatistics.Count;
                }
                return _totalArea;
            }
            set => setValue(ref _totalArea, value);
        }

        double _totalArea;
        [XmlIgnore]
        public string Name {
            get
            {
                string name = "";
                // Special ids map to fixed names: int.MinValue + 1 is all regions, -1 the whole
                // field, 0 deleted. Positive ids give the translated word "Region" followed by the
                // number. Any other negative id gives an empty string.
                switch (UserFriendlyId)
                {
                    case int.MinValue + 1:
                        name = "All Regions";
                        break;
                    case -1:
                        name = "Whole Field";
                        break;
                    case 0:
                        name = "Deleted";
                        break;
                    default:
                        if (UserFriendlyId > 0)
                        {
                            name = Translation._("Region") + @" " + UserFriendlyId;
                        }
                        break;
                }

                return name;
            }
        }

        public override string ToString()
        {
            return Name;
        }

        public int CompareTo(object obj)
        {

            // Compares by Id only. A null argument fails the type test and throws like any other
            // non-region.
            if (obj is PolyRegion other)
            {
                return Id.CompareTo(other.Id);
            }

            throw new ArgumentException("Object is not a PolyRegion.", nameof(obj));
        }

        /// <summary>
        /// Cut cells hold negative values, so each value is negated before comparing with the
        /// depth. With maxCutDepth 0.5, a cell of -0.7 counts, while -0.5 and a fill of 0.8 do not.
        /// </summary>
        public static int CountPixelsGreaterThanMaxCutDepth(RasterStoreFast cutFillRaster, double maxCutDepth)
        {
            int pixelsGreaterThanMaxCutDepth = 0;
            // A NaN or non-positive depth returns 0 without reading the grid.
            if (!double.IsNaN(maxCutDepth) && maxCutDepth > 0)
            {
                var grid = cutFillRaster.GetGrid();
                var columnCount = cutFillRaster.ColumnCount;
                var rowCount = cutFillRaster.RowCount;
                var nullValue = cutFillRaster.NullValue;
                for (int c = 0; c < columnCount; c++)
                {
                    for (int r = 0; r < rowCount; r++)
                    {
                        // Cells equal to the raster's null value are skipped. The grid is indexed
                        // column first, then row.
                        if (grid[c, r] != nullValue && -1 * grid[c, r] > maxCutDepth)
                        {
                            pixelsGreaterThanMaxCutDepth++;
                        }
                    }
                }
            }

            return pixelsGreaterThanMaxCutDepth;
        }
    }
}
