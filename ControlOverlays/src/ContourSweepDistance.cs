/*
 * Maps a sweep distance to and from the value shown in a WPF binding, using the selected contour
 * and uphill flag of a ContourSet passed as the binding parameter. Convert shifts the distance by
 * the contour's left or right 2D path length, then negates it when downhill; ConvertBack undoes
 * both steps in reverse order. Any other value or parameter passes through unchanged.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using ControlOverlays.ContoursTool.ContourModels;
using CommonLib.HelperCode;

namespace ControlOverlays
{
    public class ContourSweepDistance : IValueConverter
    {
        /// <summary>
        /// Static instance that bindings can share, since the converter keeps no state.
        /// </summary>
        public static ContourSweepDistance Converter = new ContourSweepDistance();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (parameter is ContourSet contourSet && value is double distance)
            {
                return Convert(distance, contourSet);
            }
            return value;
        }

        public double Convert(double value, ContourSet parameter)
        {
            return Convert(parameter.SelectedContour, parameter.IsUphill, value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (parameter is ContourSet contourSet && value is double distance)
            {
                return ConvertBack(distance, contourSet);
            }
            return value;
        }

        public double ConvertBack(double value, ContourSet parameter)
        {
            return ConvertBack(parameter.SelectedContour, parameter.IsUphill, value);
        }

        public static double ConvertBack(Contour contour, bool isUphill, double distance)
        {
            // Negating before shifting reverses Convert's order. Example with downhill, Direction
            // not Left and PathRight2DLength 5: Convert turns 3 into -2 and then 2, and this turns
            // 2 into -2 and then 3.
            if (!isUphill)
            {
                distance *= -1;
            }
            if (!isUphill && contour.Direction != Handedness.Left)
            {
                distance += contour.PathRight2DLength;
            }
            else if (isUphill && contour.Direction != Handedness.Right)
            {
                distance -= contour.PathLeft2DLength;
            }
            return distance;
        }
        public static double Convert(Contour contour, bool isUphill, double distance)
        {
            // Downhill with Left handedness, or uphill with Right handedness, leaves the distance
            // unshifted.
            if (!isUphill && contour.Direction != Handedness.Left)
            {
                distance -= contour.PathRight2DLength;
            }
            else if (isUphill && contour.Direction != Handedness.Right)
            {
                distance += contour.PathLeft2DLength;
            }
            if (!isUphill)
            {
                distance *= -1;
            }
            return distance;
        }
    }
}
