/*
 * Picks automatic or manual best fit for each of X and Y.
 */
namespace CommonLib.HelperCode
{
    public enum BestFitMethods
    {
        AutoXAutoY,
        AutoXManualY,
        ManualXAutoY,
        ManualXManualY
    }
}
