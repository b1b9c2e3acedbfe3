using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// State of a busy overlay: whether it shows, its text and progress, and the cancellation of
    /// the work behind it. Start opens a scope (dispose it to stop); each Start gets a fresh
    /// cancellation token, and Cancel cancels the current one. Change notices are raised on the
    /// calling thread (progress often comes from a worker); bindings marshal them themselves.
    /// </summary>
    public class BusyStatus : INotifyPropertyChanged
    {
        private readonly object _sync = new object();
        private bool _showBusyIndicator;
        private string _busyIndicatorText = string.Empty;
        private int _busyIndicatorProgressValue;
        private bool _busyIndicatorIsIndeterminate = true;
        private bool _allowCancel;
        private bool _isCancelled;
        private TimeSpan _displayDelay = TimeSpan.Zero;
        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        private int _activeScopes;
        private int _generation;
        private int _stopCount;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool ShowBusyIndicator
        {
            get => _showBusyIndicator;
            set => setValue(ref _showBusyIndicator, value, nameof(ShowBusyIndicator), nameof(IsBusy));
        }

        /// <summary>
        /// The same as ShowBusyIndicator, for busy indicators that bind IsBusy.
        /// </summary>
        public bool IsBusy => ShowBusyIndicator;

        public string BusyIndicatorText
        {
            get => _busyIndicatorText;
            set => setValue(ref _busyIndicatorText, value, nameof(BusyIndicatorText), nameof(Message));
        }

        /// <summary>
        /// The same as BusyIndicatorText.
        /// </summary>
        public string Message => BusyIndicatorText;

        /// <summary>
        /// Percent done, 0 to 100.
        /// </summary>
        public int BusyIndicatorProgressValue
        {
            get => _busyIndicatorProgressValue;
            set => setValue(ref _busyIndicatorProgressValue, value);
        }

        public bool BusyIndicatorIsIndeterminate
        {
            get => _busyIndicatorIsIndeterminate;
            set => setValue(ref _busyIndicatorIsIndeterminate, value, nameof(BusyIndicatorIsIndeterminate), nameof(IsIndeterminate));
        }

        public bool IsIndeterminate
        {
            get => BusyIndicatorIsIndeterminate;
            set => BusyIndicatorIsIndeterminate = value;
        }

        public bool AllowCancel
        {
            get => _allowCancel;
            set => setValue(ref _allowCancel, value, nameof(AllowCancel), nameof(IsCancellable));
        }

        public bool IsCancellable
        {
            get => AllowCancel;
            set => AllowCancel = value;
        }

        public bool IsCancelled
        {
            get => _isCancelled;
            set => setValue(ref _isCancelled, value);
        }

        /// <summary>
        /// How long after Start the indicator appears, so short jobs do not flash it.
        /// </summary>
        public TimeSpan DisplayDelay
        {
            get => _displayDelay;
            set => setValue(ref _displayDelay, value);
        }

        public CancellationToken CancellationToken
        {
            get
            {
                lock (_sync)
                {
                    return _cancellationTokenSource.Token;
                }
            }
        }

        /// <summary>
        /// A progress handler that shows the reported percentage, and the user state as the text
        /// when it is a string.
        /// </summary>
        public ProgressChangedEventHandler ProgressChangedEventHandler => (sender, e) =>
        {
            BusyIndicatorProgressValue = e.ProgressPercentage;
            if (e.UserState is string text)
            {
                BusyIndicatorText = text;
            }
        };

        /// <summary>
        /// Shows the indicator (after displayDelay, or DisplayDelay when not given, unless
        /// applyInstantly) and starts a new cancellation token. Disposing the returned scope stops
        /// it once every open scope is closed.
        /// </summary>
        public Scope Start(string message = null, bool isCancellable = false, TimeSpan? displayDelay = null, int progressValue = 0,
                           bool applyInstantly = false, bool progPercentageAvailable = false, bool? indeterminate = null)
        {
            CancellationToken token;
            int generation;
            int stopCount;
            lock (_sync)
            {
                if (_cancellationTokenSource.IsCancellationRequested)
                {
                    _cancellationTokenSource = new CancellationTokenSource();
                }
                token = _cancellationTokenSource.Token;
                _activeScopes++;
                generation = ++_generation;
                stopCount = _stopCount;
            }
            IsCancelled = false;
            BusyIndicatorText = message ?? string.Empty;
            AllowCancel = isCancellable;
            BusyIndicatorProgressValue = progressValue;
            BusyIndicatorIsIndeterminate = indeterminate ?? !progPercentageAvailable;

            var delay = displayDelay ?? DisplayDelay;
            if (applyInstantly || delay <= TimeSpan.Zero)
            {
                ShowBusyIndicator = true;
            }
            else
            {
                Task.Delay(delay).ContinueWith(_ =>
                {
                    lock (_sync)
                    {
                        if (generation != _generation || _activeScopes == 0)
                        {
                            return;
                        }
                    }
                    ShowBusyIndicator = true;
                });
            }
            return new Scope(this, token, stopCount);
        }

        public Scope Start(string message, bool allowCancel)
        {
            return Start(message, isCancellable: allowCancel);
        }

        /// <summary>
        /// Hides the indicator and closes every open scope.
        /// </summary>
        public void Stop()
        {
            lock (_sync)
            {
                _activeScopes = 0;
                _generation++;
                _stopCount++;
            }
            ShowBusyIndicator = false;
            BusyIndicatorProgressValue = 0;
        }

        /// <summary>
        /// Shows the indicator with the text (and the detail on a second line when given).
        /// </summary>
        public void Update(string text, int progressValue, string detail, bool indeterminate)
        {
            BusyIndicatorText = string.IsNullOrEmpty(detail) ? text : text + Environment.NewLine + detail;
            BusyIndicatorProgressValue = progressValue;
            BusyIndicatorIsIndeterminate = indeterminate;
            ShowBusyIndicator = true;
        }

        public void Cancel()
        {
            lock (_sync)
            {
                _cancellationTokenSource.Cancel();
            }
            IsCancelled = true;
        }

        public void FinishAndResetCancelled()
        {
            Stop();
            IsCancelled = false;
        }

        /// <summary>
        /// Stops, and tells whether the work was cancelled; the cancelled flag is reset.
        /// </summary>
        public bool FinishAndReportIfCancelled()
        {
            var wasCancelled = IsCancelled;
            FinishAndResetCancelled();
            return wasCancelled;
        }

        private void setValue<T>(ref T field, T value, [CallerMemberName] string propertyName = null, params string[] dependents)
        {
            if (Equals(field, value))
            {
                return;
            }
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            foreach (var dependent in dependents)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(dependent));
            }
        }

        private void endScope(int stopCount)
        {
            bool last;
            lock (_sync)
            {
                // A scope opened before the last Stop has already been closed by it.
                if (_activeScopes == 0 || stopCount != _stopCount)
                {
                    return;
                }
                _activeScopes--;
                last = _activeScopes == 0;
            }
            if (last)
            {
                Stop();
            }
        }

        /// <summary>
        /// One Start; Token is the cancellation token it was given.
        /// </summary>
        public sealed class Scope : IDisposable
        {
            private BusyStatus _owner;
            private readonly int _stopCount;

            internal Scope(BusyStatus owner, CancellationToken token, int stopCount)
            {
                _owner = owner;
                Token = token;
                _stopCount = stopCount;
            }

            public CancellationToken Token { get; }

            public void Dispose()
            {
                Interlocked.Exchange(ref _owner, null)?.endScope(_stopCount);
            }
        }
    }
}
