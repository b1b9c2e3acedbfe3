namespace ClpHub
{
    // Clp Solver options
    public enum FormatType
    {
        /// <summary>
        /// If goes all the way round (or is just a 2d representation) is
        /// normal is best (10,2) or (8,1)
        /// </summary>
        normal = 0,
        /// <summary>
        /// The pairs give digits and the number of values per line, as in the entry above.
        /// </summary>
        extra = 1,   // extra accuracy (17,2) or (15,1)
        hex = 2,   // hex is also available (16,1) as is is less readable
    };
    public enum PresolveType
    {
        /// <summary>
        /// Do presolve in a loop until no changes.
        /// </summary>
        presolveOn = 0,
        /// <summary>
        /// Stop doing presolve
        /// </summary>
        presolveOff = 1,
        /// <summary>
        /// Do a defined number of presolve passes
        /// </summary>
        presolveNumber = 2,
        /// <summary>
        /// Do a defined number of presolve passes, but make sure at least one
        /// pass does nothing if it looks hopeful and there is something in
        /// model which provides some hope of a big gain.
        /// </summary>
        presolveNumberCost = 3,
    };

    public enum SolveType
    {
        /// <summary>
        /// Solves using the dual solver.
        /// </summary>
        useDual = 0,
        /// <summary>
        /// Solves using the primal solver.
        /// </summary>
        usePrimal = 1,
        /// <summary>
        /// Solves using the LP if easy, otherwise sprint.
        /// </summary>
        usePrimalorSprint = 2,
        /// <summary>
        /// Solves using the barrier, with crossover.
        /// </summary>
        useBarrier = 3,
        /// <summary>
        /// Solves using the barrier without crossover.
        /// </summary>
        useBarrierNoCross = 4,
        /// <summary>
        /// Automatic - experiments with some options.
        /// </summary>
        automatic = 5,
        /// <summary>
        /// Solves using Dantzig-Wolfe, stopoing as soon as a primal-basic
        /// solution is found (at the end of phase one).
        /// </summary>
        tryDantzigWolfe = 6,
        /// <summary>
        /// Solves using Benders methodology.
        /// </summary>
        tryBenders = 7,
        /// <summary>
        /// Bug in Clp, do not use.
        /// </summary>
        notImplemented = 8
    };
    /// <summary>
    /// The number of values written per line.
    /// </summary>
    public enum NumberAcross
    {
        One = 1,
        Two = 2,
    };

    /// <summary>
    /// These values must match the integer status codes the solver returns, because its results are
    /// cast directly to this enum.
    /// </summary>
    public enum Status
    {
        /// <summary>
        /// Return this by accident in the best case - means something
        /// bad happened.
        /// </summary>
        Unknown = -1,
        /// <summary>
        /// Optimal Solution Found
        /// </summary>
        Optimal = 0,

        /// <summary>
        /// The constraints and bounds leave no feasible point.
        /// </summary>
        PrimalInfeasible = 1,
        /// <summary>
        /// The problem is unbounded or has no dual solution; Optimise reports it the same way as a
        /// primal infeasible result.
        /// </summary>
        DualInfeasible = 2,
        /// <summary>
        /// Stopped by iterations or time.
        /// </summary>
        StoppedByIterationsOrTime = 3,
        /// <summary>
        /// Stopped by too many numerical difficulties.
        /// </summary>
        StoppedByErrors = 4,
        /// <summary>
        /// Stopped by some event within callback.
        /// </summary>
        StoppedByEvent = 5,
    }
    /// <summary>
    /// These secondary status codes from the solver give more detail about the main Status.
    /// </summary>
    public enum Substatus
    {
        None = 0,
        PrimalInfeasibleBecauseDualLimitReached = 1,
        ScaledOptimalUnscaledHasPrimalInfeasible = 2,
        ScaledOptimalUnscaledHasDualInfeasible = 3,
        ScaledOptimalUnscaledHasBothInfeasible = 4,
        GivingUpInPrimalWithFlaggedVariables = 5,
        EmptyProblem = 6,
        PostSolveSaysNotOptimal = 7,
        BadElement = 8,
        TimeExpired = 9,
        StoppedAsPrimalFeasible = 10
    }

    /// <summary>
    /// A byte-sized basis status is kept for each row and column; the values must match the
    /// solver's own codes.
    /// </summary>
    public enum VariableStatus : byte
    {
        IsFree = 0,
        Basic = 1,
        AtUpperBound = 2,
        AtLowerBound = 3,
        SuperBasic = 4,
        IsFixed = 5
    }
}
