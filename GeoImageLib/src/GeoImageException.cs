/*
 * Serializable exception type whose constructors forward their message, inner exception or
 * serialization data unchanged to Exception; the factory rethrows it as is.
 */
using System;
using System.Runtime.Serialization;

namespace GeoImageLib
{
    [Serializable]
    public class GeoImageException : Exception
    {
        public GeoImageException()
        {
        }

        public GeoImageException(string message) : base(message)
        {
        }

        public GeoImageException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Lets the runtime rebuild the exception when deserializing.
        /// </summary>
        protected GeoImageException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
