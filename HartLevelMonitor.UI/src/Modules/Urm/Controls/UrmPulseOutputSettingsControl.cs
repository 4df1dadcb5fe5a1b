/*
 * Edits the pulse output of a URM unit: four numeric text fields and an enable check box are read
 * from and written to the device through a service fetched by the supplied function on each click.
 * A read streams per-slot steps into ApplyIncoming, so fields fill in as values arrive, and then
 * the final snapshot overwrites them through ShowSettings. A write parses and validates all four
 * numbers first, sends them with the check box state, shows the accepted values again and offers a
 * reboot. The weight caption follows the unit code, whether it arrives as a read step or in the
 * snapshot.
 */
namespace HartLevelMonitor.UI.Modules.Urm.Controls;

using HartLevelMonitor.Core.Devices.Urm;
using HartLevelMonitor.UI.Modules.Urm.Services;

/// <summary>
/// Импульсный выход блока УРМ: вес импульса, частота обновления, длительность импульса, пауза
/// и включение интерфейса. Подпись поля веса отражает единицу, к которой привязан вес блока.
/// </summary>
public sealed class UrmPulseOutputSettingsControl : UrmOutputSettingsControl
{
    /// <summary>
    /// Called on every read and write rather than once, so each action uses whatever service the
    /// function returns at that moment; a null service ends the action.
    /// </summary>
    private readonly Func<UrmPulseOutputService?> _getService;
    /// <summary>
    /// Only the weight label is kept because it is the only caption changed after construction.
    /// </summary>
    private readonly Label _weightCaption;
    private readonly TextBox _weightBox;
    private readonly TextBox _updateBox;
    private readonly TextBox _pulseBox;
    private readonly TextBox _pauseBox;
    private readonly CheckBox _enabledBox;

    /// <summary>
    /// Создаёт импульсный выход; обращения к сервису идут через переданную функцию.
    /// </summary>
    /// <param name="getService">Функция получения сервиса настроек импульсного выхода.</param>
    public UrmPulseOutputSettingsControl(Func<UrmPulseOutputService?> getService)
    {
        _getService = getService ?? throw new ArgumentNullException(nameof(getService));

        (_weightCaption, _weightBox) = AddField("Вес импульса");
        (_, _updateBox) = AddField("Частота обновления (мс)");
        (_, _pulseBox) = AddField("Время импульса (мкс)");
        (_, _pauseBox) = AddField("Длительность паузы (мкс)");
        _enabledBox = AddCheck("Интерфейс включён");
    }

    /// <inheritdoc />
    protected override async void HandleRead()
    {
        UrmPulseOutputService? service = RequireService(_getService, "Импульсный выход");
        if (service == null)
        {
            return;
        }

        // Each progress step goes to ApplyIncoming, and ConfigureAwait(true) resumes on the UI
        // thread so the controls can be updated after the exchange.
        UrmOperationResult<UrmPulseOutputSettings>? result = await ExchangeReadAsync<UrmOperationResult<UrmPulseOutputSettings>, UrmSettingsStep<UrmPulseSlot>>(
            (progress, ct) => service.ReadAsync(progress, ct),
            ApplyIncoming).ConfigureAwait(true);
        // The control can be disposed while the exchange runs, so nothing is touched after that; a
        // null result ends the handler without a log line.
        if (IsDisposed || result == null)
        {
            return;
        }

        if (result.Success && result.Value != null)
        {
            ShowSettings(result.Value);
            UrmPulseOutputSettings read = result.Value;
            AppendLog(
                $"Импульсный выход: вес {FormatInt(read.Weight)}, " +
                $"обновление {FormatInt(read.UpdateMilliseconds)} мс, " +
                $"импульс {FormatInt(read.PulseMicroseconds)} мкс, " +
                $"пауза {FormatInt(read.PauseMicroseconds)} мкс, " +
                $"интерфейс {OnOff(read.OutputEnabled)}.");
        }
        else
        {
            AppendLog("⚠️ " + (result.Message ?? "Импульсный выход: чтение не выполнено."));
        }
    }

