
/*
 * Finds a vertical offset (bias) for a design surface so that its cut and fill against a surveyed
 * surface reach a target cut-to-fill ratio, after allowing for imported material.
 * CalculateCutBiasJJ works on grids: it takes the design-minus-survey difference grid and
 * summarizes it as a histogram with deltaBins. balance then interpolates an offset from that
 * histogram and Ratio checks it, with up to six refinements of the histogram.
 * EstimateVerticalShiftForVolumes instead iterates against a caller-supplied apply function that
 * shifts the surface and reports volumes, keeping the best trial in an iterationState.
 * runTheCompressionNumbers is the ratio formula both paths share, including its NaN and infinity
 * cases.
 */
using System;
using System.Linq;
using System.Windows;

using CommonLib.HelperCode;

namespace MapLib
{
    public static class CutFillBias
    {
        /// <summary>
        /// Returns the bias to add to non-null design cells. If the grids are missing or differ in
        /// size, it records a telemetry event and returns 0.
        /// </summary>
        public static double CalculateCutBiasJJ(double[,] rawGrid,
                                                double[,] designGrid,
                                                double designNullValue,
                                                double targetCutFillRatio,
                                                double targetImportCompact,
                                                double pixelSize,
                                                double targetError,
                                                out double[,] estimatedGrid)
        {
            // A non-positive tolerance would make the stop test depend only on the iteration
            // limit, so it is replaced with 0.01.
            if (targetError <= 0) targetError = 0.01;
            double resultBias = 0;
            // estimatedGrid is a copy of the design grid that receives the bias. It stays an
            // unshifted copy when the grid sizes differ, and is null when designGrid is null.
            estimatedGrid = (designGrid != null) ? designGrid.CloneGrid() : null;
            if (designGrid != null && rawGrid != null && designGrid.GetLength(0) == rawGrid.GetLength(0) && designGrid.GetLength(1) == rawGrid.GetLength(1))
            {
                int numberOfPoits = GridHelpers.CalcNonNullCount(estimatedGrid, designNullValue);
                // Turns the import volume into a summed cell height by dividing by the pixel area;
                // for example, 50 m³ on 0.5 m pixels gives 200.
                double minCutPerPoint = targetImportCompact / (pixelSize * pixelSize);
                //cut and fill are negative and positive values respectively
                double[,] cutFillGrid = GridHelpers.SubtractGrids(designGrid, rawGrid, designNullValue);
                // Each pass doubles the minimum bucket count and divides the maximum bucket width
                // by 1.5, so the histogram gets finer: at least 25 buckets no wider than 0.025
                // first, then at least 50 no wider than about 0.0167, for at most six passes.
                int iteration = 0;
                int minDivisions = 25;
                double maxStep = 0.025;
                double curRatio;
                do
                {
                    var histogram = CutFillBias.deltaBins(cutFillGrid, minDivisions, maxStep, designNullValue);
                    if (histogram == null) break;
                    resultBias = balance(histogram, targetCutFillRatio, minCutPerPoint);
                    curRatio = CutFillBias.Ratio(cutFillGrid, designNullValue, resultBias, minCutPerPoint);
                    iteration++; minDivisions *= 2; maxStep /= 1.5;
                }
                while (Math.Abs(curRatio - targetCutFillRatio) > targetError && iteration < 6);
                // Offsets smaller than 1e-10 are skipped, which leaves estimatedGrid equal to the
                // design copy.
                if(Math.Abs(resultBias)>1e-10) estimatedGrid.AddValueToGridInPlace(designNullValue, resultBias);
            }
            else
            {
                CommonLib.Telemetry.TrackEvent("Bad grids passed to CalculateCutBias", new[]{
                    "survey grid size", rawGrid is null ? "NULL" : $"{rawGrid.GetLength(0)}×{rawGrid.GetLength(1)}",
                    "design grid size", designGrid is null ? "NULL" : $"{designGrid.GetLength(0)}×{designGrid.GetLength(1)}",
                    "null value", designNullValue.ToString(),
                    "target cut/fill ratio", targetCutFillRatio.ToString(),
                    "target error", targetError.ToString()
                });
            }
            return resultBias;
        }




