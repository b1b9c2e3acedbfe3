using System;
using System.Threading;

namespace CommonLib.HelperCode
{
    public static class BackgroundWorkerExtensions
	{
		/// <summary>
		/// Returns a cancellation token which is linked to the backgroundworker.
		/// The token is cancelled once the worker is cancelled (CancelAsync)
		/// </summary>
		public static CancellationToken GetCancellationToken(this System.ComponentModel.BackgroundWorker worker)
		{
			CancellationTokenSource cts = new CancellationTokenSource();
			var token = cts.Token;
			// CancelAsync raises no event, so the worker is polled until it completes.
			var poll = new Timer(_ => { if (worker.CancellationPending) cts.TryCancel(); }, null, 0, 50);
			worker.RunWorkerCompleted += (s, e) => poll.Dispose();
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
