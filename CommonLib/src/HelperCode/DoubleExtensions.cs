using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Some extensions useful for rounding algorithms
    /// </summary>
    public static class DoubleExtensions
    {
        /// <summary>
        /// Rounds a double to the nearest roundto value
        /// </summary>
        public static double RoundToNearest(this double passednumber, double roundto = 0.0001)
        {
            // roundto must be finite and positive; zero would divide by zero below. passednumber
            // is not checked here, so NaN or infinity passes straight through as the result.
            if (double.IsNaN(roundto) || double.IsInfinity(roundto) || roundto <= 0)
            {
                throw new ArgumentOutOfRangeException("roundto", "Must be greater than 0 and not NaN or infinity");
            }
            // Math.Round uses banker's rounding, so exact halves go to the even multiple. For
            // example, 5 to nearest 2 is 5 / 2 = 2.5, which rounds to 2, giving 4. And 7.13 to
            // nearest 0.25 is 28.52, which rounds to 29, giving 7.25.
            double halfRound = Math.Round(passednumber / roundto) * roundto;

            // Byte 2 of the fourth int from decimal.GetBits is the decimal scale, on little-endian
            // machines: 0.25 gives 2 and 5 gives 0. Rounding to that many places drops the binary
            // noise left by the divide and multiply above. The cast to decimal throws
            // OverflowException for a roundto beyond the decimal range.
            var decimalplaces = BitConverter.GetBytes(decimal.GetBits((decimal)roundto)[3])[2];
            return Math.Round(halfRound, decimalplaces); // simply round it off to that amount of decimal places
        }

        /// <summary>
        /// Rounds a double to the nearest int roundto value
        /// </summary>
        public static int RoundToNearest(this double passednumber, int roundto)
        {
            // Checked before the cast because casting NaN or infinity to an integer type does not
            // throw and yields an unspecified value.
            if (double.IsNaN(passednumber) || double.IsInfinity(passednumber))
            {
                throw new ArgumentOutOfRangeException("passednumber", "Can't round NaN or infinity to nearest integer");
            }
            return (int)RoundToNearest(passednumber, (double)roundto);
        }

        /// <summary>
        /// Rounds a double to the nearest float to value
        /// </summary>
        public static float RoundToNearest(this double passednumber, float roundto)
        {
            // No NaN check here, because a float can hold NaN and infinity, so they pass through.
            return (float)RoundToNearest(passednumber, (double)roundto);
        }

        /// <summary>
        /// Rounds a double to the nearest unsigned int roundto value
        /// </summary>
        public static uint RoundToNearest(this double passednumber, uint roundto)
        {
            if (double.IsNaN(passednumber) || double.IsInfinity(passednumber))
            {
                throw new ArgumentOutOfRangeException("passednumber", "Can't round NaN or infinity to nearest unsigned integer");
            }
            return (uint)RoundToNearest(passednumber, (double)roundto);
        }
        /// <summary>
        /// Rounds a double to the nearest byte roundto value
        /// </summary>
        public static byte RoundToNearest(this double passednumber, byte roundto)
        {
            if (double.IsNaN(passednumber) || double.IsInfinity(passednumber))
            {
                throw new ArgumentOutOfRangeException("passednumber", "Can't round NaN or infinity to nearest byte");
            }
            return (byte)RoundToNearest(passednumber, (double)roundto);
        }
        /// <summary>
        /// Rounds a double to the nearest signed byte roundto value
        /// </summary>
        public static sbyte RoundToNearest(this double passednumber, sbyte roundto)
        {
            if (double.IsNaN(passednumber) || double.IsInfinity(passednumber))
            {
                throw new ArgumentOutOfRangeException("passednumber", "Can't round NaN or infinity to nearest signed byte");
            }
            return (sbyte)RoundToNearest(passednumber, (double)roundto);
        }

        /// <summary>
        /// Rounds a double to the nearest long roundto value
        /// </summary>
        public static long RoundToNearest(this double passednumber, long roundto)
        {
            if (double.IsNaN(passednumber) || double.IsInfinity(passednumber))
            {
                throw new ArgumentOutOfRangeException("passednumber", "Can't round NaN or infinity to nearest long integer");
            }
            return (long)RoundToNearest(passednumber, (double)roundto);
        }

        /// <summary>
        /// Rounds a double up to the nearest roundto value
        /// </summary>
        public static double RoundUpToNearest(this double passednumber, double roundto)
        {
            // Unlike RoundToNearest, NaN or infinity input returns before roundto is validated, so
            // an invalid roundto goes unnoticed for such input.
            if (double.IsNaN(passednumber) || double.IsInfinity(passednumber))
            {
                return passednumber;
            }
            if (double.IsNaN(roundto) || double.IsInfinity(roundto) || roundto <= 0)
            {
                throw new ArgumentOutOfRangeException("roundto", "must be greater than 0 and not NaN or inifinity");
            }

            // Ceiling rounds towards positive infinity, so negatives move towards zero. For
            // example, 7.01 to 0.5 gives 7.5, but -7.01 gives -7.
            double ceil = Math.Ceiling(passednumber / roundto) * roundto;
            var decimalplaces = BitConverter.GetBytes(decimal.GetBits((decimal)roundto)[3])[2];
            return Math.Round(ceil, decimalplaces); // simply round it off to that amount of decimal places
        }

        /// <summary>
        /// Rounds a double down to the nearest roundto value
        /// </summary>
        public static double RoundDownToNearest(this double passednumber, double roundto)
        {
            if (double.IsNaN(passednumber) || double.IsInfinity(passednumber))
            {
                return passednumber;
            }
            if (double.IsNaN(roundto) || double.IsInfinity(roundto) || roundto <= 0)
            {
                throw new ArgumentOutOfRangeException("roundto", "must be greater than 0 and not NaN or inifinity");
            }
            // Floor rounds towards negative infinity. For example, 7.99 to 0.5 gives 7.5, and
            // -7.01 gives -7.5.
            double floor = Math.Floor(passednumber / roundto) * roundto;
            var decimalplaces = BitConverter.GetBytes(decimal.GetBits((decimal)roundto)[3])[2];
            return Math.Round(floor, decimalplaces); // simply round it off to that amount of decimal places
        }

        /// <summary>
        /// Rounds a double to the nearest number of significant digits.
        /// </summary>
        public static double RoundToSignificant(this double passedNumber, int digits)
        {
            double ret = passedNumber;
            // Zero is skipped because Log10(0) is negative infinity; NaN and infinity are returned
            // unchanged.
            if (passedNumber != 0 && !double.IsNaN(passedNumber) && !double.IsInfinity(passedNumber))
            {
                // roundto is the power of ten just above the magnitude. For example, 1234 gives
                // 10^4, so 1234 / 10000 = 0.1234, rounded to 2 digits is 0.12, and times 10000
                // that is 1200. Math.Round throws for digits outside 0 to 15.
                double roundto = Math.Pow(10, Math.Floor(Math.Log10(Math.Abs(passedNumber))) + 1);
                ret = roundto * Math.Round((passedNumber / roundto), digits);
            }
            return ret;
        }

        /// <summary>
        /// Parses a double using the invariant culture, rejecting NaN and infinity
        /// </summary>
        public static bool TryParseDoubleInvariant(this string toParse, out double result)
        {
            // NumberStyles.Any also accepts thousands separators, currency symbols, exponents and
            // parentheses. The invariant culture parses "NaN" and "Infinity", which the next line
            // rejects. A null string returns false.
            bool success = double.TryParse(toParse, NumberStyles.Any, CultureInfo.InvariantCulture, out result);
            return success && !double.IsNaN(result) && !double.IsInfinity(result);
        }

        /// <summary>
        /// Extension forms of the Units conversions to the chosen units.
        /// </summary>
        public static double Meters2ChosenLengthUnits(this double value) => Units.Meters2ChosenLengthUnits(value);

        public static double CubicMeters2ChosenVolumeUnits(this double value) => Units.CubicMeters2ChosenVolumeUnits(value);

        /// <summary>
        /// Extension forms of the CoordsConvert helpers, called on the latitude or northing.
        /// </summary>
        public static int GetUtmZone(this double latitude, double longitude) => CoordsConvert.GetUtmZone(latitude, longitude);

        public static string GetUtmNS(this double latitude, double longitude = 0) => CoordsConvert.GetUtmNS(latitude, longitude);

        public static System.Windows.Point ConvertLlToUtm(this double latitude, double longitude, int utmZone, string utmNS = "")
            => CoordsConvert.ConvertLlToUtm(latitude, longitude, utmZone, utmNS);

        public static int IUTM2LatLon(this double utmNorthing, double utmEasting, string utmZoneNs, ref double latitude, ref double longitude)
            => CoordsConvert.IUTM2LatLon(utmNorthing, utmEasting, utmZoneNs, ref latitude, ref longitude);
    }
}
