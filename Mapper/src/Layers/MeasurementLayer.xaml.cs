/*
 * Shows a distance measurement as an animated dashed polyline over the map, with a tooltip that
 * reports length, bearings, slope and enclosed area. Points arrive as UTM coordinates, and a
 * CoordConverter built from the layer size, the view rectangle and the up heading maps them to
 * pixels. Each redraw rewrites one StreamGeometry shared by two paths: a solid yellow backing with
 * a translucent fill, and a blue dashed line above it whose dashes a timer shifts. Every redraw
 * also rebuilds the tooltip text. When the elevation callback is set, the tooltip gains a slope
 * line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Mapper.HelperCode;
using CommonLib.HelperCode;
using System.Windows.Threading;

namespace Mapper.Layers
{
    public class MeasurementLayer: Grid
    {
        private readonly Path _path = new Path();
        private readonly Path _pathBack = new Path();
        private readonly StreamGeometry _geometry = new StreamGeometry();
        private Rect _viewCoordinatesReal = Rect.Empty;
        private CoordConverter _coordConverter;
        private readonly DispatcherTimer _timer;
        private readonly ToolTip _toolTip;

        private Func<Point, double?> _getElevation;
        private List<Point> _measurementCoordinatesReal;
        
        public MeasurementLayer(string name)
        {
            Name = name;
            _timer = new DispatcherTimer {Interval = TimeSpan.FromMilliseconds(500)};
            // Every 500 ms the offset flips between 4 and 0. With the 4-on, 4-off pattern this
            // swaps dashes and gaps, so the line appears to march.
            _timer.Tick += (s, e) => _path.StrokeDashOffset = _path.StrokeDashOffset == 4 ? 0 : 4;
            var dashArray = new DoubleCollection {4, 4};
            _path.Stroke = Brushes.Blue;
            _path.StrokeThickness = 1;
            _path.StrokeDashArray = dashArray;
            _path.StrokeDashOffset = 4;
            _path.Data = _geometry;
            _pathBack.Stroke = Brushes.Yellow;
            _pathBack.StrokeThickness = 1;
            _pathBack.Data = _geometry;
            // An alpha of 100 out of 255 gives a translucent white fill over the area the polyline
            // outlines; the blue path has no fill, so all of the fill comes from this backing
            // path.
            _pathBack.Fill = new SolidColorBrush(Color.FromArgb(100, 255, 255, 255));
            // Added first, so the yellow line sits beneath the blue dashes and shows through their
            // gaps.
            Children.Add(_pathBack);
            Children.Add(_path);
            _toolTip = new ToolTip();
            ToolTip = _toolTip;
            // With no points yet, this call only closes the tooltip.
            setTooltipContent();
            SizeChanged += measurementLayer_SizeChanged;
            // A show duration of int.MaxValue milliseconds keeps the tooltip from timing out while
            // it is open.
            ToolTipService.SetShowDuration(_toolTip, int.MaxValue);
        }

        private void measurementLayer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_coordConverter != null)
                _coordConverter = new CoordConverter(new Rect(0,0,ActualWidth, ActualHeight), ViewCoordinatesReal, UpHeading);
            updateMeasurementLocation();
        }
        
        private void setTooltipContent()
        {
            // The bearings need a last segment, so fewer than two points hide the tooltip.
            if (MeasurementCoordinatesReal == null || MeasurementCoordinatesReal.Count <= 1)
            {
                _toolTip.IsOpen = false;
                return;
            }
            var toolTipTextBlock = new TextBlock();
            var editTextBlock = new TextBlock();
            // Total polyline length in real-world units, also used as the run for the slope below.
            var total = PolyLineUtils.Length(MeasurementCoordinatesReal);
            toolTipTextBlock.Text = "Distance: " + Units.FormatAsChosenLengthUnits(total, "N2") + Environment.NewLine
                                   + "UTM Bearing: " + calculateBearingUTM().ToString("N2") + " degrees" + Environment.NewLine
                                   + "LL Bearing: " + calculateBearingLL().ToString("N2") + " degrees";

            if (GetElevation != null)
            {
                var sp = GetElevation(MeasurementCoordinatesReal[0]);
                if (sp != null)
                {
                    var ep = GetElevation(MeasurementCoordinatesReal.Last());
                    if (ep != null)
                    {
                        // Rise over run as a percentage, positive when the start is higher. For
                        // example, start 110, end 100 and length 200 give (110 − 100) / 200 × 100
                        // = 5%. A zero length makes the result NaN or infinite.
                        var slope = ((sp.GetValueOrDefault() - ep.GetValueOrDefault()) / total) * 100;
                        editTextBlock = toolTipTextBlock;
                        toolTipTextBlock.Text = editTextBlock.Text + Environment.NewLine + "Slope: " + slope.ToString("N3") + "%";
                    }
                }
                
            }

            // The area line is added only when the computed area is above zero.
            if (calculateArea() > 0)
            {
                editTextBlock = toolTipTextBlock;
                toolTipTextBlock.Text = editTextBlock.Text + Environment.NewLine + "Area: " + calculateArea().ToString("N2") + " " + Units.CurrentAreaUnitAbbreviation();
            }

            _toolTip.Content = toolTipTextBlock;
            // Closing and then reopening makes an already open tooltip show the new content.
            _toolTip.IsOpen = false;
            _toolTip.IsOpen = true;
        }
        
        private double calculateBearingLL()
        {
            // Without a zone the points cannot be converted to latitude and longitude, so this
            // bearing is NaN.
            if (!string.IsNullOrEmpty(UtmZoneNs))
            {
                // Both bearings use only the last segment, from the second-to-last point to the
                // last one.
                var pointOne = CoordsConvert.ConvertUtmToLl(MeasurementCoordinatesReal[MeasurementCoordinatesReal.Count - 2], UtmZoneNs);
                var pointTwo = CoordsConvert.ConvertUtmToLl(MeasurementCoordinatesReal[MeasurementCoordinatesReal.Count - 1], UtmZoneNs);
                return SphericalCoordCalcs.HaversineBearing(pointOne, pointTwo);
            }
            else
                return double.NaN;
        }

        private double calculateBearingUTM()
        {
            return GeoCalcs.Points2Bearing(MeasurementCoordinatesReal[MeasurementCoordinatesReal.Count - 2],
                MeasurementCoordinatesReal[MeasurementCoordinatesReal.Count - 1]);
        }

        private double calculateArea()
        {
            return Units.SquareMeters2ChosenAreaUnits(Shapes2DHelper.PolygonMath.PolygonArea(MeasurementCoordinatesReal));
        }

        public Func<Point, double?> GetElevation
        {
            get => _getElevation;
            set
            {
                _getElevation = value;
                // The tooltip is refreshed so the slope line appears or disappears at once.
                setTooltipContent();
            }
        }

        public double UpHeading { get; set; }

        public Rect ViewCoordinatesReal
        {
            get => _viewCoordinatesReal;
            set
            {
                // The converter is rebuilt on every set once a view rect exists, using the size and
                // UpHeading at that moment, so UpHeading has to be set before this.
                if (_viewCoordinatesReal != value || _coordConverter != null)
                {
                    _viewCoordinatesReal = value;
                    // The converter uses the current ActualWidth and ActualHeight.
                    _coordConverter = new CoordConverter(new Rect(0,0,ActualWidth, ActualHeight), ViewCoordinatesReal, UpHeading);
                }
            }
        }

        public List<Point> MeasurementCoordinatesReal
        {
            get => _measurementCoordinatesReal;
            set
            {
                // This compares references, so passing the same list instance again after editing
                // it does not redraw. Add gets around this by always passing a fresh copy.
                if (_measurementCoordinatesReal != value)
                {
                    _measurementCoordinatesReal = value;
                    // Starts the marching-dash animation.
                    _timer.Start();
                    updateMeasurementLocation();
                }
            }
        }
        public string UtmZoneNs { get; set; }

        public void Add(Rect viewCoordinatesReal, double upHeading, List<Point> measurementCoordinatesReal)
        {
            // The heading is set before the rectangle so the rebuilt converter uses it.
            UpHeading = upHeading;
            ViewCoordinatesReal = viewCoordinatesReal;
            MeasurementCoordinatesReal = new List<Point>(measurementCoordinatesReal); //make a copy so we don't modify the actual edit point
        }

        public void Update(Rect viewCoordinatesReal, double upHeading)
        {
            UpHeading = upHeading;
            ViewCoordinatesReal = viewCoordinatesReal;
            // Redraws even when the points are unchanged, which the setter alone would not do.
            updateMeasurementLocation();
        }

        public void Update(Rect viewCoordinatesReal, double upHeading, List<Point> measurementCoordinatesReal)
        {
            UpHeading = upHeading;
            ViewCoordinatesReal = viewCoordinatesReal;
            // The list is not copied here, unlike in Add, so later edits to it show up on the next
            // redraw.
            MeasurementCoordinatesReal = measurementCoordinatesReal;
        }

        private void updateMeasurementLocation()
        {
            // With no view rectangle yet there is no converter, so nothing is drawn.
            if(_coordConverter == null)
                return;

            using (StreamGeometryContext sgc = _geometry.Open())
            {
                var measureScreenPoints = new List<Point>();
                foreach (var p in MeasurementCoordinatesReal)
                {
                    measureScreenPoints.Add(_coordConverter.RealToPixel_Point(p));
                }
                // At least one point is needed here. The figure is filled but open, so the backing
                // path fills the region the polyline outlines while the stroke does not return to
                // the start.
                sgc.BeginFigure(measureScreenPoints[0], true, false); //start point
                //connect the rest of the dots
                sgc.PolyLineTo(measureScreenPoints, true, true);
            }
            setTooltipContent();
            InvalidateVisual();
        }
    }
}
