/*
 * Runs a single device test mode behind one toggle button, tracking whether the test runs and
 * whether a start or stop is in flight, so at most one command is outstanding. A click goes to
 * StartAsync or StopAsync. A start checks the page's veto and asks for confirmation, then awaits
 * the waitOthers delegate before calling the page's BeginStartAsync. Outside callers use
 * RequestStop, which stops at once when idle. Otherwise it records a deferred stop and hands back
 * a task that completes once that stop is done or abandoned. The deferred stop runs through
 * DrainStopAsync after a start, or through OnExchangeFinishedAsync after another exchange. Losing
 * the connection clears all state without sending a stop.
 */
using HartLevelMonitor.UI.Controls;
using HartLevelMonitor.UI.Modules.Urm.Services;

namespace HartLevelMonitor.UI.Modules.Urm.Controls;

// One device test mode: a start/stop toggle button sends a single command
// and keeps the device's running state.
internal abstract class UrmTestPageControl : UrmOutputSettingsControl
{
    private readonly Button _toggle;
    private readonly string _title;
    private readonly Func<Task> _waitOthers;
    /// <summary>
    /// Set only by a successful start result. Cleared by a successful stop or by connection loss.
    /// </summary>
    private bool _running;
    private bool _startInFlight;
    private bool _stopInFlight;
    /// <summary>
    /// Marks a stop requested while a start was in flight or the base was busy. DrainStopAsync or
    /// OnExchangeFinishedAsync carries it out later.
    /// </summary>
    private bool _stopWhenIdle;
    /// <summary>
    /// Completed by ReleaseIdleStop, which wakes whoever awaited RequestStop.
    /// </summary>
    private TaskCompletionSource? _idleStop;
    /// <summary>
    /// Repeated RequestStop calls return this task, so every caller waits on the same stop.
    /// </summary>
    private Task _stopTask = Task.CompletedTask;

    protected UrmTestPageControl(string title, Func<Task>? waitOthers = null)
    {
        _title = title;
        // Without a delegate, a start waits on nothing.
        _waitOthers = waitOthers ?? (static () => Task.CompletedTask);
        _toggle = AddToolbarButton("Запустить", requiresConnection: true);
        _toggle.Click += async (_, _) => await ToggleAsync();
    }

    public bool IsTestRunning => _running;
    public string TestName => _title;
    public event EventHandler? RunningStateChanged;

    public Task RequestStop()
    {
        // A stop is already pending or running, so the caller joins it instead of queuing a second
        // one.
        if (_stopInFlight || _stopWhenIdle)
            return _stopTask;
        if (!_running && !_startInFlight)
            return Task.CompletedTask;
        // The command cannot be sent now, so the stop is deferred. The task is created with
        // asynchronous continuations so that completing it does not run the awaiting code inline.
        if (_startInFlight || IsBusy)
        {
            _stopWhenIdle = true;
            _idleStop = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _stopTask = _idleStop.Task;
            return _stopTask;
        }

        // Idle and running: the stop is sent immediately with no confirmation.
        _stopTask = StopAsync(confirm: false);
        return _stopTask;
    }

    protected string Title => _title;
    protected abstract string StartQuestion { get; }
    protected abstract string StopQuestion { get; }

    // A page can veto the start with its own notice instead of forcing an
    // unasked value onto the device.
    protected virtual string? StartBlockReason() => null;

    protected abstract Task<UrmOperationResult?> BeginStartAsync();
    protected abstract Task<UrmOperationResult?> BeginStopAsync();

    protected override void HandleRead() => ReadFromDevice();

    protected virtual void ReadFromDevice()
    {
    }

    protected override void HandleWrite()
    {
    }

    protected override void OnConnectionUpdated()
    {
        // The test may still run on the device, but with no link no stop can be sent. The flags
        // are dropped and any waiter is released so exclusivity does not hang.
        if (!IsInteractionAvailable() && (_running || _startInFlight))
        {
            _running = false;
            _startInFlight = false;
            _stopWhenIdle = false;
            ReleaseIdleStop();
            AppendLog($"⚠️ {_title}: связь пропала, тест на приборе мог остаться включённым.");
        }
        base.OnConnectionUpdated();
        UpdateCaption();
    }

    protected bool Confirm(string question)
    {
        var answer = MessageBox.Show(
            this,
            question,
            _title,
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button2);
        return answer == DialogResult.Yes;
    }

