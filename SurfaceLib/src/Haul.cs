using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;
using MapLib;
using TwoDTree.Double;

namespace SurfaceLib
{
  /// <summary>
  /// Two estimators that pair cut and fill cells of a height-difference grid into hauls, plus
  /// helpers that summarise the resulting trips.
  /// </summary>
  public static class Haul
  {
    //  Line Of Site Algorithm
    public static List<HaulTrip> EstimateSPHauls(RasterStoreFast differences, Point? utmExcessLocation, double compactionRatio)
    {
      /*
        1)  Pick all X,Y pixels with cut values
        2)  Pick one at random, lets say C1
        3)  For Adjacent directions
            3.a) Parameterize the line of site equation
            3.b) Check for Fill pixels with lower cut priority higher than C1
            

      */
      List<HaulTrip> haulTrips = new List<HaulTrip>();

      // A null store or grid yields an empty list rather than an exception.
      if (differences == null || differences.Grid == null)
      {
        return haulTrips;
      }

      double sitePixelArea = differences.CellArea; // metersxmeters used to convert surface height delta to cutVolume
      double cellWidth = differences.CellWidth; // metersxmeters used to convert surface height delta to cutVolume

      // Starting search radius is one cell diagonal, e.g. 2 m cells give about 2.83 m, so the
      // first pass reaches only the eight neighbours.
      double diagonalElevation = Math.Sqrt(cellWidth * cellWidth * 2); // from corner-to-corner

      //  Excess Location at utm Excess Location reported by the Operator
      Rect enclosingUTM = utmExcessLocation.HasValue ?
                        GeoRectangle.Union(differences.Envelope, new Rect(utmExcessLocation.Value, utmExcessLocation.Value))
                      : differences.Envelope;

      // The radius stops growing once it exceeds this diagonal of the envelope, widened to include
      // the excess point when one is given.
      double maxHaulLength = Math.Sqrt(enclosingUTM.Height * enclosingUTM.Height + enclosingUTM.Width * enclosingUTM.Width);

      double[,] grid = differences.Grid;


      double totalFillVol = 0;
      double totalCutVol = 0;
      double nullValue = differences.NullValue;


      List<XYZPoint> fillPixels = GetListOfFillPixels(grid, nullValue);

      HashSet<XYZPoint> cutPixels = new HashSet<XYZPoint>(GetListOfCutPixels(grid, nullValue));

      foreach (XYZPoint xyp in fillPixels)
      {
        totalFillVol += xyp.Z * sitePixelArea;
      }

      foreach (XYZPoint xyp in cutPixels)
      {
        totalCutVol += xyp.Z * sitePixelArea;
      }

      // Cut cells hold negative Z, so the ratio is taken as an absolute value; a grid with no fill
      // divides by zero here.
      double actualCompactionRatio = Math.Abs(totalCutVol / totalFillVol);


      // Without an excess location the site must balance by itself, so the measured ratio replaces
      // the requested one and no excess cell is added.
      if (utmExcessLocation == null)
        compactionRatio = actualCompactionRatio;


      double excessMoveVol;
      //  Excess must be moved to an outer (presumably side) fillpixel
      if (actualCompactionRatio == compactionRatio)
      {
        excessMoveVol = 0;
      }
      else if (actualCompactionRatio < compactionRatio)
      {
        //  In this case, presumably the ExcessLocation is within the foot print. We need to move compacted excess to the fillList.
        excessMoveVol = -1 * compactionRatio * totalFillVol - totalCutVol;
      }
      else
      {
        //  In this case, presumably the ExcessLocation is outside the foot print. We need to move in-situ excess to the fillList.
        excessMoveVol = -1 * totalCutVol / compactionRatio - totalFillVol;
      }


      // Both branches dereference utmExcessLocation, so they depend on a nonzero excess only
      // arising when a location was supplied.
      if (excessMoveVol < 0)
      {
        Point<int> excessPixPosition = RasterMorphs.UTM2GridPoint(differences, utmExcessLocation.Value);
        // The excess enters as an extra cell at the excess point, with its volume converted back
        // to a height so it matches the other pixels.
        cutPixels.Add(new XYZPoint(excessPixPosition.X, excessPixPosition.Y, excessMoveVol / sitePixelArea));
      }
      else if (excessMoveVol > 0)
      {
        Point<int> excessPixPosition = RasterMorphs.UTM2GridPoint(differences, utmExcessLocation.Value);
        fillPixels.Add(new XYZPoint(excessPixPosition.X, excessPixPosition.Y, excessMoveVol / sitePixelArea));
      }

      foreach (XYZPoint xyp in fillPixels)
      {
        // Fill heights are scaled by the ratio before matching, so a fill cell's Z is then the
        // amount of cut it can absorb.
        xyp.Z = xyp.Z * compactionRatio;
      }

      TwoDTree<XYZPoint> twoDTree = new TwoDTree<XYZPoint>();

      foreach (XYZPoint xyb in cutPixels)
      {
        twoDTree.Insert(xyb.X, xyb.Y, xyb);
      }

      List<XYZPoint> cloneOfFillList = new List<XYZPoint>(fillPixels);

      // Shuffling the fill order avoids always serving the grid's first rows before the rest.
      cloneOfFillList.Shuffle();

      while (cloneOfFillList.Count > 0 && cutPixels.Count > 0)
      {
        int takeCount = 0;
        int initialFillCount = cloneOfFillList.Count;
        bool doubleDistance = true;
        // Each pass visits every remaining fill cell once, consuming cut found within the current
        // radius, nearest first.
        for (int col = 0; col < initialFillCount; col++)
        {
          List<KeyValuePair<double, TwoDTree<XYZPoint>.D2Node>> neighbors = twoDTree.RadialSearchSortedNodes(cloneOfFillList[col].X, cloneOfFillList[col].Y, diagonalElevation);

          if (neighbors.Count > 0)
          {
            for (int cutIndex = 0; cutIndex < neighbors.Count; cutIndex++)
            {
              double neighborZ = neighbors[cutIndex].Value.Value.Z;

              if (neighborZ < 0)
              {
                // Fill larger than this cut: the whole cut is taken, and the scan continues to the
                // next nearer cut.
                if (cloneOfFillList[col].Z + neighborZ > 0)
                {
                  cloneOfFillList[col].Z = cloneOfFillList[col].Z + neighborZ;

                  haulTrips.Add(
                    new HaulTrip(
                      RasterMorphs.GridPoint2UTM(differences, (int)cloneOfFillList[col].X, (int)cloneOfFillList[col].Y),
                      RasterMorphs.GridPoint2UTM(differences, (int)neighbors[cutIndex].Value.Value.X, (int)neighbors[cutIndex].Value.Value.Y), -1 * neighborZ * sitePixelArea)
                    );

                  // Emptied cut cells stay in the tree until the next rebuild; their zero Z is
                  // what skips them meanwhile.
                  neighbors[cutIndex].Value.Value.Z = 0;

                  takeCount++;
                }
                else
                {
                  if (cloneOfFillList[col].Z + neighborZ == 0)
                  {
                    haulTrips.Add(
                      new HaulTrip(
                        RasterMorphs.GridPoint2UTM(differences, (int)cloneOfFillList[col].X, (int)cloneOfFillList[col].Y),
                        RasterMorphs.GridPoint2UTM(differences, (int)neighbors[cutIndex].Value.Value.X,(int)neighbors[cutIndex].Value.Value.Y), -1 * neighborZ * sitePixelArea)
                      );

                    cloneOfFillList[col].Z = 0;
                    neighbors[cutIndex].Value.Value.Z = 0;

                    takeCount++;
                    break;
                  }
                  else
                  {
                    // Fill smaller than this cut: the fill is spent and the cut keeps the
                    // remainder, which is less negative now.
                    haulTrips.Add(
                      new HaulTrip(
                        RasterMorphs.GridPoint2UTM(differences, (int)cloneOfFillList[col].X, (int)cloneOfFillList[col].Y),
                        RasterMorphs.GridPoint2UTM(differences, (int)neighbors[cutIndex].Value.Value.X, (int)neighbors[cutIndex].Value.Value.Y), cloneOfFillList[col].Z * sitePixelArea)
                      );

                    neighbors[cutIndex].Value.Value.Z += cloneOfFillList[col].Z;
                    cloneOfFillList[col].Z = 0;

                    break;
                  }
                }
              }
            }
          }

          // After many takes in one pass the pass ends early and the radius is kept, so later fill
          // cells get another try at the same short distance.
          if (takeCount > 5000 && (double)takeCount / cutPixels.Count > 0.2)
          {
            doubleDistance = false;
            break;
          }
        }


        cloneOfFillList = cloneOfFillList.Where(p => (p.Z != 0)).ToList();



        // The tree is rebuilt only after enough removals, e.g. more than 250 or more than 1% of
        // cut cells, to limit rebuild cost.
        if (takeCount > 250 || takeCount > cutPixels.Count / 100.0)
        {
          HashSet<XYZPoint> newCutPixels = new HashSet<XYZPoint>();
          foreach (XYZPoint cut in cutPixels)
          {
            if (cut.Z != 0)
            {
              newCutPixels.Add(cut);
            }
          }

          cutPixels = newCutPixels;

          twoDTree = new TwoDTree<XYZPoint>();

          foreach (XYZPoint xyb in cutPixels)
          {
            twoDTree.Insert(xyb.X, xyb.Y, xyb);
          }
        }

        // Multiplying by about the square root of two doubles the searched area each pass.
        if (diagonalElevation < maxHaulLength && doubleDistance)
          diagonalElevation = diagonalElevation * 1.414;
      }

      return haulTrips;
    }

