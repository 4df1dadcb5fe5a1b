/*
 * Reads and writes a current-loop output's scale maximum, averaging time and negative-flow mode
 * through a service taken from a factory at each action. A read streams per-slot steps into the
 * fields through ApplyIncoming while the exchange runs, then repaints every field from the final
 * result. A write checks all three inputs before asking for the service, shows the sent values
 * again on success and then offers a reboot. Both handlers stop when the control was disposed
 * after an await or the exchange returned null.
 */
using System;
using HartLevelMonitor.Core.Devices.Urm;
using HartLevelMonitor.UI.Helpers;
using HartLevelMonitor.UI.Modules.Urm.Services;

namespace HartLevelMonitor.UI.Modules.Urm.Controls
{
    /// <summary>Настройки токовой петли - страница «Настройка выходов».</summary>
    public sealed class UrmCurrentLoopSettingsControl : UrmOutputSettingsControl
    {
        /// <summary>
        /// Invoked on every read or write rather than once, so each action uses whatever the
        /// factory returns at that moment; when RequireService yields null the action ends
        /// silently.
        /// </summary>
        private readonly Func<UrmCurrentLoopScaleService> _getService;
        /// <summary>
        /// Kept so the scale caption can be replaced by the caption carried in the read result or
        /// in an incoming Quantity step.
        /// </summary>
        private readonly System.Windows.Forms.Label _scaleCaption;
        private readonly System.Windows.Forms.TextBox _scaleBox;
        private readonly System.Windows.Forms.TextBox _averagingBox;
        private readonly System.Windows.Forms.ComboBox _modeBox;

        public UrmCurrentLoopSettingsControl(Func<UrmCurrentLoopScaleService> getService)
        {
            _getService = getService ?? throw new ArgumentNullException(nameof(getService));

            (_scaleCaption, _scaleBox) = AddField("Максимальное значение");
            (_, _averagingBox) = AddField("Время усреднения (мс)");
            // ShowMode and TryGetMode cast directly between the list index and the enum, so the
            // order of Captions must follow the enum's numbering.
            _modeBox = AddChoice("Режим работы", UrmNegativeFlowModeRules.Captions);
        }

        /// <inheritdoc />
        protected override async void HandleRead()
        {
            var service = RequireService(_getService, "Токовая петля");
            if (service is null)
            {
                return;
            }

            // IsDisposed сразу после await: экран могли закрыть за время чтения.
            UrmOperationResult<UrmCurrentLoopScale>? result = await ExchangeReadAsync<UrmOperationResult<UrmCurrentLoopScale>, UrmSettingsStep<UrmCurrentLoopSlot>>(
                    (progress, ct) => service.ReadAsync(progress, ct),
                    ApplyIncoming)
                .ConfigureAwait(true);

            if (IsDisposed || result is null)
            {
                return;
            }

            // A successful result that carries no value is treated as a failure and reported
            // through the message branch.
            if (result.Success && result.Value is not null)
            {
                // Overwrites everything ApplyIncoming showed during the exchange with the final
                // values.
                ShowSettings(result.Value);
                AppendLog($"Токовая петля: шкала {FormatFloat(result.Value.Maximum)}, " +
                          $"усреднение {FormatInt(result.Value.AveragingMilliseconds)} мс прочитаны.");
            }
            else
            {
                AppendLog($"⚠️ {result.Message ?? "Токовая петля: чтение не выполнено."}");
            }
        }

        /// <inheritdoc />
        protected override async void HandleWrite()
        {
            // Input is checked before the service is requested, so bad text never starts an
            // exchange; both fields share a single message, e.g. "0" in either box rejects the
            // write.
            if (!TryParsePositiveFloat(_scaleBox.Text, out float maximum)
                || !TryParsePositiveInt(_averagingBox.Text, out uint averaging))
            {
                AppendLog("⚠️ Токовая петля: шкала и время усреднения должны быть больше нуля.");
                return;
            }

            // With no item selected TryGetMode returns false, so a mode the user has not chosen is
            // never sent.
            if (!TryGetMode(out UrmNegativeFlowMode mode))
            {
                AppendLog("⚠️ Токовая петля: выберите режим работы.");
                return;
            }

            var service = RequireService(_getService, "Токовая петля");
            if (service is null)
            {
                return;
            }

            UrmOperationResult? result = await ExchangeWriteAsync<UrmSettingsStep<UrmCurrentLoopSlot>>(
                    (progress, ct) => service.WriteAsync(maximum, averaging, mode, progress, ct))
                .ConfigureAwait(true);

            if (IsDisposed || result is null)
            {
                return;
            }

            if (result.Success)
            {
                // The boxes are refilled with the parsed numbers in their formatted form, so the
                // screen shows exactly what was sent.
                ShowValue(_scaleBox, FormatFloat(maximum));
                ShowValue(_averagingBox, FormatInt(averaging));
                AppendLog($"Токовая петля: шкала {FormatFloat(maximum)}, усреднение {FormatInt(averaging)} мс, " +
                          $"режим «{UrmNegativeFlowModeRules.Caption(mode)}» записаны.");

                // The reboot offer follows only a successful write; the failure branch skips it.
                await OfferRebootAsync(ct => service.RebootAsync(ct)).ConfigureAwait(true);
            }
            else
            {
                AppendLog($"⚠️ {result.Message ?? "Токовая петля: запись не выполнена."}");
            }
        }

        private void ShowSettings(UrmCurrentLoopScale scale)
        {
            _scaleCaption.Text = scale.Caption;
            ShowValue(_scaleBox, FormatFloat(scale.Maximum));
            ShowValue(_averagingBox, FormatInt(scale.AveragingMilliseconds));
            ShowMode(scale.NegativeFlow);
        }

        private void ShowMode(UrmNegativeFlowMode? mode)
        {
            // A null mode clears the selection with index -1; otherwise the enum's integer value
            // becomes the list index.
            _modeBox.SelectedIndex = mode.HasValue ? (int)mode.Value : -1;
            _modeBox.BackColor = AppTheme.ReadValueBackground;
        }

        /// <summary>
        /// Подпись шкалы берётся не из запроса, а из ответа.
        /// </summary>
        private void ApplyIncoming(UrmSettingsStep<UrmCurrentLoopSlot> step)
        {
            // Slots without a case are ignored. Missing numbers fall back to 0, except the mode,
            // which falls back to uint.MaxValue before ListIndex turns it into a list position.
            switch (step.Slot)
            {
                case UrmCurrentLoopSlot.Maximum:
                    ShowIncoming(_scaleBox, FormatFloat(step.Number ?? 0f));
                    break;
                case UrmCurrentLoopSlot.Quantity:
                    _scaleCaption.Text = UrmOutputQuantity.ScaleCaption(step.Whole ?? 0);
                    break;
                case UrmCurrentLoopSlot.Averaging:
                    ShowIncoming(_averagingBox, FormatInt(step.Whole ?? 0));
                    break;
                case UrmCurrentLoopSlot.NegativeFlow:
                    _modeBox.SelectedIndex = UrmNegativeFlowModeRules.ListIndex(step.Whole ?? uint.MaxValue);
                    _modeBox.BackColor = AppTheme.ReadValueBackground;
                    break;
            }
        }

        private bool TryGetMode(out UrmNegativeFlowMode mode)
        {
            // Math.Max keeps the cast inside the enum when nothing is selected (index -1 becomes
            // 0); callers must check the return value before using mode.
            mode = (UrmNegativeFlowMode)Math.Max(0, _modeBox.SelectedIndex);
            return _modeBox.SelectedIndex >= 0;
        }
    }
}
