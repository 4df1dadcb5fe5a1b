/*
 * A WinForms panel that reads and writes a device's display settings: an on-time in seconds and an
 * on/off flag, plus read-only current-loop and HART indicators. Reading shows intermediate steps
 * as they arrive, then fills the fields from the final result. Writing validates the on-time,
 * sends it with the checkbox state, shows the value expected to be stored and offers a reboot on
 * success. The HART indicator is reset to the fixed "enabled" text at construction, on each
 * connection update and during reads.
 */
using System.Windows.Forms;
using HartLevelMonitor.UI.Modules.Urm.Services;
using HartLevelMonitor.Core.Devices.Urm;

namespace HartLevelMonitor.UI.Modules.Urm.Controls;

/// <summary>The display settings: how long the display stays on.</summary>
public sealed class UrmDisplaySettingsControl : UrmOutputSettingsControl
{
    /// <summary>
    /// Called at each read or write, so the service current at that moment is used.
    /// </summary>
    private readonly Func<UrmInterfaceSwitchService> _getService;

    private readonly TextBox _onTimeBox;
    private readonly CheckBox _displayBox;
    private readonly Label _currentLoopLabel;
    private readonly Label _hartLabel;

    public UrmDisplaySettingsControl(Func<UrmInterfaceSwitchService> getService)
    {
        _getService = getService ?? throw new ArgumentNullException(nameof(getService));

        (_, _onTimeBox) = AddField("Время работы дисплея (с)");
        _displayBox = AddCheck("Дисплей включён");

        _currentLoopLabel = AddObservedField("Токовая петля");
        _hartLabel = AddObservedField("HART");
        ShowObserved(_hartLabel, "включён");
    }

    protected override void OnConnectionUpdated()
    {
        base.OnConnectionUpdated();
        ShowObserved(_hartLabel, "включён");
    }

    protected override async void HandleRead()
    {
        var service = RequireService(_getService, "Дисплей");
        if (service is null) return;

        var result = await ExchangeReadAsync<UrmOperationResult<UrmDisplaySwitch>, UrmSettingsStep<UrmDisplaySlot>>(
            (p, ct) => service.ReadDisplayAsync(p, ct),
            ApplyIncoming,
            () => ShowObserved(_hartLabel, "включён"))
            .ConfigureAwait(true);

        // The control may be disposed while awaiting, so the UI is left untouched then.
        if (IsDisposed || result is null) return;

        if (result.Success && result.Value is { } d)
        {
            ShowValue(_onTimeBox, FormatInt(d.OnTimeSeconds));
            _displayBox.Checked = d.DisplayEnabled;
            ShowObserved(_currentLoopLabel, OnOff(d.CurrentLoopEnabled));
            ShowObserved(_hartLabel, "включён");

            AppendLog($"Дисплей: {OnOff(d.DisplayEnabled)}, время работы {FormatInt(d.OnTimeSeconds)} с.");
        }
        else
            AppendLog("⚠️ " + (result.Message ?? "Дисплей: чтение не выполнено."));
    }

    protected override async void HandleWrite()
    {
        // Checked before the service is fetched, so out-of-range text never reaches the device.
        if (!TryParseUShort(_onTimeBox.Text, out var onTime))
        {
            AppendLog("⚠️ Дисплей: время работы - целое от 0 до 65535.");
            return;
        }

        var service = RequireService(_getService, "Дисплей");
        if (service is null) return;

        // Captured once so the value sent matches the value logged afterwards.
        var enabled = _displayBox.Checked;
        var result = await ExchangeWriteAsync<UrmSettingsStep<UrmDisplaySlot>>((progress, ct) =>
            service.WriteDisplayAsync(enabled, onTime, progress, ct)).ConfigureAwait(true);

        if (IsDisposed || result is null) return;

        if (result.Success)
        {
            // Enabled with 0 s shows 60; disabled with 0 s shows 0; enabled with 30 s shows 30.
            var stored = enabled && onTime == 0 ? (ushort)60 : onTime;

            ShowValue(_onTimeBox, FormatInt(stored));

            AppendLog($"Дисплей: {OnOff(enabled)}, время работы {FormatInt(stored)} с записаны.");
            await OfferRebootAsync(ct => service.RebootAsync(ct)).ConfigureAwait(true);
        }
        else
            AppendLog("⚠️ " + (result.Message ?? "Дисплей: запись не выполнена."));
    }

    private void ApplyIncoming(UrmSettingsStep<UrmDisplaySlot> step)
    {
        // Steps without a slot carry nothing to show and are skipped.
        if (step.Slot is not { } slot) return;

        switch (slot)
        {
            case UrmDisplaySlot.DisplayAndLoop:
                // A missing flag unchecks the box; only Whole equal to 1 marks the current loop as
                // on.
                _displayBox.Checked = step.Flag ?? false;
                ShowObserved(_currentLoopLabel, OnOff(step.Whole == 1));
                break;

            case UrmDisplaySlot.OnTime:
                // A missing Whole shows as 0.
                ShowIncoming(_onTimeBox, FormatInt(step.Whole ?? 0));
                break;
        }
    }
}
