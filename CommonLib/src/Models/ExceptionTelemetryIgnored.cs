using System;

namespace CommonLib.Models
{
    /// <summary>
    /// An error that is shown to the user but is not reported: Telemetry.TrackException skips
    /// exceptions of this type and of types built on it.
    /// </summary>
    public class ExceptionTelemetryIgnored : Exception
    {
        public ExceptionTelemetryIgnored() : base() { }
        public ExceptionTelemetryIgnored(string message) : base(message) { }
        public ExceptionTelemetryIgnored(string message, Exception innerException) : base(message, innerException) { }
    }
}
