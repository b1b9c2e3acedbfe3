
namespace CommonLib.HelperCode
{
    /// <summary>
    /// Nonzero means the token is elevated.
    /// </summary>
    internal struct TOKEN_ELEVATION
    {
        public int TokenIsElevated;
    }

    /// <summary>
    /// The elevation types for a token.
    /// </summary>
    internal enum TOKEN_ELEVATION_TYPE
    {
        TokenElevationTypeDefault = 1,
        TokenElevationTypeFull,
        TokenElevationTypeLimited
    }
}
