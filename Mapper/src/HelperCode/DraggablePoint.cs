/*
 * Holds the settings of one draggable map marker: name and tooltip texts, centre in UTM
 * coordinates, outline, pixel size, font size, rotation, shape type and drag cursor. The fill
 * colour and its brush are kept together, and the brush is built on first read.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Mapper.HelperCode
{
    public class DraggablePoint
    {
        private Color _fillColor = Colors.White;
        /// <summary>
        /// Cached brush for FillColor; null means the next read of Fill must build it again from
        /// the current colour.
        /// </summary>
        private SolidColorBrush _fillBrush;

        public DraggablePoint()
        {
        }

        public string PointName { get; set; } = string.Empty;
        public string PointToolTip { get; set; } = string.Empty;
        public bool DisplayName { get; set; }
        public string DisplayPointName { get; set; } = string.Empty;

        public Point CenterUtm { get; set; }
        public Color BorderColor { get; set; } = Colors.Black;
        public double BorderThickness { get; set; } = 2.0;
        public double PixelWidth { get; set; } = 16.0f;
        public double PixelHeight { get; set; } = 16.0f;
        
        public double FontSize { get; set; } = 12.0f;
        public Color FillColor
        {
            get => _fillColor;
            set
            {
                _fillColor = value;
                // Dropping the cached brush makes the next read of Fill build one in the new
                // colour; without this Fill would keep returning the old colour.
                _fillBrush = null;
            }
        }
        public SolidColorBrush Fill 
        { 
            get
            {
                if (_fillBrush == null)
                {
                    _fillBrush = new SolidColorBrush(FillColor);
                }
                return _fillBrush;
            }
        }

        public double Rotation { get; set; }

        public DraggablePointTypes DraggablePointType { get; set; }

        public Cursor DragCursor { get; set; } = Cursors.Hand;

        public Polygon CustomPointShape { get; set; }
    }
}
