/*
 * Reads and writes two groups of device settings: the logic output, which is an enable bit in cell
 * 5 plus a level exchanged through dedicated request nodes, and the display, which is bit value
 * 256 of cell 6 plus the high word of cell 7. Logic reads and writes go through the exchange's
 * ReadAsync and WriteAsync, and the logic write returns cell 5 for the exchange to write. The
 * display write goes through RunAsync instead and performs its own cell writes, a save request and
 * a read-back check. Every cell edit first reads the current value so unrelated bits and the low
 * word of cell 7 are kept.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using HartLevelMonitor.Core.Devices.Urm;

namespace HartLevelMonitor.UI.Modules.Urm.Services;

public sealed class UrmInterfaceSwitchService
{
    private readonly UrmSettingsExchange _exchange;

    /// <summary>
    /// Used when the display is being enabled with an on time of zero seconds.
    /// </summary>
    public const ushort DefaultOnTimeSeconds = 60;

    public UrmInterfaceSwitchService(UrmTreeExchange tree, Func<CancellationToken, Task<IDisposable>> pausePolling)
    {
        _exchange = new UrmSettingsExchange(tree, pausePolling);
    }

    public Task<UrmOperationResult<UrmLogicOutputSwitch>> ReadLogicAsync(CancellationToken cancellationToken = default)
    {
        return ReadLogicAsync(null, cancellationToken);
    }

    public Task<UrmOperationResult<UrmLogicOutputSwitch>> ReadLogicAsync(
        IProgress<UrmSettingsStep<UrmLogicSlot>>? progress,
        CancellationToken cancellationToken = default)
    {
        return _exchange.ReadAsync("Логический выход", ct => ReadLogicCoreAsync(ct, progress), cancellationToken);
    }

    public Task<UrmOperationResult> WriteLogicAsync(
        bool outputEnabled,
        UrmLogicLevel level,
        CancellationToken cancellationToken = default)
    {
        return WriteLogicAsync(outputEnabled, level, null, cancellationToken);
    }

    public Task<UrmOperationResult> WriteLogicAsync(
        bool outputEnabled,
        UrmLogicLevel level,
        IProgress<UrmSettingsStep<UrmLogicSlot>>? progress,
        CancellationToken cancellationToken = default)
    {
        // Four steps: two ticks in the lambda, plus cursor.Tick handed to the exchange as its
        // progress callback.
        var cursor = new UrmStepCursor<UrmLogicSlot>(progress, 4);
        return _exchange.WriteAsync("Логический выход", async ct =>
        {
            // The level is sent before cell 5 is read; if the device echoes a different level, the
            // exception leaves the lambda before any cells are returned.
            await SendLevelAsync(level, ct).ConfigureAwait(false);
            cursor.Tick();
            var (index, raw) = await UrmOutputInterfaceEdit
                .CellAsync(_exchange, UrmOutputInterface.Logic, outputEnabled, ct).ConfigureAwait(false);
            cursor.Tick();
            return UrmSettingsCells.Of((index, raw));
        }, cancellationToken, cursor.Tick);
    }

    private async Task<UrmLogicOutputSwitch> ReadLogicCoreAsync(
        CancellationToken cancellationToken,
        IProgress<UrmSettingsStep<UrmLogicSlot>>? progress)
    {
        var cursor = new UrmStepCursor<UrmLogicSlot>(progress, 2);

        var outputs = await _exchange.ReadCellAsync(5, cancellationToken).ConfigureAwait(false);
        // In cell 5, bit value 4 is read as the logic output switch.
        var enabled = UrmSettingsMask.HasBit(outputs, 4u);
        cursor.Show(UrmLogicSlot.OutputSwitch, flag: enabled);

        var payload = await _exchange.RequestAsync(UrmProtocolNodes.ReadLogicLevel(), cancellationToken)
            .ConfigureAwait(false);
        var level = ParseLevel(payload);
        // Progress receives the numeric value of the parsed level.
        cursor.Show(UrmLogicSlot.Level, whole: (uint)level);

        return new UrmLogicOutputSwitch(enabled, level);
    }

    /// <summary>
    /// Byte 2 of the reply must be 2, or a protocol exception is thrown. Byte 3 then selects the
    /// level: 0 is Low, 1 is High, and any other value maps to Undefined rather than failing.
    /// </summary>
    private static UrmLogicLevel ParseLevel(byte[] payload)
    {
        if (UrmPayloadReader.ReadByte(payload, 2) != 2)
        {
            throw new UrmProtocolException("ответ не о состоянии логического выхода");
        }

        return UrmPayloadReader.ReadByte(payload, 3) switch
        {
            0 => UrmLogicLevel.Low,
            1 => UrmLogicLevel.High,
            _ => UrmLogicLevel.Undefined,
        };
    }

    /// <summary>
    /// Byte 2 of the reply must equal the numeric value of the level sent; a mismatch throws, with
    /// both values in the message.
    /// </summary>
    private async Task SendLevelAsync(UrmLogicLevel level, CancellationToken cancellationToken)
    {
        var payload = await _exchange.RequestAsync(UrmProtocolNodes.WriteLogicLevel(level), cancellationToken)
            .ConfigureAwait(false);
        var echoed = UrmPayloadReader.ReadByte(payload, 2);
        if (echoed != (byte)level)
        {
            throw new UrmProtocolException("прибор подтвердил уровень " + echoed + ", ожидался " + (byte)level);
        }
    }

    public Task<UrmOperationResult<UrmDisplaySwitch>> ReadDisplayAsync(CancellationToken cancellationToken = default)
    {
        return ReadDisplayAsync(null, cancellationToken);
    }

    public Task<UrmOperationResult<UrmDisplaySwitch>> ReadDisplayAsync(
        IProgress<UrmSettingsStep<UrmDisplaySlot>>? progress,
        CancellationToken cancellationToken = default)
    {
        return _exchange.ReadAsync("Дисплей", ct => ReadDisplayCoreAsync(ct, progress), cancellationToken);
    }

    public Task<UrmOperationResult> WriteDisplayAsync(
        bool displayEnabled,
        ushort onTimeSeconds,
        CancellationToken cancellationToken = default)
    {
        return WriteDisplayAsync(displayEnabled, onTimeSeconds, null, cancellationToken);
    }

    public Task<UrmOperationResult> WriteDisplayAsync(
        bool displayEnabled,
        ushort onTimeSeconds,
        IProgress<UrmSettingsStep<UrmDisplaySlot>>? progress,
        CancellationToken cancellationToken = default)
    {
        // RunAsync is used because the core method writes, saves and verifies the cells itself.
        return _exchange.RunAsync("Дисплей",
            ct => WriteDisplayCoreAsync(displayEnabled, onTimeSeconds, progress, ct), cancellationToken);
    }

    private async Task<UrmDisplaySwitch> ReadDisplayCoreAsync(
        CancellationToken cancellationToken,
        IProgress<UrmSettingsStep<UrmDisplaySlot>>? progress)
    {
        var cursor = new UrmStepCursor<UrmDisplaySlot>(progress, 2);

        // Both the display bit (256) and the current loop bit (4) come from cell 6 and are
        // reported together in one progress slot.
        var services = await _exchange.ReadCellAsync(6, cancellationToken)
            .ConfigureAwait(false);
        var display = UrmSettingsMask.HasBit(services, 256u);
        var currentLoop = UrmSettingsMask.HasBit(services, 4u);
        cursor.Show(UrmDisplaySlot.DisplayAndLoop, whole: currentLoop ? 1u : 0u, flag: display);

        var timing = await _exchange.ReadCellAsync(7, cancellationToken).ConfigureAwait(false);
        var onTime = DisplayOnTime(timing);
        cursor.Show(UrmDisplaySlot.OnTime, whole: onTime);

        return new UrmDisplaySwitch(display, currentLoop, onTime);
    }

    private async Task WriteDisplayCoreAsync(
        bool displayEnabled,
        ushort onTimeSeconds,
        IProgress<UrmSettingsStep<UrmDisplaySlot>>? progress,
        CancellationToken cancellationToken)
    {
        // Six ticks: one each for the two reads, the two writes, the save request and the
        // verification read.
        var cursor = new UrmStepCursor<UrmDisplaySlot>(progress, 6);

        var services = await _exchange.ReadCellAsync(6, cancellationToken)
            .ConfigureAwait(false);
        cursor.Tick();
        // The display bit is changed only in the local copy here; the device is not touched until
        // cell 6 is written below.
        services = UrmSettingsMask.WithBit(services, 256u, displayEnabled);

        // Cell 7 is read so WithDisplayOnTime can keep its low word.
        var timing = await _exchange.ReadCellAsync(7, cancellationToken).ConfigureAwait(false);
        cursor.Tick();
        // For example, enabling with 0 seconds writes 60, enabling with 30 writes 30, and
        // disabling with 0 writes 0.
        var onTime = displayEnabled && onTimeSeconds == 0 ? DefaultOnTimeSeconds : onTimeSeconds;

        // Cell 6 is written before cell 7; if either write throws, the later writes and the save
        // request are skipped.
        await WriteCellAsync(6, services, cancellationToken).ConfigureAwait(false);
        cursor.Tick();
        await WriteCellAsync(7, WithDisplayOnTime(timing, onTime), cancellationToken)
            .ConfigureAwait(false);
        cursor.Tick();

        // The reply to the save request is not inspected; the read-back of cell 6 below is what
        // checks the result.
        await _exchange.RequestAsync(UrmProtocolNodes.SaveSettings(), cancellationToken).ConfigureAwait(false);
        cursor.Tick();

        var verify = await _exchange.ReadCellAsync(6, cancellationToken)
            .ConfigureAwait(false);
        cursor.Tick();
        // Only the display bit is compared; the on time in cell 7 is not read back.
        if (UrmSettingsMask.HasBit(verify, 256u) != displayEnabled)
        {
            throw new UrmProtocolException(
                $"бит дисплея не сохранился (ячейка 6 = 0x{verify:X8}, записывали 0x{services:X8})");
        }
    }

    /// <summary>
    /// Byte 3 of the reply must echo the cell index; replies of three bytes or fewer are accepted
    /// without this check.
    /// </summary>
    private async Task WriteCellAsync(byte index, uint raw, CancellationToken cancellationToken)
    {
        var payload = await _exchange.RequestAsync(UrmProtocolNodes.WriteSettingsUInt32(index, raw), cancellationToken)
            .ConfigureAwait(false);
        if (payload.Length > 3 && payload[3] != index)
        {
            throw new UrmProtocolException(
                $"запись ячейки {index} не подтверждена (ответ {UrmPayloadReader.FormatHex(payload)})");
        }
    }

    public Task<UrmOperationResult> RebootAsync(CancellationToken cancellationToken = default)
    {
        return _exchange.RebootAsync(cancellationToken);
    }

    /// <summary>
    /// Время показа в старшем слове ячейки 7; младшее слово при записи сохраняется.
    /// </summary>
    private static ushort DisplayOnTime(uint cell)
    {
        // For example, a cell value of 0x003C0001 gives 60 seconds.
        return (ushort)(cell >> 16);
    }

    private static uint WithDisplayOnTime(uint cell, ushort onTimeSeconds)
    {
        // For example, a cell value of 0x12345678 with 60 seconds becomes 0x003C5678.
        return (cell & 0xFFFF) | ((uint)onTimeSeconds << 16);
    }
}
