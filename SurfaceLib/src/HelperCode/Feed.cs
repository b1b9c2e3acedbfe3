/*
 * Pairs an upstream AccumulationOrigin with the one receiving from it, both as settable fields.
 */
using System.Linq;

namespace SurfaceLib.HelperCode
{
  internal class Feed<T>
  {
    public AccumulationOrigin<T> Receiving;
    public AccumulationOrigin<T> Upstream;

    public Feed(AccumulationOrigin<T> from, AccumulationOrigin<T> to)
    {
      Upstream = from;
      Receiving = to;
    }
  }
}
