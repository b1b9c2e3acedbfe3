using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using OptimisationHelpers;

namespace LpSolver
{
    /// <summary>
    /// Cut/fill design by linear programming with lp_solve. Optimise builds the same model as ClpHub's Clper: one
    /// cut and/or fill column per free cell bounded by the region limits, a cut/fill balance row, optional total
    /// rows, and rows holding the slope and slope-rate limits between neighbouring cells; it minimises total cut.
    /// </summary>
    public class lpsolver : IOptimiser
    {
        private const int PROGRESS_MODEL = 100;
        private volatile bool _cancelling;

        public void Cancel()
        {
            _cancelling = true;
        }

        /// <exception cref="AggregateException">Limits are not valid.</exception>
        /// <exception cref="ConstraintClashException">A cell's limits leave it no height.</exception>
        /// <exception cref="NoValidSolutionException">No design meets all the limits.</exception>
        public double[,] Optimise(Field field, ref DesignLimits limits, out bool optimal, double[,] drainageHints, Func<int, string, bool> progressUpdater = null)
        {
            _cancelling = false;

            progressUpdater?.Invoke(0, "    Constructing model...    ");
            var exs = limits.Validate();
            if (exs.Count > 0)
                throw new AggregateException("Limits are not valid", exs);
            if (!limits.Matches(field))
                throw new ArgumentOutOfRangeException(nameof(field), "Field and limit pixel sizes don't match");

            var (model, crossIndexList) = setupModel(field, limits, progressUpdater);

            progressUpdater?.Invoke(0, "                Optimizing...                ");
            var solution = solve(model, progressUpdater, out optimal);

            // Fixed pixels, including those added while building the model, take their fixed heights.
            return Field.ConstructCutFill(solution, crossIndexList, limits.FixedPixels, field);
        }

        /// <summary>
        /// Offsets for a drain profile sampled at evenly spaced points, so that its fall stays within the slope
        /// limits and its ends within the elevation limits, with cut = CutFillRatio * fill and the least earth moved.
        /// </summary>
        /// <returns>The change in height at each point (cut negative).</returns>
        public double[] BalanceDrain(double[] surface, DrainBalanceLimits limits, ref bool optimal, Func<int, string, bool> progressUpdater)
        {
            return balanceDrain(surface, limits, out optimal, progressUpdater);
        }

        /// <summary>The same without progress, for callers that take the result with out (C# cannot overload on ref and out alone).</summary>
        public double[] BalanceDrain(double[] surface, DrainBalanceLimits limits, out bool optimal)
        {
            return balanceDrain(surface, limits, out optimal, null);
        }

        private double[] balanceDrain(double[] surface, DrainBalanceLimits limits, out bool optimal, Func<int, string, bool> progressUpdater)
        {
            _cancelling = false;
            int n = surface.Length;
            double spacing = limits.DrainLengthM / (limits.PointsCount - 1);
            var model = new LpModel();
            var cut = new int[n];
            var fill = new int[n];
            var balance = new List<(int, double)>();
            for (int i = 0; i < n; i++)
            {
                cut[i] = model.AddColumn(0, double.MaxValue, 1);
                fill[i] = model.AddColumn(0, double.MaxValue, 1);
                balance.Add((cut[i], -1));
                balance.Add((fill[i], limits.CutFillRatio));
            }
            model.AddRow(0, 0, balance);

            List<(int, double)> change(params (int point, double coefficient)[] terms) =>
                terms.SelectMany(t => new[] { (fill[t.point], t.coefficient), (cut[t.point], -t.coefficient) }).ToList();

            for (int i = 0; i + 1 < n; i++)
            {
                // The new fall from point i to i + 1 in per cent, -100 * (new rise) / spacing, within the limits.
                double rise = surface[i + 1] - surface[i];
                model.AddRow(-rise - limits.MaxSlopePerCent * spacing / 100, -rise - limits.MinSlopePerCent * spacing / 100,
                    change((i + 1, 1), (i, -1)));
            }
            if (limits.MinStartElevationM.HasValue || limits.MaxStartElevationM.HasValue)
                model.AddRow(limits.MinStartElevationM - surface[0] ?? double.MinValue,
                    limits.MaxStartElevationM - surface[0] ?? double.MaxValue, change((0, 1)));
            if (limits.MinEndElevationM.HasValue || limits.MaxEndElevationM.HasValue)
                model.AddRow(limits.MinEndElevationM - surface[n - 1] ?? double.MinValue,
                    limits.MaxEndElevationM - surface[n - 1] ?? double.MaxValue, change((n - 1, 1)));

            var solution = solve(model, progressUpdater, out optimal);
            return Enumerable.Range(0, n).Select(i => solution[fill[i]] - solution[cut[i]]).ToArray();
        }

