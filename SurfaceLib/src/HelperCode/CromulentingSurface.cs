using System.Linq;
using MapLib;

namespace SurfaceLib.HelperCode
{
    public class CromulentingSurface
    {
        static readonly bool COUNTTHRESHHOLDVIOLATIONS = true;
        static readonly int MAXRUNNUMBER = 1000;
        static readonly bool SMOOTHINGBYMEDIAN = true;
        static readonly double ALLOWABLEREMAININGVIOLATIONPROPORTION = 0.2;

        /// <summary>
        /// A threshold of 0 returns the surface unchanged.
        /// </summary>
        public static RasterStoreFast Cromulenting(RasterStoreFast rasterStore, uint depressionThreshold = 1)
        //removes depressions of size no more than the depression threshold by smoothing the surface
        {
            return cromulenting(rasterStore, 1, -1, depressionThreshold);
        }

        /// <summary>
        /// Recursively removes depressions of no more than depressionThreshold cells by smoothing the surface
        /// </summary>
        /// <param name="rasterStore">
        /// The surface in line processing
        /// </param>
        /// <param name="step">
        /// Number of recursion levels (current); after MAXRUNNUMBER levels the recursion stops
        /// </param>
        /// <param name="initialViolationCount">
        /// count of the appropriate size deepresions in the surface to start a Countdown of remaining violations
        /// </param>
        /// <param name="depressionThreshold">
        /// depression size threshold to remove by smoothing,
        /// removes depressions having no more than depressionThreshold cells
        /// </param>
        /// <returns>
        /// The same surface as a parameter, modified so as to get rid of small depressions
        /// </returns>
        private static RasterStoreFast cromulenting(RasterStoreFast rasterStore, int step, int initialViolationCount, uint depressionThreshold)
        {
            ClumpList clumpList;

            // Past MAXRUNNUMBER levels the threshold is forced to 0, which ends the recursion and
            // returns the surface as it is.
            if (step > MAXRUNNUMBER)
            {
                depressionThreshold = 0;
            }

            if (depressionThreshold > 0)
            {
                // Each level refills the depressions, because smoothing changes which clumps exist
                // and how large they are.
                var filledSurface = DepressionFiller.FillDepressions(rasterStore);
                (_, clumpList) = DepressionFiller.GetDepressionsClumps(rasterStore, filledSurface);
                if (!COUNTTHRESHHOLDVIOLATIONS)
                {
                    // Walk over all clumps and find anyone below the threshold clump size
                    foreach (int id in clumpList.ClumpMembers.Keys)
                    {
                        if (clumpList.ClumpMembers[id].Count() <= depressionThreshold)
                        {
                            if (SMOOTHINGBYMEDIAN)
                            {
                                rasterStore.ApplyGridSmoothByMedian();
                            }
                            else
                            {
                                rasterStore.ApplyGridSmoothByAverage();
                            }
                            return cromulenting(rasterStore, step + 1, initialViolationCount, depressionThreshold);
                        }
                    }
                }
                else
                {
                    // A missing clump list or key set counts as no violations.
                    var remainingViolations = clumpList?.ClumpMembers?.Keys is null ? 0 :
                        clumpList.ClumpMembers.Keys.Where((id) => clumpList.ClumpMembers[id].Count() <= depressionThreshold).Count();
                    if (remainingViolations > 0 && ALLOWABLEREMAININGVIOLATIONPROPORTION > 0)
                    {
                        // The first level only records the starting count, so at least one
                        // smoothing pass runs whenever violations exist.
                        if (initialViolationCount == -1)
                        {
                            initialViolationCount = remainingViolations;
                        }
                        else
                        {
                            // Once the remaining count is at or below 20% of the starting count,
                            // -1 signals that the work is done and the recursion stops.
                            if ((double)remainingViolations / initialViolationCount <= ALLOWABLEREMAININGVIOLATIONPROPORTION)
                            {
                                remainingViolations = -1;
                            }
                        }
                    }
                    if (remainingViolations > 0)
                    {
                        if (SMOOTHINGBYMEDIAN)
                        {
                            rasterStore.ApplyGridSmoothByMedian();
                        }
                        else
                        {
                            rasterStore.ApplyGridSmoothByAverage();
                        }
                        // Each level applies one whole-grid smoothing pass and then recounts.
                        return cromulenting(rasterStore, step + 1, initialViolationCount, depressionThreshold);
                    }
                }
            }

            return rasterStore;
        }
    }
}
