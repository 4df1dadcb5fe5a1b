/*
 * Reads HART dynamic variables through a serial driver using universal commands 3, 1 and 2, and
 * can poll command 3 in the background. Every read and every pause takes the same one-permit
 * semaphore, so only one exchange runs on the port at a time. A polling loop calls the command-3
 * read, waits the interval, and repeats until its token is cancelled. A successful read stores
 * LastSnapshot and raises VariablesUpdated; a failed one raises PollError. PausePollingAsync holds
 * the semaphore until its returned object is disposed, so polling stalls for that time.
 */
using HartLevelMonitor.Core;
using HartLevelMonitor.Core.Devices.Urm;
using HartLevelMonitor.Drivers;

namespace HartLevelMonitor.UI.Modules.Urm.Services;

public sealed class UrmVariableSnapshot
{
    public UrmVariableSnapshot(
        float loopCurrentMa, float pv, byte pvUnit, float sv, byte svUnit,
        float tv, byte tvUnit, float qv, byte qvUnit, DateTime utcTimestamp)
    {
        LoopCurrentMa = loopCurrentMa;
        PrimaryVariable = pv;
        PrimaryVariableUnit = pvUnit;
        SecondaryVariable = sv;
        SecondaryVariableUnit = svUnit;
        TertiaryVariable = tv;
        TertiaryVariableUnit = tvUnit;
        QuaternaryVariable = qv;
        QuaternaryVariableUnit = qvUnit;
        UtcTimestamp = utcTimestamp;
    }

    public float LoopCurrentMa { get; }
    public float PrimaryVariable { get; }
    public byte PrimaryVariableUnit { get; }
    public float SecondaryVariable { get; }
    public byte SecondaryVariableUnit { get; }
    /// <summary>
    /// Holds the value after UrmDeviceDataCodec.SoundVelocityMs has converted it in ParseCommand3,
    /// not the raw float from the reply.
    /// </summary>
    public float TertiaryVariable { get; }
    public byte TertiaryVariableUnit { get; }
    public float QuaternaryVariable { get; }
    public byte QuaternaryVariableUnit { get; }
    /// <summary>
    /// Set with DateTime.UtcNow when the reply is parsed, not taken from the device.
    /// </summary>
    public DateTime UtcTimestamp { get; }
}

public sealed class UrmVariableReader : IDisposable
{
    public const int DefaultPollIntervalMs = 1000;

    /// <summary>
    /// Has one permit. The three reads and PausePollingAsync acquire it, so a held pause makes
    /// polling reads wait.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private CancellationTokenSource? _pollCts;
    private Task? _pollTask;

    public event EventHandler<UrmVariableSnapshot>? VariablesUpdated;
    public event EventHandler<string>? PollError;

    public UrmVariableSnapshot? LastSnapshot { get; private set; }

    /// <summary>
    /// Becomes false after StopPolling sets the source to null, or once the linked external token
    /// is cancelled.
    /// </summary>
    public bool IsPolling => _pollCts is { IsCancellationRequested: false };

    public async Task<UrmVariableSnapshot?> ReadDynamicVariablesAsync(
        HartSerialDriver driver,
        byte[] deviceAddress,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(driver);
        ArgumentNullException.ThrowIfNull(deviceAddress);

        // Taken before the try block, so a cancelled wait throws without releasing a permit it
        // never acquired.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            HartCommand command = UrmHartCommands.ToHartCommand(3);
            var response = await driver
                .SendCommandAsync(command, deviceAddress, default, 2000, cancellationToken)
                .ConfigureAwait(false);

            // A missing or failed reply returns null and leaves LastSnapshot unchanged.
            if (response is null || !response.IsSuccess || response.Data == null)
                return null;

            var snapshot = ParseCommand3(response.Data);
            if (snapshot != null)
            {
                LastSnapshot = snapshot;
                // Handlers run while the gate is still held, so a handler that waits on another
                // read of this reader cannot get the gate until this method returns.
                VariablesUpdated?.Invoke(this, snapshot);
            }

            return snapshot;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Команда 1 (HART universal): только PV [0..5] = код + float.
    /// </summary>
    public async Task<(float Value, byte Unit)?> ReadPrimaryVariableAsync(
        HartSerialDriver driver,
        byte[] deviceAddress,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(driver);
        ArgumentNullException.ThrowIfNull(deviceAddress);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            HartCommand command = UrmHartCommands.ToHartCommand(1);
            var response = await driver
                .SendCommandAsync(command, deviceAddress, default, 2000, cancellationToken)
                .ConfigureAwait(false);

            // Five bytes are needed: the unit code at index 0 and a big-endian float in bytes
            // 1..4.
            if (response?.Data == null || response.Data.Length < 5 || !response.IsSuccess)
                return null;

            byte code = response.Data[0];
            float value = ReadFloatBe(response.Data, 1);
            return (value, code);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Команда 2 (HART universal): токовый выход и процент диапазона.
    /// </summary>
    public async Task<(float LoopCurrentMa, float CurrentPercent)?> ReadLoopCurrentAndPercentAsync(
        HartSerialDriver driver,
        byte[] deviceAddress,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(driver);
        ArgumentNullException.ThrowIfNull(deviceAddress);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            HartCommand command = UrmHartCommands.ToHartCommand(2);
            var response = await driver
                .SendCommandAsync(command, deviceAddress, default, 2000, cancellationToken)
                .ConfigureAwait(false);

            // A null response gives null; parsing is left to ParseCurrentAndPercent.
            return response?.ParseCurrentAndPercent();
        }
        finally
        {
            _gate.Release();
        }
    }

    public void StartPolling(
        HartSerialDriver driver,
        byte[] deviceAddress,
        int intervalMs = DefaultPollIntervalMs,
        CancellationToken externalToken = default)
    {
        ArgumentNullException.ThrowIfNull(driver);
        ArgumentNullException.ThrowIfNull(deviceAddress);
        // Rejects intervals below 100 ms; exactly 100 is accepted.
        if (intervalMs < 100)
            throw new ArgumentOutOfRangeException(nameof(intervalMs), "Интервал опроса слишком мал.");

        // Cancels and waits for any earlier loop, so only one loop runs at a time.
        StopPolling();

        _pollCts = CancellationTokenSource.CreateLinkedTokenSource(externalToken);
        var token = _pollCts.Token;
        // Cloned so that later changes to the caller's array do not affect the addresses used by
        // the polling loop.
        byte[] addressCopy = (byte[])deviceAddress.Clone();

        _pollTask = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Uses the loop token, so a stop that comes while the loop waits on a paused
                    // gate ends the loop through the filtered catch below.
                    var data = await ReadDynamicVariablesAsync(driver, addressCopy, token).ConfigureAwait(false);
                    if (data is null)
                        PollError?.Invoke(this, "Нет ответа на HART cmd 3.");
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Any other exception is reported by its message, and polling continues after
                    // the delay. This includes an OperationCanceledException thrown while the loop
                    // token is not cancelled.
                    PollError?.Invoke(this, ex.Message);
                }

                try
                {
                    // The delay starts after the read ends, so one cycle takes the read time plus
                    // intervalMs.
                    await Task.Delay(intervalMs, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }, token);
    }

