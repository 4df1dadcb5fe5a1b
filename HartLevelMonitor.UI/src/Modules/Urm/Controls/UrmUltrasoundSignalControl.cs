/*
 * Presents a URM device's ultrasound-signal settings as a WinForms panel. Five editable numeric
 * fields sit on the left and a read-only grid of per-channel impedance and zero offsets sits on
 * the right. Read, write, signal search, zero calibration, and loading or saving standard settings
 * each get the service from the injected getter and run the exchange through base-class helpers.
 * Each then updates the fields and appends a log line. During reads, ApplyIncoming fills single
 * fields as progress steps arrive, and the final readout then overwrites all of them. After every
 * await the control checks IsDisposed, since the panel can be closed while an exchange is still
 * running.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using HartLevelMonitor.Core.Devices.Urm;
using HartLevelMonitor.UI.Modules.Urm.Services;

namespace HartLevelMonitor.UI.Modules.Urm.Controls;

public sealed class UrmUltrasoundSignalControl : UrmOutputSettingsControl
{
    private const string Title = "УЗ-сигнал";
    /// <summary>
    /// Called again at the start of every operation rather than cached, so each action uses
    /// whatever service the getter returns at that moment. A null result makes the action stop
    /// before any exchange.
    /// </summary>
    private readonly Func<UrmUltrasoundSignalService?> _getService;
    private readonly TextBox _thresholdBox;
    private readonly TextBox _windowBox;
    private readonly TextBox _startBox;
    private readonly TextBox _frequencyBox;
    private readonly TextBox _pulseBox;
    /// <summary>
    /// Impedance labels for channels 1–3 and the Σ total row. The zero labels below pair only with
    /// channels 1–3, and the total row has no zero cell.
    /// </summary>
    private readonly Label _impedance1Label;
    private readonly Label _impedance2Label;
    private readonly Label _impedance3Label;
    private readonly Label _impedanceTotalLabel;
    private readonly Label _zero1Label;
    private readonly Label _zero2Label;
    private readonly Label _zero3Label;
    /// <summary>
    /// Never added to Controls, so Dispose releases it explicitly.
    /// </summary>
    private readonly ContextMenuStrip _standardMenu;

    public UrmUltrasoundSignalControl(Func<UrmUltrasoundSignalService?> getService)
    {
        _getService = getService ?? throw new ArgumentNullException(nameof(getService));

        // The threshold caption is passed as the width reference, and every settings caption
        // shares that fixed column width.
        TableLayoutPanel settings = CreateGrid("Пороговый уровень, %:");
        _thresholdBox = AddRow(settings, "Пороговый уровень, %:");
        _windowBox = AddRow(settings, "Окно поиска, мкс:");
        _startBox = AddRow(settings, "Начало окна, мкс:");
        _frequencyBox = AddRow(settings, "Частота сигнала, кГц:");
        _pulseBox = AddRow(settings, "Количество импульсов:");

        // Row 0 of this grid is the column header, so channel rows occupy rows 1–3 and the Σ total
        // row comes last, in row 4.
        TableLayoutPanel observed = CreateObservedGrid();
        (_impedance1Label, _zero1Label) = AddObserved(observed, "К.1");
        (_impedance2Label, _zero2Label) = AddObserved(observed, "К.2");
        (_impedance3Label, _zero3Label) = AddObserved(observed, "К.3");
        _impedanceTotalLabel = AddImpedance(observed, "Σ");

        var content = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            Dock = DockStyle.Top,
            Margin = Padding.Empty
        };
        content.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        content.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        content.Controls.Add(settings, 0, 0);
        content.Controls.Add(observed, 1, 0);
        UseBody(content);

        AddToolbarButton("Поиск сигнала", requiresConnection: true).Click += async (_, _) => await SearchAsync();
        AddToolbarButton("Калибровка нуля", requiresConnection: true).Click += async (_, _) => await CalibrateZeroAsync();
        _standardMenu = CreateStandardMenu();
        Button standard = AddToolbarButton("Стандартные настройки", requiresConnection: true);
        // Opens the menu directly under the button, aligned with its left edge, in the button's
        // own coordinates.
        standard.Click += (_, _) => _standardMenu.Show(standard, new(0, standard.Height));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _standardMenu.Dispose();
        }

        base.Dispose(disposing);
    }

    protected override async void HandleRead()
    {
        UrmUltrasoundSignalService? service = RequireService(_getService, Title);
        if (service is null)
        {
            return;
        }

        // ApplyIncoming receives progress steps while the read runs, so fields fill one at a time.
        // ConfigureAwait(true) resumes on the UI thread that owns the controls.
        UrmOperationResult<UrmUltrasoundSignalReadout> result = await ExchangeReadAsync<UrmOperationResult<UrmUltrasoundSignalReadout>, UrmUltrasoundProgress>(
            (progress, ct) => service.ReadAsync(progress, ct),
            ApplyIncoming).ConfigureAwait(true);
        // A disposed control must not be touched after the await, and a null result leaves nothing
        // to report.
        if (IsDisposed || result is null)
        {
            return;
        }

        // A successful result without a value is logged as a failure, using the service message or
        // the default text.
        if (result.Success && result.Value is not null)
        {
            Show(result.Value);
            AppendLog("УЗ-сигнал: параметры прочитаны.");
        }
        else
        {
            AppendLog("⚠️ " + (result.Message ?? "УЗ-сигнал: чтение не выполнено."));
        }
    }

    protected override async void HandleWrite()
    {
        // Input is validated before the service is fetched, so invalid fields never start an
        // exchange. The settings null check covers the path where TryCollect leaves it null.
        if (!TryCollect(out UrmUltrasoundSignalSettings? settings, out string? error) || settings is null)
        {
            AppendLog("⚠️ УЗ-сигнал: " + (error ?? "проверьте поля."));
            return;
        }

        UrmUltrasoundSignalService? service = RequireService(_getService, Title);
        if (service is null)
        {
            return;
        }

        UrmOperationResult result = await ExchangeWriteAsync<UrmUltrasoundProgress>(
            (progress, ct) => service.WriteAsync(settings, progress, ct)).ConfigureAwait(true);
        if (IsDisposed || result is null)
        {
            return;
        }

        AppendLog(result.Success
            ? "УЗ-сигнал: параметры записаны."
            : "⚠️ " + (result.Message ?? "УЗ-сигнал: запись не выполнена."));
    }

    private async Task SearchAsync()
    {
        // The dialog defaults to No, so pressing Enter cancels the search.
        if (!Confirm("Запустить поиск сигнала?"))
        {
            return;
        }

        UrmUltrasoundSignalService? service = RequireService(_getService, Title);
        if (service is null)
        {
            return;
        }

        UrmOperationResult? result = await RunExchangeAsync((ct) => service.SearchAsync(ct)).ConfigureAwait(true);
        if (IsDisposed || result is null)
        {
            return;
        }

        AppendLog(result.Success
            ? "УЗ-сигнал: поиск сигнала запущен."
            : "⚠️ " + (result.Message ?? "УЗ-сигнал: поиск не запущен."));
    }

    private async Task CalibrateZeroAsync()
    {
        if (!Confirm("Запустить калибровку смещения нулей?"))
        {
            return;
        }

        UrmUltrasoundSignalService? service = RequireService(_getService, Title);
        if (service is null)
        {
            return;
        }

        UrmOperationResult<float[]>? result = await RunExchangeAsync((ct) => service.CalibrateZeroAsync(ct)).ConfigureAwait(true);
        if (IsDisposed || result is null)
        {
            return;
        }

        // Only an array of exactly three values is shown, one per channel. Any other length or a
        // null value goes to the failure log even when Success is set. For example, {1.5f, 0f,
        // -2.25f} shows 1.5, 0 and -2.25.
        if (result.Success && result.Value is { Length: 3 } zero)
        {
            ShowObserved(_zero1Label, FormatObserved(zero[0]));
            ShowObserved(_zero2Label, FormatObserved(zero[1]));
            ShowObserved(_zero3Label, FormatObserved(zero[2]));
            AppendLog("УЗ-сигнал: калибровка нуля выполнена.");
        }
        else
        {
            AppendLog("⚠️ " + (result.Message ?? "УЗ-сигнал: калибровка нуля не выполнена."));
        }
    }

    private ContextMenuStrip CreateStandardMenu()
    {
        var menu = new ContextMenuStrip();
        // The handlers are async lambdas on void events, so the menu click returns while the
        // awaited operation continues.
        menu.Items.Add("Загрузить стандартные", null, async (_, _) => await LoadStandardAsync());
        menu.Items.Add("Сохранить как стандартные", null, async (_, _) => await SaveAsStandardAsync());
        return menu;
    }

    private async Task LoadStandardAsync()
    {
        if (!Confirm("Загрузить стандартные настройки УЗ-сигнала?"))
        {
            return;
        }

        UrmUltrasoundSignalService? service = RequireService(_getService, Title);
        if (service is null)
        {
            return;
        }

        // Same flow as HandleRead: the standard values come back as a readout, shown step by step
        // through ApplyIncoming and then in full through Show.
        UrmOperationResult<UrmUltrasoundSignalReadout> result = await ExchangeReadAsync<UrmOperationResult<UrmUltrasoundSignalReadout>, UrmUltrasoundProgress>(
            (progress, ct) => service.LoadStandardAsync(progress, ct),
            ApplyIncoming).ConfigureAwait(true);
        if (IsDisposed || result is null)
        {
            return;
        }

        if (result.Success && result.Value is not null)
        {
            Show(result.Value);
            AppendLog("УЗ-сигнал: загружены стандартные настройки.");
        }
        else
        {
            AppendLog("⚠️ " + (result.Message ?? "УЗ-сигнал: стандартные настройки не загружены."));
        }
    }

    private async Task SaveAsStandardAsync()
    {
        if (!Confirm("Сохранить текущие настройки УЗ-сигнала как стандартные?"))
        {
            return;
        }

        UrmUltrasoundSignalService? service = RequireService(_getService, Title);
        if (service is null)
        {
            return;
        }

        // Nothing is shown on success because this operation returns no values, only a status and
        // message.
        UrmOperationResult? result = await RunExchangeAsync((ct) => service.SaveAsStandardAsync(ct)).ConfigureAwait(true);
        if (IsDisposed || result is null)
        {
            return;
        }

        AppendLog(result.Success
            ? "УЗ-сигнал: текущие настройки сохранены как стандартные."
            : "⚠️ " + (result.Message ?? "УЗ-сигнал: настройки не сохранены как стандартные."));
    }

    /// <summary>
    /// Overwrites every field and label from a complete readout, replacing whatever ApplyIncoming
    /// displayed during the exchange.
    /// </summary>
    private void Show(UrmUltrasoundSignalReadout readout)
    {
        UrmUltrasoundSignalSettings settings = readout.Settings;
        ShowValue(_thresholdBox, FormatInt(settings.ThresholdPercent));
        ShowValue(_windowBox, FormatInt(settings.SearchWindowMicroseconds));
        ShowValue(_startBox, FormatInt(settings.WindowStartMicroseconds));
        ShowValue(_frequencyBox, FormatInt(settings.FrequencyKilohertz));
        ShowValue(_pulseBox, FormatInt(settings.PulseCount));
        ShowImpedance(readout.Impedance);
        ShowObserved(_zero1Label, FormatObserved(readout.Zero1Picoseconds));
        ShowObserved(_zero2Label, FormatObserved(readout.Zero2Picoseconds));
        ShowObserved(_zero3Label, FormatObserved(readout.Zero3Picoseconds));
    }

    /// <summary>
    /// Slots not listed here are ignored. A missing Whole or Number displays as 0 through
    /// GetValueOrDefault, and an Impedance step without data leaves the impedance labels unchanged.
    /// </summary>
    private void ApplyIncoming(UrmUltrasoundProgress step)
    {
        switch (step.Slot)
        {
            case UrmUltrasoundSlot.Threshold:
                ShowIncoming(_thresholdBox, FormatInt(step.Whole.GetValueOrDefault()));
                break;
            case UrmUltrasoundSlot.Window:
                ShowIncoming(_windowBox, FormatInt(step.Whole.GetValueOrDefault()));
                break;
            case UrmUltrasoundSlot.Start:
                ShowIncoming(_startBox, FormatInt(step.Whole.GetValueOrDefault()));
                break;
            case UrmUltrasoundSlot.Frequency:
                ShowIncoming(_frequencyBox, FormatInt(step.Whole.GetValueOrDefault()));
                break;
            case UrmUltrasoundSlot.Pulses:
                ShowIncoming(_pulseBox, FormatInt(step.Whole.GetValueOrDefault()));
                break;
            case UrmUltrasoundSlot.Impedance:
                if (step.Impedance is not null)
                {
                    ShowImpedance(step.Impedance);
                }
                break;
            case UrmUltrasoundSlot.Zero1:
                ShowObserved(_zero1Label, FormatObserved(step.Number.GetValueOrDefault()));
                break;
            case UrmUltrasoundSlot.Zero2:
                ShowObserved(_zero2Label, FormatObserved(step.Number.GetValueOrDefault()));
                break;
            case UrmUltrasoundSlot.Zero3:
                ShowObserved(_zero3Label, FormatObserved(step.Number.GetValueOrDefault()));
                break;
        }
    }

    /// <summary>
    /// Impedances use the current culture's default number format, while the zero values go through
    /// FormatObserved.
    /// </summary>
    private void ShowImpedance(UrmChannelImpedance impedance)
    {
        ShowObserved(_impedance1Label, impedance.Channel1.ToString(System.Globalization.CultureInfo.CurrentCulture));
        ShowObserved(_impedance2Label, impedance.Channel2.ToString(System.Globalization.CultureInfo.CurrentCulture));
        ShowObserved(_impedance3Label, impedance.Channel3.ToString(System.Globalization.CultureInfo.CurrentCulture));
        ShowObserved(_impedanceTotalLabel, impedance.Total.ToString(System.Globalization.CultureInfo.CurrentCulture));
    }

    private bool TryCollect(out UrmUltrasoundSignalSettings settings, out string error)
    {
        settings = null!;
        // The chain stops at the first field that fails to parse. The single error text covers all
        // five fields and does not say which one was wrong.
        if (!TryParseUInt(_thresholdBox.Text, out uint threshold)
            || !TryParseUInt(_windowBox.Text, out uint window)
            || !TryParseUInt(_startBox.Text, out uint start)
            || !TryParseUInt(_frequencyBox.Text, out uint frequency)
            || !TryParseUInt(_pulseBox.Text, out uint pulses))
        {
            error = "пустое или нечисловое поле не записывается.";
            return false;
        }

        settings = new UrmUltrasoundSignalSettings(threshold, window, start, frequency, pulses);
        // A null RejectReason means the parsed values pass the settings' own checks; then error is
        // null and the method returns true. Otherwise its text becomes the error while settings
        // stays non-null.
        error = settings.RejectReason()!;
        return error is null;
    }

    private bool Confirm(string question)
    {
        return MessageBox.Show(this, question, Title,
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button2) == DialogResult.Yes;
    }

    private static string FormatObserved(float value)
    {
        // Up to three decimals with trailing zeros dropped: 12.34567 gives 12.346 and 5 gives 5.
        // The decimal separator follows the current culture.
        return value.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);
    }

    private TableLayoutPanel CreateGrid(string widestCaption)
    {
        // The caption column is the measured caption width plus Dpi(8) of padding; the value
        // column uses the shared ValueWidth.
        int captionWidth = TextRenderer.MeasureText(widestCaption, HartLevelMonitor.UI.Helpers.AppTheme.Button).Width + Dpi(8);
        // The right margin of Dpi(24) separates this grid from the observed grid placed beside it.
        var grid = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Anchor = AnchorStyles.Top | AnchorStyles.Left,
            ColumnCount = 2,
            Margin = new(0, 0, Dpi(24), 0)
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, captionWidth));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, ValueWidth));
        return grid;
    }

    private TableLayoutPanel CreateObservedGrid()
    {
        // The column is sized from the channel caption plus Dpi(16); the Σ caption shares the same
        // width.
        int captionWidth = TextRenderer.MeasureText("К.1", HartLevelMonitor.UI.Helpers.AppTheme.Button).Width + Dpi(16);
        var grid = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Anchor = AnchorStyles.Top | AnchorStyles.Left,
            ColumnCount = 3,
            Margin = Padding.Empty
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, captionWidth));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, ValueWidth));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, ValueWidth));

        // A new panel has RowCount 0, so the header goes into row 0. The first-column header is
        // blank because that column holds channel names.
        int row = grid.RowCount;
        grid.RowCount = row + 1;
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi(32)));
        grid.Controls.Add(FieldCaption(""), 0, row);
        grid.Controls.Add(FieldCaption("Импеданс"), 1, row);
        grid.Controls.Add(FieldCaption("Ноль (пс)"), 2, row);
        return grid;
    }

    private TextBox AddRow(TableLayoutPanel table, string caption)
    {
        // Post-increment: the old count becomes this row's index and RowCount grows to include it.
        // Starting from 0, the five settings rows fill rows 0 to 4.
        int row = table.RowCount++;
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi(32)));
        table.Controls.Add(FieldCaption(caption), 0, row);
        TextBox box = CreateValueBox();
        table.Controls.Add(box, 1, row);
        return box;
    }

    private (Label Impedance, Label Zero) AddObserved(TableLayoutPanel table, string name)
    {
        Label impedance = AddImpedance(table, name);
        Label zero = CreateValueLabel();
        // AddImpedance has just incremented RowCount, so RowCount - 1 is the row it created, and
        // the zero label joins that row in column 2.
        table.Controls.Add(zero, 2, table.RowCount - 1);
        return (impedance, zero);
    }

    /// <summary>
    /// Used on its own for the Σ row, which needs only an impedance cell, and by AddObserved for
    /// the channel rows.
    /// </summary>
    private Label AddImpedance(TableLayoutPanel table, string name)
    {
        int row = table.RowCount++;
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi(32)));
        table.Controls.Add(FieldCaption(name), 0, row);
        Label value = CreateValueLabel();
        table.Controls.Add(value, 1, row);
        return value;
    }
}
