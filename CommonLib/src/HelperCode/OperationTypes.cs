/*
 * Operation kinds: trenching, mulching, and grading roads or RoWs.
 */
namespace CommonLib.HelperCode
{
    public enum OperationTypes
    {
        Trenching,
        Mulching,
        GradingRoads,
        GradingRoWs,
    }
}
