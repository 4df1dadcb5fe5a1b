/*
 * Reads and writes the frequency-output settings through a UrmSettingsExchange built from the tree
 * exchange and a polling-pause callback. A read fetches cells 27, 30, 32, 31, 5 and 28 in that
 * order, reporting each value to an optional progress sink, and builds a
 * UrmFrequencyOutputSettings from them. A write checks its arguments locally, then reads cells 5
 * and 28 so it edits only its own part of each. It then returns five cells for the exchange to
 * write. UrmOutputInterfaceEdit holds the cell 5 read-and-edit step, which the interface switch
 * service also uses.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using HartLevelMonitor.Core.Devices.Urm;

namespace HartLevelMonitor.UI.Modules.Urm.Services;

public sealed class UrmFrequencyOutputService
{
    /// <summary>
    /// Passed as the operation title to the exchange for both reads and writes.
    /// </summary>
    private const string Title = "Частотный выход";
    private readonly UrmSettingsExchange _exchange;

    public UrmFrequencyOutputService(UrmTreeExchange tree, Func<CancellationToken, Task<IDisposable>> pausePolling)
    {
        _exchange = new UrmSettingsExchange(tree, pausePolling);
    }

    public Task<UrmOperationResult> RebootAsync(CancellationToken cancellationToken = default)
    {
        return _exchange.RebootAsync(cancellationToken);
    }

    public Task<UrmOperationResult<UrmFrequencyOutputSettings>> ReadAsync(CancellationToken cancellationToken = default)
    {
        return ReadAsync(null, cancellationToken);
    }

    public Task<UrmOperationResult<UrmFrequencyOutputSettings>> ReadAsync(
        IProgress<UrmSettingsStep<UrmFrequencySlot>>? progress,
        CancellationToken cancellationToken = default)
    {
        return _exchange.ReadAsync(Title, ct => ReadCoreAsync(ct, progress), cancellationToken);
    }

    public Task<UrmOperationResult> WriteAsync(
        uint maxFrequencyHz,
        uint averagingMilliseconds,
        float maximum,
        bool outputEnabled,
        UrmNegativeFlowMode negativeFlow,
        CancellationToken cancellationToken = default)
    {
        return WriteAsync(maxFrequencyHz, averagingMilliseconds, maximum, outputEnabled, negativeFlow,
            null, cancellationToken);
    }

    public Task<UrmOperationResult> WriteAsync(
        uint maxFrequencyHz,
        uint averagingMilliseconds,
        float maximum,
        bool outputEnabled,
        UrmNegativeFlowMode negativeFlow,
        IProgress<UrmSettingsStep<UrmFrequencySlot>>? progress,
        CancellationToken cancellationToken = default)
    {
        // Each validation failure returns a completed failed result without calling the exchange,
        // so the device is not contacted.
        if (maxFrequencyHz == 0)
        {
            return Task.FromResult(
                UrmOperationResult.Fail("Частотный выход: Fmax должен быть больше нуля."));
        }

        if (averagingMilliseconds == 0)
        {
            return Task.FromResult(
                UrmOperationResult.Fail("Частотный выход: время усреднения должно быть больше нуля."));
        }

        // NaN makes `maximum <= 0` false, so it needs its own check; positive infinity also passes
        // the first test and is rejected here.
        if (maximum <= 0 || float.IsNaN(maximum) || float.IsInfinity(maximum))
        {
            return Task.FromResult(
                UrmOperationResult.Fail("Частотный выход: максимальное значение должно быть больше нуля."));
        }

        // Sized for eight steps: this lambda ticks twice, and cursor.Tick is also handed to the
        // exchange as its progress callback.
        var cursor = new UrmStepCursor<UrmFrequencySlot>(progress, 8);
        return _exchange.WriteAsync(Title, async ct =>
        {
            // Yields index 5 and the current output mask with the frequency bit set or cleared to
            // match outputEnabled.
            var (index, raw) = await UrmOutputInterfaceEdit
                .CellAsync(_exchange, UrmOutputInterface.Frequency, outputEnabled, ct).ConfigureAwait(false);
            cursor.Tick();
            // Cell 28 is read first so WithMode edits the device's current value instead of
            // starting from zero.
            var negative = await _exchange.ReadCellAsync(28, ct).ConfigureAwait(false);
            cursor.Tick();
            var negativeEdited = UrmNegativeFlowModeRules.WithMode(
                negative, UrmNegativeFlowOutput.Frequency, negativeFlow);
            // The float is sent as its IEEE 754 bit pattern, e.g. 100.0f becomes 0x42C80000 in
            // cell 32.
            return UrmSettingsCells.Of(
                (27, maxFrequencyHz),
                (30, averagingMilliseconds),
                (32, BitConverter.SingleToUInt32Bits(maximum)),
                (index, raw),
                (28, negativeEdited));
        }, cancellationToken, cursor.Tick);
    }

    private async Task<UrmFrequencyOutputSettings> ReadCoreAsync(
        CancellationToken cancellationToken,
        IProgress<UrmSettingsStep<UrmFrequencySlot>>? progress)
    {
        // Six slots, one Show per cell read below.
        var cursor = new UrmStepCursor<UrmFrequencySlot>(progress, 6);

        var fmax = await _exchange.ReadCellAsync(27, cancellationToken).ConfigureAwait(false);
        cursor.Show(UrmFrequencySlot.MaximumHertz, whole: fmax);

        var averaging = await _exchange.ReadCellAsync(30, cancellationToken)
            .ConfigureAwait(false);
        cursor.Show(UrmFrequencySlot.AveragingTime, whole: averaging);

        var maximum = await _exchange.ReadFloatAsync(32, cancellationToken).ConfigureAwait(false);
        cursor.Show(UrmFrequencySlot.Maximum, number: maximum);

        var quantity = await _exchange.ReadCellAsync(31, cancellationToken).ConfigureAwait(false);
        cursor.Show(UrmFrequencySlot.Quantity, whole: quantity);

        var outputs = await _exchange.ReadCellAsync(5, cancellationToken).ConfigureAwait(false);
        // In cell 5, bit value 1 is read as the frequency output switch.
        var enabled = UrmSettingsMask.HasBit(outputs, 1u);
        cursor.Show(UrmFrequencySlot.OutputSwitch, flag: enabled);

        var actions = await _exchange.ReadCellAsync(28, cancellationToken).ConfigureAwait(false);
        var negative = UrmNegativeFlowModeRules.Mode(actions, UrmNegativeFlowOutput.Frequency);
        // Progress shows only the low byte of cell 28, while the returned mode is decoded from the
        // whole cell.
        cursor.Show(UrmFrequencySlot.NegativeFlow, whole: actions & 0xFF);

        return new UrmFrequencyOutputSettings(fmax, averaging, maximum, quantity, enabled, negative);
    }
}

/// <summary>
/// Reads the output mask in cell 5 and returns it with one bit changed, paired with index 5, so
/// callers can add it to the cells they write; it writes nothing itself.
/// </summary>
internal static class UrmOutputInterfaceEdit
{
    public static async Task<(byte Index, uint Raw)> CellAsync(
        UrmSettingsExchange exchange,
        UrmOutputInterface bit,
        bool enabled,
        CancellationToken cancellationToken)
    {
        var outputs = await exchange.ReadCellAsync(5, cancellationToken)
            .ConfigureAwait(false);
        return ((byte)5,
            UrmSettingsMask.WithBit(outputs, (uint)bit, enabled));
    }
}
