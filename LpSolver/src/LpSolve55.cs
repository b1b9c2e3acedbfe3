/*
 * Declares the lp_solve entry points that LpModel calls on a native model handle, all with the
 * stdcall convention. It also holds the constraint type codes and the solve status codes that
 * LpModel compares against. Boolean results and the row-mode flag are marshalled as single bytes.
 */
using System;
using System.Runtime.InteropServices;

namespace LpSolver
{
    /// <summary>
    /// The calls of the lp_solve 5.5 library used here: lpsolve55.dll on Windows, Debian's lp-solve package
    /// (/usr/lib/lp_solve/liblpsolve55.so, mapped in LpSolver.dll.config) under Mono.
    /// </summary>
    internal static class LpSolve55
    {
        /// <summary>
        /// Given without a file extension so that the runtime can resolve the platform's library
        /// file.
        /// </summary>
        private const string Library = "lpsolve55";

        /// <summary>
        /// Constraint types passed as constr_type to add_constraintex.
        /// </summary>
        public const int LE = 1;
        public const int GE = 2;
        public const int EQ = 3;

        /// <summary>
        /// Status codes returned by solve.
        /// </summary>
        public const int OPTIMAL = 0;
        public const int SUBOPTIMAL = 1;
        public const int INFEASIBLE = 2;
        public const int UNBOUNDED = 3;
        public const int USERABORT = 6;
        public const int PRESOLVED = 9;

        /// <summary>
        /// A non-zero return asks solve to stop, which then reports USERABORT. The delegate must
        /// stay alive while solve can call it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int AbortFunc(IntPtr lp, IntPtr userhandle);

        /// <summary>
        /// Returns IntPtr.Zero on failure; with zero rows, constraints are added afterwards.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr make_lp(int rows, int columns);

        [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
        public static extern void delete_lp(IntPtr lp);

        [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
        public static extern void set_verbose(IntPtr lp, int verbose);

        [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
        public static extern void set_minim(IntPtr lp);

        /// <summary>
        /// count entries of row go to the one-based columns listed in colno.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool set_obj_fnex(IntPtr lp, int count, double[] row, int[] colno);

        [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool set_bounds(IntPtr lp, int colnr, double lower, double upper);

        [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool set_add_rowmode(IntPtr lp, [MarshalAs(UnmanagedType.U1)] bool turnon);

        /// <summary>
        /// Adds one row whose count coefficients in row apply to the one-based columns in colno.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool add_constraintex(IntPtr lp, int count, double[] row, int[] colno, int constr_type, double rh);

        /// <summary>Turns a GE row with right-hand side rh into rh &lt;= row &lt;= rh + deltavalue.</summary>
        [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool set_rh_range(IntPtr lp, int rownr, double deltavalue);

        [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
        public static extern void put_abortfunc(IntPtr lp, AbortFunc newctrlc, IntPtr ctrlchandle);

        /// <summary>
        /// Returns one of the status codes above or another lp_solve status.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
        public static extern int solve(IntPtr lp);

        /// <summary>
        /// The caller allocates var with one element per column.
        /// </summary>
        [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool get_variables(IntPtr lp, double[] var);
    }
}
