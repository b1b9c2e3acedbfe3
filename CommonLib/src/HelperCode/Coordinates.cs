using System;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// An angle in decimal degrees; converts both ways to and from double.
    /// </summary>
    public struct DecimalDegrees
    {
        public double Value;

        public DecimalDegrees(double value)
        {
            Value = value;
        }

        public static implicit operator double(DecimalDegrees degrees) => degrees.Value;

        public static implicit operator DecimalDegrees(double value) => new DecimalDegrees(value);

        public override string ToString() => Value.ToString();
    }

    /// <summary>
    /// The sign goes on the first non-zero part.
    /// </summary>
    public struct DegreesMinutesSeconds
    {
        public int Degrees;
        public int Minutes;
        public double Seconds;
    }

    /// <summary>
    /// The sign goes on the first non-zero part; Minutes keep their fraction.
    /// </summary>
    public struct DegreesMinutes
    {
        public int Degrees;
        public double Minutes;
    }

    /// <summary>
    /// Degrees, minutes and seconds packed into one number as DDD.MMSS (Topcon style), e.g.
    /// 12.3045 is 12° 30′ 45″. The sign goes on the first non-zero part.
    /// </summary>
    public struct TopconDegreesMinutesSeconds
    {
        public int Degrees;
        public int Minutes;
        public double Seconds;

        public static explicit operator double(TopconDegreesMinutesSeconds dms)
        {
            var sign = dms.Degrees < 0 || (dms.Degrees == 0 && dms.Minutes < 0) ? -1 : 1;
            return sign * (Math.Abs(dms.Degrees) + Math.Abs(dms.Minutes) / 100.0 + dms.Seconds / 10000.0);
        }

        /// <summary>
        /// Unpacks DDD.MMSS; rounding to 8 places keeps .30 from reading as 29 minutes.
        /// </summary>
        public static explicit operator TopconDegreesMinutesSeconds(double packed)
        {
            var sign = Math.Sign(packed);
            var abs = Math.Abs(packed);
            var degrees = Math.Floor(abs);
            var minutes = Math.Floor(Math.Round(abs - degrees, 8, MidpointRounding.AwayFromZero) * 100);
            var seconds = ((abs - degrees) - minutes / 100) * 100 * 100;
            return new TopconDegreesMinutesSeconds
            {
                Degrees = sign * (int)degrees,
                Minutes = degrees == 0 ? sign * (int)minutes : (int)minutes,
                Seconds = degrees == 0 && minutes == 0 ? sign * seconds : seconds
            };
        }
    }

    /// <summary>
    /// EPSG spatial reference ids. WGS 84 / UTM zones are 32600 + zone (north) and 32700 + zone
    /// (south); other ids are cast from their numbers.
    /// </summary>
    public enum SRIDCode : int
    {
        Undefined = 0
    }
}
