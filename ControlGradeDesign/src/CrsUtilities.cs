using System;
using DotSpatial.Projections;

namespace ControlGradeDesign
{
    /// <summary>
    /// Coordinate reference system helpers.
    /// </summary>
    public static class CrsUtilities
    {
        /// <summary>
        /// False, with a null projection, when the proj4 string cannot be read.
        /// </summary>
        public static bool TryParseProj4String(string proj4String, out ProjectionInfo projectionInfo)
        {
            try
            {
                projectionInfo = ProjectionInfo.FromProj4String(proj4String);
                return projectionInfo != null;
            }
            catch (Exception ex) when (ex is NotSupportedException || ex is ArgumentException || ex is FormatException)
            {
                projectionInfo = null;
                return false;
            }
        }
    }
}
