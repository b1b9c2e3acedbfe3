/*
 * Debounces an action: each Kick restarts a delay of Milliseconds, and the action runs once that
 * delay passes with no further Kick or Cancel. Active is true from Kick until that run finishes or
 * Cancel is called, and Running is true while the action executes. The action receives a token
 * that a later Kick or Cancel cancels, so a long run can stop early.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CommonLib.HelperCode
{
	public class Throttle : NotifyPropertyChanged
	{
		private readonly Func<CancellationToken, Task>? _elapsedActionAsync;
		private readonly Action<CancellationToken>? _elapsedActionSynchronous;
		private CancellationTokenSource? _canceller;
		private CancellationToken _currentToken;
		private bool _running = false;
		private bool _active = false;

		public Throttle(int milliseconds, Func<CancellationToken, Task> elapsedAction) : this(milliseconds)
		{
			this._elapsedActionAsync = elapsedAction;
		}

		public Throttle(int milliseconds, Action<CancellationToken> elapsedAction) : this(milliseconds)
		{
			this._elapsedActionSynchronous = elapsedAction;
		}

		private Throttle(int milliseconds)
		{
			this.Milliseconds = milliseconds;
		}

		public bool Running
		{
			get => this._running;
			set => this.setValue(ref this._running, value);
		}

		public bool Active
		{
			get => this._active;
			set => this.setValue(ref this._active, value);
		}

		public int Milliseconds { get; }

		public void Kick()
		{
			this._canceller?.Cancel();
			this._canceller?.Dispose();
			this._canceller = new CancellationTokenSource();
			var token = this._canceller.Token;
			this._currentToken = token;
			// The continuation runs even when the delay is cancelled, which is why elapsed_Handler
			// checks the token first.
			Task.Delay(TimeSpan.FromMilliseconds(this.Milliseconds), token).ContinueWith(o => this.elapsed_Handler(token));
			this.Active = true;
		}

		private async void elapsed_Handler(CancellationToken token)
		{
			if (token.IsCancellationRequested)
			{
				return;
			}
			this.Running = true;
			try
			{
				token.ThrowIfCancellationRequested();
				if (this._elapsedActionAsync != null)
				{
					await this._elapsedActionAsync(token);
				}
				else
				{
					this._elapsedActionSynchronous!(token);
				}
			}
			catch (OperationCanceledException)
			{
			}
			finally
			{
				// Only the newest run resets the flags: if Kick B replaced run A's token while A
				// ran, A finishing leaves Active and Running set for B.
				if (this._canceller == null || this._currentToken == token)
				{
					this.Active = false;
					this.Running = false;
				}
			}
		}

		public void Cancel()
		{
			this._canceller?.Cancel();
			this._canceller?.Dispose();
			this._canceller = null;
			this.Active = false;
		}
	}
}