        /// <summary>
        /// Groups non-null cells into equal-width buckets between the smallest and largest value.
        /// Each entry holds the mean value of its cells and the count of those cells, and buckets
        /// are in ascending order.
        /// </summary>
        internal static (double, int)[] deltaBins(
            double[,] cutFillGrid,
            int? minDivisions = 8,
            double? maxStep = null,
            double nullValue = -double.MaxValue)
        {
            double minDelta = double.MaxValue;
            double maxDelta = double.MinValue;
            for (int i = 0; i < cutFillGrid.GetLength(0); ++i)
            {
                for (int j = 0; j < cutFillGrid.GetLength(1); ++j)
                {
                    double delta = cutFillGrid[i, j];
                    if (delta != nullValue)
                    {
                        if (delta < minDelta) minDelta = delta;
                        if (delta > maxDelta) maxDelta = delta;
                    }
                }
            }
            // Returns null when every cell is null, or when the bucket count needed would exceed
            // 10000.
            if (minDelta == double.MaxValue || maxDelta == double.MinValue
                || (maxStep != null && (maxDelta - minDelta) / maxStep.Value > 10000)
                || (minDivisions ?? 0) > 10000) return null;

            // The count is whichever is larger: enough buckets to keep each no wider than maxStep,
            // or minDivisions. For example, a range of 2.0 with maxStep 0.025 gives 80, which
            // beats a minDivisions of 25.
            int divisions = Math.Max(
                maxStep != null ? Convert.ToInt32(Math.Ceiling((maxDelta - minDelta) / maxStep.Value)) : 1,
                minDivisions ?? 0
            );
            double step = (maxDelta - minDelta) / divisions;
            if (minDelta == maxDelta) { step = 1; divisions = 1; }// for the weird case of a perfectly flat surface, to avoid division by zero

            var result = new (double, int)[divisions];

            for (int i = 0; i < cutFillGrid.GetLength(0); ++i)
            {
                for (int j = 0; j < cutFillGrid.GetLength(1); ++j)
                {
                    double delta = cutFillGrid[i, j];
                    if (delta != nullValue)
                    {
                        int whichBucket = (int)((delta - minDelta) / step);
                        // The largest value maps to index divisions, one past the end, so it is
                        // folded into the top bucket.
                        if (whichBucket == divisions) whichBucket--; // to prevent whichBucket being just 1 too high when the delta is very close to maxDelta
                        result[whichBucket].Item1 += delta;
                        result[whichBucket].Item2++;
                    }
                }
            }
            var halfStep = 0.5 * step;
            for (int i = 0; i < divisions; i++)
            {
                // Empty buckets take their centre value, so every bucket still has an ascending
                // position that balance can use.
                if (result[i].Item2 == 0) result[i].Item1 = minDelta + halfStep + i * step; // last resort, especially for that weird case of a perfectly flat surface
                else result[i].Item1 /= result[i].Item2;
            }
            return result;
        }

