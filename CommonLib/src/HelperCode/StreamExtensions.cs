using System.IO;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Extension methods useful when working with Streams
    /// </summary>
    public static class StreamExtensions
    {
        /// <summary>
        /// Reads the whole stream as text
        /// </summary>
        public static string ReadAllAsText(this Stream stream)
        {
            // Disposing the reader also closes the caller's stream. Reading starts at the stream's
            // current position, and the encoding comes from a byte order mark, or UTF-8 if there
            // is none.
            using (var sr = new StreamReader(stream))
            {
                return sr.ReadToEnd();
            }
        }
    }
}