    // Recursive Downhill algorithm
    public static List<HaulTrip> EstimateJJHauls(RasterStoreFast differences, Point? utmExcessLocation, double compactionRatio, out double totalCutCubicMeters, bool extendedNeighbors = false)
    {
      // hauling a proportion of dirt every step recursively down the hill
      List <HaulTrip> results = new List<HaulTrip>();  // the return value, containing list of all the hauls.
      // Set before any return so the out parameter is always assigned, staying 0 on null input.
      totalCutCubicMeters = 0;   // total cut volume, filled on return.

      if (differences == null)
        return results;


      bool hasCut, hasFill;  // set to true during a level of recursion (which one doesn't matter)
      // has both, the loop cuts and fill levels together and recurses until 1 (or both) hasCut or hasFill are false

      {
        int nx = differences.ColumnCount;
        int ny = differences.RowCount;
        double nullValue = differences.NullValue;
        double[,] grid = differences.Grid;

        double px = differences.CellWidth;  // tabs stops on a typewriter in meters
        double py = differences.CellHeight;  // line spacing on a typewriter in meters

        double pixArea = px * py;  // used to integrate (mxm * m = m^3)

        double totalCutVol = 0;
        double totalFillVol = 0;

        // now the J2 method checks all directions to remove directional bias
        // lots of repititive code, but have to preserve bias to hit the x and y from their true directions
        void forAdj(int x, int y, Action<int, int> action)
        {
          if (!extendedNeighbors)
          {
            if (x > 0)
              action(x - 1, y);
            if (y < ny - 1)
              action(x, y + 1);
            if (x < nx - 1)
              action(x + 1, y);
            if (y > 0)
              action(x, y - 1);
            if (x > 0)
            {
              if (y > 0)
                action(x - 1, y - 1);
              if (y < ny - 1)
                action(x - 1, y + 1);
            }
            if (x < nx - 1)
            {
              if (y < ny - 1)
                action(x + 1, y + 1);
              if (y > 0)
                action(x + 1, y - 1);
            }
          }
          else
          {
            void adj(int xx, int yy)
            {
              if (xx >= 0 && xx < nx && yy >= 0 && yy < ny)
                action(xx, yy);
            }

            adj(x - 1, y);
            adj(x + 1, y);
            adj(x, y - 1);
            adj(x, y + 1);
            adj(x + 1, y + 1);
            adj(x + 1, y - 1);
            adj(x - 1, y + 1);
            adj(x - 1, y - 1);
            adj(x + 2, y);
            adj(x + 2, y - 1);
            adj(x + 2, y + 1);
            adj(x, y - 2);
            adj(x - 1, y - 2);
            adj(x + 1, y - 2);
            adj(x - 2, y);
            adj(x - 2, y - 1);
            adj(x - 2, y + 1);
            adj(x, y + 2);
            adj(x - 1, y + 2);
            adj(x + 1, y + 2);
          }
        }

        // starting point for calculation of utm coordinates in plane.
        // orientation is X right across denver (east en frane), and UtmY different sign with the elevation map (south in france)
        double x0 = differences.Envelope.X + 0.5 * px;  
        // Row 0 is the top of the envelope, so UTM Y decreases as the row index grows.
        double y0 = differences.Envelope.Y + differences.Envelope.Height - 0.5 * py;

        // stores these coordinates in a plane (set to 0), as well as the volume of each pixel (dH * px * py), setting to 0 if it's nan
        (Point Position, double Volume)[,] working = new (Point Position, double Volume)[nx, ny];
        // Null cells become zero volume so they neither give nor take dirt.
        forCells(nx, ny, (x, y) =>
        {
          double fillObs = grid[x, y];
          if (fillObs == nullValue)
            fillObs = 0;
          else if (fillObs > 0)
            totalFillVol += fillObs * pixArea;
          else if (fillObs < 0)
            totalCutVol += -fillObs * pixArea;

          working[x, y] = (new Point(x0 + x * px, y0 - py * y), fillObs * pixArea);
        });

        // ok, now243 l,queue's start hauling dirt...
        //  excesss vol tracks how much the dirt has grown from compaction, but if it's negative it tracks
        // how much the hole has grown from dirt being moved. It should balance out.

        double excessVol = totalCutVol - totalFillVol * compactionRatio;
        // Positive excess is surplus cut, turned into the fill-side amount by dividing by the
        // ratio.
        if (excessVol > 0)
          excessVol /= compactionRatio;

        totalCutCubicMeters = totalCutVol;  // will be the return value of this method.
        hasCut = totalCutVol > 0;
        hasFill = totalFillVol > 0;
        int nx1, ny1;
        // Each round balances within neighbourhoods, then merges 2x2 blocks and repeats until one
        // side has nothing left.
        while (hasCut && hasFill)
        {
          // set to false each recursion, will bet set to true if there's anything left over to do.
          hasCut = hasFill = false;

          // move dirt downhill or from fill to cut, within each pixel at first.
          forCells(nx, ny, (x, y) =>
          {
            (Point Position, double Volume) = working[x, y];  // C# method that picks apart a tuple

            if (Volume > 0)
            {
              // moving excess
              if (utmExcessLocation.HasValue)
              {
                Point excessLoc = utmExcessLocation.Value;
                if (excessVol < 0)
                {
                  // if the excess location is within two pixel diameters of this mound (besides, must make it hard to haul an entire hill to the excess location and then back, wihtout filling first)
                  if ((Position - excessLoc).LengthSquared < 2 * px * py)
                  {
                    // if there's a hole we need to move it, and it'll provide the dirt instead of excess.
                    double holeSize = excessVol;
                    Point excessPoint = excessLoc;
                    // is the hole bigger than the mound, or the mound compressed?
                    if (Volume * compactionRatio >= -holeSize)
                    {
                      // all the compressed hill went to fill the hole, but there might be a little hill left over if it's bigger than the hole.
                      double delVolume = -holeSize;
                      results.Add(new HaulTrip(excessPoint, Position, delVolume));
                      // no more excess volume
                      excessVol = 0;
                      // the hill loses volume from the haul
                      working[x, y].Volume -= (delVolume / compactionRatio);
                      Volume -= (delVolume / compactionRatio);
                      // hasCut and hasFill are false already at this point, they'll be set to true in this loop if there's more moving to do
                      // any hill left over will move downhill
                    }
                    else // the compressed hill volume is less than the excess volume, so we empty the hill and add the dirt to the hole
                    {
                      double delVolume = (Volume * compactionRatio);
                      results.Add(new HaulTrip(excessPoint, Position, delVolume));
                      excessVol += delVolume;
                      working[x, y].Volume = 0;
                      Volume = 0;
                    }
                  }
                }
              }
              // might not be an excessLoc, but if there's no hill here there's nothing to do

              // normal processing, move to greater depth neighbors

              forAdj(x, y, (xx, yy) =>
              {
                // Checks the captured local Volume, which is updated alongside the array, so a
                // spent mound stops drawing from further neighbours.
                if (Volume <= 0)  // if we already haven't done anything yet on this iteration to the first pixel in the Volume
                  return;

                (Point nbPosition, double nbVolume) = working[xx, yy];

                if (nbVolume < 0)  // If the neighbor is a hole
                {
                  double delVolume;
                  // if the compressed mound is bigger that the hole, which is the case, the hole gets absorbed entirely and the rest are left
                  if (Volume * compactionRatio >= -nbVolume)
                  {
                    delVolume = -nbVolume; // negative of a negative number is positive
                    results.Add(new HaulTrip(nbPosition, Position, delVolume));
                    working[xx, yy].Volume = 0;
                    working[x, y].Volume -= delVolume / compactionRatio;
                    Volume -= delVolume / compactionRatio; // this is used to control if to 0 or to remainder later on,but more importantly it's checked at the top of this routine
                  }
                  else // the mound is smaller than the hole so we eat the entire hill and fill the same volume of the hole.
                  {
                    // no more Volume in mound
                    delVolume = (Volume * compactionRatio);
                    results.Add(new HaulTrip(nbPosition, Position, delVolume));
                    working[xx, yy].Volume += delVolume;
                    working[x, y].Volume = 0;
                    Volume = 0;
                  }
                }
              });
            }
            else if (Volume < 0)
            { // the processing is exactly the reverse of the above, and I doubt it's possible to share a lot of code for mirror processes.

              if (utmExcessLocation.HasValue)
              {
                Point excessLoc = utmExcessLocation.Value;
                if (excessVol > 0)
                {
                  if ((Position - excessLoc).LengthSquared < 2 * px * py)
                  {
                    double compVol = excessVol;
                    Point excessPoint = excessLoc;
                    if (-Volume > compVol * compactionRatio)
                    {
                      double delVolume = compVol * compactionRatio;
                      results.Add(new HaulTrip(Position, excessPoint, delVolume));
                      excessVol = 0;
                      working[x, y].Volume += delVolume;
                      Volume += delVolume;
                    }
                    else
                    {
                      double delVolume = -Volume;
                      results.Add(new HaulTrip(Position, excessPoint, delVolume));
                      excessVol -= delVolume / compactionRatio;
                      working[x, y].Volume = 0;
                      Volume = 0;
                    }
                  }
                }
              }
              forAdj(x, y, (xx, yy) =>
              {
                if (Volume >= 0)
                  return;

                (Point nbPosition, double nbVolume) = working[xx, yy];

                if (nbVolume > 0)  // If the neighbor is a fill
                {
                  double delVolume;
                  if (-Volume > nbVolume * compactionRatio)
                  {
                    delVolume = nbVolume * compactionRatio;
                    results.Add(new HaulTrip(Position, nbPosition, delVolume));
                    working[xx, yy].Volume = 0;
                    working[x, y].Volume += delVolume;
                    Volume += delVolume; 
                  }
                  else
                  {
                    delVolume = -Volume;
                    results.Add(new HaulTrip(Position, nbPosition, delVolume));
                    working[xx, yy].Volume -= (delVolume / compactionRatio);
                    working[x, y].Volume = 0;
                    Volume = 0;
                  }
                }
              }
              );
            }
          });


          // now grid is half the size on each side.  The volume in each cell is the sum of the four above. (four below, whatever)
          // the position in utm coordinates is also averaged.
          nx1 = (nx + 1) / 2;
          ny1 = (ny + 1) / 2;

          // Cell size doubles with the merge, so the excess-distance test widens each round.
          px *= 2;
          py *= 2;
          forCells(nx1, ny1, (x, y) =>
          {
            double xUtm = 0;
            double yUtm = 0;
            double totalVolume = 0;
            void add(int xx, int yy)
            {
              if (xx < nx && yy < ny)
              {
                double v = working[xx, yy].Volume;
                xUtm += working[xx, yy].Position.X * v;
                yUtm += working[xx, yy].Position.Y * v;

                if (v > 0)
                  hasFill = true;
                if (v < 0)
                  hasCut = true;

                totalVolume += v;
              }
            }

            // 2x2 pixel set is accumulated to the new one-fourth size pixel
            add(2 * x, 2 * y);
            add(2 * x + 1, 2 * y);
            add(2 * x, 2 * y + 1);
            add(2 * x + 1, 2 * y + 1);

            // The new position is a volume-weighted centroid; a block summing to zero keeps its
            // old position to avoid dividing by zero.
            if (totalVolume != 0)
            {
              working[x, y].Position.X = xUtm / totalVolume;
              working[x, y].Position.Y = yUtm / totalVolume;
            }
            working[x, y].Volume = totalVolume;
          });

          nx = nx1;
          ny = ny1;
        }


        // if there's anything left, if there's accumulation at the excess location grid (or it should maybe move), 
        // that's where we'll remove it or where it'll come from.
        if (utmExcessLocation.HasValue)
        {
          Point excessLocation = utmExcessLocation.Value;
          // Whatever is left after merging is sent to, or drawn from, the excess location.
          forCells(nx, ny, (x, y) =>
          {
            double v = working[x, y].Volume;
            if (v > 0)  // fill
            {
              results.Add(new HaulTrip(excessLocation, working[x, y].Position, v * compactionRatio));
            }
            else if (v< 0) // cut
            {
              results.Add(new HaulTrip(working[x, y].Position, excessLocation, -v));
            }
          });
        }
      }

      // sum result and pass the results back  (all the hauls, not the averaged)
      return results;
    }