    /// <inheritdoc />
    protected override async void HandleWrite()
    {
        // Parsing short-circuits, so the first field that fails stops the rest and a single shared
        // message is logged. The service is not requested until all four values pass.
        if (!TryParsePositiveInt(_weightBox.Text, out uint weight)
            || !TryParsePositiveInt(_updateBox.Text, out uint update)
            || !TryParsePositiveInt(_pulseBox.Text, out uint pulse)
            || !TryParsePositiveInt(_pauseBox.Text, out uint pause))
        {
            AppendLog("⚠️ Импульсный выход: вес, период обновления, время импульса и пауза должны быть больше нуля.");
            return;
        }

        UrmPulseOutputService? service = RequireService(_getService, "Импульсный выход");
        if (service == null)
        {
            return;
        }

        // The check box is read before the await, so the lambda sends the state the user saw when
        // clicking.
        bool enabled = _enabledBox.Checked;
        UrmOperationResult? result = await ExchangeWriteAsync<UrmSettingsStep<UrmPulseSlot>>(
            (progress, ct) => service.WriteAsync(weight, update, pulse, pause, enabled, progress, ct)).ConfigureAwait(true);
        if (IsDisposed || result == null)
        {
            return;
        }

        // The boxes are rewritten with the formatted parsed values and a reboot is offered only on
        // success. A failure leaves the user's text as typed.
        if (result.Success)
        {
            ShowValue(_weightBox, FormatInt(weight));
            ShowValue(_updateBox, FormatInt(update));
            ShowValue(_pulseBox, FormatInt(pulse));
            ShowValue(_pauseBox, FormatInt(pause));
            AppendLog(
                $"Импульсный выход: вес {FormatInt(weight)}, обновление {FormatInt(update)} мс, " +
                $"импульс {FormatInt(pulse)} мкс, пауза {FormatInt(pause)} мкс, " +
                $"интерфейс {OnOff(enabled)} записаны.");
            await OfferRebootAsync(ct => service.RebootAsync(ct)).ConfigureAwait(true);
        }
        else
        {
            AppendLog("⚠️ " + (result.Message ?? "Импульсный выход: запись не выполнена."));
        }
    }

    /// <summary>
    /// Показывает полный снимок импульсного выхода и подпись веса с единицей блока.
    /// </summary>
    /// <param name="settings">Снимок настроек.</param>
    private void ShowSettings(UrmPulseOutputSettings settings)
    {
        // The caption is set first, so the weight label matches the unit of this snapshot before
        // the values appear.
        ShowWeightCaption(settings.UnitCode);
        ShowValue(_weightBox, FormatInt(settings.Weight));
        ShowValue(_updateBox, FormatInt(settings.UpdateMilliseconds));
        ShowValue(_pulseBox, FormatInt(settings.PulseMicroseconds));
        ShowValue(_pauseBox, FormatInt(settings.PauseMicroseconds));
        _enabledBox.Checked = settings.OutputEnabled;
    }

    private void ApplyIncoming(UrmSettingsStep<UrmPulseSlot> step)
    {
        switch (step.Slot)
        {
            case UrmPulseSlot.Weight:
                // A step without a whole value shows 0 instead of throwing.
                ShowIncoming(_weightBox, FormatInt(step.Whole.GetValueOrDefault()));
                break;
            case UrmPulseSlot.Update:
                ShowIncoming(_updateBox, FormatInt(step.Whole.GetValueOrDefault()));
                break;
            case UrmPulseSlot.Pulse:
                ShowIncoming(_pulseBox, FormatInt(step.Whole.GetValueOrDefault()));
                break;
            case UrmPulseSlot.Pause:
                ShowIncoming(_pauseBox, FormatInt(step.Whole.GetValueOrDefault()));
                break;
            case UrmPulseSlot.Unit:
                ShowWeightCaption(step.Whole.GetValueOrDefault());
                break;
            case UrmPulseSlot.Output:
                // A missing flag unchecks the box, and slots not listed in this switch are
                // ignored.
                _enabledBox.Checked = step.Flag.GetValueOrDefault();
                break;
        }
    }

    /// <summary>
    /// Обновляет подпись поля веса по коду единицы, к которой привязан вес выбранного блока.
    /// </summary>
    /// <param name="unitCode">Код единицы.</param>
    private void ShowWeightCaption(uint unitCode)
    {
        // Builds a settings object carrying the unit code only to reuse its WeightCaption text for
        // the label.
        _weightCaption.Text = new UrmPulseOutputSettings(0, 0, 0, 0, unitCode, false).WeightCaption;
    }
}
