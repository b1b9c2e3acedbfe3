using System;
using System.Globalization;

namespace CommonLib.Comms;

public class NmeaDualAccelerometerReading
{
    public DateTime ComputerTime { get; set; }

    /// <summary>Master tilt offset (offset of Y axes in degrees, used for pitch).</summary>
    public float MasterTilt { get; set; }

    /// <summary>Remote tilt offset (offset of Y axes in degrees, used for pitch).</summary>
    public float RemoteTilt { get; set; }

    public override string ToString()
    {
        return ComputerTime + "," +
               MasterTilt.ToString(CultureInfo.InvariantCulture) + "," +
               RemoteTilt.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Expects "$TAG,master,remote*checksum", with tilts in degrees. A blank tilt field gives 0 and
    /// a missing field throws IndexOutOfRangeException.
    /// </summary>
    internal static NmeaDualAccelerometerReading FromString(string sNMEAString)
    {
        string[] sNmeaArr = sNMEAString.Split(new[] { ',', '*' });
        return new NmeaDualAccelerometerReading
        {
            ComputerTime = DateTime.Now,
            MasterTilt = string.IsNullOrWhiteSpace(sNmeaArr[1])
                ? 0f
                : float.Parse(sNmeaArr[1], CultureInfo.InvariantCulture),
            RemoteTilt = string.IsNullOrWhiteSpace(sNmeaArr[2])
                ? 0f
                : float.Parse(sNmeaArr[2], CultureInfo.InvariantCulture)
        };
    }
}
