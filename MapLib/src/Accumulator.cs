using System;

namespace MapLib
{
    /// <summary>
    /// Running sums of grid points (x, y, z) that give the least-squares plane z = a + b·x + c·y
    /// through the points added so far. Points can be added and taken away, so a window can slide
    /// over a grid. Slopes are per grid cell.
    /// </summary>
    public class Accumulator
    {
        private readonly double _nullValue;
        private double _n, _sx, _sy, _sz, _sxx, _syy, _sxy, _sxz, _syz;

        public Accumulator(double nullValue)
        {
            _nullValue = nullValue;
        }

        public void AddPoint(int x, int y, double z)
        {
            add(x, y, z, 1);
        }

        public void SubtractPoint(int x, int y, double z)
        {
            add(x, y, z, -1);
        }

        private void add(double x, double y, double z, double sign)
        {
            _n += sign;
            _sx += sign * x;
            _sy += sign * y;
            _sz += sign * z;
            _sxx += sign * x * x;
            _syy += sign * y * y;
            _sxy += sign * x * y;
            _sxz += sign * x * z;
            _syz += sign * y * z;
        }

        public void Reset()
        {
            _n = _sx = _sy = _sz = _sxx = _syy = _sxy = _sxz = _syz = 0;
        }

        /// <summary>
        /// The mean height of the points, or the null value when there are none.
        /// </summary>
        public double AveragedHeight()
        {
            return _n <= 0 ? _nullValue : _sz / _n;
        }

        /// <summary>
        /// The plane's gradient (b, c); zero when the points do not fix a plane (fewer than three,
        /// or all in a line).
        /// </summary>
        private bool tryGetGradient(out double b, out double c)
        {
            b = 0;
            c = 0;
            if (_n < 3)
            {
                return false;
            }
            // Centred sums remove a from the normal equations.
            double cxx = _sxx - _sx * _sx / _n;
            double cyy = _syy - _sy * _sy / _n;
            double cxy = _sxy - _sx * _sy / _n;
            double cxz = _sxz - _sx * _sz / _n;
            double cyz = _syz - _sy * _sz / _n;
            double determinant = cxx * cyy - cxy * cxy;
            if (Math.Abs(determinant) < 1e-12)
            {
                return false;
            }
            b = (cxz * cyy - cyz * cxy) / determinant;
            c = (cyz * cxx - cxz * cxy) / determinant;
            return true;
        }

        /// <summary>
        /// The plane's height at (x, y); the mean height when the points fix no plane, and the
        /// null value when there are no points.
        /// </summary>
        public double SmoothedHeight(int x, int y)
        {
            if (_n <= 0)
            {
                return _nullValue;
            }
            tryGetGradient(out double b, out double c);
            return _sz / _n + b * (x - _sx / _n) + c * (y - _sy / _n);
        }

        /// <summary>
        /// The steepest slope of the plane as a fraction (rise per cell).
        /// </summary>
        public double MaxSlopeFraction()
        {
            tryGetGradient(out double b, out double c);
            return Math.Sqrt(b * b + c * c);
        }

        /// <summary>
        /// The bearing, 0 to 360 degrees from north, that the plane faces (its downhill
        /// direction). Grid x runs east and grid y south. 0 for a flat plane.
        /// </summary>
        public double Aspect()
        {
            tryGetGradient(out double b, out double c);
            if (b == 0 && c == 0)
            {
                return 0;
            }
            // Downhill is (-b) east and (+c) north, as height rises b per cell east and c per
            // cell south.
            double bearing = Math.Atan2(-b, c) * 180 / Math.PI;
            return bearing < 0 ? bearing + 360 : bearing;
        }
    }
}
