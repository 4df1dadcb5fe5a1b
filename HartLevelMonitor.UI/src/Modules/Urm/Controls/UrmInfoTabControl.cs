/*
 * Shows a read-only info tab for one URM device and runs its device exchanges. Live PV/SV/QV
 * values and loop current arrive through the reader's VariablesUpdated event; the last snapshot is
 * replayed when the tab subscribes and again whenever the display units change. Passport, medium
 * and interface data come from UrmDeviceDataService only when the user asks.
 * RunDeviceExchangeAsync wraps every exchange: it allows one exchange at a time, uses
 * _deviceReadCts as the busy flag, and cancels the exchange on connection loss or disposal. Labels
 * are created once in BuildUi and then only have their text rewritten.
 */
using System.Globalization;
using HartLevelMonitor.Core.Devices.Urm;
using HartLevelMonitor.UI.Controls;
using HartLevelMonitor.UI.Helpers;
using HartLevelMonitor.UI.Modules.Urm.Services;

namespace HartLevelMonitor.UI.Modules.Urm.Controls;

/// <summary>
/// Вкладка "Информация" детального окна УРМ: основные и температурные параметры,
/// выходные сигналы, единицы измерения, параметры среды, интерфейсы и сведения о приборе.
/// Показания PV/SV/TV/QV и токовая петля приходят событиями
/// <see cref="UrmVariableReader.VariablesUpdated"/>; при подписке
/// <see cref="UrmVariableReader.LastSnapshot"/> переигрывается.
/// </summary>
public sealed class UrmInfoTabControl : BaseTabControl
{
    /// <summary>
    /// Placeholder text for values that were never read, were reset, or are not finite numbers;
    /// Format and ResetValues both fall back to it.
    /// </summary>
    private const string EmptyValue = "------ ---";

    private readonly UrmVariableReader _reader;
    private readonly UrmDeviceDataService _deviceData;
    /// <summary>
    /// Guards against subscribing twice to VariablesUpdated, which would render each snapshot
    /// twice; Dispose uses it to know whether to unsubscribe.
    /// </summary>
    private bool _subscribed;

    private System.Windows.Forms.Label _valSerial = null!;
    private System.Windows.Forms.Label _valFirmware = null!;
    private System.Windows.Forms.Label _valSoftware = null!;
    private System.Windows.Forms.Label _valTdc = null!;
    private System.Windows.Forms.Label _valCrc = null!;
    private System.Windows.Forms.Label _valDeviceTime = null!;
    private System.Windows.Forms.Label _lblDeviceStatus = null!;
    private System.Windows.Forms.Button _btnReadDevice = null!;
    private System.Windows.Forms.Button _btnSetDeviceTime = null!;
    private System.Windows.Forms.CheckBox _chkManualTime = null!;
    /// <summary>
    /// Set only inside SetManualChecked, so programmatic changes to the manual-time checkbox do not
    /// open the time dialog.
    /// </summary>
    private bool _ignoreManualCheck;
    /// <summary>
    /// Last device clock shown on the tab; it is the initial value of the manual time dialog and is
    /// cleared by ResetValues so the dialog then starts from the PC clock.
    /// </summary>
    private DateTime? _knownDeviceTime;

    private System.Windows.Forms.CheckBox _chkFrequency = null!;
    private System.Windows.Forms.CheckBox _chkPulse = null!;
    private System.Windows.Forms.CheckBox _chkLogic = null!;
    private System.Windows.Forms.CheckBox _chkCurrentLoop = null!;
    private System.Windows.Forms.CheckBox _chkMBus = null!;
    private System.Windows.Forms.CheckBox _chkLoRa = null!;
    private System.Windows.Forms.CheckBox _chkModbus = null!;
    /// <summary>
    /// Non-null exactly while an exchange runs; IsReadingDevice reads it, and OnConnectionUpdated
    /// and Dispose cancel through it.
    /// </summary>
    private CancellationTokenSource? _deviceReadCts;