        /// <summary>
        /// Offsets for a drain along a ground profile (X chainage, Y height) that keep it as near OptimumDepthM below
        /// the ground as its fall limits, its change of fall per metre and MinDepthM allow.
        /// </summary>
        /// <returns>The change in height at each point (dug negative).</returns>
        public double[] OptimizeDrain(List<Point> profile, DrainOptimizerLimits limits, ref bool optimal, Func<int, string, bool> progressUpdater)
        {
            _cancelling = false;
            int n = profile.Count;
            var model = new LpModel();
            var depth = new int[n];
            for (int i = 0; i < n; i++)
            {
                // change + OptimumDepthM = above - below; the cost is the distance from the optimum depth.
                depth[i] = model.AddColumn(double.MinValue, -limits.MinDepthM ?? double.MaxValue, 0);
                int above = model.AddColumn(0, double.MaxValue, 1);
                int below = model.AddColumn(0, double.MaxValue, 1);
                model.AddRow(-limits.OptimumDepthM, -limits.OptimumDepthM, new List<(int, double)> { (depth[i], 1), (above, -1), (below, 1) });
            }
            for (int i = 0; i + 1 < n; i++)
            {
                double dx = profile[i + 1].X - profile[i].X;
                double rise = profile[i + 1].Y - profile[i].Y;
                model.AddRow(-rise - limits.MaxSlopePerCent * dx / 100, -rise - limits.MinSlopePerCent * dx / 100,
                    new List<(int, double)> { (depth[i + 1], 1), (depth[i], -1) });
            }
            if (limits.MaxSlopeChangePercentPerMeter.HasValue)
            {
                for (int i = 0; i + 2 < n; i++)
                {
                    // The fall of the next segment less the fall of this one, per metre between their middles.
                    double dx0 = profile[i + 1].X - profile[i].X;
                    double dx1 = profile[i + 2].X - profile[i + 1].X;
                    double current = -100 * ((profile[i + 2].Y - profile[i + 1].Y) / dx1 - (profile[i + 1].Y - profile[i].Y) / dx0);
                    double limit = limits.MaxSlopeChangePercentPerMeter.Value * (dx0 + dx1) / 2;
                    model.AddRow(-limit - current, limit - current, new List<(int, double)>
                    {
                        (depth[i + 2], -100 / dx1), (depth[i + 1], 100 / dx1 + 100 / dx0), (depth[i], -100 / dx0)
                    });
                }
            }

            var solution = solve(model, progressUpdater, out optimal);
            return depth.Select(c => solution[c]).ToArray();
        }

        private double[] solve(LpModel model, Func<int, string, bool> progressUpdater, out bool optimal)
        {
            long iter = 0;
            // Progress grows with the log base 201 of the number of polls, capped at PROGRESS_MODEL; a true return
            // from the updater or a Cancel call stops the solve.
            return model.Solve(() =>
            {
                int position = Math.Min(PROGRESS_MODEL, (int)(100 * Math.Log(1 + (++iter) * 0.2, 201)));
                return progressUpdater?.Invoke(position, null) == true || _cancelling;
            }, out optimal);
        }

