/*
 * Ways to apply colors to values: linear min-max, standard deviations, percentiles, logarithms or
 * square root.
 */
namespace CommonLib.HelperCode
{
    public enum ColorApplicationMethods
    {
        MinMaxLinear,
        TwoStandarDeviations,
        ThreeStandarDeviations,
        FirstPercentile,
        FifthPercentile,
        TenthPercentile,
        LogBase10,
        LogNatural,
        SquareRoot
    }
}
