using HartLevelMonitor.Core.Devices.Urm;

namespace HartLevelMonitor.UI.Modules.Urm.Services;

/// <summary>
/// вкладка «УЗ-сигнал» — параметры УЗ-тракта и уровни нуля каналов:
/// чтение, загрузка эталона, калибровка и запись на блок.
/// </summary>
public sealed class UrmUltrasoundSignalService
{
    /// <summary>Заголовок всех сообщений оператору о работе с УЗ-сигналом.</summary>
    private const string Title = "УЗ-сигнал";

    private readonly UrmSettingsExchange _exchange;

    /// <param name="tree">Владелец обмена с блоком.</param>
    /// <param name="pausePolling">
    /// Операции прерывают опрос HART-переменных на их длительность: опрос занимает тот же порт.
    /// </param>
    public UrmUltrasoundSignalService(UrmTreeExchange tree, Func<CancellationToken, Task<IDisposable>> pausePolling)
    {
        _exchange = new UrmSettingsExchange(tree, pausePolling);
    }

    // ------------------------ оператор ------------------------

    /// <summary>УЗ-сигнал: чтение параметров тракта блока и уровней нуля.</summary>
    public Task<UrmOperationResult<UrmUltrasoundSignalReadout>> ReadAsync(CancellationToken cancellationToken = default)
        => ReadAsync(null, cancellationToken);

    /// <summary>УЗ-сигнал: чтение полного снимка со счётом ответов.</summary>
    public Task<UrmOperationResult<UrmUltrasoundSignalReadout>> ReadAsync(
        IProgress<UrmUltrasoundProgress>? progress, CancellationToken cancellationToken = default)
        => _exchange.ReadAsync(Title, ct => ReadCoreAsync(ct, progress), cancellationToken);

    /// <summary>УЗ-сигнал: запись параметров тракта блока. Результат: только удалось ли.</summary>
    public Task<UrmOperationResult> WriteAsync(UrmUltrasoundSignalSettings settings,
        CancellationToken cancellationToken = default)
        => WriteAsync(settings, null, cancellationToken);

    /// <summary>УЗ-сигнал: запись с оповещением о каждом выполненном шаге из шести.</summary>
    public Task<UrmOperationResult> WriteAsync(UrmUltrasoundSignalSettings settings,
        IProgress<UrmUltrasoundProgress>? progress, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Settings that fail validation return a failed result before any exchange with the block
        // is started.
        string? violation = settings.RejectReason();
        if (violation is not null)
            return Task.FromResult(UrmOperationResult.Fail($"{Title}: {violation}."));

        return _exchange.RunAsync(Title, ct => WriteCoreAsync(settings, progress, ct), cancellationToken);
    }

    /// <summary>Поиск УЗ-сигнала.</summary>
    public Task<UrmOperationResult> SearchAsync(CancellationToken cancellationToken = default)
        => _exchange.RunAsync(Title, SearchCoreAsync, cancellationToken);

    /// <summary>Калибровка уровня нуля всех трёх УЗ-каналов.</summary>
    public Task<UrmOperationResult<float[]>> CalibrateZeroAsync(CancellationToken cancellationToken = default)
        => _exchange.ReadAsync(Title, CalibrateZeroCoreAsync, cancellationToken);

    /// <summary>
    /// Загрузить эталонные параметры и прочитать блок обратно.
    /// НЕ сохраняет их в память блока.
    /// </summary>
    public Task<UrmOperationResult<UrmUltrasoundSignalReadout>> LoadStandardAsync(
        CancellationToken cancellationToken = default)
        => LoadStandardAsync(null, cancellationToken);

    /// <summary>Загрузка эталона с оповещением о ходе чтения после ответа блока.</summary>
    public Task<UrmOperationResult<UrmUltrasoundSignalReadout>> LoadStandardAsync(
        IProgress<UrmUltrasoundProgress>? progress, CancellationToken cancellationToken = default)
        => _exchange.ReadAsync(Title, ct => LoadStandardCoreAsync(ct, progress), cancellationToken);

    /// <summary>
    /// Сохранить текущие параметры как эталонные.
    /// </summary>
    public Task<UrmOperationResult> SaveAsStandardAsync(CancellationToken cancellationToken = default)
        => _exchange.RunAsync(Title, SaveAsStandardCoreAsync, cancellationToken);

    // ------------------------ ядро обмена ------------------------

    /// <summary>Чтение полного снимка: пять параметров тракта, схема каналов и три уровня нуля.</summary>
    private Task<UrmUltrasoundSignalReadout> ReadCoreAsync(CancellationToken cancellationToken,
        IProgress<UrmUltrasoundProgress>? progress = null)
        => ReadCoreAsync(cancellationToken, progress, 0, 10);

