/*
 * Builds one version record from the text lines a device sends back, mapping several older and
 * newer label styles onto serial, software version, hardware version and hours. Lines are handled
 * in order, so a later line with the same kind of label overwrites an earlier one. Lines starting
 * "OTP" are skipped, and any other unknown line throws FormatException.
 */
using System;
using System.Globalization;

namespace CommonLib.Comms;

/// <summary>
/// NMEA JD version commands
/// </summary>
public class NmeaJdVersion
{
    public string Serial { get; private set; }
    public string SoftwareVersion { get; private set; }
    public string HardwareVersion { get; private set; }
    public double TotalHours { get; private set; }

    public static NmeaJdVersion FromString(params string[] lines)
    {
        var result = new NmeaJdVersion();
        foreach (var line in lines)
        {
            if (line.StartsWith("SWersion = "))
            {
                // Replace removes the label wherever it occurs, not only at the start, and the
                // rest of the line becomes the value.
                result.SoftwareVersion = line.Replace("SWersion = ", "");
            }
            else if (line.StartsWith("SW Ver = ")) // Old DS4
            {
                result.SoftwareVersion = line.Replace("SW Ver = ", "");
            }
            else if (line.StartsWith("SN = "))
            {
                result.Serial = line.Replace("SN = ", "");
            }
            else if (line.StartsWith("Application SW Ver: ")) // New
            {
                result.SoftwareVersion = line.Replace("Application SW Ver: ", "");
            }
            else if (line.StartsWith("Serial Number: "))
            {
                result.Serial = line.Replace("Serial Number: ", "");
            }
            else if (line.StartsWith("HW VER = "))
            {
                result.HardwareVersion = line.Replace("HW VER = ", "");
            }
            else if (line.StartsWith("Boot Block SW Ver: "))
            {
                result.HardwareVersion = line.Replace("Boot Block SW Ver: ", "");
            }
            else if (line.StartsWith("Hours = "))
            {
                // A value that fails to parse leaves TotalHours at 0 instead of throwing.
                double.TryParse(line.Replace("Hours = ", ""), NumberStyles.Any,
                    CultureInfo.InvariantCulture, out var value);
                result.TotalHours = value;
            }
            else if (!line.StartsWith("OTP"))
                throw new FormatException("Unknown version string (" + line + ")");
        }

        return result;
    }

    /// <summary>
    /// These prefixes are broader than the ones FromString accepts, so a line such as "HW REV = 2"
    /// passes here yet makes FromString throw.
    /// </summary>
    public static bool IsVersionString(string line)
    {
        return line.StartsWith("SW") ||
               line.StartsWith("SN") ||
               line.StartsWith("HW") ||
               line.StartsWith("Hours") ||
               line.StartsWith("OTP SN") ||
               line.StartsWith("Application SW Ver") ||
               line.StartsWith("Serial Number:") ||
               line.StartsWith("Boot Block SW Ver: ");
    }
}
