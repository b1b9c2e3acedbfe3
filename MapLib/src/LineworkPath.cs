/*
 * Holds the data for one styled polyline: a list of points, its width and colour, and a text label
 * with its own position, with every property setter passing through the inherited setValue helper.
 */
using CommonLib;
using CommonLib.HelperCode;
using System.Collections.Generic;
using System.Windows.Media;

namespace MapLib
{
    public class LineworkPath : NotifyPropertyChanged
    {
        private string _label;
        private XYZPoint _labelPosition;
        private List<XYZPoint<double>> _path;
        private double _width;

        private Color _lineColor;

        public string Label { get => _label; set => setValue(ref _label, value); }
        public XYZPoint LabelPosition { get => _labelPosition; set => setValue(ref _labelPosition, value); }
        public List<XYZPoint<double>> Path { get => _path; set => setValue(ref _path, value); }

        public double Width { get => _width; set => setValue(ref _width, value); }

        public Color LineColor { get => _lineColor; set => setValue(ref _lineColor, value); }

        public override string ToString()
        {
            // Label is null until it is assigned, so an unlabeled path returns null here.
            return Label;
        }
    }
}
