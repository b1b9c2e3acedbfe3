/*
 * Maps a number within a fixed range to a colour on a red, yellow, green, cyan, blue scale. The
 * constructor marks the midpoint and the two quarter points. GetYieldColor sends values up to the
 * midpoint to the lower half and larger ones to the upper half. Values below the minimum are pure
 * red, values above the maximum are pure blue, and a zero-width range is always green.
 */
using System.Windows.Media;

namespace CommonLib.HelperCode
{
    public class ColorScaler
    {
        private readonly double _minimum;
        private readonly double _maximum;
        private readonly double _midpoint;
        private readonly double _midpointLower;
        private readonly double _midpointUpper;

        public ColorScaler(double min, double max)
        {
            _minimum = min;
            _maximum = max;
            // For min 0 and max 100 this gives a midpoint of 50, a lower quarter of 25 and an
            // upper quarter of 75.
            _midpoint = min + ((max - min) / 2);
            _midpointLower = min + ((_midpoint - min) / 2);
            _midpointUpper = _midpoint + ((max - _midpoint) / 2);
        }

        public Color GetYieldColor(double value)
        {
            if (_minimum == _maximum)
            {
                return Colors.Green;
            }
            else if (value <= _midpoint)
            {
                return GetYieldColorLower(value);
            }
            else
            {
                return getYieldColorUpper(value);
            }
        }

        public Color GetYieldColorLower(double value)
        {
            int red = 0;
            int green = 0;
            if (value < _minimum)
            {
                red = 255;
            }
            else if (value >= _midpointLower)
            {
                green = 255;
                red = (int)(255 - ((value - _midpointLower) / (_midpoint - _midpointLower) * 255));
            }
            else
            {
                red = 255;
                // With those bounds, value 10 gives green = 10/25 × 255 = 102, so the colour is
                // (255, 102, 0), between red and yellow.
                green = (int)(((value - _minimum) / (_midpointLower - _minimum)) * 255);
            }
            return Color.FromArgb(255, (byte)red, (byte)green, (byte)0);
        }
        private Color getYieldColorUpper(double value)
        {
            int red = 0;
            int green = 0;
            if (value > _maximum)
            {
                green = 255;
            }
            else if (value >= _midpointUpper)
            {
                green = 255;
                red = (int)((255 - ((value - _midpointUpper) / (_maximum - _midpointUpper) * 255)));
            }
            else
            {
                red = 255;
                green = (int)(((value - _midpoint) / (_midpointUpper - _midpoint)) * 255);
            }
            // The value held in red goes to the green channel and green goes to the blue channel.
            // This half therefore runs from green at the midpoint, through cyan at the upper
            // quarter, to blue at the maximum.
            return Color.FromArgb(255, (byte)0, (byte)red, (byte)green);
        }
    }
}
