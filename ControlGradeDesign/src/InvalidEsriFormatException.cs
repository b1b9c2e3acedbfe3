using System;

namespace ControlGradeDesign
{
    /// <summary>
    /// Thrown when an ESRI file (shapefile or ASCII grid) does not follow the format; imports
    /// report it as an expected failure.
    /// </summary>
    public class InvalidEsriFormatException : FormatException
    {
        public InvalidEsriFormatException(string message) : base(message)
        {
        }

        public InvalidEsriFormatException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
