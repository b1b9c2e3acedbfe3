/*
 * Wraps a delegate so that each Dispose call, including the end of a using block, invokes it
 * again.
 */
using System;

namespace CommonLib.HelperCode
{
    public class DisposableWithAction : IDisposable
    {
        private readonly Action _action;

        public DisposableWithAction(Action action)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            this._action = action;
        }

        public Action OnDispose => this._action;

        public void Dispose()
        {
            this.OnDispose.Invoke();
        }
    }
}