        /// <summary>
        /// Tries each bucket's mean X in turn as the zero level and stops at the first X whose
        /// ratio of fill1 to (cut1 minus import) exceeds the target. It then interpolates linearly
        /// between the previous and current X and returns the negated level as the bias.
        /// </summary>
        private static double balance((double, int)[] histogram, double ratio, double import)
        {
            if (histogram == null || histogram.Length == 0) return 0;

            int lastBucket = 0;
            double cut = 0, fill = 0, cut1 = 0, fill1 = 0;
            double prevX = 0, X = 0;
            bool evenCutFill = false;
            // Starting X at the first bucket makes prevX equal X on the first pass.
            X = histogram[0].Item1;
            for (int i = 0; i < histogram.Length; i++)
            {
                prevX = X;
                X = histogram[i].Item1;
                fill = fill1;
                cut = cut1;
                cut1 = 0;
                fill1 = 0;
                // fill1 sums, over buckets below X, how far their means sit below X times their
                // counts. cut1 does the same for buckets above X.
                for (int j = 0; j < i; j++)
                {
                    double delta = (histogram[j].Item1 - X) * histogram[j].Item2;
                    fill1 -= delta;
                }
                for (int j = i + 1; j < histogram.Length; j++)
                {
                    double delta = (histogram[j].Item1 - X) * histogram[j].Item2;
                    cut1 += delta;
                }
                // If even the lowest level leaves cut1 within the import, no crossing can be
                // found, so the even-spread branch below is used.
                if (i == 0 && cut1 <= import)
                {
                    evenCutFill = true;
                    break;
                }
                // When cut1 does not exceed the import, the ratio is set to MinValue so this
                // bucket never ends the search.
                double currentRatio = cut1 <= import ? double.MinValue : fill1 / (cut1 - import);
                lastBucket = i;
                if (currentRatio > ratio) break;
            }

            // The search reached the last bucket without crossing the target.
            bool scrappingCheck = lastBucket == histogram.Length - 1 && fill1 <= -import;

            double bias = 0;
            if (evenCutFill)
            {
                // Shifts the lowest bucket to zero, then spreads the import that cut1 does not
                // cover evenly over all counted cells.
                bias = -histogram[0].Item1;
                double fillCanDo = import - cut1;
                int totalcount = histogram.Sum(h => h.Item2);
                bias += fillCanDo / totalcount;
            }
            else if (scrappingCheck)
            {
                bias = -histogram[lastBucket].Item1;
                double cutCanDo = -import - fill1 / ratio;
                int totalcount = histogram.Sum(h => h.Item2);
                bias -= cutCanDo * ratio / totalcount;
            }
            else
            {
                double deltaFiil = fill1 - fill;
                double deltaCut = cut1 - cut;
                // Solves fill + t·dFill = ratio·(cut + t·dCut − import) for t, the fraction of the
                // way from prevX to X where the target ratio is met. This assumes both sums change
                // linearly between the two buckets.
                double deltaX = (fill - ratio * (cut - import)) / (ratio * deltaCut - deltaFiil);
                bias = -prevX - deltaX * (X - prevX);
            }
            return bias;
        }

        /// <summary>
        /// Sums cut and fill over cells where the target is not null and returns the shared
        /// compaction ratio. Cells with zero difference count toward neither sum.
        /// </summary>
        public static double CalculateCutFillRatio(double[,] rawGrid, double[,] targetGrid, double targetNullValue, double pixelSize, double importCubicMeters = 0)
        {
            int w = targetGrid.GetLength(0);
            int h = targetGrid.GetLength(1);

            double delta, targetValue;
            double cutSum = 0, fillSum = 0;
            // Import volume divided by pixel area gives the summed height that the per-cell sums
            // are compared with.
            double importPerCube = importCubicMeters / (pixelSize * pixelSize);

            for (int i = 0; i < w; i++)
            {
                for (int j = 0; j < h; j++)
                {
                    targetValue = targetGrid[i, j];
                    //If target is the nullValue - that's because we're on the outside edge of the boundary line
                    if (targetValue != targetNullValue)
                    {
                        delta = targetValue - rawGrid[i, j];

                        if (delta < 0) cutSum -= delta;
                        else if (delta > 0) fillSum += delta;
                    }
                }
            }
            return runTheCompressionNumbers(cutSum, fillSum, importPerCube);
        }



        /// <summary>
        /// runs the math for how much the fill compacts for a given amount of cut
        /// </summary>
        private static double runTheCompressionNumbers(double cutVolume, double fillVolume, double importUnitPixelVolume)
        {
            // NaN is returned when the import exceeds the fill, or when there is no cut. Infinity
            // is returned when there is cut but the fill equals the import within 1e-7. Otherwise
            // the result is cut over (fill − import); for example, cut 120, fill 110 and import 10
            // give 1.2.
            bool cutFillEqual = Math.Abs(fillVolume - importUnitPixelVolume) < 0.0000001;
            bool lossOfEarthData = (importUnitPixelVolume > fillVolume);
            bool noEarthToMove = cutVolume == 0 && !cutFillEqual;
            bool Nirvana = cutVolume == 0 && cutFillEqual;
            //NOTE: a fill volume below the imported earth volume can occur,
            // and this code deals with it.

            if (lossOfEarthData || noEarthToMove || Nirvana) return double.NaN;
            if (cutVolume != 0 && cutFillEqual) return double.PositiveInfinity;

            return cutVolume / (fillVolume - importUnitPixelVolume);
        }

