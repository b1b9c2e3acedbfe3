/*
 * Common interface for algorithms that turn an elevation grid into numbered watershed zones.
 */
namespace ControlWatersheds
{
    public interface IWatershedSegmentation
    {
        double[,] GetWatersheds(double[,] grid, double nullValue, int startZone = 0);
    }
}