    /// <summary>
    /// Чтение снимка с отсчётом <paramref name="done"/> из <paramref name="total"/>.
    /// </summary>
    private async Task<UrmUltrasoundSignalReadout> ReadCoreAsync(CancellationToken cancellationToken,
        IProgress<UrmUltrasoundProgress>? progress, int done, int total)
    {
        // The tract is refreshed before anything is read, so the values describe the block's
        // current state. This refresh is the first counted step: refresh, five parameters, wiring
        // and three zeros make the 10 steps that the default total assumes.
        await _exchange.RefreshUltrasoundTractAsync(cancellationToken).ConfigureAwait(false);
        Report(null, null, null, null);

        // Parameters are read in the order threshold (2), window (1), start (3), frequency (4),
        // pulses (5). The numbers are the block's parameter codes, not slot positions, and
        // WriteCoreAsync keeps the same order.
        uint threshold = await ReadParameterAsync(2, cancellationToken)
            .ConfigureAwait(false);
        Report(UrmUltrasoundSlot.Threshold, whole: threshold);

        uint window = await ReadParameterAsync(1, cancellationToken)
            .ConfigureAwait(false);
        Report(UrmUltrasoundSlot.Window, whole: window);

        uint start = await ReadParameterAsync(3, cancellationToken)
            .ConfigureAwait(false);
        Report(UrmUltrasoundSlot.Start, whole: start);

        uint frequency = await ReadParameterAsync(4, cancellationToken)
            .ConfigureAwait(false);
        // The raw frequency goes through Kilohertz before it enters the settings, and
        // WriteCoreAsync sends it back through Hertz. The two conversions must stay inverse, or a
        // read-then-write cycle changes the frequency.
        uint kilohertz = UrmUltrasoundSignalRules.Kilohertz(frequency);
        Report(UrmUltrasoundSlot.Frequency, whole: kilohertz);

        uint pulses = await ReadParameterAsync(5, cancellationToken)
            .ConfigureAwait(false);
        Report(UrmUltrasoundSlot.Pulses, whole: pulses);

        var settings = new UrmUltrasoundSignalSettings(threshold, window, start, kilohertz, pulses);

        uint wiring = await _exchange.ReadCellAsync(41, cancellationToken)
            .ConfigureAwait(false);
        var impedance = UrmUltrasoundSignalRules.Impedance(wiring);
        Report(UrmUltrasoundSlot.Impedance, impedance: impedance);

        float[] zeros = await ReadZerosAsync(cancellationToken,
            (slot, value) => Report(slot, number: value)).ConfigureAwait(false);

        // ReadZerosAsync always returns three values, in Zero1, Zero2, Zero3 order.
        return new UrmUltrasoundSignalReadout(settings, impedance, zeros[0], zeros[1], zeros[2]);

        // The counter starts at the passed `done` and is incremented before each report, so the
        // first report carries done + 1. From LoadStandardCoreAsync, which starts at 1, the first
        // report here is 2 of 11.
        void Report(UrmUltrasoundSlot? slot, uint? whole = null, float? number = null,
            UrmChannelImpedance? impedance = null)
            => progress?.Report(new UrmUltrasoundProgress(Interlocked.Increment(ref done), total,
                slot, whole, number, impedance));
    }

    /// <summary>
    /// Запись параметров тракта: порог → окно автопоиска → начало окна → частота → число импульсов,
    /// затем обновление УЗ-тракта.
    /// </summary>
    private async Task WriteCoreAsync(UrmUltrasoundSignalSettings settings,
        IProgress<UrmUltrasoundProgress>? progress, CancellationToken cancellationToken)
    {
        int done = 0;

        await WriteParameterAsync(2, settings.ThresholdPercent, cancellationToken)
            .ConfigureAwait(false);
        Report();

        await WriteParameterAsync(1, settings.SearchWindowMicroseconds,
            cancellationToken).ConfigureAwait(false);
        Report();

        await WriteParameterAsync(3, settings.WindowStartMicroseconds,
            cancellationToken).ConfigureAwait(false);
        Report();

        await WriteParameterAsync(4,
            UrmUltrasoundSignalRules.Hertz(settings.FrequencyKilohertz), cancellationToken).ConfigureAwait(false);
        Report();

        await WriteParameterAsync(5, settings.PulseCount, cancellationToken)
            .ConfigureAwait(false);
        Report();

        // The refresh comes only after all five writes, as the sixth step, so the block applies
        // the whole new set at once.
        await _exchange.RefreshUltrasoundTractAsync(cancellationToken).ConfigureAwait(false);
        Report();

        void Report()
            => progress?.Report(new UrmUltrasoundProgress(Interlocked.Increment(ref done), 6));
    }