        /// <summary>
        /// Adds offset to every non-null cell before sorting it into cut or fill. A cell that ends
        /// at exactly zero goes to the cut branch but adds nothing.
        /// </summary>
        public static double Ratio(double[,] cutFillGrid, double nullValue, double offset, double importUnitArea)
        {
            double cut = 0, fill = 0;
            for (int i = 0; i < cutFillGrid.GetLength(0); ++i)
            {
                for (int j = 0; j < cutFillGrid.GetLength(1); ++j)
                {
                    double delta = cutFillGrid[i, j];
                    if (delta != nullValue)
                    {
                        delta += offset;
                        if (delta > 0) fill += delta;
                        else cut -= delta;
                    }
                }
            }
            return runTheCompressionNumbers(cut, fill, importUnitArea);
        }

        /// <summary>
        /// apply must shift the surface by the given offset and return cut volume, cut cell count,
        /// fill volume and fill cell count. The method returns the import and ratio of the trial
        /// with the smallest import error.
        /// </summary>
        public static (double import, double compRatio) EstimateVerticalShiftForVolumes(
                                               double importVolume,
                                               double targetRatio,
                                               Func<double, (double cut, double nCut, double fill, double nFill)> apply,
                                               double pixelArea,
                                               out bool maxedOutIterations,
                                               double targetImportError = 0.1,
                                               double targetRatioError = 0.0045)
        {
            if (targetRatio < 0.01 || targetRatio > 100)
                throw new ArgumentOutOfRangeException(nameof(targetRatio), "Compaction ratio should be around 1 to 1.5 (on being worked, how much dirt compacts into 1m³?)");

            double offset = 0;
            var pass = apply(offset);

            // state keeps the trial with the lowest import error and supplies each next guess.
            // bestSoFar is overwritten by every new trial and carries the iteration count.
            iterationState state = new iterationState(targetRatio, importVolume, pixelArea);
            iterationState bestSoFar = new iterationState(targetRatio, importVolume, pixelArea);

            state.Evaluate(offset, pass);
            bestSoFar.Evaluate(offset, pass);

            double convergenceFactor = 1.7;
            double convergenceCap = 10;
            double originalConvFactor = convergenceFactor;
            double prevMaxConvergence = double.MaxValue;
            double[] convergenceHistory = new double[51];
            bool convergedButNotWellEnough = false;

            // The history records the best import error so far, so the stall test below measures
            // how much the best result improves.
            convergenceHistory[0] = state.iError;
            while (bestSoFar.Iteration < 50
                   && !convergedButNotWellEnough
                   && (state.iError > targetImportError || state.rError > targetRatioError))
            {
                bestSoFar.Iteration++;
                offset = state.NextBias(convergenceFactor);
                // A step that is near zero or NaN means no useful move is left.
                if (Math.Abs(offset) < 0.000001 || Double.IsNaN(offset)) break;
                pass = apply(offset);
                bestSoFar.Evaluate(offset, pass);
                double ConvRate = state.KeepBestGetConvergenceRate(bestSoFar);
                convergenceHistory[bestSoFar.Iteration] = state.iError;
                // For example, if the best error goes from 10 to 9.6 within five iterations, then
                // 0.96 exceeds 0.95 and the search stops.
                if (bestSoFar.Iteration >= 5)
                {
                    //this iteration is not much better than 5 iterations ago so
                    // just stop, and we'll go with whatever we ended up with at 
                    // the nead.
                    convergedButNotWellEnough = (convergenceHistory[bestSoFar.Iteration] / convergenceHistory[bestSoFar.Iteration - 5]) > 0.95;
                }

                if (ConvRate > 1)// if diverging, reduce conv-factor (a.k.a. gain)
                {
                    // For example, at a factor of 1.7 the cap becomes 0.85 and the factor becomes
                    // 0.425. The factor can then grow by 1.5 each iteration until it reaches the
                    // cap.
                    convergenceCap = 0.5 * convergenceFactor;
                    convergenceFactor = 0.5 * Math.Min(convergenceCap, 1.7);
                }
                else if (ConvRate > prevMaxConvergence + 0.0000001 && convergenceFactor > originalConvFactor)
                    convergenceFactor = Math.Max(0.5, 0.5 * convergenceFactor); // if the convergence started to diverge - reduce the factor until it converges again
                else if (ConvRate > 0.2) convergenceFactor = Math.Min(1.5 * convergenceFactor, convergenceCap); // otherwise increase the factor for faster convergence
                prevMaxConvergence = ConvRate;
            }
            //if we hit the absolute cut off at 50 iterations, just go with the best guess so far - instead of
            // the last thing we tried - but only if it is NOT our best bet.
            maxedOutIterations = bestSoFar.Iteration >= 50;
            // On running out of iterations or stalling, apply is called again with the best bias
            // so the caller's surface matches the returned values.
            if ((maxedOutIterations || convergedButNotWellEnough) && bestSoFar.iError != state.iError)
            {
                apply(state.Bias);
            }


            // These come from the best trial, which is not necessarily the last offset tried.
            return (state.Import, state.Ratio);
        }

