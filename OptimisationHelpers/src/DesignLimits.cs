using System;
using System.Collections.Generic;
using System.Linq;

namespace OptimisationHelpers
{
    /// <summary>
    /// Limits on a whole cut/fill design. Volumes are held as sums of cell heights ("M": cubic metres over the cell
    /// area), which is how the optimiser adds up cut and fill. CutFillRatio is total cut over total fill.
    /// </summary>
    public class DesignLimits
    {
        /// <param name="slopeRateLimitLower">Per cent change of slope per metre; the optimiser bounds the change
        /// either way by one figure, so the tighter of the two limits given is used.</param>
        public DesignLimits(double pixelSizeX, double pixelSizeY, double compactionRatio = 1,
            double? fillM3Upper = null, double? cutM3Upper = null,
            double? slopeRateLimitLower = null, double? slopeRateLimitUpper = null,
            double importExportM3 = 0, double exportM3 = 0)
        {
            PixelSizeX = pixelSizeX;
            PixelSizeY = pixelSizeY;
            double cellArea = pixelSizeX * pixelSizeY;
            CutFillRatio = compactionRatio;
            FillTotalP = fillM3Upper.HasValue;
            FillTotalUpperM = (fillM3Upper ?? 0) / cellArea;
            CutTotalP = cutM3Upper.HasValue;
            CutTotalUpperM = (cutM3Upper ?? 0) / cellArea;
            ImportFillM = importExportM3 / cellArea;
            ExportCutM = exportM3 / cellArea;

            // A change of slope of r per cent per metre changes the height difference of the next cell pair by
            // r / 100 * cell * cell.
            double rate = slopeRateLimitLower.HasValue && slopeRateLimitUpper.HasValue
                ? Math.Min(Math.Abs(slopeRateLimitLower.Value), Math.Abs(slopeRateLimitUpper.Value))
                : Math.Abs(slopeRateLimitLower ?? slopeRateLimitUpper ?? 0);
            DirRateUpperP = CrossRateUpperP = slopeRateLimitLower.HasValue || slopeRateLimitUpper.HasValue;
            DirRateUpperM = rate / 100 * pixelSizeY * pixelSizeY;
            CrossRateUpperM = rate / 100 * pixelSizeX * pixelSizeX;
        }

        public double PixelSizeX { get; }
        public double PixelSizeY { get; }

        /// <summary>Cells pinned at a height; set by the optimiser for cells whose bounds meet.</summary>
        public Field FixedPixels { get; set; }

        public List<RegionLimits> RegionLims { get; } = new List<RegionLimits>();

        public double CutFillRatio { get; set; }
        public double ImportFillM { get; set; }
        public double ExportCutM { get; set; }
        public bool CutTotalP { get; set; }
        public double CutTotalUpperM { get; set; }
        public bool FillTotalP { get; set; }
        public double FillTotalUpperM { get; set; }
        public bool DirRateUpperP { get; set; }
        public double DirRateUpperM { get; set; }
        public bool CrossRateUpperP { get; set; }
        public double CrossRateUpperM { get; set; }

        public bool AnyDirSlopeLims => RegionLims.Any(r => r.DirSlopeLowerP || r.DirSlopeUpperP);
        public bool AnyCrossSlopeLims => RegionLims.Any(r => r.CrossSlopeLowerP || r.CrossSlopeUpperP);
        public bool AnyBusting => RegionLims.Any(r => r.BustDirectionMattersSlopeLimits);

        /// <summary>Gilgai busting asks for a design that drains.</summary>
        public bool ShouldForceDrainage => AnyBusting;

        public bool Matches(Field field)
        {
            return OptimisationHub.NearlyEqual(field.PixelSizeX, PixelSizeX, 1e-9)
                && OptimisationHub.NearlyEqual(field.PixelSizeY, PixelSizeY, 1e-9)
                && (FixedPixels == null || FixedPixels.Rows == field.Rows && FixedPixels.Cols == field.Cols);
        }