    /// <summary>
    /// Прерывает опрос HART-переменных на время длинных операций страницы: команда опроса занимает тот же порт.
    /// Освобождать обязательно, до возобновления опроса.
    /// </summary>
    public async Task<IDisposable> PausePollingAsync(CancellationToken cancellationToken = default)
    {
        // Waits for any read in progress to finish. Until the hold is disposed, polling and all
        // three reads are blocked.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new PollingHold(_gate);
    }

    private sealed class PollingHold : IDisposable
    {
        private SemaphoreSlim? _gate;

        public PollingHold(SemaphoreSlim gate)
        {
            _gate = gate;
        }

        public void Dispose()
        {
            // Clears the field first, so a second Dispose does nothing instead of releasing a
            // second permit past the maximum of one.
            SemaphoreSlim? gate = Interlocked.Exchange(ref _gate, null);
            if (gate is null)
                return;
            try
            {
                // If the reader has already disposed the gate, the ObjectDisposedException is
                // swallowed.
                gate.Release();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    public void StopPolling()
    {
        if (_pollCts == null)
            return;

        try
        {
            _pollCts.Cancel();
        }
        catch
        {
            // ignore
        }

        try
        {
            // The wait is capped at two seconds, so StopPolling returns even if the loop is stuck
            // inside a driver call.
            _pollTask?.Wait(TimeSpan.FromSeconds(2));
        }
        catch
        {
            // ignore
        }

        _pollCts.Dispose();
        _pollCts = null;
        _pollTask = null;
    }

    public static UrmVariableSnapshot? ParseCommand3(byte[] data)
    {
        // The minimum is 24 bytes: the loop current float at 0, then four pairs of a unit byte and
        // a float at 4/5, 9/10, 14/15 and 19/20. The last float ends at byte 24, and any extra
        // bytes are ignored.
        if (data == null || data.Length < 24)
            return null;

        float loopCurrent = ReadFloatBe(data, 0);
        byte pvUnit = data[4];
        float pv = ReadFloatBe(data, 5);
        byte svUnit = data[9];
        float sv = ReadFloatBe(data, 10);
        byte tvUnit = data[14];
        float tv = UrmDeviceDataCodec.SoundVelocityMs(ReadFloatBe(data, 15));
        byte qvUnit = data[19];
        float qv = ReadFloatBe(data, 20);

        return new UrmVariableSnapshot(loopCurrent, pv, pvUnit, sv, svUnit, tv, tvUnit, qv, qvUnit, DateTime.UtcNow);
    }

    private static float ReadFloatBe(byte[] data, int offset)
    {
        // Copies into a new array so the reply buffer is not reversed in place. On little-endian
        // hosts the reverse turns wire bytes 3F 80 00 00 into 1.0f.
        byte[] bytes = new byte[4];
        Array.Copy(data, offset, bytes, 0, 4);
        if (BitConverter.IsLittleEndian)
            Array.Reverse(bytes);

        return BitConverter.ToSingle(bytes, 0);
    }

    public void Dispose()
    {
        StopPolling();
        // Polling stops before the gate is disposed. A PollingHold disposed after this point
        // swallows the resulting ObjectDisposedException.
        _gate.Dispose();
    }
}
