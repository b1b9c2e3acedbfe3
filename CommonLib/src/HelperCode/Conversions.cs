/*
 * Declares enumerations that hold no logic of their own. Their numeric values matter because
 * several set explicit values or a byte base. Description attributes supply display text that can
 * differ from the member name.
 */
using CommonLib.HelperCode;
using System.Web;

namespace CommonLib.HelperCode
{
    public enum SimplificationMethods
    {
        None,
        Colinear,
        DouglasPeucker
    }
    /// <summary>
    /// Byte-based with implicit values: Percentage is 0 and Ratio is 1.
    /// </summary>
    public enum SlopeDisplayTypes : byte
    {
        Percentage,
        Ratio
    }
    /// <summary>
    /// Values step by 10 from 0 to 30, so casting a member to int gives these numbers rather than
    /// its position.
    /// </summary>
    public enum SmoothingIntensity
    {
        [System.ComponentModel.Description("None")]
        None = 0,
        [System.ComponentModel.Description("Low")]
        Low = 10,
        [System.ComponentModel.Description("Medium")]
        Medium = 20,
        [System.ComponentModel.Description("High")]
        High = 30,
    }
    /// <summary>
    /// No member is 0, so default(SolidVolumeTypes) matches none of the named units.
    /// </summary>
    public enum SolidVolumeTypes : byte
    {
        CubicMeters = 1,
        CubicYards = 100,
        CubicFeet = 110
    }
    /// <summary>
    /// Character casts give the character's code, for example (byte)'c' is 99. Display texts repeat
    /// across members, so a description alone does not pick out one value.
    /// </summary>
    public enum SolroraSoftwareNames : byte
    {
        [System.ComponentModel.Description("Other")]
        Other = 0,

        [System.ComponentModel.Description("SOLRORA Vellezo")]
        SOLRORAVellezo1 = 255,

        [System.ComponentModel.Description("SOLRORA Vellezo")]
        SOLRORAVellezo2 = (byte)'c',    //c

        [System.ComponentModel.Description("SOLRORA Ditch")]
        SOLRORADitch2 = (byte)'t',    //t

        [System.ComponentModel.Description("SOLRORA Plane")]
        SOLRORAPlane2 = (byte)'p',    // p

        [System.ComponentModel.Description("SOLRORA Survey")]
        SOLRORASurvey2 = (byte)'s',   // s

        [System.ComponentModel.Description("SOLRORA Apply")]
        SOLRORAApply2 = (byte)'a',    // a

        [System.ComponentModel.Description("SOLRORA Classic")]
        SOLRORAClassic2 = (byte)'l',  // l

        [System.ComponentModel.Description("SOLRORA Levee")]
        SOLRORALevee2 = (byte)'v',    //v

        [System.ComponentModel.Description("SOLRORA Design")]
        SOLRORADesign0 = 253,   // 0xfd

        [System.ComponentModel.Description("SOLRORA Design")]
        SOLRORADesign1 = (byte)'d',   //d

        [System.ComponentModel.Description("SOLRORA Design")]
        SOLRORADesign2 = (byte)'e',   //e

        /// <summary>
        /// iDitch
        /// </summary>
        [System.ComponentModel.Description("SOLRORA iDitch")]
        iDitch = (byte)'i'  //i
    }
}
