/*
 * Carries one distance sample in millimetres, parsed from a comma-separated sentence and stamped
 * with local time.
 */
using System;
using System.Globalization;

namespace CommonLib.Comms;

public class NmeaDistanceSensorInputReading
{
    public DateTime ComputerTime { get; set; }

    /// <summary>Distance (mm).</summary>
    public float Distance { get; set; }

    public override string ToString()
    {
        return ComputerTime + "," +
               Distance.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Field 1 after splitting on ',' and '*' is the distance: "$X,812.5*3C" gives 812.5. A blank
    /// field gives 0, and a missing one throws.
    /// </summary>
    internal static NmeaDistanceSensorInputReading FromString(string sNMEAString)
    {
        string[] sNmeaArr = sNMEAString.Split(new[] { ',', '*' });
        return new NmeaDistanceSensorInputReading
        {
            ComputerTime = DateTime.Now,
            Distance = string.IsNullOrWhiteSpace(sNmeaArr[1])
                ? 0f
                : float.Parse(sNmeaArr[1], CultureInfo.InvariantCulture)
        };
    }
}
