/*
 * Holds one haul-distance bin made by Haul.AggregateTrips from a volume total and a
 * volume-weighted distance total.
 */
namespace SurfaceLib
{
  public class DistanceBin
  {
    public readonly double TotalVolume;
    public readonly double DistanceLow;
    public readonly double DistanceAverage;
    public readonly double DistanceHigh;

    public DistanceBin (double distanceLow, double distanceHigh, double totalVolume, double totalVolumeDistance)
    {
      // With no volume in the bin, the average falls back to the midpoint: a low of 10 and a high
      // of 20 give 15.
      if (totalVolume > 0)
      {
        DistanceAverage = totalVolumeDistance / totalVolume;
      }
      else
      {
        DistanceAverage = 0.5 * (distanceLow + distanceHigh);
      }

      TotalVolume = totalVolume;
      DistanceLow = distanceLow;
      DistanceHigh = distanceHigh;
    }

    public double DistanceSpan { get { return DistanceHigh - DistanceLow; } }
  }
}
