/*
 * Blends a colour between a start and an end colour in HSL space, according to where a number
 * falls in a range. Setting StartColor or EndColor converts it with ColorHelpers.RGB2HSL into the
 * public H, S and L properties. GetYieldColor interpolates hue and lightness from those
 * properties, and always takes saturation from the start colour.
 */
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace CommonLib.HelperCode
{
    public class GradedColorScale
    {
        private readonly double _minimum;
        private readonly double _maximum;
        private Color _startColor;
        private Color _endColor;

        public GradedColorScale(double min, double max)
        {
            _minimum = min;
            _maximum = max;
            StartColor = Color.FromArgb(255, 255, 0, 0);
            EndColor = Color.FromArgb(255, 0, 0, 255);
        }

        public Color StartColor
        {
            get => _startColor; set
            {
                _startColor = value;
                setStartHSL();
            }
        }

        public Color EndColor
        {
            get => _endColor; set
            {
                _endColor = value;
                setEndHSL();
            }
        }

        /// <summary>
        /// These are overwritten whenever StartColor or EndColor is set. Setting them directly
        /// changes the output without changing the colour properties.
        /// </summary>
        public double StartH { get; set; }
        public double StartS { get; set; }
        public double StartL { get; set; }
        public double EndH { get; set; }
        public double EndS { get; set; }
        public double EndL { get; set; }

        private void setStartHSL()
        {
            double h, s, l;
            ColorHelpers.RGB2HSL(StartColor, out h, out s, out l);
            StartH = h;
            StartS = s;
            StartL = l;
        }

        private void setEndHSL()
        {
            double h, s, l;
            ColorHelpers.RGB2HSL(EndColor, out h, out s, out l);
            EndH = h;
            EndS = s;
            EndL = l;
        }

        public Color GetYieldColor(double value)
        {
            if (value > _maximum)
            {
                return EndColor;
            }
            if (value < _minimum)
            {
                return StartColor;
            }
            var fraction = (value - _minimum) / (_maximum - _minimum);
            // With equal bounds, the only value that gets here divides 0 by 0, which is NaN for
            // doubles, so the halfway fraction is used instead.
            if (_minimum == _maximum)
            {
                fraction = 0.5;
            }

            double h, s, l;
            if (StartH > EndH)
            {
                // When the start hue is larger, the blend wraps past 1. For example, start 0.9 and
                // end 0.1 give a span of 0.2, so fraction 0.75 gives 1.05, which wraps to 0.05.
                var endA = (1 + EndH) - StartH;
                h = StartH + (fraction * endA);
                if (h > 1)
                {
                    h = h - 1;
                }
            }
            else
            {
                var endA = EndH - StartH;
                h = StartH + (fraction * endA);
            }
            // A hue of exactly 1 is the same as 0 and is stored as 0.
            if (h == 1)
            {
                h = 0;
            }
            // Both branches compute StartL + fraction × (EndL − StartL).
            if (StartL > EndL)
            {
                var endA = StartL - EndL;
                l = StartL - (fraction * endA);
            }
            else
            {
                var endA = EndL - StartL;
                l = StartL + (fraction * endA);
            }
            return ColorHelpers.HSL2RGB(h, StartS, l);
        }
    }
}
