/*
 * Names the prompts and messages exchanged with the user during multiplane handling.
 */
namespace TrimbleDotGpsLib.HelperCode
{
    public enum MultiplaneInteraction
    {
        IsInMetersQuery,
        IsBenchElevationQuery,
        NoMasterBenchMessage,
        MasterBenchValueQuery
    }
}
