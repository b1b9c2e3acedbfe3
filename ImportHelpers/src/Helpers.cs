using System;
using static System.Environment;

namespace ImportHelpers
{
    public class Helpers
    {
        /// <summary>
        /// The message, then the exception's own message on its own paragraph, then its stack
        /// trace when asked for.
        /// </summary>
        public static string GetFormattedExceptionMessage(string message, Exception exception, bool includeStackTrace)
        {
            string result = message + NewLine + NewLine + exception.Message;
            if (includeStackTrace)
                result += NewLine + NewLine + exception.StackTrace;
            return result;
        }
    }
}
