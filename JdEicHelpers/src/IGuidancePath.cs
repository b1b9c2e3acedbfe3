/*
 * Guidance paths add geometry type, signal type and a last-modified time to the EIC object
 * identity.
 */
using System;

namespace JdEicHelpers
{
    public interface IGuidancePath: IEicObject
    {
        string GeometryType { get; set; }
        string SignalType { get; set; }
        DateTime LastModified { get; set; }
    }
}