        public List<Exception> Validate()
        {
            var exs = new List<Exception>();
            if (!(PixelSizeX > 0) || !(PixelSizeY > 0))
                exs.Add(new ArgumentOutOfRangeException(nameof(PixelSizeX), "Pixel sizes must be positive"));
            if (!(CutFillRatio > 0))
                exs.Add(new ArgumentOutOfRangeException(nameof(CutFillRatio), CutFillRatio, "Cut/fill ratio must be positive"));
            if (CutTotalP && CutTotalUpperM < 0)
                exs.Add(new ArgumentOutOfRangeException(nameof(CutTotalUpperM), "Total cut limit must not be negative"));
            if (FillTotalP && FillTotalUpperM < 0)
                exs.Add(new ArgumentOutOfRangeException(nameof(FillTotalUpperM), "Total fill limit must not be negative"));
            foreach (var lims in RegionLims)
            {
                if (lims == null)
                {
                    exs.Add(new ArgumentNullException(nameof(RegionLims), "A region has no limits"));
                    continue;
                }
                if (lims.CutP && lims.CutUpperM < 0 || lims.FillP && lims.FillUpperM < 0)
                    exs.Add(new ArgumentOutOfRangeException(nameof(RegionLims), "Cut and fill limits must not be negative"));
                if (lims.HeightLowerP && lims.HeightUpperP && lims.HeightLowerM > lims.HeightUpperM)
                    exs.Add(new ArgumentException("Lower height limit is above the upper height limit"));
                if (lims.DirSlopeLowerP && lims.DirSlopeUpperP && lims.DirSlopeLowerM > lims.DirSlopeUpperM)
                    exs.Add(new ArgumentException("Lower slope limit is above the upper slope limit"));
                if (lims.CrossSlopeLowerP && lims.CrossSlopeUpperP && lims.CrossSlopeLowerM > lims.CrossSlopeUpperM)
                    exs.Add(new ArgumentException("Lower cross slope limit is above the upper cross slope limit"));
                if (lims.HeightLowerDesignP && lims.HeightLowerField == null || lims.HeightUpperDesignP && lims.HeightUpperField == null)
                    exs.Add(new ArgumentNullException(nameof(RegionLimits.HeightLowerField), "A design height limit has no design surface"));
            }
            return exs;
        }
    }

    /// <summary>
    /// Limits on the cells of one region (all cells when Region is null). Slopes are held as the change in height
    /// from a cell to the next one along the row (Dir) or column (Cross) index; cut and fill as metres of depth.
    /// </summary>
    public class RegionLimits
    {
        /// <param name="dirSlopeLimitLower">Slope limits in per cent.</param>
        public RegionLimits(double autoCellWidth, double autoCellHeight, bool bustDirectionMattersSlopeLimits = false,
            double? crossSlopeLimitLower = null, double? crossSlopeLimitUpper = null,
            double? dirSlopeLimitLower = null, double? dirSlopeLimitUpper = null,
            double? cutLimitUpper = null, double? fillLimitUpper = null,
            double? heightLimitLower = null, double? heightLimitUpper = null, Func<int, int, bool> mask = null)
        {
            BustDirectionMattersSlopeLimits = bustDirectionMattersSlopeLimits;
            CrossSlopeLowerP = crossSlopeLimitLower.HasValue;
            CrossSlopeLowerM = (crossSlopeLimitLower ?? 0) / 100 * autoCellWidth;
            CrossSlopeUpperP = crossSlopeLimitUpper.HasValue;
            CrossSlopeUpperM = (crossSlopeLimitUpper ?? 0) / 100 * autoCellWidth;
            DirSlopeLowerP = dirSlopeLimitLower.HasValue;
            DirSlopeLowerM = (dirSlopeLimitLower ?? 0) / 100 * autoCellHeight;
            DirSlopeUpperP = dirSlopeLimitUpper.HasValue;
            DirSlopeUpperM = (dirSlopeLimitUpper ?? 0) / 100 * autoCellHeight;
            CutP = cutLimitUpper.HasValue;
            CutUpperM = cutLimitUpper ?? 0;
            FillP = fillLimitUpper.HasValue;
            FillUpperM = fillLimitUpper ?? 0;
            HeightLowerP = heightLimitLower.HasValue;
            HeightLowerM = heightLimitLower ?? 0;
            HeightUpperP = heightLimitUpper.HasValue;
            HeightUpperM = heightLimitUpper ?? 0;
            Region = mask;
        }

        /// <summary>True for the cells (row, col) these limits cover.</summary>
        public Func<int, int, bool> Region { get; set; }
        public bool BustDirectionMattersSlopeLimits { get; set; }

        public bool CutP { get; set; }
        public double CutUpperM { get; set; }
        public bool FillP { get; set; }
        public double FillUpperM { get; set; }
        public bool HeightLowerP { get; set; }
        public double HeightLowerM { get; set; }
        public bool HeightUpperP { get; set; }
        public double HeightUpperM { get; set; }
        public bool HeightLowerDesignP { get; set; }
        public double HeightLowerDesignOffsetM { get; set; }
        public Field HeightLowerField { get; set; }
        public bool HeightUpperDesignP { get; set; }
        public double HeightUpperDesignOffsetM { get; set; }
        public Field HeightUpperField { get; set; }
        public bool DirSlopeLowerP { get; set; }
        public double DirSlopeLowerM { get; set; }
        public bool DirSlopeUpperP { get; set; }
        public double DirSlopeUpperM { get; set; }
        public bool CrossSlopeLowerP { get; set; }
        public double CrossSlopeLowerM { get; set; }
        public bool CrossSlopeUpperP { get; set; }
        public double CrossSlopeUpperM { get; set; }
    }
}
