using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace CommonLib.HelperCode;

/// <summary>
///     This uses a dispatcher timer that can be told to Start (Kick).  
///     After X milliseconds the action will kick off on the dispatcher.
///     If it's kicked off agagin before those X milliseconds pass, it won't kick off multiple times in a row.
///     Instead the timer will reset and no action will be called.
///     It'll always wait X milliseconds before this action is performed.
/// </summary>
public class DispatcherThrottle : NotifyPropertyChanged
{
    #region fields

    /// <summary>
    /// When false, kicks during a pending or running cycle queue exactly one extra run instead of
    /// restarting the wait.
    /// </summary>
    private readonly bool _resetTimerOnKick;
    /// <summary>
    /// Written by Kick and read after the awaited action, hence volatile.
    /// </summary>
    private volatile bool _runItForMeOneMoreTime;
    private readonly Func<CancellationToken, Task> _elapsedActionAsync;
    private readonly Action<CancellationToken> _elapsedActionSynchronous;

    private readonly DispatcherTimer _timer;
    private CancellationTokenSource _canceller;
    private bool _running;

    #endregion

    /// <summary>
    ///     This class is very useful for delaying the execution of a method until the user has stopped moving.
    ///     Very useful for example to delay when a map should be drawn until the user has 'paused' on the map.
    /// </summary>
    /// <param name="milliseconds"></param>
    /// <param name="elapsedAction"></param>
    /// <param name="resetTimerOnKick">
    ///     When true, the time is reset when kick() is called a second+ time.
    ///     For example if this is true and kick is called at timeIndex = 0,
    ///     and again at timeIndex = .9 and the delay is 1. The first time will never happen,
    ///     but the second time will happen fromt timeIndex = .9 to 1.9. 
    ///     E.g. it runs 1 second AFETER the 2nd kick.
    ///     If this is false, then the first kick will always the run at 1 second elapsed
    ///     and the second kick will only queue up 1 additional call of the process.
    ///     E.g. It runs 1 second after the FIRST kick, not the 2nd.
    /// </param>
    public DispatcherThrottle(int milliseconds, Func<CancellationToken, Task> elapsedAction,
                                bool resetTimerOnKick = true) : this(milliseconds, resetTimerOnKick)
                                { _elapsedActionAsync = elapsedAction; }

    public DispatcherThrottle(int milliseconds, Action<CancellationToken> elapsedAction,
                                bool resetTimerOnKick = true) : this(milliseconds, resetTimerOnKick)
                                { _elapsedActionSynchronous = elapsedAction; }

    /// <summary>
    /// The timer starts disabled, so nothing runs until the first Kick.
    /// </summary>
    private DispatcherThrottle(int milliseconds, bool resetTimerOnKick = true)
    {
        _resetTimerOnKick = resetTimerOnKick;
        _timer = new DispatcherTimer {Interval = TimeSpan.FromMilliseconds(milliseconds), IsEnabled = false};
        _timer.Tick += elapsed_Handler;
    }

    public bool Running { get => _running; set => setValue(ref _running, value); }

    private bool _active;
    public bool Active { get => _active; set => setValue(ref _active, value); }

    /// <summary>
    ///     Starts the timer. Timer always starts over from wait time (e.g. it's a debounce).
    /// </summary>
    public void Kick()
    {
        // Restarting also cancels the token of any action still running. Without reset, a delay of
        // 1s with kicks at 0 and 0.5s runs at 1s, then once more about 1s after that run ends.
        if (_resetTimerOnKick || !Running)
        {
            Running = true;
            cancelAnd(true);
        }
        else
        {
            _runItForMeOneMoreTime = true; //no reason to do this 2x in a row. So instead run -this- again
                            //and that will trigger the timer 2x
        }
    }

    private async void elapsed_Handler(object sender, EventArgs e)
    {
        _runItForMeOneMoreTime = false;
        Running = true;
        // Stopping here makes each Kick produce at most one run.
        _timer.Stop(); //need to stop it, because async methods might finish faster than timer tick event.
        var token = _canceller.Token;
        try
        {
            token.ThrowIfCancellationRequested();
            if (_elapsedActionAsync != null)
            {
                await _elapsedActionAsync(token);
            }
            else
            {
                _elapsedActionSynchronous(token);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            // Exceptions from this async void handler go to the dispatcher, and the queued rerun
            // below is then skipped.
            throw;
        }
        finally
        {
            Active = false;
            Running = false;
        }

        // Queued kicks collapse into a single rerun, however many arrived.
        if (!_resetTimerOnKick && _runItForMeOneMoreTime)
        {
            Kick();
        }
    }

    /// <summary>
    ///     Stops the timer and cancels any active code that's running.
    /// </summary>
    public void Cancel()
    { cancelAnd(false); Running = false; }

    private void cancelAnd(bool restart)
    {
        _timer.Stop();
        // Any action in flight sees its token canceled before the source is disposed.
        _canceller?.Cancel();
        _canceller?.Dispose();
        if (restart)
        {
            _canceller = new CancellationTokenSource();
            _timer.Start();
        }
        else
        {
            _canceller = null;
        }

        // Active is true only while a run is pending after a restart.
        Active = restart;
    }
}