    private System.Windows.Forms.Label _valFlow = null!;
    private System.Windows.Forms.Label _valTotal = null!;
    private System.Windows.Forms.Label _valPv = null!;
    private System.Windows.Forms.Label _valSv = null!;
    private System.Windows.Forms.Label _valTv = null!;
    private System.Windows.Forms.Label _valQv = null!;
    private System.Windows.Forms.Label _valLoop = null!;
    private System.Windows.Forms.Label _valLoopOut = null!;
    private System.Windows.Forms.Label _valTempBe = null!;
    private System.Windows.Forms.Label _valTempIs = null!;
    /// <summary>
    /// Three labels per medium quantity, one per measuring channel, filled in by AddChannelRows and
    /// indexed 0..2 by ShowMedium.
    /// </summary>
    private readonly System.Windows.Forms.Label[] _valAmplitude = new System.Windows.Forms.Label[3];
    private readonly System.Windows.Forms.Label[] _valSoundVelocity = new System.Windows.Forms.Label[3];
    private readonly System.Windows.Forms.Label[] _valFlowVelocity = new System.Windows.Forms.Label[3];
    private System.Windows.Forms.ComboBox _cmbFlowUnit = null!;
    private System.Windows.Forms.ComboBox _cmbTotalUnit = null!;
    private System.Windows.Forms.Button _btnWriteUnits = null!;

    /// <summary>Выбранные пользователем единицы: (расход, объём).</summary>
    public event EventHandler<(string Flow, string Total)>? DisplayUnitsChanged;

    /// <summary>Создает вкладку; зависимости - общие настройки окна.</summary>
    public UrmInfoTabControl(UrmVariableReader reader, UrmDeviceDataService deviceData)
    {
        // Dependencies are checked before BuildUi, so a null argument fails before any control is
        // created.
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        _deviceData = deviceData ?? throw new ArgumentNullException(nameof(deviceData));
        BuildUi();
    }

    /// <summary>Идет ли сейчас считывание/запись устройства.</summary>
    private bool IsReadingDevice => _deviceReadCts is not null;

    /// <summary>Выводит паспорт прибора.</summary>
    public void ShowPassport(UrmDevicePassport passport)
    {
        ArgumentNullException.ThrowIfNull(passport);
        // A passport that arrives after the window closed is dropped instead of writing to
        // disposed labels.
        if (IsDisposed)
        {
            return;
        }
        _valSerial.Text = passport.SerialNumber;
        _valFirmware.Text = passport.FirmwareRevision;
        _valSoftware.Text = passport.SoftwareVersion;
        _valTdc.Text = passport.TdcVersion;
        // Four-digit upper-case hex, for example a CRC of 26 shows as 0x001A.
        _valCrc.Text = $"0x{passport.FirmwareCrc:X4}";
        // Also records the time for the manual dialog and raises DeviceTimeChanged.
        ShowDeviceTime(passport.DeviceTime);
    }

    /// <summary>Время прибора стало известно или изменилось.</summary>
    public event EventHandler<DateTime>? DeviceTimeChanged;

