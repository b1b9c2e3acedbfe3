using System;

namespace OptimisationHelpers
{
    /// <summary>
    /// A cut/fill designer: finds the change in height of every cell of a field that keeps within the design
    /// limits, balances cut against fill and moves the least earth.
    /// </summary>
    public interface IOptimiser
    {
        /// <returns>The change in height of each cell in [row, col] (cut negative), the field's null value where it has no height.</returns>
        double[,] Optimise(Field field, ref DesignLimits limits, out bool optimal, double[,] drainageHints, Func<int, string, bool> progressUpdater = null);

        void Cancel();
    }

    /// <summary>
    /// Marks an optimiser column as the cut (lowering) or the fill (raising) of one cell.
    /// </summary>
    public enum OmniVarType
    {
        cut,
        fill
    }

    /// <summary>
    /// The per-cell limits that set a cell's bounds, combined when two of them clash.
    /// </summary>
    [Flags]
    public enum ConstraintType
    {
        Undefined = 0,
        ExcavationCut = 1,
        FillDeposit = 2,
        HeightLower = 4,
        HeightUpper = 8,
        HeightLowerField = 16,
        HeightUpperField = 32
    }

    public static class OptimisationHub
    {
        public static bool NearlyEqual(double a, double b, double eps)
        {
            return Math.Abs(a - b) <= eps;
        }
    }
}