    /// <summary>Поиск УЗ-сигнала.</summary>
    private async Task SearchCoreAsync(CancellationToken cancellationToken)
    {
        byte[] command = UrmProtocolNodes.SearchUltrasoundSignal();
        UrmDeviceDataCodec.RequireSignalSearch(await _exchange.RequestAsync(command, cancellationToken)
            .ConfigureAwait(false));
    }

    /// <summary>Калибровка нуля, затем чтение трёх уровней нуля (умноженных на 1000).</summary>
    private async Task<float[]> CalibrateZeroCoreAsync(CancellationToken cancellationToken)
    {
        byte[] command = UrmProtocolNodes.CalibrateZero();
        // A calibration reply is accepted only if it matches the first two bytes of the command
        // that was sent.
        UrmDeviceDataCodec.RequireStatus(await _exchange.RequestAsync(command, cancellationToken)
            .ConfigureAwait(false), command[0], command[1]);
        return await ReadZerosAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Загрузка эталона, затем полное чтение.</summary>
    private async Task<UrmUltrasoundSignalReadout> LoadStandardCoreAsync(CancellationToken cancellationToken,
        IProgress<UrmUltrasoundProgress>? progress)
    {
        await SendStandardAsync(UrmProtocolNodes.LoadStandardSettings(3),
            cancellationToken).ConfigureAwait(false);
        // Step 1 of 11 is reported only after the block has confirmed the load. The full read then
        // supplies the remaining ten.
        progress?.Report(new UrmUltrasoundProgress(1, 11));
        return await ReadCoreAsync(cancellationToken, progress, 1, 11).ConfigureAwait(false);
    }

    /// <summary>Сохранение текущих параметров как эталонных.</summary>
    private Task SaveAsStandardCoreAsync(CancellationToken cancellationToken)
        => SendStandardAsync(UrmProtocolNodes.SaveSettingsAsStandard(3),
            cancellationToken);

    /// <summary>
    /// Загрузка и сохранение эталона проверяются одинаково: по подкоманде и группе из запроса.
    /// </summary>
    private async Task SendStandardAsync(byte[] command, CancellationToken cancellationToken)
    {
        byte[] reply = await _exchange.RequestAsync(command, cancellationToken).ConfigureAwait(false);
        // The reply is checked against bytes 1 and 2 of the request, so load and save share one
        // check.
        UrmDeviceDataCodec.RequireStandardSettings(reply, command[1],
            command[2]);
    }

    /// <summary>Уровни нуля трёх каналов, умноженные на 1000.</summary>
    private async Task<float[]> ReadZerosAsync(CancellationToken cancellationToken,
        Action<UrmUltrasoundSlot, float>? onZero = null)
    {
        // Each level is multiplied by 1000; a cell value of 0.012 is returned as 12.
        const float scale = 1000f;
        (byte Cell, UrmUltrasoundSlot Slot)[] cells =
        [
            (19, UrmUltrasoundSlot.Zero1),
            (20, UrmUltrasoundSlot.Zero2),
            (21, UrmUltrasoundSlot.Zero3),
        ];
        var zeros = new float[cells.Length];
        for (int i = 0; i < cells.Length; i++)
        {
            // Channels are read one after another. The callback fires after each one, so progress
            // advances per channel, and a failure leaves the later channels unread.
            zeros[i] = await _exchange.ReadFloatAsync(cells[i].Cell, cancellationToken).ConfigureAwait(false) * scale;
            onZero?.Invoke(cells[i].Slot, zeros[i]);
        }
        return zeros;
    }

    /// <summary>Один параметр тракта: чтение и сверка ответа.</summary>
    private async Task<uint> ReadParameterAsync(byte parameter, CancellationToken cancellationToken)
    {
        byte[] command = UrmProtocolNodes.ReadUltrasoundParameter(parameter);
        return UrmDeviceDataCodec.ParseUltrasoundParameter(await _exchange.RequestAsync(command, cancellationToken)
            .ConfigureAwait(false), parameter);
    }

    /// <summary>Запись одного параметра тракта со сверкой ответа.</summary>
    private async Task WriteParameterAsync(byte parameter, uint raw, CancellationToken cancellationToken)
    {
        byte[] command = UrmProtocolNodes.WriteUltrasoundParameter(parameter, raw);
        UrmDeviceDataCodec.RequireUltrasoundWrite(await _exchange.RequestAsync(command, cancellationToken)
            .ConfigureAwait(false), parameter);
    }

}
