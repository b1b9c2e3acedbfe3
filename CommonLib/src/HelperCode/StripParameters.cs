/*
 * Plain property bag of inputs for a strip calculation: a selection bit array, strip heading and
 * width, a best-fit method with slope bounds, section length, fit options, cut/fill ratios, and
 * start and end elevation constraints. ToStringForActivityLog turns most of these into translated
 * log lines.
 */
using System;
using System.Collections;

namespace CommonLib.HelperCode
{
    public class StripParameters
    {
        // Polygon
        public BitArray SelectionBitArray { get; set; }

        // Direction
        public double SlopeDirection { get; set; } // Heading of strips

        // Bounds
        public double StripWidth { get; set; } // Strip Width
        public DirectionalBestFitMethods DirectionalBestFitMethod { get; set; } // BestFit Method
        public double SlopeMinimum { get; set; } // Slope Minimum
        public double SlopeMaximum { get; set; } // Slop Maximum

        // Grid
        public double SectionLength { get; set; } // Section Length

        // Best Fit
        public bool CalculateOnlyCutsForMinMaxSlope { get; set; }
        public bool CalculateStripCrossSlopeFits { get; set; }


        // Cut Fill
        public double CutFillRatio { get; set; } // Cut Fill Ratio
        public double TargetCutFillRatio { get; set; } // Target Cut Fill Ratio

        // Blend Constraints
        public LockableEnum StartElevationConstraint { get; set; } // Start Elevation
        public LockableEnum EndElevationConstraint { get; set; } // End Elevation

        /// <summary>
        /// ToString here is a property, not a method, so it does not override object.ToString. Only
        /// code that reads it as a property gets the activity-log text.
        /// </summary>
        public String ToString
        {
            get
            {
                return ToStringForActivityLog();
            }
        }

        /// <summary>
        /// Emits one translated label and value per line, each followed by Environment.NewLine,
        /// including the last. StripWidth and SectionLength are formatted through
        /// Units.FormatAsChosenLengthUnits with F2; the other values use their default ToString.
        /// CutFillRatio and SelectionBitArray are not printed.
        /// </summary>
        public string ToStringForActivityLog()
        {
            return
            NGettext.Wpf.Translation._("Slope Heading:") + " " + this.SlopeDirection.ToString() + Environment.NewLine +
            NGettext.Wpf.Translation._("Strip Width:") + " " + Units.FormatAsChosenLengthUnits(this.StripWidth, "F2") + Environment.NewLine +
            NGettext.Wpf.Translation._("Method:") + " " + this.DirectionalBestFitMethod.ToString() + Environment.NewLine +
            NGettext.Wpf.Translation._("Slope Minimum:") + " " + this.SlopeMinimum.ToString() + Environment.NewLine +
            NGettext.Wpf.Translation._("Slope Maximum:") + " " + this.SlopeMaximum.ToString() + Environment.NewLine +
            NGettext.Wpf.Translation._("Section Length:") + " " + Units.FormatAsChosenLengthUnits(this.SectionLength, "F2") + Environment.NewLine +
            NGettext.Wpf.Translation._("Calculate Only Cuts For Min Max Slope:") + " " + this.CalculateOnlyCutsForMinMaxSlope.ToString() + Environment.NewLine +
            NGettext.Wpf.Translation._("Calculate Strip Cross Slope Fits:") + " " + this.CalculateStripCrossSlopeFits.ToString() + Environment.NewLine +
            NGettext.Wpf.Translation._("Target Cut/Fill Ratio:") + " " + this.TargetCutFillRatio.ToString() + Environment.NewLine +
            NGettext.Wpf.Translation._("Start Elevation:") + " " + this.StartElevationConstraint.ToString() + Environment.NewLine +
            NGettext.Wpf.Translation._("End Elevation:") + " " + this.EndElevationConstraint.ToString() + Environment.NewLine;

        }
    }
}
