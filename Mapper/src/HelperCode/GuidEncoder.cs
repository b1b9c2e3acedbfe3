using System;

namespace Mapper.HelperCode
{
    /// <summary>
    /// Short, file-name-safe text for a Guid.
    /// </summary>
    public static class GuidEncoder
    {
        /// <summary>
        /// The 16 bytes of the Guid as base64 with '/' and '+' replaced and the padding dropped,
        /// 22 characters in all.
        /// </summary>
        public static string Encode(string guid)
        {
            return Convert.ToBase64String(new Guid(guid).ToByteArray()).Replace("/", "_").Replace("+", "-").Substring(0, 22);
        }
    }
}