    private static void forCells(int nx, int ny, Action<int, int> action)
    {
      for (int x = 0; x < nx; x++)
        for (int y = 0; y < ny; y++)
          action(x, y);
    }

    // Returns the average distance all trips were hauled per cubic meter of volume hauled
    public static double AverageDistancePerCubicMeter(IEnumerable<HaulTrip> hauls)
    {
      double averageHaulPerCubicMeter = 0.0;
      double unitKmDistanceHauled = 0.0;

      double volume = 0.0;

      if (hauls != null)
      {
        foreach (HaulTrip ht in hauls)
        {

          // average distance the dirt was hauled
          double hd = (ht.UtmTo - ht.UtmFrom).Length;

          // volume of this trip
          double dv = ht.Volume;

          volume += dv;

          // total unit kilometers: cubic meters times distance hauled in meters
          unitKmDistanceHauled += hd * dv;
        }
      }

      // Guards against a zero or tiny total volume, returning 0 rather than a division blow-up.
      if (volume > 1e-14)
        averageHaulPerCubicMeter = unitKmDistanceHauled / volume;

      return averageHaulPerCubicMeter;
    }

    public static List<DistanceBin> AggregateTrips(IEnumerable<HaulTrip> trips, double binSizeMeters = double.NaN, int maxBinCount = 100, double maxDistance = double.NaN)
    {
      List<DistanceBin> binnedDistances = new List<DistanceBin>();
      if (trips == null)
        return binnedDistances;

      // Upper limit on bin count whatever the caller asks.
      const int HardCodedMaxBinCount = 1000;

      // first pass, calculate the maximum distance
      double maxTripDistance = 0;
      int count = 0;
      foreach (HaulTrip ht in trips)
      {
        count++;
        double distance = ht.Length;
        if (distance > maxTripDistance)
          maxTripDistance = distance;
      }
      if (double.IsNaN(maxDistance))
        maxDistance = maxTripDistance;
      // A request for one bin or fewer falls back to 20.
      if (maxBinCount <= 1)
        maxBinCount = 20;
      maxBinCount = Math.Min(maxBinCount, HardCodedMaxBinCount);

      //  How many number of bins at requested binSize
      int bins = (int)Math.Ceiling(maxDistance / binSizeMeters);

      //  auto-adjust binSize (bins count stays the same) for excessively small bin size requested or calculated
      if (double.IsNaN(binSizeMeters) || binSizeMeters <= .1)
      {
        // With no usable bin size the count follows about twice the cube root of the trip count,
        // e.g. 1000 trips give 20 bins, and the width is rounded up to whole tens of metres.
        bins = (int)Math.Ceiling(2 * Math.Pow(count, 0.33333333));
        binSizeMeters = Math.Ceiling(maxDistance / bins / 10) * 10;
      }
      //  auto-adjust binSize while keeping bin count the same 
      if (bins > maxBinCount)
      {
        bins = maxBinCount;
        binSizeMeters = Math.Ceiling(maxDistance / bins / 10) * 10;
      }

      List<double> lowCutoffs = new List<double>();
      List<double> totalVolume = new List<double>();
      List<double> totalVolumeDistance = new List<double>();

      for (int i = 0; i < bins; i++)
      {
        lowCutoffs.Add(i * binSizeMeters);
        totalVolume.Add(0);
        totalVolumeDistance.Add(0);
      }
      // add one more extra starting point for distance aggregation at distance >= maxDistance
      lowCutoffs.Add(Math.Max(bins * binSizeMeters, maxDistance));

      //  Second pass, aggregate the data into bins
      foreach (HaulTrip ht in trips)
      {
        double length = ht.Length;
        int cnt = (int)(length / binSizeMeters);
        // Trips beyond the last bin are folded into it, so no volume is dropped.
        if (cnt >= bins)
          cnt = bins - 1;

        totalVolume[cnt] += ht.Volume;
        totalVolumeDistance[cnt] += ht.Volume * ht.Length;
      }

      // calculate average Distance for each bin and create list of DistanceBin entities
      for (int i = 0; i < bins; i++)
      {
        binnedDistances.Add(new DistanceBin(lowCutoffs[i], lowCutoffs[i + 1], totalVolume[i], totalVolumeDistance[i]));
      }

      return binnedDistances;
    }


