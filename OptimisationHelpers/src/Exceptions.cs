using System;

namespace OptimisationHelpers
{
    /// <summary>The limits leave no design that meets them all.</summary>
    public class NoValidSolutionException : Exception
    {
        public NoValidSolutionException(string message) : base(message) { }
    }

    /// <summary>The solver could not work the model through.</summary>
    public class InvalidModelException : Exception
    {
        public InvalidModelException(string message) : base(message) { }
    }

    /// <summary>The native solver failed with an access violation, which small holes in the field are known to cause.</summary>
    public class ProbablySmallHolesCausingAccessViolation : Exception
    {
        public ProbablySmallHolesCausingAccessViolation(string message) : base(message) { }
    }

    /// <summary>Two limits on one cell leave it no height at all; ConstraintTypes names both.</summary>
    public class ConstraintClashException : Exception
    {
        public ConstraintClashException(string message, ConstraintType constraintTypes) : base(message)
        {
            ConstraintTypes = constraintTypes;
        }

        public ConstraintType ConstraintTypes { get; }
    }
}
