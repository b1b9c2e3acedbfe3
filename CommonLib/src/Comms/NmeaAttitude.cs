/*
 * Parses and formats the attitude sentence. FromString takes the implement number from a digit 1–3
 * directly after "ATTITUDE", and 0 when there is none. It requires exactly eight comma-separated
 * fields and reads roll, pitch and yaw with invariant culture. Anything that does not match
 * throws.
 */
using CommonLib.Comms;
using CommonLib.Comms.GPSModels;
using System;
using System.Globalization;

namespace CommonLib.Comms
{
    public class NmeaAttitude : IHasImplementIndex
    {
        public DateTime LocalTimeOfReading { get; set; } = DateTime.Now;
        public double Roll { get; set; }
        public double Pitch { get; set; }
        public double Yaw { get; set; }
        public Implement ImplementIndex { get; set; }

        public override string ToString()
        {
            return string.Format("$JD,ATTITUDE,{0},R,{1},P,{2},YR", Roll, Pitch, Yaw);
        }

        public static NmeaAttitude FromString(string nmeaString)
        {
            int implement = 0;

            // For example, "$JD,ATTITUDE2," gives 2; a sentence with no digit keeps 0.
            for (int u = 1; u <= 3; u++)
            {
                if (nmeaString.StartsWith("$JD,ATTITUDE" + u + ","))
                {
                    implement = u;
                    break;
                }
            }

            var words = nmeaString.Split(',');
            if (words.Length != 8)
            {
                throw new Exception("Error parsing Attitude string (incorrect number of fields): '" + nmeaString + "'");
            }

            // Fields follow ToString's layout: [2] roll, [3] R, [4] pitch, [5] P, [6] yaw, [7] YR.
            return new NmeaAttitude
            {
                Roll = double.Parse(words[2], CultureInfo.InvariantCulture),
                Pitch = double.Parse(words[4], CultureInfo.InvariantCulture),
                Yaw = double.Parse(words[6], CultureInfo.InvariantCulture),
                ImplementIndex = (Implement)implement,
            };
        }
    }
}
