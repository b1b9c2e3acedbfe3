/*
 * Categorises a multiplane point as a benchmark, boundary, internal or unknown point.
 */
namespace TrimbleDotGpsLib.Multiplane
{
    public enum MultiplanePointType
    {
        MasterBenchmark,
        Benchmark,
        Boundary,
        Internal,
        Unknown
    }
}
