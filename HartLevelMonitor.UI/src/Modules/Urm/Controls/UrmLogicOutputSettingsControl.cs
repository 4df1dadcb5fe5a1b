/*
 * Shows and edits a device's logic output setting: a level (logical 0 or logical 1) and an
 * interface-enabled flag. Both read and write fetch the service through the delegate when the user
 * acts, and stop if `RequireService` returns null. A read pushes each incoming partial step
 * through `ApplyIncoming`, then applies the final result. A write sends the checked level and
 * flag. The two level boxes are kept mutually exclusive by change handlers, which the `_showing`
 * flag suppresses while code sets the boxes.
 */
using HartLevelMonitor.Core.Devices.Urm;
using HartLevelMonitor.UI.Helpers;
using HartLevelMonitor.UI.Modules.Urm.Services;

namespace HartLevelMonitor.UI.Modules.Urm.Controls;

public sealed partial class UrmLogicOutputSettingsControl : UrmOutputSettingsControl
{
    /// <summary>
    /// Called on every read and write rather than once, so each action uses whatever service the
    /// delegate returns at that moment; the constructor rejects a null delegate.
    /// </summary>
    private readonly Func<UrmInterfaceSwitchService> _getService;
    private readonly CheckBox _logic0Box;
    private readonly CheckBox _logic1Box;
    private readonly CheckBox _enabledBox;

    /// <summary>
    /// True only inside `ShowLevel`, so `ClearOther` skips the exclusivity rule while the boxes are
    /// set from device data.
    /// </summary>
    private bool _showing;

    public UrmLogicOutputSettingsControl(Func<UrmInterfaceSwitchService> getService)
    {
        _getService = getService ?? throw new ArgumentNullException(nameof(getService));

        _logic0Box = AddCheck("Логический 0");
        _logic1Box = AddCheck("Логическая 1");
        _enabledBox = AddCheck("Интерфейс включён");
        // Only the two level boxes are bound; the enabled box stays independent.
        BindExclusive(_logic0Box, _logic1Box);
    }

    protected override async void HandleRead()
    {
        var service = RequireService(_getService, "Логический выход");
        if (service is null)
        {
            return;
        }

        // `ConfigureAwait(true)` resumes on the captured UI context, so the checkbox updates after
        // the await run there; `ApplyIncoming` updates the boxes step by step before the final
        // result arrives.
        var result = await ExchangeReadAsync<UrmOperationResult<UrmLogicOutputSwitch>, UrmSettingsStep<UrmLogicSlot>>(
            (progress, ct) => service.ReadLogicAsync(progress, ct),
            ApplyIncoming).ConfigureAwait(true);

        // The control may have been disposed while the exchange was awaited.
        if (IsDisposed || result is null)
        {
            return;
        }

        // A successful result with a null `Value` is logged as a failure, using `Message` or the
        // default text.
        if (result.Success && result.Value is not null)
        {
            var value = result.Value;
            ShowLevel(value.Level);
            _enabledBox.Checked = value.OutputEnabled;
            MarkRead();
            AppendLog($"Логический выход: {LevelText(value.Level)}, интерфейс {OnOff(value.OutputEnabled)}.");
        }
        else
        {
            AppendLog("⚠️ " + (result.Message ?? "Логический выход: чтение не выполнено."));
        }
    }

    protected override async void HandleWrite()
    {
        var service = RequireService(_getService, "Логический выход");
        // With neither level box checked, nothing is sent and nothing is logged.
        if (service is null || !TryGetLevel(out var level))
        {
            return;
        }

        // The flag is read before the await, so the write uses the state at the moment of the
        // click.
        var enabled = _enabledBox.Checked;
        var result = await ExchangeWriteAsync<UrmSettingsStep<UrmLogicSlot>>((progress, ct) =>
            service.WriteLogicAsync(enabled, level, progress, ct)).ConfigureAwait(true);

        if (IsDisposed || result is null)
        {
            return;
        }

        if (result.Success)
        {
            MarkRead();
            AppendLog($"Логический выход: {LevelText(level)}, интерфейс {OnOff(enabled)} записан.");
        }
        else
        {
            AppendLog("⚠️ " + (result.Message ?? "Логический выход: запись не выполнена."));
        }
    }

    private void ApplyIncoming(UrmSettingsStep<UrmLogicSlot> step)
    {
        switch (step.Slot)
        {
            case UrmLogicSlot.OutputSwitch:
                _enabledBox.Checked = step.Flag ?? false;
                break;
            case UrmLogicSlot.Level:
                // A missing `Whole` falls back to 2 before the byte cast; `ShowLevel` checks a box
                // only for `Low` or `High`, so any other level leaves both boxes cleared.
                ShowLevel((UrmLogicLevel)(byte)(step.Whole ?? 2u));
                break;
        }
    }

    private void ShowLevel(UrmLogicLevel level)
    {
        _showing = true;
        _logic0Box.Checked = level == UrmLogicLevel.Low;
        _logic1Box.Checked = level == UrmLogicLevel.High;
        _showing = false;
    }

    private bool TryGetLevel(out UrmLogicLevel level)
    {
        // The logical 0 box is tested first: logical 1 alone gives `High` and true, while neither
        // box gives `Undefined` and false.
        level = _logic0Box.Checked ? UrmLogicLevel.Low : _logic1Box.Checked ? UrmLogicLevel.High : UrmLogicLevel.Undefined;
        return level != UrmLogicLevel.Undefined;
    }

    private void BindExclusive(CheckBox first, CheckBox second)
    {
        first.CheckedChanged += (_, _) => ClearOther(first, second);
        second.CheckedChanged += (_, _) => ClearOther(second, first);
    }

    private void ClearOther(CheckBox source, CheckBox other)
    {
        // Only a box that became checked clears the other, so unchecking leaves both boxes empty.
        if (_showing || !source.Checked)
        {
            return;
        }

        other.Checked = false;
    }

    private static string LevelText(UrmLogicLevel level) => level switch
    {
        UrmLogicLevel.Low => "логический 0",
        UrmLogicLevel.High => "логическая 1",
        _ => "не задан",
    };
}
