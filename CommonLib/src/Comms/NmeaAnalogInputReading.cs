/*
 * Carries one analog input sample from a comma-separated sentence: a device tick count and a float
 * value, stamped with local time when parsed.
 */
using System;
using System.Globalization;

namespace CommonLib.Comms;

public class NmeaAnalogInputReading
{
    public DateTime ComputerTime { get; set; }

    public long Ticks { get; set; }

    public float AnalogInput { get; set; }

    public override string ToString()
    {
        return ComputerTime + "," +
               Ticks.ToString(CultureInfo.InvariantCulture) + "," +
               AnalogInput.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Splits on ',' and '*', so "$X,1500,2.5*7F" gives ticks 1500 and value 2.5; blank fields
    /// become 0, and fewer than three fields throw.
    /// </summary>
    public static NmeaAnalogInputReading FromString(string sNMEAString)
    {
        string[] sNmeaArr = sNMEAString.Split(new[] { ',', '*' });
        return new NmeaAnalogInputReading
        {
            ComputerTime = DateTime.Now,
            Ticks = string.IsNullOrWhiteSpace(sNmeaArr[1])
                ? 0
                : long.Parse(sNmeaArr[1], CultureInfo.InvariantCulture), // Raw time data is sent out in milliseconds (10^-3)
            AnalogInput = string.IsNullOrWhiteSpace(sNmeaArr[2])
                ? 0
                : float.Parse(sNmeaArr[2], CultureInfo.InvariantCulture)
        };
    }
}