    //  Dig List 

    //  Creates a list of Fill pixels  
    public static List<XYZPoint> GetListOfFillPixels(double[,] grid, double nullValue)
    {
      int gridLengthX = grid.GetLength(0);
      int gridLengthY = grid.GetLength(1);

      List<XYZPoint> fillList = new List<XYZPoint>();

      for (int i = 0; i < gridLengthX; i++)
      {
        for (int j = 0; j < gridLengthY; j++)
        {
          if (grid[i, j] != nullValue && grid[i, j] > 0)
          {
            fillList.Add(new XYZPoint(i, j, grid[i, j]));
          }
        }
      }

      return fillList;
    }

    //  Creates a list of Cut pixels
    public static List<XYZPoint> GetListOfCutPixels(double[,] grid, double nullValue)
    {
      int gridLengthX = grid.GetLength(0);
      int gridLengthY = grid.GetLength(1);

      List<XYZPoint> cutList = new List<XYZPoint>();

      for (int i = 0; i < gridLengthX; i++)
      {
        for (int j = 0; j < gridLengthY; j++)
        {
          if (grid[i, j] != nullValue && grid[i, j] < 0)
          {
            cutList.Add(new XYZPoint(i, j, grid[i, j]));
          }
        }
      }

      return cutList;
    }
  }
}
