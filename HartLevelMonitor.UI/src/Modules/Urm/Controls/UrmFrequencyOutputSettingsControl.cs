/*
 * Reads and writes the flowmeter's frequency-output settings through a service fetched from a
 * delegate on every action. A read feeds each arriving slot into its field through ApplyIncoming,
 * then shows the complete result and logs it. A write checks the numbers and the mode locally
 * before any exchange, then sends them, echoes the values on success and offers a device reboot.
 * Both handlers stop if the control was disposed while the exchange was awaited.
 */
using System;
using System.Windows.Forms;
using HartLevelMonitor.Core.Devices.Urm;
using HartLevelMonitor.UI.Modules.Urm.Services;

namespace HartLevelMonitor.UI.Modules.Urm.Controls;

// Частотный выход: Fmax, время усреднения, максимальное значение, интерфейс,
// режим работы при отрицательном расходе. Подпись шкалы — информационная строка.
public sealed class UrmFrequencyOutputSettingsControl : UrmOutputSettingsControl
{
    /// <summary>
    /// Called for every read and write, so the service can come and go with the connection; a null
    /// result ends the handler.
    /// </summary>
    private readonly Func<UrmFrequencyOutputService?> _getService;
    private readonly Label _scaleCaption;
    private readonly TextBox _fmaxBox;
    private readonly TextBox _averagingBox;
    private readonly TextBox _scaleBox;
    private readonly CheckBox _enabledBox;
    private readonly ComboBox _modeBox;

    public UrmFrequencyOutputSettingsControl(Func<UrmFrequencyOutputService?> getService)
    {
        _getService = getService ?? throw new ArgumentNullException(nameof(getService));

        _fmaxBox = AddField("Fmax (Гц)").Item2;
        _averagingBox = AddField("Время усреднения (мс)").Item2;
        (_scaleCaption, _scaleBox) = AddField("Максимальное значение");
        _enabledBox = AddCheck("Интерфейс включён");

        // ShowMode and TryGetMode treat the list index as the numeric value of
        // UrmNegativeFlowMode, so the captions must follow the enum's order.
        _modeBox = AddChoice("Режим работы", UrmNegativeFlowModeRules.Captions);
    }

    /// <summary>
    /// ConfigureAwait(true) resumes on the UI thread, so the controls can be updated after the
    /// exchange.
    /// </summary>
    protected override async void HandleRead()
    {
        var service = RequireService(_getService, "Частотный выход");
        if (service == null)
        {
            return;
        }
        // The second delegate receives each step as it arrives, filling fields before the whole
        // read completes.
        var result = await ExchangeReadAsync<UrmOperationResult<UrmFrequencyOutputSettings>, UrmSettingsStep<UrmFrequencySlot>>(
            (p, ct) => service.ReadAsync(p, ct),
            step => ApplyIncoming(step)).ConfigureAwait(true);
        // Форма закрылась во время обмена — не рисовать в уничтоженные контролы и не вешать кнопки.
        if (IsDisposed || result == null)
        {
            return;
        }
        if (result.Success && result.Value != null)
        {
            ShowSettings(result.Value);
            AppendLog($"Частотный выход: Fmax {FormatInt(result.Value.MaxFrequencyHz)} Гц, " +
                      $"усреднение {FormatInt(result.Value.AveragingMilliseconds)} мс, " +
                      $"шкала {FormatFloat(result.Value.Maximum)}, " +
                      $"интерфейс {OnOff(result.Value.OutputEnabled)}.");
        }
        else
        {
            AppendLog("⚠️ " + (result.Message ?? "Частотный выход: чтение не выполнено."));
        }
    }

