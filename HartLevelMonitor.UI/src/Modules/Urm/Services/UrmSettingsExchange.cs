namespace HartLevelMonitor.UI.Modules.Urm.Services;

using HartLevelMonitor.Core.Devices.Urm;

/// <summary>
/// The measurement-session exchange over the open tree: pause the measurement
/// poll, run the command loop (enter mode 1, walk to the page, write or read,
/// back out to mode 0), hand the result over. Only this session loop differs
/// between the sections; the tree it runs on is the same for all of them.
/// </summary>
public sealed class UrmSettingsExchange
{
    private readonly UrmTreeExchange _tree;
    /// <summary>
    /// Each call returns a handle that keeps the live poll paused until it is disposed. The methods
    /// below hold it with using, so the poll resumes on success, on a reported failure and on an
    /// exception alike.
    /// </summary>
    private readonly Func<CancellationToken, Task<IDisposable>> _pausePolling;

    /// <summary>
    /// Creates the exchange over an open tree, with the host's pause-polling
    /// action.
    /// </summary>
    public UrmSettingsExchange(UrmTreeExchange tree, Func<CancellationToken, Task<IDisposable>> pausePolling)
    {
        _tree = tree ?? throw new ArgumentNullException(nameof(tree));
        _pausePolling = pausePolling ?? throw new ArgumentNullException(nameof(pausePolling));
    }

    /// <summary>
    /// Whether a meter is connected.
    /// </summary>
    public bool IsAvailable => _tree.IsAvailable;

    /// <summary>
    /// Reads a section from the meter under the measurement pause, turning a
    /// failed or late meter into a message instead of an exception.
    /// </summary>
    public async Task<UrmOperationResult<T>> ReadAsync<T>(string title, Func<CancellationToken, Task<T>> read, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(read);

        // Checked before pausing, so a missing meter never stops the live poll and comes back as a
        // message instead of an exception.
        if (!_tree.IsAvailable)
        {
            var unavailable = title + ": нет подключения к прибору.";
            return UrmOperationResult<T>.Fail(unavailable);
        }

        /* The settings exchange runs in its own measurement session, so the
      live poll is paused for it. */
        using var polling = await _pausePolling(cancellationToken).ConfigureAwait(false);
        try
        {
            // Only UrmProtocolException becomes a message. Cancellation and any other exception
            // leave through the caller, after the pause has been released.
            var value = await read(cancellationToken).ConfigureAwait(false);
            return UrmOperationResult<T>.Ok(value);
        }
        catch (UrmProtocolException exception)
        {
            var failure = title + ": " + exception.Message + ".";
            return UrmOperationResult<T>.Fail(failure);
        }
    }

    /// <summary>
    /// One tree command over the shared channel, retried a couple of times over
    /// a meter that is a millisecond or two late.
    /// </summary>
    public Task<byte[]> RequestAsync(byte[] command, CancellationToken cancellationToken) =>
        _tree.RequestAsync(command, cancellationToken, 2);

    /// <summary>
    /// Re-registers both ultrasound channels, one at a time. The module programs
    /// the receive demodulator and the analog channel only when the fast-data
    /// task constants reach it — a parameter write or the first fast-data command
    /// after entering mode 1.
    /// </summary>
    public Task RefreshUltrasoundTractAsync(CancellationToken cancellationToken) =>
        RequestAsync(UrmProtocolNodes.RefreshUltrasoundTract(), cancellationToken);

    /// <summary>
    /// Reboots the meter: enter mode 1, initiate the reboot, back out, all
    /// under the measurement pause. Nothing waits for the answer — the meter
    /// leaves the measurement context with the command.
    /// </summary>
    public Task<UrmOperationResult> RebootAsync(CancellationToken cancellationToken = default) =>
        this.RunAsync(
            "Перезагрузка",
            ct => this._tree.InitiateAsync(UrmProtocolNodes.Reboot(), ct),
            cancellationToken);

    /// <summary>
    /// Runs a one-shot action under the measurement pause, turning a failed or
    /// late meter into a message like the reads and writes do.
    /// </summary>
    public async Task<UrmOperationResult> RunAsync(string title, Func<CancellationToken, Task> action, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(action);

        if (!_tree.IsAvailable)
        {
            var unavailable = title + ": нет подключения к прибору.";
            return UrmOperationResult.Fail(unavailable);
        }

        using var polling = await _pausePolling(cancellationToken).ConfigureAwait(false);
        try
        {
            await action(cancellationToken).ConfigureAwait(false);
            return UrmOperationResult.Ok();
        }
        catch (UrmProtocolException exception)
        {
            var failure = title + ": " + exception.Message + ".";
            return UrmOperationResult.Fail(failure);
        }
    }

