/*
 * Rates whose values are the numbers shown, so Slow is largest and Fast smallest, each with
 * Description display text.
 */
using System.ComponentModel;

namespace CommonLib.HelperCode
{
    public enum UpdateRate
    {
        [Description("Slow")]
        Slow = 1000,
        [Description("Medium")]
        Medium = 500,
        [Description("Fast")]
        Fast = 200
    }
}
