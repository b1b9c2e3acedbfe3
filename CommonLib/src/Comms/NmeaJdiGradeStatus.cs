/*
 * Parses a status sentence into an iGradeStatus stamped with the local time. A field count other
 * than 12, or an unparsable status, is logged to telemetry and returns null rather than throwing.
 */
using CommonLib.Comms;
using System;

namespace CommonLib.Comms
{
    public class NmeaJdiGradeStatus
    {
        public DateTime LocalTimeOfReading { get; set; }
        public iGradeStatus Status { get; set; }

        public static NmeaJdiGradeStatus FromString(string sNMEAString)
        {
            var split = sNMEAString.Split(',');

            if (split.Length != 12)
            {
                Telemetry.Info("Invalid iGrade status received", "iGradeStatus", sNMEAString);
                return null;
            }

            // Enum.TryParse accepts either a member name or a numeric string in the third field.
            if (!Enum.TryParse<iGradeStatus>(split[2], out iGradeStatus status))
            {
                Telemetry.Info("Invalid iGrade status received", "iGradeStatus", sNMEAString);
                return null;
            }

            return new NmeaJdiGradeStatus
            {
                LocalTimeOfReading = DateTime.Now,
                Status = status
            };
        }
    }
}
