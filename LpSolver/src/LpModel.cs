/*
 * Collects a linear programme in managed lists and builds the native lp_solve model only inside
 * Solve, freeing it before Solve returns. AddRow entries refer to columns by the zero-based index
 * that AddColumn returns. Solve turns each row into one lp_solve constraint: an equality, a
 * one-sided inequality or a ranged greater-or-equal row. It then maps the solver status to the
 * optimal flag or to an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OptimisationHelpers;

namespace LpSolver
{
    /// <summary>
    /// A linear programme held as bounded columns with costs and sparse rows lower &lt;= Σ coefficient * column
    /// &lt;= upper, minimised by lp_solve. Bounds at or beyond ±1e30 (double.MinValue, double.MaxValue) are open.
    /// </summary>
    internal class LpModel
    {
        /// <summary>
        /// clamp folds larger magnitudes, double.MaxValue included, onto ±1e30, so open bounds
        /// compare equal to ±Infinity below.
        /// </summary>
        private const double Infinity = 1e30;
        private readonly List<double> _lower = new List<double>();
        private readonly List<double> _upper = new List<double>();
        private readonly List<double> _cost = new List<double>();
        /// <summary>
        /// Holds columns already shifted to lp_solve's one-based numbering, next to their
        /// coefficients.
        /// </summary>
        private readonly List<(double lower, double upper, int[] columns, double[] coefficients)> _rows =
            new List<(double, double, int[], double[])>();

        public int AddColumn(double lower, double upper, double cost)
        {
            _lower.Add(lower);
            _upper.Add(upper);
            _cost.Add(cost);
            // The index is the position in these lists, and it matches the position in the array
            // Solve returns.
            return _cost.Count - 1;
        }

        public void AddRow(double lower, double upper, List<(int column, double coefficient)> entries)
        {
            // lp_solve numbers its columns from 1.
            _rows.Add((lower, upper, entries.Select(e => e.column + 1).ToArray(), entries.Select(e => e.coefficient).ToArray()));
        }

        /// <summary>
        /// Solves the programme; abort is polled while lp_solve works and stops it when it returns true.
        /// </summary>
        /// <exception cref="NoValidSolutionException">No values meet every row and bound.</exception>
        /// <exception cref="OperationCanceledException">abort returned true.</exception>
        /// <exception cref="InvalidModelException">lp_solve failed.</exception>
        public double[] Solve(Func<bool> abort, out bool optimal)
        {
            int columns = _cost.Count;
            var lp = LpSolve55.make_lp(0, columns);
            if (lp == IntPtr.Zero)
                throw new OutOfMemoryException("Cannot make lp_solve model");
            // The delegate is held in a local so that it can be kept alive below while native code
            // holds a pointer to it.
            LpSolve55.AbortFunc abortFunc = (model, handle) => abort() ? 1 : 0;
            try
            {
                LpSolve55.set_verbose(lp, 1);
                LpSolve55.set_minim(lp);
                // Objective coefficients go to columns 1..columns in the order the columns were
                // added.
                LpSolve55.set_obj_fnex(lp, columns, _cost.ToArray(), Enumerable.Range(1, columns).ToArray());
                for (int c = 0; c < columns; c++)
                    LpSolve55.set_bounds(lp, c + 1, clamp(_lower[c]), clamp(_upper[c]));

                LpSolve55.set_add_rowmode(lp, true);
                foreach (var (lower, upper, cols, coefficients) in _rows)
                {
                    double lo = clamp(lower), hi = clamp(upper);
                    // Worked example: (2, 2) becomes EQ 2; (open, 5) becomes LE 5; (3, open)
                    // becomes GE 3; (1, 4) becomes GE 1 and gets its range in the loop below.
                    if (lo == hi)
                        LpSolve55.add_constraintex(lp, cols.Length, coefficients, cols, LpSolve55.EQ, lo);
                    else if (lo == -Infinity)
                        LpSolve55.add_constraintex(lp, cols.Length, coefficients, cols, LpSolve55.LE, hi);
                    else
                        LpSolve55.add_constraintex(lp, cols.Length, coefficients, cols, LpSolve55.GE, lo);
                }
                // Rows are changed only after row mode is switched off again.
                LpSolve55.set_add_rowmode(lp, false);
                // Rows are numbered from 1 in the order they were added, so r + 1 names row r. For
                // (1, 4) the range 3 makes it 1 <= row <= 4.
                for (int r = 0; r < _rows.Count; r++)
                {
                    double lo = clamp(_rows[r].lower), hi = clamp(_rows[r].upper);
                    if (lo != hi && lo != -Infinity && hi != Infinity)
                        LpSolve55.set_rh_range(lp, r + 1, hi - lo);
                }

                LpSolve55.put_abortfunc(lp, abortFunc, IntPtr.Zero);
                int status = LpSolve55.solve(lp);
                // Keeps the abort delegate from being collected while solve may still call it.
                GC.KeepAlive(abortFunc);
                switch (status)
                {
                    case LpSolve55.OPTIMAL:
                    case LpSolve55.PRESOLVED:
                        optimal = true;
                        break;
                    // A suboptimal result still returns values, with optimal set to false.
                    case LpSolve55.SUBOPTIMAL:
                        optimal = false;
                        break;
                    case LpSolve55.INFEASIBLE:
                    case LpSolve55.UNBOUNDED:
                        throw new NoValidSolutionException("Model is too constrained - try again with more relaxed limits.");
                    case LpSolve55.USERABORT:
                        throw new OperationCanceledException();
                    default:
                        throw new InvalidModelException($"Solver encountered errors (lp_solve status {status}) - please send support your save file and a description of what you were doing.");
                }

                // get_variables fills one value per column, in AddColumn order.
                var solution = new double[columns];
                LpSolve55.get_variables(lp, solution);
                return solution;
            }
            finally
            {
                // Runs on every path after make_lp succeeds, including the exceptions thrown from
                // the status switch.
                LpSolve55.delete_lp(lp);
            }
        }

        private static double clamp(double value) => Math.Max(-Infinity, Math.Min(Infinity, value));
    }
}
