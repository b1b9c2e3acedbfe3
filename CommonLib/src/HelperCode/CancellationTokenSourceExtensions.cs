using System;
using System.Threading;

namespace CommonLib.HelperCode
{
    public static class BackgroundWorkerExtensions
	{
		/// <summary>
		/// Returns a cancellation token which is linked to the backgroundworker.
		/// Invokes CancelAsync when the worker is cancelled
		/// </summary>
		public static CancellationToken GetCancellationToken(this System.ComponentModel.BackgroundWorker worker)
		{
			CancellationTokenSource cts = new CancellationTokenSource();
			var token = cts.Token;
			// Cancelling the token calls CancelAsync on the worker. The source is disposed
			// together with the worker.
			token.Register(worker.CancelAsync);
			worker.Disposed += (s, e) => cts.Dispose();
			return token;
		}
	}
	public static class CancellationTokenSourceExtensions
	{
		public static void TryCancel(this CancellationTokenSource token)
		{
			if(token == null)
			{
				throw new ArgumentNullException(nameof(token));
			}
			try
			{
				// An ObjectDisposedException is swallowed, so cancelling a source that was already
				// disposed does nothing. A null source still throws.
				token.Cancel();
			}
			catch(ObjectDisposedException) { }
		}
	}
}
