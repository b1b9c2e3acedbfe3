/*
 * Lists the supported system types, each tagged with a Description string and read through
 * EnumDescriptionTypeConverter; GS3_2630's description also covers Gen4.
 */
using CommonLib.HelperCode;
using System.ComponentModel;

namespace JdEicHelpers
{
    [TypeConverter(typeof(EnumDescriptionTypeConverter))]
    public enum SystemType
    {
        [Description("GS2_1800")]
        GS2_1800,
        [Description("GS2_2600")]
        GS2_2600,
        [Description("GS3_2630 or Gen4")]
        GS3_2630
    }
}
