/*
 * Reads and writes the pulse output settings through a UrmSettingsExchange built from the tree
 * exchange and the polling-pause delegate. A read fetches cells one at a time: 36, 35, 33, 34 and
 * 37 as whole values, then cell 5 tested with HasBit and 2u for the output flag, reporting each
 * value to the optional progress. A write first rejects zero values without touching the device.
 * Inside the exchange's write callback it then asks UrmOutputInterfaceEdit for the interface cell
 * and returns five cells to write. The overloads without progress pass null.
 */
using HartLevelMonitor.Core.Devices.Urm;

namespace HartLevelMonitor.UI.Modules.Urm.Services;

/// <summary>
/// Импульсный выход УРМ: чтение и запись общим обменом дерева.
/// </summary>
public sealed class UrmPulseOutputService
{
    /// <summary>
    /// This text prefixes the validation failure message and is passed to the exchange with each
    /// operation.
    /// </summary>
    private const string Title = "Импульсный выход";
    private readonly UrmSettingsExchange _exchange;

    /// <summary>
    /// Создаёт службу импульсного выхода.
    /// Обязательные аргументы: дерево обмена и приостановка опроса.
    /// </summary>
    public UrmPulseOutputService(
        UrmTreeExchange tree,
        Func<CancellationToken, Task<IDisposable>> pausePolling)
    {
        _exchange = new UrmSettingsExchange(tree, pausePolling);
    }

    /// <summary>
    /// Программный сброс блока; контракт описан в
    /// <see cref="UrmSettingsExchange.RebootAsync"/>.
    /// </summary>
    public Task<UrmOperationResult> RebootAsync(CancellationToken cancellationToken = default) =>
        _exchange.RebootAsync(cancellationToken);

    /// <summary>
    /// Чтение импульсного выхода.
    /// </summary>
    public Task<UrmOperationResult<UrmPulseOutputSettings>> ReadAsync(
        CancellationToken cancellationToken = default) =>
        ReadAsync(null, cancellationToken);

    /// <summary>
    /// Чтение с пошаговым сообщением о ходе обмена для индикатора панели настроек.
    /// </summary>
    public Task<UrmOperationResult<UrmPulseOutputSettings>> ReadAsync(
        IProgress<UrmSettingsStep<UrmPulseSlot>>? progress,
        CancellationToken cancellationToken = default) =>
        _exchange.ReadAsync(Title, ct => ReadCoreAsync(ct, progress), cancellationToken);

    /// <summary>
    /// Запись импульсного выхода и интерфейса, сохранённого в блок.
    /// </summary>
    public Task<UrmOperationResult> WriteAsync(
        uint weight,
        uint updateMilliseconds,
        uint pulseMicroseconds,
        uint pauseMicroseconds,
        bool outputEnabled,
        CancellationToken cancellationToken = default) =>
        WriteAsync(weight, updateMilliseconds, pulseMicroseconds, pauseMicroseconds, outputEnabled, null, cancellationToken);

    /// <summary>
    /// Запись с пошаговым сообщением о ходе обмена для индикатора панели настроек.
    /// </summary>
    public Task<UrmOperationResult> WriteAsync(
        uint weight,
        uint updateMilliseconds,
        uint pulseMicroseconds,
        uint pauseMicroseconds,
        bool outputEnabled,
        IProgress<UrmSettingsStep<UrmPulseSlot>>? progress,
        CancellationToken cancellationToken = default)
    {
        // A single zero among the four values fails the whole write before any exchange, so no
        // cell is changed.
        if (weight == 0 || updateMilliseconds == 0 || pulseMicroseconds == 0 || pauseMicroseconds == 0)
        {
            return Task.FromResult(UrmOperationResult.Fail($"{Title}: вес, период обновления, время импульса и пауза должны быть больше нуля."));
        }

        // The cursor is given 7 steps in total. One tick follows the interface-cell lookup, and
        // the rest come through cursor.Tick, which is passed to WriteAsync as its step callback.
        var cursor = new UrmStepCursor<UrmPulseSlot>(progress, 7);
        return _exchange.WriteAsync(Title, async ct =>
        {
            // The interface cell is resolved inside the callback, so it runs within the exchange's
            // write operation using the same _exchange. Its channel and value become the fifth
            // written cell.
            var (channel, value) = await UrmOutputInterfaceEdit
                .CellAsync(_exchange, UrmOutputInterface.Pulse, outputEnabled, ct)
                .ConfigureAwait(false);
            cursor.Tick();
            // Cell 37, the unit, is read by ReadCoreAsync but is never written here. Only weight,
            // update period, pulse, pause and the interface cell are sent.
            return UrmSettingsCells.Of(
                ((byte)36, weight),
                ((byte)35, updateMilliseconds),
                ((byte)33, pulseMicroseconds),
                ((byte)34, pauseMicroseconds),
                (channel, value));
        },
            cancellationToken,
            cursor.Tick);
    }

    /// <summary>
    /// Чтение ячеек по одной с сообщением о каждом шаге.
    /// </summary>
    private async Task<UrmPulseOutputSettings> ReadCoreAsync(
        CancellationToken cancellationToken,
        IProgress<UrmSettingsStep<UrmPulseSlot>>? progress)
    {
        // The 6 steps match the six Show calls below, one for each cell read.
        var cursor = new UrmStepCursor<UrmPulseSlot>(progress, 6);

        // The reads are awaited one after another, so cancellation or a failed read stops the
        // remaining cells and no settings object is built.
        var weight = await _exchange.ReadCellAsync(36, cancellationToken).ConfigureAwait(false);
        cursor.Show(UrmPulseSlot.Weight, whole: weight);
        var update = await _exchange.ReadCellAsync(35, cancellationToken).ConfigureAwait(false);
        cursor.Show(UrmPulseSlot.Update, whole: update);
        var pulse = await _exchange.ReadCellAsync(33, cancellationToken).ConfigureAwait(false);
        cursor.Show(UrmPulseSlot.Pulse, whole: pulse);
        var pause = await _exchange.ReadCellAsync(34, cancellationToken).ConfigureAwait(false);
        cursor.Show(UrmPulseSlot.Pause, whole: pause);
        var unit = await _exchange.ReadCellAsync(37, cancellationToken).ConfigureAwait(false);
        cursor.Show(UrmPulseSlot.Unit, whole: unit);
        // Only the outcome of HasBit on cell 5 with 2u is kept. The other bits of that cell do not
        // reach the result.
        var outputOn = UrmSettingsMask.HasBit(
            await _exchange.ReadCellAsync(5, cancellationToken).ConfigureAwait(false),
            2u);
        cursor.Show(UrmPulseSlot.Output, flag: outputOn);

        // The arguments follow the constructor's positional order, so the four uint values must
        // not be swapped.
        return new UrmPulseOutputSettings(weight, update, pulse, pause, unit, outputOn);
    }
}
