/*
 * Holds ExPolygon, an outer ring of IntBoundaryPoint plus a list of hole rings, and two interop
 * types for security data.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices; //needed for dll support

namespace CommonLib
{
    public struct ExPolygon
    {
        /// <summary>
        /// Struct fields start null, so callers must create both lists.
        /// </summary>
        public List<IntBoundaryPoint> outer;
        public List<List<IntBoundaryPoint>> holes;
    }
}

namespace CommonLib.HelperCode
{
    //used internally ...
    [StructLayout(LayoutKind.Sequential)]
    internal struct SID_AND_ATTRIBUTES
    {
        public System.IntPtr Sid;
        public uint Attributes;
    }
    internal enum SECURITY_IMPERSONATION_LEVEL
    {
        SecurityAnonymous,
        SecurityIdentification,
        SecurityImpersonation,
        SecurityDelegation
    }
}
