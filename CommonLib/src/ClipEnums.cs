/*
 * Enumerations for polygon clipping: the boolean operation, the fill rule, subject or clip role
 * and the offset join style, plus an internal scan direction and two flag sets for edge sides and
 * protection.
 */
namespace CommonLib
{
    public enum Clip_Type
    {
        ctIntersection,
        ctUnion,
        ctDifference,
        ctXor
    }
    /// <summary>
    /// This internal Direction is a separate type from the public CommonLib.HelperCode.Direction.
    /// </summary>
    internal enum Direction { dRightToLeft, dLeftToRight }
    /// <summary>
    /// esBoth equals esLeft combined with esRight, so bitwise tests work.
    /// </summary>
    [System.Flags]
    internal enum EdgeSide
    {
        esNeither = 0,
        esLeft = 1,
        esRight = 2,
        esBoth = 3
    }
    public enum JoinBoundaryType
    {
        jtSquare,
        jtRound,
        jtMiter
    }
    public enum PolyFillType
    {
        pftEvenOdd,
        pftNonZero,
        pftPositive,
        pftNegative
    }
    public enum Poly_Type
    {
        ptSubject,
        ptClip
    }
    [System.Flags]
    internal enum Protects
    {
        ipNone = 0,
        ipLeft = 1,
        ipRight = 2,
        ipBoth = 3
    }
}