        /// <summary>
        /// Stores one trial's volumes, cell counts, bias and derived import and ratio, together
        /// with their errors against fixed targets.
        /// </summary>
        private class iterationState
        {
            public double CutVol;
            public double FillVol;
            public double nCut;
            public double nFill;
            public int Iteration;
            public double Bias;
            public double Ratio;
            public double Import;
            public double iError = double.MaxValue;
            public double rError = double.MaxValue;
            public readonly double targetRatio;
            public readonly double targetImportVolume;
            public readonly double pixelArea;

            public iterationState(double ratio, double importVol, double pixelAreaM2)
            {
                targetRatio = ratio;
                targetImportVolume = importVol;
                pixelArea = pixelAreaM2;
            }

            public void Evaluate(double offset, (double cut, double nCut, double fill, double nFill) applyResult)
            {
                CutVol = applyResult.cut;
                nCut = applyResult.nCut;
                FillVol = applyResult.fill;
                nFill = applyResult.nFill;
                Bias = offset;
                // Import is the fill that compacted cut cannot supply; for example, cut 150 and
                // fill 200 at ratio 1.5 give an import of 100.
                Import = FillVol - CutVol / targetRatio;
                iError = Math.Abs(Import - targetImportVolume);
                // This uses the target import, not the computed Import, so it matches the
                // runTheCompressionNumbers formula.
                Ratio = CutVol / (FillVol - targetImportVolume);
                rError = Math.Abs(Ratio - targetRatio);
                if (CutVol == 0 || FillVol < targetImportVolume) rError = 0; // to avoid any weirdness
            }

            public double NextBias(double convergenceFactor)
            {
                // Divides the volume mismatch by how fast the volumes change per unit of shift
                // across the counted cells, then scales the step. For example, ratio 1.5, target
                // import 100, fill 80, cut 30, pixel area 1, 10 cut and 20 fill cells give 60/35 ≈
                // 1.714, and a factor of 1.7 adds about 2.914 to Bias. The 0.1 floor keeps the
                // division away from zero.
                double totalDelta = targetRatio * (targetImportVolume - FillVol) + CutVol;
                double areaDelta = Math.Max(0.1, pixelArea * (targetRatio * nCut + nFill));
                double meanGuess = totalDelta / areaDelta;
                return Bias + convergenceFactor * meanGuess;
            }

            public double KeepBestGetConvergenceRate(iterationState latest)
            {
                // A value above 1 means the new trial is worse than the best so far. The best is
                // replaced only when the new error is strictly lower.
                double convergence = latest.iError / iError;
                if (latest.iError < iError)
                {
                    CutVol = latest.CutVol;
                    FillVol = latest.FillVol;
                    nCut = latest.nCut;
                    nFill = latest.nFill;
                    Iteration = latest.Iteration;
                    Bias = latest.Bias;
                    iError = latest.iError;
                    Import = latest.Import;
                    rError = latest.rError;
                    Ratio = latest.Ratio;
                }
                return convergence;
            }
        }
    }

}
