/*
 * Adds cut and fill volumes to a sweep line and turns their ratio into a display string. The
 * volumes are not written to JSON. Each volume setter also passes RatioDisplay's name to setValue.
 */
using MapLib;
using MapLib.Design_Tools;
using Newtonsoft.Json;
using SurfaceLib;
using System.Collections.Generic;

namespace ControlOverlays.ContoursTool.ContourModels
{
    public class SweepLineForContour : SweepLine
    {
        public SweepLineForContour(IEnumerable<SweepProfile> profiles = null, bool isPropertyChangesSuppressed = false)
            : base(profiles, isPropertyChangesSuppressed)
        {
        }

        /// <summary>
        /// Negative infinity means no cut volume has been computed yet. RatioDisplay tests for this
        /// before looking at the ratio, so it shows an ellipsis even when the division gives a
        /// finite or negative value.
        /// </summary>
        private double _cutVolumeM3 = double.NegativeInfinity;

        [JsonIgnore]
        public double CutVolumeM3
        {
            get => _cutVolumeM3;
            set => setValue(ref _cutVolumeM3, value, nameof(RatioDisplay));
        }

        private double _fillVolumeM3;

        [JsonIgnore]
        public double FillVolumeM3
        {
            get => _fillVolumeM3;
            set => setValue(ref _fillVolumeM3, value, nameof(RatioDisplay));
        }

        [JsonIgnore]
        public string RatioDisplay
        {
            get
            {
                string retVal;
                var v = CutVolumeM3 / FillVolumeM3;
                // Worked cases: cut 0 and fill 0 give NaN, shown as "No change". Cut 5 and fill 0
                // give infinity, shown as "Cut only". Cut 0 and fill 5 give 0, shown as "Fill
                // only". Cut 3 and fill 2 give "1.50".
                if (double.IsNegativeInfinity(CutVolumeM3))
                    retVal = NGettext.Wpf.Translation._("...");
                else if (double.IsNaN(v))
                    retVal = NGettext.Wpf.Translation._("No change");
                else if (double.IsInfinity(v))
                    retVal = NGettext.Wpf.Translation._("Cut only");
                else if (v <= 0.00000001)
                    retVal = NGettext.Wpf.Translation._("Fill only");
                else
                    retVal = v.ToString("N2");
                return retVal;
            }
        }
    }
}
