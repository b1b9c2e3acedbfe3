/*
 * Holds the kernel dimensions and elevation units for a slope and aspect calculation. It also
 * holds a minimum significant height difference, which is derived lazily from the elevation
 * statistics unless it is set explicitly. NaN marks that value as not yet computed, and assigning
 * ElevationStats resets it to NaN so the next read recomputes it.
 */
using System;

namespace CommonLib.HelperCode
{
    public class SlopeAndAspectSettings
    {
        public string ElevationUnits { get; set; } = "Meters";

        private DataStatistics _elevationStats;
        private double _minimumSignificantHeightDifference = double.NaN;  // Default is subject to change after the object has been created.

        public SlopeAndAspectSettings(DataStatistics elevationStats)
        {
            KernelSize = 15;
            KernelWidth = 15;
            KernelHeight = 15;
            KernelIsSymmetric = true;
            ElevationStats = elevationStats;   // Important: MinimumSignificantHeightDifference is dependent on ElevationStats.
        }

        public DataStatistics ElevationStats
        {
            get { return _elevationStats; }
            set
            {
                _elevationStats = value;
                MinimumSignificantHeightDifference = double.NaN;
            }
        }

        public int KernelSize { get; set; }
        public int KernelWidth { get; set; }
        public int KernelHeight { get; set; }

        public bool KernelIsSymmetric { get; set; }

        public double MinimumSignificantHeightDifference
        {
            get
            {
                if (double.IsNaN(_minimumSignificantHeightDifference))
                {
                    // Four standard deviations divided by 50, rounded to 3 places. For example, a
                    // deviation of 12.5 gives 1.0, and 3.7 gives 0.296. ElevationStats must be
                    // non-null when this runs. Setting NaN explicitly brings back the derived
                    // value.
                    _minimumSignificantHeightDifference = Math.Round((ElevationStats.StandardDeviation * 4.0) / 50.0, 3); // '50' is a magic number that can be adjusted.
                }

                return _minimumSignificantHeightDifference;
            }

            set
            {
                _minimumSignificantHeightDifference = value;
            }
        }
    }
}
