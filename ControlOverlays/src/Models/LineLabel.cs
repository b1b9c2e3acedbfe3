/*
 * Holds the state of a labelled line between two points in a drawing overlay: the endpoints, the
 * caption, arrowheads at either end, whether a distance is shown, and the line's color, thickness
 * and text size. Each setter stores its value and raises a property-change notification for bound
 * views. Only Label, ShowDistance and LineColor skip the notification when the value is unchanged.
 * The brush used to draw the line is not serialized; it is built from LineColor on demand and
 * dropped whenever the color changes.
 */
using CommonLib.HelperCode;
using System.Runtime.Serialization;
using System.Windows.Media;
using System.Windows;
using System.Xml.Serialization;

namespace ControlOverlays.Models
{
    [DataContract]
    public class LineLabel : NotifyPropertyChanged
    {

        public LineLabel()
        {
            // Passes only the names of the six styling properties, not the endpoints or label, to
            // the overlay editor's initializer. The field initializers have already run by this
            // point.
            OverlayEditor.InitializeProperties(this,
                [nameof(ArrowAtStart), nameof(ArrowAtEnd), nameof(ShowDistance),
                nameof(LineColor), nameof(LineThickness), nameof(TextSize)]);
        }

        private Point _startPoint;
        private Point _endPoint;
        private string _label;
        private bool _arrowAtStart;
        private bool _arrowAtEnd;
        private bool _showDistance = true;
        private Color _lineColor = Colors.Blue;
        /// <summary>
        /// Cache for LineBrush. Null means the brush must be rebuilt from _lineColor on the next
        /// read.
        /// </summary>
        private Brush _lineBrush = null;
        private double _lineThickness = 2.0;
        private double _textSize = 12.0;

        [DataMember]
        public Point StartPoint
        {
            get => _startPoint;
            set
            {
                _startPoint = value;
                onPropertyChanged(nameof(StartPoint));
            }
        }

        [DataMember]
        public Point EndPoint
        {
            get => _endPoint;
            set
            {
                _endPoint = value;
                onPropertyChanged(nameof(EndPoint));
            }
        }

        [DataMember]
        public string Label
        {
            // A null label reads as an empty string, so callers need no null check.
            get => _label ?? "";
            set
            {
                if (_label == value) return;
                _label = value;
                onPropertyChanged(nameof(Label));
            }
        }

        [DataMember]
        public bool ArrowAtStart
        {
            get => _arrowAtStart;
            set
            {
                _arrowAtStart = value;
                onPropertyChanged(nameof(ArrowAtStart));
            }
        }

        [DataMember]
        public bool ArrowAtEnd
        {
            get => _arrowAtEnd;
            set
            {
                _arrowAtEnd = value;
                onPropertyChanged(nameof(ArrowAtEnd));
            }
        }

        [DataMember]
        public bool ShowDistance
        {
            get => _showDistance;
            set
            {
                if (_showDistance == value) return;
                _showDistance = value;
                onPropertyChanged(nameof(ShowDistance));
            }
        }

        [DataMember]
        public Color LineColor
        {
            get => _lineColor;
            set
            {
                if (_lineColor == value) return;
                _lineColor = value;
                // Clearing the cached brush makes the next LineBrush read create one in the new
                // color. Without this step the line would keep drawing in the old color.
                _lineBrush = null;
                onPropertyChanged(nameof(LineColor));
            }
        }

        [XmlIgnore]
        public Brush LineBrush
        {
            // The brush is created lazily and kept until LineColor changes. Because the brush is
            // not a data member, this also covers a null field after deserialization.
            get => _lineBrush ?? (_lineBrush = new SolidColorBrush(_lineColor));
        }

        [DataMember]
        public double LineThickness
        {
            get => _lineThickness;
            set
            {
                _lineThickness = value;
                onPropertyChanged(nameof(LineThickness));
            }
        }

        [DataMember]
        public double TextSize
        {
            get => _textSize;
            set
            {
                _textSize = value;
                onPropertyChanged(nameof(TextSize));
            }
        }
    }
}
