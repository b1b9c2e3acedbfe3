using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Derives from RunWith, so RunWith's static helpers can also be called through
    /// ExceptionHelper.
    /// </summary>
    public class ExceptionHelper : RunWith
    {
        /// <summary>
        /// Checks to see if the arguement passed is null and if so cancels the method with an exception. Should only be used if you can't recover from the error. (Not very elegant user experience-wise if you cancel the function)
        /// </summary>
        public static void ThrowIfArgNull<T>(T argument, string name, string message = null)
        {
            // For a non-nullable value type T the comparison is always false, so this never
            // throws; a Nullable<T> without a value does throw.
            if (argument == null)
            {
                throw new ArgumentNullException(name, message);
            }
        }

        /// <summary>
        /// Checks to see if the arguement passed is null or empty and if so cancels the method with an exception. Should only be used if you can't recover from the error. (Not very elegant user experience-wise if you cancel the function)
        /// </summary>
        public static void ThrowIfArgNullOrEmpty<T>(IEnumerable<T> collection, string name, string message = null)
        {
            ThrowIfArgNull(collection, name, message);
            // collection cannot be null here, so the only failing case is an empty collection,
            // which throws ArgumentOutOfRangeException. Any() pulls the first item, so a sequence
            // that can be enumerated only once is partly consumed.
            if (!collection?.Any() ?? true)
            {
                throw new ArgumentOutOfRangeException(name, message);
            }
        }


        /// <summary>
        /// Checks to see an arguement is out of range and if so cancels the method with an exception. Should only be used if you can't recover from the error. (Not very elegant user experience-wise if you cancel the function)
        /// </summary>
        public static void ThrowIfArgOutOfRange(bool isOutOfRange, string name, string message = null)
        {
            if (isOutOfRange)
            {
                throw new ArgumentOutOfRangeException(name, message);
            }
        }
    }

    public static class RunWithExtensions
    {
        /// <summary>
        /// These are extension forms of the RunWith helpers, and each forwards its arguments
        /// unchanged.
        /// </summary>
        public static T CancellationToken<T>(this Func<T> action, CancellationToken cancellationToken) => RunWith.CancellationToken(action, cancellationToken);

        public static void RetryIfRunsOutOfMemory(this Action action) => RunWith.RetryIfRunsOutOfMemory(action);

        public static void RetryIfRunsOutOfMemory<T>(this Func<T> action) => RunWith.RetryIfRunsOutOfMemory(action);

        public static void RetryOn<TException>(this Action lambda, int coolDownMillis, uint maxAttempts = 0x3)
            where TException : Exception => RunWith.RetryOn<TException>(lambda, coolDownMillis, maxAttempts);

        public static TResult RetryOn<TResult, TException>(this Func<TResult> lambda, int coolDownMillis, uint maxAttempts = 0x3)
            where TException : Exception => RunWith.RetryOn<TResult, TException>(lambda, coolDownMillis, maxAttempts);
    }
}
