/*
 * Builds a linear program from a terrain grid and design limits, solves it with the native Clp
 * solver, and turns the solution into a cut/fill grid. Optimise validates the limits, then has
 * setupModel create a cut and/or fill column per free cell and rows for the earth balance, the
 * total cut and fill, slopes and curvature. It then runs a dual solve whose callback reports
 * progress and can cancel. setupModel returns the native model handle with a list whose order
 * matches the solver's columns. Optimise copies the primal solution out, deletes the model, and
 * passes both to Field.ConstructCutFill.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Runtime.ExceptionServices;
using System.Collections.Generic;

namespace ClpHub
{
    using OptimisationHelpers;
#pragma warning disable IDE0044 // Add readonly modifier
#pragma warning disable IDE0060
    public class Clper : IOptimiser
    {
        public static string LastClpLoadErrorString = string.Empty;
        public static string CppRedistributableUrl = string.Empty;

#pragma warning restore IDE0060

        /// <summary>
        /// Upper cap on the percentage the solver callback reports.
        /// </summary>
        private const int PROGRESS_MODEL = 100;
        /// <summary>
        /// Set by Cancel, possibly from another thread, and read only inside the solver callback,
        /// so it has no effect while setupModel is still building the model.
        /// </summary>
        private volatile bool _cancelling;
        /// <summary>
        /// Held in a field rather than a local so the delegate registered with the native solver
        /// stays reachable for as long as the solver may call it.
        /// </summary>
        private Clp.clp_callback _callback;

        public void Cancel()
        {
            _cancelling = true;
        }

        /// <summary>
        /// Tries to calculate the cut/fill and return it, or throws errors.
        /// </summary>
        /// <param name="field">Initial uncut/unfilled terrain</param>
        /// <param name="limits">User-supplied bounds on cut, fill, slope, and height, validated on construction</param>
        /// <param name="optimal">Returns if the result returned is at the calculated optimal</param>
        /// <returns>An array of double containing the final output in [row, col]</returns>
        /// <exception cref="Exception">
        /// Various errors, including:
        /// If outputs are out of range - when the model is bad.
        /// </exception>
        /// <exception cref="AggregateException">
        ///  Limits are not valid, including <see cref="ArgumentOutOfRangeException"/>,
        /// <see cref="ArgumentNullException"/>, and <see cref="ArgumentException"/>
        /// </exception>
        /// <exception cref="NullReferenceException">
        ///  Design limits have not been loaded properly.
        /// </exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Field and limit pixel sizes don't match.</exception>
        [HandleProcessCorruptedStateExceptions, SecurityCritical]
        public double[,] Optimise(Field field, ref DesignLimits limits, out bool optimal, double[,] drainageHints, Func<int, string, bool> progressUpdater = null)
        {
            // Cleared at the start of each run so that a Cancel from an earlier run does not abort
            // this one.
            _cancelling = false;

            progressUpdater?.Invoke(0, "    Constructing model...    ");
            // Every validation problem is collected first and reported together in one
            // AggregateException, which is also sent to telemetry before it is thrown.
            var exs = limits.Validate();
            if (exs.Count > 0)
            {
                var aex = new AggregateException("Limits are not valid", exs);
                CommonLib.Telemetry.TrackException(aex);
                throw aex;
            }
            if (!limits.Matches(field))
                throw new ArgumentOutOfRangeException("Field and limit pixel sizes don't match");

            // Item2 lists one entry per solver column, in column order, giving whether that column
            // is a cut or a fill and which cell it belongs to.
            var modelCrossIndexList = setupModel(field, ref limits, progressUpdater);
            var model = modelCrossIndexList.Item1;
            var crossIndexList = modelCrossIndexList.Item2;

            progressUpdater?.Invoke(0, "                Optimizing...                ");
            long iter = 0;
            // Solver progress is logarithmic in the iteration count. At 5 iterations, log base 201
            // of 2 gives 13. At 1000 iterations, log base 201 of 201 is 1 and gives 100. Beyond
            // that, PROGRESS_MODEL caps the value.
            _callback = (cps, msgno, ndouble, dvec, nint, ivec, nchar, cvec) =>
            {
                int position = Math.Min(PROGRESS_MODEL, (int)(100 * Math.Log(1 + (++iter) * 0.2, 201)));
                // A progress updater that returns true, or a Cancel call, stops the native solve
                // by throwing out of the callback. The catch-all below then deletes the model and
                // rethrows.
                if (progressUpdater?.Invoke(position, null) == true || _cancelling)
                    throw new OperationCanceledException();
            };
            Clp.Clp_registerCallBack(model, _callback);

            var result = Status.Unknown;
            try
            {
                // The attributes on this method let the runtime deliver the
                // AccessViolationException from native code to the catch below instead of ending
                // the process.
                result = Clp.Clp_initialDualSolve(model);
            }
            catch (AccessViolationException) // happens with small holes and some constraints
            {
                // After an access violation, the native library is reloaded before the specific
                // exception is raised.
                Clp.ReloadLibrary();
                throw new ProbablySmallHolesCausingAccessViolation("Primary solver warning raised - Try changing the constraints and/or removing small holes in the field, and run again, or if you think the constraints are good and there are no holes, please send Support your save file and a description of what you were doing.");
            }
            catch
            {
                Clp.Clp_deleteModel(model);
                throw;
            }
            // Every status other than Optimal throws in the switch below, so the model is released
            // here first. The Optimal path releases it after copying the solution.
            if (result != Status.Optimal)
                Clp.Clp_deleteModel(model);
            switch (result)
            {
                case Status.Unknown:
                    throw new NotImplementedException("Model may not have run");
                case Status.Optimal:
                    optimal = true;
                    break;
                case Status.PrimalInfeasible:
                case Status.DualInfeasible:
                    throw new NoValidSolutionException("Model is too constrained - try again with more relaxed limits.");
                case Status.StoppedByIterationsOrTime:
                    throw new NotImplementedException("Retrieving model after timeout is not implemented - please send support your save file and a description of what you were doing.");
                case Status.StoppedByErrors:
                    throw new InvalidModelException("Solver encountered errors - please send support your save file and a description of what you were doing.");
                case Status.StoppedByEvent:
                    throw new InvalidModelException("Solver encountered unexpected event - please send support your save file and a description of what you were doing.");
                default:
                    throw new NotImplementedException("Internal value returned - please send support your save file and a description of what you were doing.");
            }

            // The solution length is read back from the model rather than taken from setupModel's
            // variable count.
            int actualColumns = Clp.Clp_numberColumns(model);
            var solutionBuffer = new double[actualColumns];
            // The copy must happen before Clp_deleteModel, because the pointer returned here
            // refers to memory owned by the model.
            Marshal.Copy(Clp.Clp_primalColumnSolution(model), solutionBuffer, 0, actualColumns);

            Clp.Clp_deleteModel(model);
            model = IntPtr.Zero;

            // solutionBuffer[k] belongs to the cell and cut/fill type at crossIndexList[k].
            // FixedPixels may have gained entries inside setupModel, because limits is passed by
            // reference.
            return Field.ConstructCutFill(solutionBuffer, crossIndexList, limits.FixedPixels, field);
        }

        /// <exception cref="Exception">
        /// Various errors, including:
        /// If outputs are out of range - when the model is bad.
        /// </exception>
        /// <exception cref="NullReferenceException">
        /// DesignLimits object was not loaded correctly.</exception>
        private (IntPtr, List<(OmniVarType vType, int row, int col)>)
            setupModel(Field field, ref DesignLimits limits, Func<int, string, bool> progressUpdater)
        {
            bool? cancelling = false;
            int prevProgress = -1;

            // Converts a 0 to 1 fraction to a percentage. If the percentage equals the previous
            // call's value, it passes 9999 instead. A true return from the updater cancels the
            // build.
            void f(double progress) // probably not threadsafe
            {
                int progress100 = (int)(progress * 100);
                cancelling = progressUpdater?.Invoke(progress100 != prevProgress ? progress100 : 9999, null);
                prevProgress = progress100;
                if (cancelling == true)
                    throw new OperationCanceledException();
            }

            // Returns true when at least two of the three fixed elevations are null, meaning those
            // cells are not fixed. For example, fixed, null, null gives true, and null, fixed,
            // fixed gives false.
            bool atLeastTwoFree(double? dl, double? dm, double? dn)
            {
                return dl != null && dm == null && dn == null ||
                       dl == null && (dm == null || dn == null);
            }

            int rows = field.Rows;
            int cols = field.Cols;

            // Column index k of the model is varList[k]. Columns are appended in the same order as
            // the bounds in lower and upper, so all three stay aligned.
            var varList = new List<(OmniVarType vType, int row, int col)>();
            var cutFillIndexes = new (int cut, int fill)[rows, cols];
            for (var i = 0; i < rows; i++)
                for (var j = 0; j < cols; j++)
                {
                    cutFillIndexes[i, j].cut = -1;
                    cutFillIndexes[i, j].fill = -1;
                }
            var lower = new List<double>();
            var upper = new List<double>();
            // indexCut and indexFill count cut and fill columns. They are used later only to size
            // the coefficient lists.
            int indexCut = 0, indexFill = 0, varCount = 0;

            // make variables
            for (var i = 0; i < rows; ++i)
            {
                f(0.04 * i / rows);
                for (var j = 0; j < cols; ++j)
                {
                    var w = field[i, j];
                    // Cells with no elevation, and cells already fixed, get no column. Their
                    // height enters the constraints as a constant instead.
                    if (w == null || !(limits.FixedPixels?[i, j] == null)) continue;

                    // The bounds are on the elevation change at the cell, with fill positive and
                    // cut negative. They start unbounded, and consLower and consUpper record which
                    // limit set each bound, for error reporting.
                    var lowerBound = double.MinValue;
                    var upperBound = double.MaxValue;
                    var consUpper = ConstraintType.Undefined;
                    var consLower = ConstraintType.Undefined;

                    // Regions are applied in order. A later region's cut or fill limit replaces
                    // the bound outright, while height limits only tighten it. A null Region
                    // applies to every cell.
                    foreach (var lims in limits.RegionLims)
                    {
                        if (lims.Region != null && !lims.Region(i, j)) continue;
                        if (lims.CutP)
                        {
                            // A cut limit of 2 m allows the elevation to drop by at most 2, so the
                            // lower bound on the change becomes -2.
                            lowerBound = -lims.CutUpperM;
                            consLower = ConstraintType.ExcavationCut;
                        }
                        if (lims.FillP)
                        {
                            upperBound = lims.FillUpperM;
                            consUpper = ConstraintType.FillDeposit;
                        }
                        if (lims.HeightLowerP)
                        {
                            // With HeightLowerM 100 and an elevation of 98, the change must be at
                            // least 2, so at least 2 m of fill is needed.
                            var bound = lims.HeightLowerM - w.Value;
                            if (bound > lowerBound)
                            {
                                lowerBound = bound;
                                consLower = ConstraintType.HeightLower;
                            }
                        }
                        if (lims.HeightUpperP)
                        {
                            var bound = lims.HeightUpperM - w.Value;
                            if (bound < upperBound)
                            {
                                upperBound = bound;
                                consUpper = ConstraintType.HeightUpper;
                            }
                        }

                        // Design-surface limits apply only where the design field has a value at
                        // this cell. The offset shifts the design surface before the comparison.
                        var fieldVal = lims.HeightLowerField?[i, j];
                        if (lims.HeightLowerDesignP && fieldVal != null)
                        {
                            var bound = fieldVal.Value + lims.HeightLowerDesignOffsetM - w.Value;
                            if (bound > lowerBound)
                            {
                                lowerBound = bound;
                                consLower = ConstraintType.HeightLowerField;
                            }
                        }

                        fieldVal = lims.HeightUpperField?[i, j];
                        if (lims.HeightUpperDesignP && fieldVal != null)
                        {
                            var bound = fieldVal.Value + lims.HeightUpperDesignOffsetM - w.Value;
                            if (bound < upperBound)
                            {
                                upperBound = bound;
                                consUpper = ConstraintType.HeightUpperField;
                            }
                        }
                    }

                    // add to lists
                    if (OptimisationHub.NearlyEqual(lowerBound, upperBound, 1e-8))
                    {
                        // This is a workaround to fix rounding errors and small numerical issues
                        // that result in the optimiser not finding a solution.
                        limits.FixedPixels ??= Field.MakeFlatField(
                            field.Rows,
                            field.Cols,
                            null,
                            field.PixelSizeX,
                            field.PixelSizeY,
                            field.NullValue);
                        // When the two bounds coincide, the cell is fixed at its elevation plus
                        // that change instead of getting a column. FixedPixels is created on first
                        // use, and the slope and curvature loops below read it as a constant.
                        limits.FixedPixels[i, j] = field.Elevations[i, j] + lowerBound;
                    }
                    else if (lowerBound > upperBound + 1e-8) // needs tolerance
                        throw new ConstraintClashException($"Overlapping cut/fill bounds at [{i},{j}]", consLower | consUpper);
                    else if (lowerBound >= 0) // both positive
                    {
                        // Bounds of 0.5 to 3 give a single fill column on the range 0.5 to 3.
                        indexFill++;
                        varList.Add((OmniVarType.fill, i, j));
                        cutFillIndexes[i, j].fill = varCount++;
                        lower.Add(lowerBound);
                        upper.Add(upperBound);
                    }
                    else if (upperBound <= 0) // both negative
                    {
                        // A cut column holds a positive magnitude, so the bounds are negated and
                        // swapped. A change of -3 to -1 becomes a cut of 1 to 3.
                        indexCut++;
                        varList.Add((OmniVarType.cut, i, j));
                        cutFillIndexes[i, j].cut = varCount++;
                        lower.Add(-upperBound);
                        upper.Add(-lowerBound);
                    }
                    else // overlapped at 0m
                    {
                        // The range spans zero, so the cell gets a cut column and then a fill
                        // column, both starting at 0. A change of -2 to 5 gives a cut of 0 to 2
                        // and a fill of 0 to 5.
                        indexCut++;
                        indexFill++;
                        varList.Add((OmniVarType.cut, i, j));
                        varList.Add((OmniVarType.fill, i, j));
                        cutFillIndexes[i, j].cut = varCount++;
                        cutFillIndexes[i, j].fill = varCount++;
                        lower.Add(0);
                        lower.Add(0);
                        upper.Add(-lowerBound);
                        upper.Add(upperBound);
                    }
                }
            }
            double[] lowerVars = lower.ToArray();
            lower = null; // free memory
            double[] upperVars = upper.ToArray();
            upper = null; // free memory

            // set up integers
            var areIntegers = new double[varCount];
            // Each cut column gets 1 and each fill column 0. In Clp's C interface, this slot of
            // Clp_loadProblem holds the objective coefficients, so with minimisation set below,
            // the solve minimises total cut.
            for (int i = 0; i < varCount; i++)
            {
                f(0.04 + 0.01 * i / varCount);
                if (varList[i].vType == OmniVarType.cut)
                    areIntegers[i] = 1;
            }

            // set up aggregate constraints
            // all constraints are >= lowerConstraint and <= upperConstraint.
            int rowIndex = 1;
            // Row 0 is the earth balance row, so every other row index is at least 1. The
            // rowRecord arrays rely on this, using 0 to mean that no row exists.
            int idxTotalCut = rowIndex;
            rowIndex += (limits.CutTotalP) ? 1 : 0;
            int idxTotalFill = rowIndex;
            rowIndex += (limits.FillTotalP) ? 1 : 0;
            var lowerConstraint = new List<double> { };
            var upperConstraint = new List<double> { };
            // Row 0 is an equality. Cut columns carry -1 and fill columns carry CutFillRatio, so
            // CutFillRatio × total fill − total cut = CutFillRatio × (ImportFillM − ExportCutM).
            // With a ratio of 1.2, an import of 10 and an export of 0, the right-hand side is 12.
            double CutFillRatioTimesExcavationMinusImport = limits.CutFillRatio * (limits.ImportFillM - limits.ExportCutM);
            lowerConstraint.Add(CutFillRatioTimesExcavationMinusImport);
            upperConstraint.Add(CutFillRatioTimesExcavationMinusImport);
            // The optional total rows bound the sum of all cut, or all fill, columns between 0 and
            // the user's maximum.
            if (limits.CutTotalP)
            {
                lowerConstraint.Add(0);
                upperConstraint.Add(limits.CutTotalUpperM);
            }
            if (limits.FillTotalP)
            {
                lowerConstraint.Add(0);
                upperConstraint.Add(limits.FillTotalUpperM);
            }

            // Slopes
            int itemCounterDirSlope = 0;
            int idxDirSlope = rowIndex;
            // Holds the row index of the slope between cells (i,j) and (i+1,j). An entry of 0
            // means no row was made there.
            var rowRecordDirSlope = new int[rows - 1, cols];
            if (limits.AnyDirSlopeLims)
            {
                for (int i = 0; i < rows - 1; i++)
                {
                    f(0.05 + 0.02 * i / rows);
                    for (int j = 0; j < cols; j++)
                    {
                        double? hCell0 = field[i, j];
                        double? hCell1 = field[i + 1, j];
                        double? fCell0 = limits.FixedPixels?[i, j];
                        double? fCell1 = limits.FixedPixels?[i + 1, j];
                        foreach (var lims in limits.RegionLims)
                        {
                            // A row is made only when both cells have elevations, at least one of
                            // them is free, and some region with a slope limit covers (i,j). The
                            // first such region supplies the limits, and break stops the search.
                            if ((!lims.DirSlopeLowerP && !lims.DirSlopeUpperP) ||
                                hCell0 == null || hCell1 == null ||
                                fCell0 != null && fCell1 != null ||
                                lims.Region != null && !lims.Region(i, j))
                                continue;
                            // value is the current difference h(i,j) − h(i+1,j), using fixed
                            // heights where they exist. The row's activity is the change at
                            // (i+1,j) minus the change at (i,j).
                            double value = (fCell0 ?? hCell0.Value) - (fCell1 ?? hCell1.Value);
                            rowRecordDirSlope[i, j] = idxDirSlope + itemCounterDirSlope++;
                            // Bounding that activity by value + lower and value + upper keeps the
                            // new difference h(i+1,j) − h(i,j) within the lower and upper slope
                            // limits. For example, with heights 10 and 9 and limits of ±0.5, the
                            // row range is 0.5 to 1.5.
                            lowerConstraint.Add(lims.DirSlopeLowerP ? value + lims.DirSlopeLowerM : double.MinValue);
                            upperConstraint.Add(lims.DirSlopeUpperP ? value + lims.DirSlopeUpperM : double.MaxValue);
                            break;
                        }
                    }
                }
                rowIndex += itemCounterDirSlope;
            }
            int itemCounterCrossSlope = 0;
            int idxCrossSlope = rowIndex;
            var rowRecordCrossSlope = new int[rows, cols - 1];
            if (limits.AnyCrossSlopeLims)
            {
                for (int i = 0; i < rows; i++)
                {
                    f(0.07 + 0.02 * i / rows);
                    for (int j = 0; j < cols - 1; j++)
                    {
                        double? hCell0 = field[i, j];
                        double? hCell1 = field[i, j + 1];
                        double? fCell0 = limits.FixedPixels?[i, j];
                        double? fCell1 = limits.FixedPixels?[i, j + 1];
                        foreach (var lims in limits.RegionLims)
                        {
                            if ((!lims.CrossSlopeLowerP && !lims.CrossSlopeUpperP) ||
                                hCell0 == null || hCell1 == null ||
                                fCell0 != null && fCell1 != null ||
                                lims.Region != null && !lims.Region(i, j))
                                continue;
                            double value = (fCell0 ?? hCell0.Value) - (fCell1 ?? hCell1.Value);
                            rowRecordCrossSlope[i, j] = idxCrossSlope + itemCounterCrossSlope++;
                            lowerConstraint.Add(lims.CrossSlopeLowerP ? value + lims.CrossSlopeLowerM : double.MinValue);
                            upperConstraint.Add(lims.CrossSlopeUpperP ? value + lims.CrossSlopeUpperM : double.MaxValue);
                            break;
                        }
                    }
                }
                rowIndex += itemCounterCrossSlope;
            }

            // Curvature
            int itemCounterDirRate = 0;
            int idxDirRate = rowIndex;
            // Holds the curvature row for cells (i,j), (i+1,j) and (i+2,j). A single global
            // DirRateUpperM applies, and regions only decide where rows are made.
            var rowRecordDirRate = new int[rows - 2, cols];
            if (limits.DirRateUpperP)
            {
                for (int i = 0; i < rows - 2; i++)
                {
                    f(0.09 + 0.02 * i / rows);
                    for (int j = 0; j < cols; j++)
                    {
                        double? hCell0 = field[i, j];
                        double? hCell1 = field[i + 1, j];
                        double? hCell2 = field[i + 2, j];
                        double? fCell0 = limits.FixedPixels?[i, j];
                        double? fCell1 = limits.FixedPixels?[i + 1, j];
                        double? fCell2 = limits.FixedPixels?[i + 2, j];
                        foreach (var lims in limits.RegionLims)
                        {
                            // A row is made only when all three cells have elevations, at most one
                            // is fixed, and some region covers (i,j).
                            if (hCell0 == null || hCell1 == null || hCell2 == null ||
                                !atLeastTwoFree(fCell0, fCell1, fCell2) ||
                                lims.Region != null && !lims.Region(i, j))
                                continue;
                            // value is the current second difference 2h1 − h0 − h2. The row's
                            // activity is the change at cell 0 − 2 × the change at cell 1 + the
                            // change at cell 2.
                            double value = 2 * (fCell1 ?? hCell1.Value)
                                               - (fCell2 ?? hCell2.Value)
                                               - (fCell0 ?? hCell0.Value);
                            rowRecordDirRate[i, j] = idxDirRate + itemCounterDirRate++;
                            // Bounds of value ± rate keep the new second difference within ± rate.
                            lowerConstraint.Add(value - limits.DirRateUpperM);
                            upperConstraint.Add(value + limits.DirRateUpperM);
                            break;
                        }
                    }
                }
                rowIndex += itemCounterDirRate;
            }
            int itemCounterCrossRate = 0;
            int idxCrossRate = rowIndex;
            var rowRecordCrossRate = new int[rows, cols - 2];
            if (limits.CrossRateUpperP)
            {
                for (int i = 0; i < rows; i++)
                {
                    f(0.11 + 0.02 * i / rows);
                    for (int j = 0; j < cols - 2; j++)
                    {
                        double? hCell0 = field[i, j];
                        double? hCell1 = field[i, j + 1];
                        double? hCell2 = field[i, j + 2];
                        double? fCell0 = limits.FixedPixels?[i, j];
                        double? fCell1 = limits.FixedPixels?[i, j + 1];
                        double? fCell2 = limits.FixedPixels?[i, j + 2];
                        foreach (var lims in limits.RegionLims)
                        {
                            if (hCell0 == null || hCell1 == null || hCell2 == null ||
                                !atLeastTwoFree(fCell0, fCell1, fCell2) ||
                                lims.Region != null && !lims.Region(i, j))
                                continue;
                            double value = 2 * (fCell1 ?? hCell1.Value)
                                               - (fCell2 ?? hCell2.Value)
                                               - (fCell0 ?? hCell0.Value);
                            rowRecordCrossRate[i, j] = idxCrossRate + itemCounterCrossRate++;
                            lowerConstraint.Add(value - limits.CrossRateUpperM);
                            upperConstraint.Add(value + limits.CrossRateUpperM);
                            break;
                        }
                    }
                }
                rowIndex += itemCounterCrossRate;
            }

            // A capacity estimate for the sparse lists. Each column has a balance entry, one
            // total-row entry, and up to two entries per slope row and three per curvature row.
            int ncoefficients = varCount + (limits.CutTotalP ? indexCut : 0) + (limits.FillTotalP ? indexFill : 0)
            + 4 * (itemCounterDirSlope + itemCounterCrossSlope)
            + 6 * (itemCounterDirRate + itemCounterCrossRate);
            // The matrix is stored column by column in compressed sparse form. columnStarts[k] is
            // where column k's entries begin in rowIndices and coefficients, and the final element
            // is the total entry count.
            int[] columnStarts = new int[varCount + 1];
            int index = 0;
            columnStarts[index++] = 0;
            int sparseIdx = 0;
            var rowIndices = new List<int>(ncoefficients);
            var coefficients = new List<double>(ncoefficients);

            // Adds this column's coefficient to a neighbouring slope or curvature row. It is
            // skipped when the neighbour would fall outside the grid, or when rowRecord holds 0
            // because no row was made.
            void add(bool when, int[,] rowRecord, int row, int col, double coefficient)
            {
                if (!when)
                    return;
                int v = rowRecord[row, col];
                // Row 0 is the balance row and never appears in rowRecord, so a value of 0 or less
                // means that no row exists.
                if (v <= 0)
                    return;
                rowIndices.Add(v);
                coefficients.Add(coefficient);
                sparseIdx++;
            }

            // Columns are emitted in varList order, which matches the order of the bounds arrays.
            foreach (var c in varList)
            {
                OmniVarType vType = c.vType;
                int row = c.row;
                int col = c.col;
                f(0.13 + 0.87 * index / varCount);
                // Every column has an entry in the balance row, so no column is empty.
                rowIndices.Add(0);
                coefficients.Add((vType == OmniVarType.cut) ? -1.0 : limits.CutFillRatio);
                sparseIdx++;
                if (vType == OmniVarType.cut)
                {
                    if (limits.CutTotalP)
                    {
                        rowIndices.Add(idxTotalCut);
                        coefficients.Add(1.0);
                        sparseIdx++;
                    }

                    // A cut lowers the cell, so its coefficients are the negatives of the fill
                    // coefficients. For a slope row, a cell counts +1 as the first cell and −1 as
                    // the second.
                    add(0 < row, rowRecordDirSlope, row - 1, col, -1.0);
                    add(row < rows - 1, rowRecordDirSlope, row, col, 1.0);
                    add(0 < col, rowRecordCrossSlope, row, col - 1, -1.0);
                    add(col < cols - 1, rowRecordCrossSlope, row, col, 1.0);
                    add(1 < row, rowRecordDirRate, row - 2, col, -1.0);
                    add(0 < row && row < rows - 1, rowRecordDirRate, row - 1, col, 2.0);
                    add(row < rows - 2, rowRecordDirRate, row, col, -1.0);
                    add(1 < col, rowRecordCrossRate, row, col - 2, -1.0);
                    add(0 < col && col < cols - 1, rowRecordCrossRate, row, col - 1, 2.0);
                    add(col < cols - 2, rowRecordCrossRate, row, col, -1.0);
                }
                else
                {
                    if (limits.FillTotalP)
                    {
                        rowIndices.Add(idxTotalFill);
                        coefficients.Add(1.0);
                        sparseIdx++;
                    }

                    // Fill coefficients follow the change at each cell. A cell counts −1 in a
                    // slope row as the first cell and +1 as the second, and +1, −2, +1 in a
                    // curvature row as cells 0, 1 and 2.
                    add(0 < row, rowRecordDirSlope, row - 1, col, 1.0);
                    add(row < rows - 1, rowRecordDirSlope, row, col, -1.0);
                    add(0 < col, rowRecordCrossSlope, row, col - 1, 1.0);
                    add(col < cols - 1, rowRecordCrossSlope, row, col, -1.0);
                    add(1 < row, rowRecordDirRate, row - 2, col, 1.0);
                    add(0 < row && row < rows - 1, rowRecordDirRate, row - 1, col, -2.0);
                    add(row < rows - 2, rowRecordDirRate, row, col, 1.0);
                    add(1 < col, rowRecordCrossRate, row, col - 2, 1.0);
                    add(0 < col && col < cols - 1, rowRecordCrossRate, row, col - 1, -2.0);
                    add(col < cols - 2, rowRecordCrossRate, row, col, 1.0);
                }
                // Marks where the next column starts, or the end of the data after the last
                // column.
                columnStarts[index++] = sparseIdx;
            }

            // make model
            var model = Clp.Clp_newModel();
            // The last Win32 error is included in the message as extra diagnostic information.
            if (model == IntPtr.Zero)
            {
                var e = Marshal.GetLastWin32Error();
                throw new OutOfMemoryException($"Cannot make Clp Model (code: {e})");
            }

            Clp.Clp_setOptimizationDirection(model, 1); // minimize

            int[] rowIdx = rowIndices.ToArray();
            double[] coeff = coefficients.ToArray();
            double[] lower_constraint = lowerConstraint.ToArray();
            double[] upper_constraint = upperConstraint.ToArray();

            // rowIndex now equals the total number of rows, which is also the number of entries in
            // lower_constraint and upper_constraint.
            Clp.Clp_loadProblem(model, varCount, rowIndex, columnStarts, rowIdx, coeff, lowerVars, upperVars, areIntegers, lower_constraint, upper_constraint);
            return (model, varList);
        }

        #region Convenience functions for debugging

        /// <summary>
        /// Returns the dual value for each row, or null when there is no model or the solver
        /// returns no buffer.
        /// </summary>
        private static double[] pullRowSolutionDual(IntPtr model)
        {
            if (model == IntPtr.Zero) return null;
            int actualRows = Clp.Clp_numberRows(model);
            var dualSolutionBuffer = new double[actualRows];
            var buff = Clp.Clp_dualRowSolution(model);
            if (buff == IntPtr.Zero) return null;
            Marshal.Copy(buff, dualSolutionBuffer, 0, actualRows);
            return dualSolutionBuffer;
        }

        /// <summary>
        /// Returns the dual values for each column, which Clp gives as reduced costs, or null when
        /// there is no model or no buffer.
        /// </summary>
        private static double[] pullColumnSolutionDual(IntPtr model)
        {
            if (model == IntPtr.Zero) return null;
            int actualColumns = Clp.Clp_numberColumns(model);
            var dualSolutionBuffer = new double[actualColumns];
            var buff = Clp.Clp_dualColumnSolution(model);
            if (buff == IntPtr.Zero) return null;
            Marshal.Copy(buff, dualSolutionBuffer, 0, actualColumns);
            return dualSolutionBuffer;
        }

        /// <summary>
        /// Returns each row's primal activity, the value of its linear expression, or null when
        /// there is no model or no buffer.
        /// </summary>
        private static double[] pullRowSolutionPrimal(IntPtr model)
        {
            if (model == IntPtr.Zero) return null;
            int actualRows = Clp.Clp_numberRows(model);
            var primalSolutionBuffer = new double[actualRows];
            var buff = Clp.Clp_primalRowSolution(model);
            if (buff == IntPtr.Zero) return null;
            Marshal.Copy(buff, primalSolutionBuffer, 0, actualRows);
            return primalSolutionBuffer;
        }
        #endregion
    }
}