        private (LpModel, List<(OmniVarType vType, int row, int col)>) setupModel(Field field, DesignLimits limits, Func<int, string, bool> progressUpdater)
        {
            int prevProgress = -1;

            // Reports build progress from 0 to 1; an unchanged percentage is sent as 9999.
            void f(double progress)
            {
                int progress100 = (int)(progress * 100);
                bool? cancelling = progressUpdater?.Invoke(progress100 != prevProgress ? progress100 : 9999, null);
                prevProgress = progress100;
                if (cancelling == true || _cancelling)
                    throw new OperationCanceledException();
            }

            int rows = field.Rows;
            int cols = field.Cols;
            var model = new LpModel();
            var varList = new List<(OmniVarType vType, int row, int col)>();
            var cutFillIndexes = new (int cut, int fill)[rows, cols];

            int addVar(OmniVarType vType, int row, int col, double lower, double upper)
            {
                varList.Add((vType, row, col));
                // The objective is the total cut; the balance row ties the fill to it.
                return model.AddColumn(lower, upper, vType == OmniVarType.cut ? 1 : 0);
            }

            // make variables
            for (var i = 0; i < rows; ++i)
            {
                f(0.5 * i / rows);
                for (var j = 0; j < cols; ++j)
                {
                    cutFillIndexes[i, j] = (-1, -1);
                    var w = field[i, j];
                    if (w == null || limits.FixedPixels?[i, j] != null) continue;

                    // The change in height ranges from lowerBound to upperBound (cut negative); the ConstraintTypes
                    // record which limit set each bound last, for reporting a clash.
                    var lowerBound = double.MinValue;
                    var upperBound = double.MaxValue;
                    var consUpper = ConstraintType.Undefined;
                    var consLower = ConstraintType.Undefined;

                    foreach (var lims in limits.RegionLims)
                    {
                        if (lims.Region != null && !lims.Region(i, j)) continue;
                        if (lims.CutP)
                        {
                            lowerBound = -lims.CutUpperM;
                            consLower = ConstraintType.ExcavationCut;
                        }
                        if (lims.FillP)
                        {
                            upperBound = lims.FillUpperM;
                            consUpper = ConstraintType.FillDeposit;
                        }
                        if (lims.HeightLowerP && lims.HeightLowerM - w.Value > lowerBound)
                        {
                            lowerBound = lims.HeightLowerM - w.Value;
                            consLower = ConstraintType.HeightLower;
                        }
                        if (lims.HeightUpperP && lims.HeightUpperM - w.Value < upperBound)
                        {
                            upperBound = lims.HeightUpperM - w.Value;
                            consUpper = ConstraintType.HeightUpper;
                        }
                        var fieldVal = lims.HeightLowerField?[i, j];
                        if (lims.HeightLowerDesignP && fieldVal != null && fieldVal.Value + lims.HeightLowerDesignOffsetM - w.Value > lowerBound)
                        {
                            lowerBound = fieldVal.Value + lims.HeightLowerDesignOffsetM - w.Value;
                            consLower = ConstraintType.HeightLowerField;
                        }
                        fieldVal = lims.HeightUpperField?[i, j];
                        if (lims.HeightUpperDesignP && fieldVal != null && fieldVal.Value + lims.HeightUpperDesignOffsetM - w.Value < upperBound)
                        {
                            upperBound = fieldVal.Value + lims.HeightUpperDesignOffsetM - w.Value;
                            consUpper = ConstraintType.HeightUpperField;
                        }
                    }

                    if (OptimisationHub.NearlyEqual(lowerBound, upperBound, 1e-8))
                    {
                        // A cell whose bounds meet is pinned at its final height instead of getting a zero-width column.
                        limits.FixedPixels ??= Field.MakeFlatField(field.Rows, field.Cols, null, field.PixelSizeX, field.PixelSizeY, field.NullValue);
                        limits.FixedPixels[i, j] = field.Elevations[i, j] + lowerBound;
                    }
                    else if (lowerBound > upperBound + 1e-8)
                        throw new ConstraintClashException($"Overlapping cut/fill bounds at [{i},{j}]", consLower | consUpper);
                    else if (lowerBound >= 0)
                        cutFillIndexes[i, j].fill = addVar(OmniVarType.fill, i, j, lowerBound, upperBound);
                    else if (upperBound <= 0)
                        cutFillIndexes[i, j].cut = addVar(OmniVarType.cut, i, j, -upperBound, -lowerBound);
                    else
                    {
                        cutFillIndexes[i, j].cut = addVar(OmniVarType.cut, i, j, 0, -lowerBound);
                        cutFillIndexes[i, j].fill = addVar(OmniVarType.fill, i, j, 0, upperBound);
                    }
                }
            }

            // The change of a cell is its fill less its cut; a fixed cell has no columns.
            void addChange(List<(int, double)> entries, int i, int j, double coefficient)
            {
                if (cutFillIndexes[i, j].cut >= 0)
                    entries.Add((cutFillIndexes[i, j].cut, -coefficient));
                if (cutFillIndexes[i, j].fill >= 0)
                    entries.Add((cutFillIndexes[i, j].fill, coefficient));
            }

            // CutFillRatio * fill - cut = CutFillRatio * (import - export)
            double balance = limits.CutFillRatio * (limits.ImportFillM - limits.ExportCutM);
            model.AddRow(balance, balance, Enumerable.Range(0, varList.Count)
                .Select(k => (k, varList[k].vType == OmniVarType.cut ? -1.0 : limits.CutFillRatio)).ToList());
            if (limits.CutTotalP)
                model.AddRow(0, limits.CutTotalUpperM, Enumerable.Range(0, varList.Count)
                    .Where(k => varList[k].vType == OmniVarType.cut).Select(k => (k, 1.0)).ToList());
            if (limits.FillTotalP)
                model.AddRow(0, limits.FillTotalUpperM, Enumerable.Range(0, varList.Count)
                    .Where(k => varList[k].vType == OmniVarType.fill).Select(k => (k, 1.0)).ToList());

            double? height(int i, int j) => limits.FixedPixels?[i, j] ?? field[i, j];

            // Slopes: the new height difference from a cell to the next along the rows (di = 1) or the columns (dj = 1)
            // stays within the first matching region's limits. Pairs of two fixed cells get no row.
            void slopeRows(int di, int dj, double progressFrom, Func<RegionLimits, (bool lowerP, double lowerM, bool upperP, double upperM)> slopeLims)
            {
                for (int i = 0; i + di < rows; i++)
                {
                    f(progressFrom + 0.1 * i / rows);
                    for (int j = 0; j + dj < cols; j++)
                    {
                        if (field[i, j] == null || field[i + di, j + dj] == null ||
                            limits.FixedPixels?[i, j] != null && limits.FixedPixels?[i + di, j + dj] != null)
                            continue;
                        foreach (var lims in limits.RegionLims)
                        {
                            var (lowerP, lowerM, upperP, upperM) = slopeLims(lims);
                            if (!lowerP && !upperP || lims.Region != null && !lims.Region(i, j))
                                continue;
                            // The row holds the change made by the columns, so the limits are shifted by the current difference.
                            double value = height(i, j).Value - height(i + di, j + dj).Value;
                            var entries = new List<(int, double)>();
                            addChange(entries, i, j, -1);
                            addChange(entries, i + di, j + dj, 1);
                            model.AddRow(lowerP ? value + lowerM : double.MinValue, upperP ? value + upperM : double.MaxValue, entries);
                            break;
                        }
                    }
                }
            }

            // Curvature: the second difference 2*h1 - h0 - h2 of three cells in a line changes by at most rateM either way.
            // Lines with two or three fixed cells get no row.
            void rateRows(int di, int dj, double progressFrom, double rateM)
            {
                for (int i = 0; i + 2 * di < rows; i++)
                {
                    f(progressFrom + 0.1 * i / rows);
                    for (int j = 0; j + 2 * dj < cols; j++)
                    {
                        var cells = new[] { (i, j), (i + di, j + dj), (i + 2 * di, j + 2 * dj) };
                        if (cells.Any(c => field[c.Item1, c.Item2] == null) ||
                            cells.Count(c => limits.FixedPixels?[c.Item1, c.Item2] != null) > 1 ||
                            !limits.RegionLims.Any(lims => lims.Region == null || lims.Region(i, j)))
                            continue;
                        double value = 2 * height(i + di, j + dj).Value - height(i, j).Value - height(i + 2 * di, j + 2 * dj).Value;
                        var entries = new List<(int, double)>();
                        addChange(entries, i, j, 1);
                        addChange(entries, i + di, j + dj, -2);
                        addChange(entries, i + 2 * di, j + 2 * dj, 1);
                        model.AddRow(value - rateM, value + rateM, entries);
                    }
                }
            }

            if (limits.AnyDirSlopeLims)
                slopeRows(1, 0, 0.5, l => (l.DirSlopeLowerP, l.DirSlopeLowerM, l.DirSlopeUpperP, l.DirSlopeUpperM));
            if (limits.AnyCrossSlopeLims)
                slopeRows(0, 1, 0.6, l => (l.CrossSlopeLowerP, l.CrossSlopeLowerM, l.CrossSlopeUpperP, l.CrossSlopeUpperM));
            if (limits.DirRateUpperP)
                rateRows(1, 0, 0.7, limits.DirRateUpperM);
            if (limits.CrossRateUpperP)
                rateRows(0, 1, 0.8, limits.CrossRateUpperM);

            return (model, varList);
        }
    }
}