    /// <summary>Показывает время прибора.</summary>
    private void ShowDeviceTime(DateTime time)
    {
        // Stored before the event fires, so handlers and a later manual dialog see the same value.
        _knownDeviceTime = time;
        _valDeviceTime.Text = time.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.CurrentCulture) + " (UTC→местн.)";
        DeviceTimeChanged?.Invoke(this, time);
    }

    /// <summary>Считывание только измерений.</summary>
    public Task ReadMeasurementsAsync() => RunDeviceReadAsync(ReadMeasurementsCoreAsync);

    private async void OnReadDeviceClick(object? sender, EventArgs e)
    {
        await RunDeviceReadAsync(async ct =>
        {
            // Passport first, then measurements, all inside one exchange; a failed passport is
            // only logged by ApplyResult and the measurements are still read.
            UrmOperationResult<UrmDevicePassport> passportResult = await _deviceData.ReadPassportAsync(ct).ConfigureAwait(true);
            ApplyResult(passportResult, ShowPassport);
            await ReadMeasurementsCoreAsync(ct).ConfigureAwait(true);
        }).ConfigureAwait(true);
    }

    private async void OnSetDeviceTimeClick(object? sender, EventArgs e)
    {
        // The time button can still be clicked while an exchange starts or the link drops, so the
        // guard is repeated here before the confirmation dialog opens.
        if (IsReadingDevice || !IsInteractionAvailable())
        {
            return;
        }
        string pcTime = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.CurrentCulture);
        DialogResult confirm = MessageBox.Show(
            "Установить время прибора по часам этого ПК?\n" + pcTime, "Время прибора",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
        if (confirm != DialogResult.Yes)
        {
            return;
        }
        // The time is passed as a delegate, so DateTime.Now is read when the write actually runs
        // and not when the dialog closed.
        await WriteDeviceTimeAsync(() => DateTime.Now, "Время прибора установлено по часам ПК.").ConfigureAwait(true);
    }

    /// <summary>Чекбокс "вручную": по установке - диалог ввода. Сброс программный - игнорим.</summary>
    private void OnManualTimeChecked(object? sender, EventArgs e)
    {
        // Reacts only when the user checks the box; unchecking and programmatic changes are
        // ignored.
        if (_ignoreManualCheck || !_chkManualTime.Checked)
        {
            return;
        }
        if (IsReadingDevice || !IsInteractionAvailable())
        {
            // The box is cleared again so it does not stay checked without a dialog.
            SetManualChecked(false);
            return;
        }
        // Диалог - вне обработчика события, чекбокс возвращаем программно.
        BeginInvoke(PromptManualDeviceTime);
    }

    private async void PromptManualDeviceTime()
    {
        // State can change between BeginInvoke and this call (disposal, a started exchange, a user
        // uncheck), so every condition is checked again.
        if (IsDisposed || !_chkManualTime.Checked || IsReadingDevice || !IsInteractionAvailable())
        {
            SetManualChecked(false);
            return;
        }
        DateTime chosen;
        // The dialog starts from the last known device time, or from the PC clock when none is
        // known.
        using (var form = new UrmManualDeviceTimeForm(_knownDeviceTime ?? DateTime.Now))
        {
            if (form.ShowDialog(FindForm()) != DialogResult.OK)
            {
                SetManualChecked(false);
                return;
            }
            chosen = form.SelectedTime;
        }
        // The checkbox only triggers the dialog and is not kept checked; it is cleared before the
        // write so it never shows a stale state.
        SetManualChecked(false);
        await WriteDeviceTimeAsync(() => chosen, "Время прибора установлено вручную.").ConfigureAwait(true);
    }

    /// <summary>Общий прогон записи времени прибора: обработка результата и лог.</summary>
    private async Task WriteDeviceTimeAsync(Func<DateTime> localTime, string successLog)
    {
        await RunDeviceExchangeAsync(async ct =>
        {
            // The delegate is evaluated here, inside the exchange, after RunDeviceExchangeAsync
            // has passed its busy check.
            UrmOperationResult<DateTime> result = await _deviceData.SetDeviceTimeAsync(localTime(), ct).ConfigureAwait(true);
            // The window may have closed during the await; after that, nothing is shown or logged.
            if (IsDisposed)
            {
                return;
            }
            if (result.Success)
            {
                ShowDeviceTime(result.Value);
                AppendLog(successLog);
            }
            else
            {
                AppendLog("⚠️ УРМ: " + result.Message);
            }
        }, busyStatus: "запись…", doneStatus: "записано", cancelledStatus: "запись прервана").ConfigureAwait(true);
    }

    /// <summary>Меняет чекбокс времени без запуска диалога.</summary>
    private void SetManualChecked(bool value)
    {
        // Raising the flag around the assignment makes OnManualTimeChecked return at once for this
        // change.
        _ignoreManualCheck = true;
        _chkManualTime.Checked = value;
        _ignoreManualCheck = false;
    }

    /// <summary>Тело общего чтения измерений (параметры среды + состояние выходов); ошибку отдает сообщением.</summary>
    private async Task ReadMeasurementsCoreAsync(CancellationToken ct)
    {
        // Medium values, then interface states, read one after another on the same token; a
        // failure in one is logged and does not stop the other.
        UrmOperationResult<UrmMediumSnapshot> mediumResult = await _deviceData.ReadMediumAsync(ct).ConfigureAwait(true);
        ApplyResult(mediumResult, ShowMedium);
        UrmOperationResult<UrmInterfaces> ifaceResult = await _deviceData.ReadInterfacesAsync(ct).ConfigureAwait(true);
        ApplyResult(ifaceResult, ShowInterfaces);
    }

    private Task RunDeviceReadAsync(Func<CancellationToken, Task> read)
        => RunDeviceExchangeAsync(read, busyStatus: "чтение…", doneStatus: "прочитано", cancelledStatus: "чтение прервано");

    /// <summary>Общий прогон обмена с устройством: блокировка кнопок, статус, итог, разблокировка.</summary>
    private async Task RunDeviceExchangeAsync(Func<CancellationToken, Task> exchange,
        string busyStatus, string doneStatus, string cancelledStatus)
    {
        // Allows one exchange at a time: a second request while _deviceReadCts is set, or while
        // interaction is unavailable, returns at once without an error.
        if (IsReadingDevice || !IsInteractionAvailable())
        {
            return;
        }
        using var cts = new CancellationTokenSource();
        // Published before any await, so OnConnectionUpdated and Dispose can cancel this exchange
        // while it is in progress.
        _deviceReadCts = cts;
        _btnReadDevice.Enabled = false;
        _btnSetDeviceTime.Enabled = false;
        _chkManualTime.Enabled = false;
        _lblDeviceStatus.Text = busyStatus;
        try
        {
            // ConfigureAwait(true) makes the status updates below resume on the UI context; only
            // OperationCanceledException is caught, and other exceptions reach the caller.
            await exchange(cts.Token).ConfigureAwait(true);
            if (!IsDisposed)
            {
                _lblDeviceStatus.Text = $"{doneStatus} в {DateTime.Now:HH:mm:ss}";
            }
        }
        catch (OperationCanceledException)
        {
            if (!IsDisposed)
            {
                _lblDeviceStatus.Text = cancelledStatus;
            }
        }
        finally
        {
            // Cleared before RestoreDeviceButtons, which re-enables the buttons only when
            // IsReadingDevice is false; in the other order they would stay disabled.
            _deviceReadCts = null;
            if (!IsDisposed)
            {
                RestoreDeviceButtons();
            }
        }
    }

    /// <summary>Кнопки обмена доступны, когда прибор доступен и обмен не идет.</summary>
    private void RestoreDeviceButtons()
    {
        // The three exchange controls always change together: enabled only when interaction is
        // available and no exchange runs.
        bool available = IsInteractionAvailable() && !IsReadingDevice;
        _btnReadDevice.Enabled = available;
        _btnSetDeviceTime.Enabled = available;
        _chkManualTime.Enabled = available;
    }

    /// <summary>Успех - значение выводится; иначе - сообщение в лог.</summary>
    private void ApplyResult<T>(UrmOperationResult<T> result, Action<T> show)
    {
        if (IsDisposed)
        {
            return;
        }
        // A successful result whose value is null is treated like a failure and its message is
        // logged.
        if (result.Success && result.Value is not null)
        {
            show(result.Value);
            return;
        }
        AppendLog("⚠️ УРМ: " + result.Message);
    }

    /// <summary>Заполняет табло измеряемых параметров среды по трем каналам.</summary>
    private void ShowMedium(UrmMediumSnapshot medium)
    {
        // The loop has a fixed count of 3, so each snapshot array must hold at least three
        // channels.
        for (int i = 0; i < 3; i++)
        {
            _valAmplitude[i].Text = Format(medium.AmplitudeMv[i], "мВ");
            _valSoundVelocity[i].Text = Format(medium.SoundVelocityMs[i], "м/с");
            _valFlowVelocity[i].Text = Format(medium.FlowVelocityMs[i], "м/с");
        }
    }

    /// <summary>Заполняет чекбоксы состояния выходов.</summary>
    private void ShowInterfaces(UrmInterfaces interfaces)
    {
        // The output field is tested for masks 1, 2 and 4, which feed the frequency, pulse and
        // logic checkboxes.
        uint output = (uint)interfaces.Output;
        _chkFrequency.Checked = UrmSettingsMask.HasBit(output, 1u);
        _chkPulse.Checked = UrmSettingsMask.HasBit(output, 2u);
        _chkLogic.Checked = UrmSettingsMask.HasBit(output, 4u);
        // The service checkboxes are set from the UrmServices flags; the HART box is not touched
        // here.
        _chkCurrentLoop.Checked = interfaces.Services.HasFlag(UrmServices.CurrentLoop);
        _chkMBus.Checked = interfaces.Services.HasFlag(UrmServices.MBus);
        _chkLoRa.Checked = interfaces.Services.HasFlag(UrmServices.LoRa);
        _chkModbus.Checked = interfaces.Services.HasFlag(UrmServices.Modbus);
    }

    /// <summary>Текущее значение комбо расхода.</summary>
    public string CurrentFlowUnit => _cmbFlowUnit.SelectedItem as string ?? "м³/ч";

    /// <summary>Текущее значение комбо объема.</summary>
    public string TotalFlowUnit => _cmbTotalUnit.SelectedItem as string ?? "м³";

    /// <summary>Подписка и разблокировка при доступном приборе, сброс табло при его потере.</summary>
    protected override void OnConnectionUpdated()
    {
        // When the device is available: subscribe (replaying the last snapshot) and unlock unit
        // writing. When it is not: cancel any exchange and blank the tab.
        base.OnConnectionUpdated();
        if (IsInteractionAvailable())
        {
            EnsureSubscribed();
            UnlockWriteButton(_btnWriteUnits);
        }
        else
        {
            // The cancelled exchange still holds _deviceReadCts until its finally block runs, so
            // the RestoreDeviceButtons call below keeps the buttons disabled until then.
            _deviceReadCts?.Cancel();
            ResetValues();
        }
        RestoreDeviceButtons();
        RefreshButtonStates();
    }

    /// <summary>Отменяет идущий обмен и снимает подписку.</summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Cancels a running exchange so its continuations see IsDisposed and stop touching
            // controls.
            _deviceReadCts?.Cancel();
            if (_subscribed)
            {
                // Removing the handler stops the reader from calling into this disposed control.
                _reader.VariablesUpdated -= OnVariablesUpdated;
                _subscribed = false;
            }
        }
        base.Dispose(disposing);
    }

    /// <summary>Подписывается и переигрывает последний снимок: вкладку могли открыть позже первого опроса.</summary>
    private void EnsureSubscribed()
    {
        if (_subscribed)
        {
            return;
        }
        _reader.VariablesUpdated += OnVariablesUpdated;
        _subscribed = true;
        // Replays the latest snapshot so a tab opened after polling started does not stay blank
        // until the next update.
        if (_reader.LastSnapshot is not null)
        {
            ApplySnapshot(_reader.LastSnapshot);
        }
    }

    /// <summary>Событие может прийти из другого потока; табло обновляется только в UI-потоке.</summary>
    private void OnVariablesUpdated(object? sender, UrmVariableSnapshot snap)
    {
        if (IsDisposed)
        {
            return;
        }
        // Events from other threads are posted with BeginInvoke so labels are written only on the
        // UI thread.
        if (InvokeRequired)
        {
            BeginInvoke(() => ApplySnapshot(snap));
            return;
        }
        ApplySnapshot(snap);
    }

    /// <summary>Выводит один снимок переменных с пересчетом единиц объема/расхода.</summary>
    private void ApplySnapshot(UrmVariableSnapshot snap)
    {
        string flowUnit = CurrentFlowUnit;
        string totalUnit = TotalFlowUnit;
        float pv = snap.PrimaryVariable;
        float qv = snap.QuaternaryVariable;
        // Only the literal unit strings from the combos trigger scaling. For example, a PV of 2.5
        // with л/ч selected shows as 2500.000 л/ч, and a QV of 0.75 with л shows as 750.000 л.
        if (flowUnit == "л/ч")
        {
            pv *= 1000f;
        }
        if (totalUnit == "л")
        {
            qv *= 1000f;
        }
        _valFlow.Text = Format(pv, flowUnit);
        // Total volume has no snapshot source and is fixed to н/д, as are both temperatures below;
        // SV and TV are always shown unscaled in м/с.
        _valTotal.Text = "н/д";
        _valPv.Text = Format(pv, flowUnit);
        _valSv.Text = Format(snap.SecondaryVariable, "м/с");
        _valTv.Text = Format(snap.TertiaryVariable, "м/с");
        _valQv.Text = Format(qv, totalUnit);
        // The same loop current is written to both the main group and the outputs group.
        _valLoop.Text = Format(snap.LoopCurrentMa, "мА");
        _valLoopOut.Text = Format(snap.LoopCurrentMa, "мА");
        _valTempBe.Text = "н/д";
        _valTempIs.Text = "н/д";
    }

    /// <summary>Возвращает табло и чекбоксы в исходное состояние.</summary>
    private void ResetValues()
    {
        // Every value label except _valTempIs goes back to the placeholder, including passport,
        // time and the three channel arrays.
        foreach (var valueLabel in new[] { _valFlow, _valTotal, _valPv, _valSv, _valTv, _valQv, _valLoop, _valLoopOut, _valTempBe, _valSerial, _valFirmware, _valSoftware, _valTdc, _valCrc, _valDeviceTime }
            .Concat(_valAmplitude).Concat(_valSoundVelocity).Concat(_valFlowVelocity))
        {
            valueLabel.Text = EmptyValue;
        }
        foreach (var check in new[] { _chkFrequency, _chkPulse, _chkLogic, _chkCurrentLoop, _chkMBus, _chkLoRa, _chkModbus })
        {
            check.Checked = false;
        }
        // With the known time cleared, a later manual dialog starts from the PC clock.
        _knownDeviceTime = null;
        SetManualChecked(false);
        // The IS temperature keeps н/д instead of the placeholder, the same text BuildTempsGroup
        // gives it.
        _valTempIs.Text = "н/д";
        _lblDeviceStatus.Text = string.Empty;
    }

    private void BuildUi()
    {
        // A scrolling outer panel holds a top-docked auto-size table, so the groups grow downward
        // and the tab scrolls when space runs short.
        var scroll = new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            Padding = DpiPadding(8),
        };
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            RowCount = 4,
            Padding = DpiPadding(4),
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        for (int i = 0; i < root.RowCount; i++)
        {
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }
        // Each tuple is (group, column, row): six groups fill a 2x3 grid and the last group takes
        // row 3.
        var groups = new[]
        {
            (BuildMainGroup(), 0, 0),
            (BuildOutputsGroup(), 1, 0),
            (BuildTempsGroup(), 0, 1),
            (BuildUnitsGroup(), 1, 1),
            (BuildMediumGroup(), 0, 2),
            (BuildInterfacesGroup(), 1, 2),
            (BuildDeviceGroup(), 0, 3),
        };
        foreach ((GroupBox group, int column, int row) in groups)
        {
            StretchInCell(group);
            root.Controls.Add(group, column, row);
        }
        root.SetColumnSpan(groups[^1].Item1, 2); // Сведения о приборе - широкая группа поверх двух колонок.
        // Ширина таблицы следует за областью просмотра.
        scroll.Resize += (_, _) =>
        {
            // The table width follows the viewport minus a margin but never drops below a minimum.
            // If Dpi returns its argument unchanged, a 900-pixel viewport gives 876 and a
            // 300-pixel one gives 400.
            int wanted = Math.Max(Dpi(400), scroll.ClientSize.Width - Dpi(24));
            if (root.Width != wanted)
            {
                root.Width = wanted;
            }
        };
        root.Width = Math.Max(Dpi(400), scroll.ClientSize.Width - Dpi(24));
        scroll.Controls.Add(root);
        Controls.Add(scroll);
        // Runs last because it writes to every label and checkbox that the group builders created.
        ResetValues();
    }

    /// <summary>Растягивает группу на ячейку - для ровного двухколоночного сетапа.</summary>
    private static void StretchInCell(Control control)
    {
        // Fill docking makes the two groups in a row the same width inside their 50% columns.
        control.Dock = DockStyle.Fill;
        control.Margin = new Padding(6);
    }

    private GroupBox BuildMainGroup()
    {
        var group = CreateGroup("Основные измеряемые параметры");
        // The rows appear in the same order as these calls, because each AddValueRow appends one
        // row.
        _valFlow = AddValueRow(group, "Текущий расход:");
        _valTotal = AddValueRow(group, "Объём прямой:");
        _valPv = AddValueRow(group, "PV (расход):");
        _valSv = AddValueRow(group, "SV (скорость потока):");
        _valTv = AddValueRow(group, "TV (скорость звука):");
        _valQv = AddValueRow(group, "QV (общий счётчик):");
        _valLoop = AddValueRow(group, "Ток петли:");
        return group;
    }

    private GroupBox BuildTempsGroup()
    {
        var group = CreateGroup("Температурные параметры");
        _valTempBe = AddValueRow(group, "Температура БЭ:");
        _valTempIs = AddValueRow(group, "Температура ИС:");
        // Starts as н/д; ResetValues and ApplySnapshot keep it that way.
        _valTempIs.Text = "н/д";
        return group;
    }

    private GroupBox BuildMediumGroup()
    {
        var group = CreateGroup("Измеряемые параметры среды");
        // Each call adds three rows whose titles end in 1, 2 and 3 and stores the labels in the
        // given array.
        AddChannelRows(group, "Амплитуда сигнала", _valAmplitude);
        AddChannelRows(group, "Скорость звука", _valSoundVelocity);
        AddChannelRows(group, "Скорость потока", _valFlowVelocity);
        return group;
    }

    private void AddChannelRows(GroupBox group, string title, System.Windows.Forms.Label[] target)
    {
        for (int i = 0; i < target.Length; i++)
        {
            // The title number is one-based while the array index is zero-based: index 0 gets "…
            // 1:".
            target[i] = AddValueRow(group, $"{title} {i + 1}:");
        }
    }

    private GroupBox BuildDeviceGroup()
    {
        var group = CreateGroup("Сведения о приборе");
        _valSerial = AddValueRow(group, "Серийный номер:");
        _valFirmware = AddValueRow(group, "Версия прошивки:");
        _valSoftware = AddValueRow(group, "Версия ПО:");
        _valTdc = AddValueRow(group, "Версия TDC:");
        _valCrc = AddValueRow(group, "CRC прошивки:");
        AddDeviceTimeRow(group);
        // Disabled at first; only RestoreDeviceButtons enables it, once the connection is
        // available.
        _btnReadDevice = new Button { Text = "Считать данные прибора", AutoSize = true, Enabled = false };
        _btnReadDevice.Click += OnReadDeviceClick;
        _lblDeviceStatus = new Label
        {
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            ForeColor = Color.Gray,
        };
        EnsureHostTable(group, out TableLayoutPanel host);
        // Appended to the same host table as the passport and time rows, so the button and its
        // status line come last in the group.
        int row = host.RowCount++;
        host.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        host.Controls.Add(_btnReadDevice, 0, row);
        host.Controls.Add(_lblDeviceStatus, 1, row);
        return group;
    }

    private GroupBox BuildOutputsGroup()
    {
        var group = CreateGroup("Выходные сигналы");
        _valLoopOut = AddValueRow(group, "Токовая петля:");
        // The frequency, pulse and logic outputs are fixed н/д rows; only the loop output row gets
        // live data.
        AddNdRow(group, "Частотный выход:");
        var impulse = AddValueRow(group, "Импульсный выход:");
        impulse.Text = "н/д";
        impulse.Enabled = false;
        var logic = AddValueRow(group, "Логический выход:");
        logic.Text = "н/д";
        logic.Enabled = false;
        return group;
    }

    private GroupBox BuildUnitsGroup()
    {
        var group = CreateGroup("Выбор единиц измерения");
        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 3,
            Padding = DpiPadding(4),
        };
        UseContentFont(table);
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Dpi(160)));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Dpi(120)));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // DropDownList limits the choice to the listed units, which are the exact strings
        // ApplySnapshot compares against.
        _cmbFlowUnit = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Dpi(100)};
        _cmbFlowUnit.Items.AddRange(new object[] { "м³/ч", "л/ч" });
        // The default is selected before the SelectedIndexChanged handler is attached, so setting
        // it up does not raise DisplayUnitsChanged.
        _cmbFlowUnit.SelectedItem = "м³/ч";
        _cmbFlowUnit.SelectedIndexChanged += (_, _) => RaiseUnitsChanged();
        _cmbTotalUnit = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Dpi(100)};
        _cmbTotalUnit.Items.AddRange(new object[] { "м³", "л" });
        _cmbTotalUnit.SelectedItem = "м³";
        _cmbTotalUnit.SelectedIndexChanged += (_, _) => RaiseUnitsChanged();
        // Added to WriteButtons and passed to UnlockWriteButton, which connect it to the base
        // class write-button handling.
        _btnWriteUnits = new Button { Text = "Записать", AutoSize = true };
        WriteButtons.Add(_btnWriteUnits);
        UnlockWriteButton(_btnWriteUnits);
        _btnWriteUnits.Click += OnWriteUnitsClick;
        table.Controls.Add(new Label { Text = "Текущий расход:", AutoSize = true }, 0, 0);
        table.Controls.Add(_cmbFlowUnit, 1, 0);
        table.Controls.Add(new Label { Text = "Объём:", AutoSize = true }, 0, 1);
        table.Controls.Add(_cmbTotalUnit, 1, 1);
        table.Controls.Add(_btnWriteUnits, 2, 1);
        group.Controls.Add(table);
        return group;
    }

    private GroupBox BuildInterfacesGroup()
    {
        var group = CreateGroup("Подключённые интерфейсы");
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = DpiPadding(4),
        };
        UseContentFont(panel);
        _chkCurrentLoop = AddIfaceCheck(panel, "Токовая петля");
        _chkFrequency = AddIfaceCheck(panel, "Частотный выход");
        _chkPulse = AddIfaceCheck(panel, "Импульсный выход");
        _chkLogic = AddIfaceCheck(panel, "Логический выход");
        // HART is shown as checked once here and is never changed afterwards.
        AddIfaceCheck(panel, "HART").Checked = true;
        _chkMBus = AddIfaceCheck(panel, "M-Bus");
        _chkLoRa = AddIfaceCheck(panel, "LoRa");
        _chkModbus = AddIfaceCheck(panel, "Modbus");
        group.Controls.Add(panel);
        return group;
    }

    /// <summary>Запись единиц измерения расхода в прибор не поддерживается - сообщает об этом.</summary>
    private void OnWriteUnitsClick(object? sender, EventArgs e)
    {
        // Only shows a message and a log entry; the selected units still change only the display.
        MessageBox.Show(
            "Запись единиц измерения расхода в устройство пока не поддерживается:\n" +
            "команды нет в перечне HART УРМ (ожидается карта вендора).\n\n" +
            "Выбранные единицы применяются только к отображению в UI.",
            "Единицы измерения", MessageBoxButtons.OK, MessageBoxIcon.Information);
        AppendLog("ℹ️ УРМ: запись единиц - stub (нет в перечне HART).");
    }

    /// <summary>Отдает пользовательские единицы потребителям и перетабулирует.</summary>
    private void RaiseUnitsChanged()
    {
        // Listeners are told first, then the last snapshot is redrawn in the new units; before the
        // first poll only the event fires.
        DisplayUnitsChanged?.Invoke(this, (CurrentFlowUnit, TotalFlowUnit));
        if (_reader.LastSnapshot is not null)
        {
            ApplySnapshot(_reader.LastSnapshot);
        }
    }

    private static CheckBox AddIfaceCheck(Control parent, string text)
    {
        // AutoCheck is off, so clicks do not change the box; only ShowInterfaces and ResetValues
        // set its state.
        var check = new CheckBox { Text = text, AutoCheck = false, AutoSize = true };
        parent.Controls.Add(check);
        return check;
    }

    /// <summary>
    /// Groups auto-size to their content and fill their grid cell; the title font comes from
    /// AppTheme.
    /// </summary>
    private GroupBox CreateGroup(string title) => new()
    {
        Text = title,
        Font = AppTheme.GroupBoxTitle,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        Padding = DpiPadding(8),
        Dock = DockStyle.Fill,
    };

    /// <summary>Строка "заголовок: значение" в сетке группы; возвращает метку значения.</summary>
    private Label AddValueRow(GroupBox group, string title)
    {
        EnsureHostTable(group, out TableLayoutPanel host);
        // RowCount++ returns the old count, so the first row of a new table (count 0) gets index 0
        // and later rows follow in call order.
        int row = host.RowCount++;
        host.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        host.Controls.Add(new Label { Text = title, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(2) }, 0, row);
        // The value label starts with the placeholder and is returned so the caller can keep it in
        // a field.
        var value = new Label { Text = EmptyValue, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(2) };
        host.Controls.Add(value, 1, row);
        return value;
    }

    /// <summary>Строка времени прибора: метка, время, кнопка установки с ПК и чекбокс ручного ввода.</summary>
    private void AddDeviceTimeRow(GroupBox group)
    {
        EnsureHostTable(group, out TableLayoutPanel host);
        int row = host.RowCount++;
        host.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        host.Controls.Add(new Label { Text = "Время прибора:", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(2) }, 0, row);
        // A wrapping flow panel puts the time, the PC-time button and the manual checkbox in one
        // cell, so they can wrap onto several lines in a narrow group.
        var cell = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = true,
            FlowDirection = FlowDirection.LeftToRight,
            Margin = new Padding(0),
            Padding = new Padding(0),
        };
        UseContentFont(cell);
        _valDeviceTime = new Label { Text = EmptyValue, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(2, 6, 8, 2) };
        _btnSetDeviceTime = new Button { Text = "Установить с ПК", AutoSize = true, Enabled = false, Margin = new Padding(2) };
        // Both time controls start disabled, like the read button, and are enabled only through
        // RestoreDeviceButtons.
        _chkManualTime = new CheckBox { Text = "Вручную", AutoSize = true, Enabled = false, Margin = new Padding(8, 4, 2, 2) };
        UseContentFont(_valDeviceTime);
        UseContentFont(_btnSetDeviceTime);
        UseContentFont(_chkManualTime);
        _btnSetDeviceTime.Click += OnSetDeviceTimeClick;
        _chkManualTime.CheckedChanged += OnManualTimeChecked;
        cell.Controls.Add(_valDeviceTime);
        cell.Controls.Add(_btnSetDeviceTime);
        cell.Controls.Add(_chkManualTime);
        host.Controls.Add(cell, 1, row);
    }

    private void AddNdRow(GroupBox group, string title)
    {
        var value = AddValueRow(group, title);
        // Gray н/д marks a row that no code path ever updates.
        value.Text = "н/д";
        value.ForeColor = Color.Gray;
    }

    /// <summary>Таблица-контейнер группы со строками заголовок-значение; создается один раз.</summary>
    private static void EnsureHostTable(GroupBox group, out TableLayoutPanel table)
    {
        // A table is reused only when it is the group's sole child; any other content would make a
        // second table be added.
        if (group.Controls.Count == 1 && group.Controls[0] is TableLayoutPanel existing)
        {
            table = existing;
            return;
        }
        // Two 50% columns: titles on the left, values on the right.
        table = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            Padding = new Padding(4),
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        UseContentFont(table);
        group.Controls.Add(table);
    }

    private static void UseContentFont(Control control) => control.Font = AppTheme.TabContent;

    private static string Format(float value, string unit)
    {
        // NaN and infinities show the placeholder instead of numeric text.
        if (float.IsNaN(value) || float.IsInfinity(value))
        {
            return EmptyValue;
        }
        // Three decimals with invariant culture, so the separator is always a dot: 1.23456 with
        // "мВ" gives "1.235 мВ".
        return value.ToString("F3", CultureInfo.InvariantCulture) + " " + unit;
    }
}
