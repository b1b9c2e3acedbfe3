/*
 * Records one haul of dirt volume between two UTM points. Haul's estimators create these, and
 * AggregateTrips bins them by Length.
 */
using System.Windows;

namespace SurfaceLib
{
  public class HaulTrip
  {
    public readonly Point UtmFrom;
    public readonly Point UtmTo;
    public readonly double Volume;

    public HaulTrip(Point utmFrom, Point utmTo, double dirtVolume)
    {
      UtmFrom = utmFrom;
      UtmTo = utmTo;
      Volume = dirtVolume;
    }

    public double Length { get { return (UtmTo - UtmFrom).Length; } }
  }
}