    protected override async void HandleWrite()
    {
        // All three fields must parse as values greater than zero; for example, Fmax "0" stops the
        // write before any exchange starts.
        if (!TryParsePositiveInt(_fmaxBox.Text, out var fmax) ||
            !TryParsePositiveInt(_averagingBox.Text, out var averaging) ||
            !TryParsePositiveFloat(_scaleBox.Text, out var maximum))
        {
            AppendLog("⚠️ Частотный выход: Fmax, время усреднения и шкала должны быть больше нуля.");
            return;
        }
        if (!TryGetMode(out var mode))
        {
            AppendLog("⚠️ Частотный выход: выберите режим работы.");
            return;
        }
        var service = RequireService(_getService, "Частотный выход");
        if (service == null)
        {
            return;
        }
        // Read on the UI thread before the await and captured by the lambda.
        var enabled = _enabledBox.Checked;
        var result = await ExchangeWriteAsync<UrmSettingsStep<UrmFrequencySlot>>(
            (p, ct) => service.WriteAsync(fmax, averaging, maximum, enabled, mode, p, ct)).ConfigureAwait(true);
        if (IsDisposed || result == null)
        {
            return;
        }
        if (result.Success)
        {
            ShowValue(_fmaxBox, FormatInt(fmax));
            ShowValue(_averagingBox, FormatInt(averaging));
            ShowValue(_scaleBox, FormatFloat(maximum));
            AppendLog($"Частотный выход: Fmax {FormatInt(fmax)} Гц, " +
                      $"усреднение {FormatInt(averaging)} мс, шкала {FormatFloat(maximum)}, " +
                      $"интерфейс {OnOff(enabled)}, режим «{UrmNegativeFlowModeRules.Caption(mode)}» записаны.");
            // The reboot is offered only after a successful write.
            await OfferRebootAsync(ct => service.RebootAsync(ct)).ConfigureAwait(true);
        }
        else
        {
            AppendLog("⚠️ " + (result.Message ?? "Частотный выход: запись не выполнена."));
        }
    }

    private void ShowSettings(UrmFrequencyOutputSettings settings)
    {
        ShowValue(_fmaxBox, FormatInt(settings.MaxFrequencyHz));
        ShowValue(_averagingBox, FormatInt(settings.AveragingMilliseconds));
        _scaleCaption.Text = settings.ScaleCaption;
        ShowValue(_scaleBox, FormatFloat(settings.Maximum));
        _enabledBox.Checked = settings.OutputEnabled;
        ShowMode(settings.NegativeFlow);
    }

    private void ShowMode(UrmNegativeFlowMode? mode)
    {
        _modeBox.SelectedIndex = mode.HasValue ? (int)mode.Value : -1;
        _modeBox.BackColor = Helpers.AppTheme.ReadValueBackground;
    }

    // Пришедший по слоту параметр сразу ставим на экран, не дожидаясь остальных.
    private void ApplyIncoming(UrmSettingsStep<UrmFrequencySlot> step)
    {
        switch (step.Slot)
        {
            case UrmFrequencySlot.MaximumHertz:
                // A step without a whole value shows 0.
                ShowIncoming(_fmaxBox, FormatInt(step.Whole.GetValueOrDefault()));
                break;
            case UrmFrequencySlot.AveragingTime:
                ShowIncoming(_averagingBox, FormatInt(step.Whole.GetValueOrDefault()));
                break;
            case UrmFrequencySlot.Maximum:
                ShowIncoming(_scaleBox, FormatFloat(step.Number.GetValueOrDefault()));
                break;
            case UrmFrequencySlot.Quantity:
                _scaleCaption.Text = UrmOutputQuantity.ScaleCaption(step.Whole.GetValueOrDefault());
                break;
            case UrmFrequencySlot.OutputSwitch:
                _enabledBox.Checked = step.Flag.GetValueOrDefault();
                break;
            case UrmFrequencySlot.NegativeFlow:
                // A missing value defaults to uint.MaxValue rather than 0, so an absent mode is
                // not taken as the mode numbered 0.
                _modeBox.SelectedIndex = UrmNegativeFlowModeRules.ListIndex(step.Whole.GetValueOrDefault(uint.MaxValue));
                _modeBox.BackColor = Helpers.AppTheme.ReadValueBackground;
                break;
        }
    }

    private bool TryGetMode(out UrmNegativeFlowMode mode)
    {
        // Math.Max keeps -1 from being cast to the enum; the return value still reports that
        // nothing is selected, so the placeholder mode 0 is never written.
        mode = (UrmNegativeFlowMode)Math.Max(0, _modeBox.SelectedIndex);
        return _modeBox.SelectedIndex >= 0;
    }
}
