/*
 * Names the two drain design methods: linear fit and best fit.
 */
namespace JdEicHelpers
{
    public enum DrainDesignType
    {
        LinearFit,
        BestFit
    }
}
