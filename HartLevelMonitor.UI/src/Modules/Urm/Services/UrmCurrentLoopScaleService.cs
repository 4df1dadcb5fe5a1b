/*
 * Reads and writes the current-loop scaling of the device as cells 40, 39, 38 and 28, through a
 * UrmSettingsExchange built from the tree exchange and the polling-pause delegate. Reads go
 * through ReadCoreAsync, which fetches the four cells in turn and reports each one to an optional
 * progress sink. Writes check the input, then reread cell 28 so the negative-flow mode can be
 * merged into its current content. The three cells are then handed to the exchange.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using HartLevelMonitor.Core.Devices.Urm;


namespace HartLevelMonitor.UI.Modules.Urm.Services
{
    /// <summary>
    /// Масштабирование токовой петли УРМ.
    /// </summary>
    public sealed class UrmCurrentLoopScaleService
    {
        private const string Title = "Токовая петля";

        /// <summary>
        /// Cell numbers in the device settings tree; the quantity cell (39) is only read here,
        /// never written.
        /// </summary>
        private const byte MaximumCell = 40;
        private const byte QuantityCell = 39;
        private const byte AveragingCell = 38;
        private const byte ModeCell = 28;

        private readonly UrmSettingsExchange _exchange;

        public UrmCurrentLoopScaleService(
            UrmTreeExchange tree,
            Func<CancellationToken, Task<IDisposable>> pausePolling)
        {
            // The exchange gets the polling-pause delegate along with the tree exchange, and every
            // read and write in this class goes through it.
            _exchange = new UrmSettingsExchange(tree, pausePolling);
        }

        public Task<UrmOperationResult> RebootAsync(CancellationToken cancellationToken = default)
        {
            return _exchange.RebootAsync(cancellationToken);
        }

        public Task<UrmOperationResult<UrmCurrentLoopScale>> ReadAsync(
            CancellationToken cancellationToken = default)
        {
            return ReadAsync(null, cancellationToken);
        }

        public Task<UrmOperationResult<UrmCurrentLoopScale>> ReadAsync(
            IProgress<UrmSettingsStep<UrmCurrentLoopSlot>>? progress,
            CancellationToken cancellationToken = default)
        {
            return _exchange.ReadAsync(Title, ct => ReadCoreAsync(ct, progress), cancellationToken);
        }

        public Task<UrmOperationResult> WriteAsync(
            float maximum,
            uint averagingMilliseconds,
            UrmNegativeFlowMode negativeFlow,
            CancellationToken cancellationToken = default)
        {
            return WriteAsync(maximum, averagingMilliseconds, negativeFlow, null, cancellationToken);
        }

        /// <summary>
        /// Режим отрицательного расхода хранится в ячейке 28 вместе с другими
        /// настройками; перед записью она перечитывается, чтобы остальные
        /// значения не затёрлись.
        /// </summary>
        public Task<UrmOperationResult> WriteAsync(
            float maximum,
            uint averagingMilliseconds,
            UrmNegativeFlowMode negativeFlow,
            IProgress<UrmSettingsStep<UrmCurrentLoopSlot>>? progress,
            CancellationToken cancellationToken = default)
        {
            // The maximum must convert to a cell value and the averaging time must be non-zero;
            // otherwise a failure is returned before any cell is read.
            if (!UrmCurrentLoopScaleValue.TryToCell(maximum, out var maximumRaw))
                return Task.FromResult(UrmOperationResult.Fail(
                    "Токовая петля: максимальное значение должно быть больше нуля."));
            if (averagingMilliseconds == 0)
                return Task.FromResult(UrmOperationResult.Fail(
                    "Токовая петля: время усреднения должно быть больше нуля."));

            // Sized for five steps. One tick follows the reread of cell 28, and cursor.Tick is
            // also passed to the exchange for the steps it reports.
            var cursor = new UrmStepCursor<UrmCurrentLoopSlot>(progress, 5);

            return _exchange.WriteAsync(Title, async ct =>
            {
                var packed = await _exchange.ReadCellAsync(
                    ModeCell, ct).ConfigureAwait(false);
                cursor.Tick();
                // Only the current-loop part of the packed cell is replaced with the chosen mode;
                // the rest of the reread value is kept.
                var averagingWithMode = UrmNegativeFlowModeRules.WithMode(
                    packed, UrmNegativeFlowOutput.CurrentLoop, negativeFlow);

                return UrmSettingsCells.Of(
                    (MaximumCell, maximumRaw),
                    (AveragingCell, averagingMilliseconds),
                    (ModeCell, averagingWithMode));
            }, cancellationToken, cursor.Tick);
        }

        private async Task<UrmCurrentLoopScale> ReadCoreAsync(
            CancellationToken cancellationToken,
            IProgress<UrmSettingsStep<UrmCurrentLoopSlot>>? progress)
        {
            // Four steps, one for each cell read below.
            var cursor = new UrmStepCursor<UrmCurrentLoopSlot>(progress, 4);

            var maximumRaw = await _exchange.ReadCellAsync(
                MaximumCell, cancellationToken).ConfigureAwait(false);
            // The raw value of cell 40 is converted by UrmCurrentLoopScaleValue before it is shown
            // and returned.
            var maximum = UrmCurrentLoopScaleValue.FromCell(maximumRaw);
            cursor.Show(UrmCurrentLoopSlot.Maximum, maximum);

            var quantity = await _exchange.ReadCellAsync(
                QuantityCell, cancellationToken).ConfigureAwait(false);
            cursor.Show(UrmCurrentLoopSlot.Quantity, whole: quantity);

            var averaging = await _exchange.ReadCellAsync(
                AveragingCell, cancellationToken).ConfigureAwait(false);
            cursor.Show(UrmCurrentLoopSlot.Averaging, whole: averaging);

            var packed = await _exchange.ReadCellAsync(
                ModeCell, cancellationToken).ConfigureAwait(false);
            var negativeFlow = UrmNegativeFlowModeRules.Mode(packed, UrmNegativeFlowOutput.CurrentLoop);
            // The mode is decoded from the packed cell for the current-loop output, while the
            // progress line shows bits 8-15 of the raw value; for example, 0x1234 shows 0x12.
            cursor.Show(UrmCurrentLoopSlot.NegativeFlow, whole: (packed >> 8) & 0xFF);

            return new UrmCurrentLoopScale(maximum, quantity, averaging, negativeFlow);
        }
    }
}
