/*
 * Options for importing point data from delimited text: coordinate system, hemisphere marking, UTM
 * zone source, field delimiter and decimal separator.
 */
using CommonWindows.HelperCode;
using CommonLib.HelperCode;
using DotSpatial.Projections;
using System.Windows.Controls;
using ElevationCsvLib.Properties;
namespace ElevationCsvLib
{
    #region Enums

    public enum ImportCoordinateType
    {
        WGS84,
        UTM,
        Other
    }

    public enum ImportHemisphereIndicator
    {
        Sign,
        PrependedENWS,
        AppendedENWS,
        FromColumn
    }

    public enum ImportUtmZoneChoice
    {
        Manual,
        FromColumn
    }

    /// <summary>
    /// The import window maps these to tab, ';', ',' and space, and back again.
    /// </summary>
    public enum ImportFileDelimiters
    {
        Tab,
        Semicolon,
        Comma,
        Space
    }


    public enum ImportDecimalSeparators
    {
        Period,
        Comma
    }

    #endregion

}