    private async Task ToggleAsync()
    {
        if (_startInFlight || _stopInFlight)
            return;
        if (_running)
            await StopAsync(confirm: true).ConfigureAwait(true);
        else
            await StartAsync().ConfigureAwait(true);
    }

    private async Task StartAsync()
    {
        var blocked = StartBlockReason();
        if (blocked is not null)
        {
            AppendLog(blocked);
            return;
        }
        if (!Confirm(StartQuestion))
            return;
        // Rechecked after the modal dialog, because the state can change while it is open.
        if (_startInFlight || _stopInFlight)
            return;
        _startInFlight = true;
        // The tab passes StopOthers here, so other running modes are stopped before this start
        // command is sent.
        await _waitOthers().ConfigureAwait(true);
        if (IsDisposed)
        {
            _startInFlight = false;
            ReleaseIdleStop();
            return;
        }
        // A stop requested during the wait cancels this start. _running is still false, so
        // DrainStopAsync only releases the waiter.
        if (_stopWhenIdle)
        {
            _startInFlight = false;
            await DrainStopAsync().ConfigureAwait(true);
            return;
        }

        var result = await BeginStartAsync().ConfigureAwait(true);
        _startInFlight = false;
        if (IsDisposed)
            return;
        // A null result means no start outcome was produced, for example no service or an invalid
        // value. Any pending stop is still drained.
        if (result is null)
        {
            if (IsInteractionAvailable())
                AppendLog($"⚠️ {_title}: тест не запущен.");
            await DrainStopAsync().ConfigureAwait(true);
            return;
        }
        if (result.Success)
        {
            _running = true;
            AppendLog($"{_title}: тест запущен.");
        }
        else
        {
            AppendLog($"⚠️ {result.Message ?? $"{_title}: тест не запущен."}");
        }
        UpdateCaption();
        // A stop requested while the start was in flight runs now. If the start succeeded, a stop
        // command follows immediately.
        await DrainStopAsync().ConfigureAwait(true);
    }

    private async Task StopAsync(bool confirm)
    {
        // Both toggle and RequestStop can reach here, so a second call while one is in flight is
        // ignored.
        if (_stopInFlight)
            return;
        if (confirm && !Confirm(StopQuestion))
            return;
        _stopInFlight = true;
        // This stop fulfils any deferred request.
        _stopWhenIdle = false;
        try
        {
            var result = await BeginStopAsync().ConfigureAwait(true);
            // A null result leaves _running as it was.
            if (IsDisposed || result is null)
                return;
            if (result.Success)
            {
                _running = false;
                AppendLog($"{_title}: тест остановлен.");
            }
            else
            {
                AppendLog($"⚠️ {result.Message ?? $"{_title}: тест не остановлен."}");
            }
        }
        finally
        {
            // Runs on every exit, including a null result or an exception, so the flag never
            // sticks and the waiter is always released.
            _stopInFlight = false;
            UpdateCaption();
            ReleaseIdleStop();
        }
    }

    private Task DrainStopAsync()
    {
        if (!_stopWhenIdle)
            return Task.CompletedTask;
        // Nothing is running, so the deferred stop has nothing to do and just releases its waiter.
        if (!_running)
        {
            _stopWhenIdle = false;
            ReleaseIdleStop();
            return Task.CompletedTask;
        }
        return StopAsync(confirm: false);
    }

    // Releases a RequestStop awaiter so the exclusivity drain does not wait
    // for a stop that will never come.
    private void ReleaseIdleStop()
    {
        _idleStop?.TrySetResult();
        _idleStop = null;
    }

    protected override Task OnExchangeFinishedAsync()
    {
        // Runs a deferred stop only when nothing else of this page is in flight and the test is
        // running.
        if (!_stopWhenIdle || _startInFlight || _stopInFlight || !_running)
            return Task.CompletedTask;
        return StopAsync(confirm: false);
    }

    private void UpdateCaption()
    {
        if (IsDisposed)
            return;

        // The caption is updated before the subclass hook and the event, so listeners see the new
        // text.
        _toggle.Text = _running ? "Остановить" : "Запустить";
        OnTestRunningChanged(_running);
        RunningStateChanged?.Invoke(this, EventArgs.Empty);
    }

    protected virtual void OnTestRunningChanged(bool running)
    {
    }
}