    /// <summary>
    /// Reads one cell through the open tree. The first attempt on a freshly
    /// opened line can lose its answer while the meter releases the access
    /// identifier, so a refused exchange is asked once more before being
    /// reported (the command is idempotent).
    /// </summary>
    public Task<uint> ReadCellAsync(byte index, CancellationToken cancellationToken) =>
        ReadCellOnceAsync(index, UrmDeviceDataCodec.ParseSettingsCell, cancellationToken);

    /// <summary>
    /// Reads one cell as its IEEE-754 value, with the same retry.
    /// </summary>
    public Task<float> ReadFloatAsync(byte index, CancellationToken cancellationToken) =>
        ReadCellOnceAsync(index, UrmDeviceDataCodec.ParseSettingsFloat, cancellationToken);

    /// <summary>
    /// Two attempts at most. A UrmProtocolException from either the request or the parse triggers
    /// the second attempt, and a failure there propagates to the caller, which turns it into the
    /// section's message.
    /// </summary>
    private async Task<T> ReadCellOnceAsync<T>(byte index, Func<byte, byte[], T> parse, CancellationToken cancellationToken)
    {
        try
        {
            var answer = await RequestCellAsync(index, cancellationToken).ConfigureAwait(false);
            return parse(index, answer);
        }
        catch (UrmProtocolException)
        {
            var answer = await RequestCellAsync(index, cancellationToken).ConfigureAwait(false);
            return parse(index, answer);
        }
    }

    private Task<byte[]> RequestCellAsync(byte index, CancellationToken cancellationToken) =>
        _tree.RequestAsync(UrmProtocolNodes.ReadSettingsCell(index), cancellationToken, 2);

    /// <summary>
    /// Writes the cells of one section into page 1: enter mode 1, walk to the
    /// page, write the cells, back out to mode 0, all under the measurement
    /// pause. The meter re-initialises from page 0, so the written values apply
    /// only after a reset.
    /// </summary>
    public Task<UrmOperationResult> WriteAsync(
        string title,
        IReadOnlyList<(byte Index, uint Raw)> cells,
        CancellationToken cancellationToken,
        Action? onCommand = null)
    {
        ArgumentNullException.ThrowIfNull(cells);

        // The ready list is wrapped in a completed task so both overloads share one path. Unlike
        // the builder's output, these cells were fixed before the pause was taken.
        return this.WriteAsync(title, _ => Task.FromResult(cells), cancellationToken, onCommand);
    }

    /// <summary>
    /// Writes cells that are encoded from values only after the measurement has
    /// been paused: the live feed can move between building a settings snapshot
    /// and pressing Save, and that snapshot is not permission to write the old
    /// path/scale range.
    /// </summary>
    public async Task<UrmOperationResult> WriteAsync(
        string title,
        Func<CancellationToken, Task<IReadOnlyList<(byte Index, uint Raw)>>> build,
        CancellationToken cancellationToken,
        Action? onCommand = null)
    {
        ArgumentNullException.ThrowIfNull(build);

        if (!_tree.IsAvailable)
        {
            var unavailable = title + ": нет подключения к прибору.";
            return UrmOperationResult.Fail(unavailable);
        }

        /* The settings exchange runs in its own measurement session, so the
      live poll is paused for it. */
        using var polling = await _pausePolling(cancellationToken).ConfigureAwait(false);
        try
        {
            // Built only after the pause is held, so the live feed cannot move the encoded values
            // while the write is under way.
            var cells = await build(cancellationToken).ConfigureAwait(false);
            // Cells go out in list order. If one fails, the cells before it stay written in page 1
            // and the save is never sent. An empty list sends only the save.
            foreach (var (index, raw) in cells)
            {
                await _tree.RequestAsync(UrmProtocolNodes.WriteSettingsUInt32(index, raw), cancellationToken, 2).ConfigureAwait(false);
                // Called once per acknowledged command, so a list of three cells gives four calls,
                // counting the save.
                onCommand?.Invoke();
            }
            /* Save to Flash + Reset: the meter writes the page to Flash, re-init
         from page zero, lifts the FastDataChanged mask and restarts the
         periodic task. */
            await _tree.RequestAsync(UrmProtocolNodes.SaveSettings(), cancellationToken, 2).ConfigureAwait(false);
            onCommand?.Invoke();

            return UrmOperationResult.Ok();
        }
        catch (UrmProtocolException exception)
        {
            var failure = title + ": " + exception.Message + ".";
            return UrmOperationResult.Fail(failure);
        }
    }
}
