/*
 * Builds a two-tab editor, with a channel page and a system page, for the device's service
 * settings. It moves those settings between the form and the device through a
 * UrmServiceSettingsService that is taken from a factory at each read or write. A read streams
 * each arriving value into its field through ApplyIncoming, then overwrites the form from the
 * complete result. A write first parses and validates every field into one UrmServiceSettings,
 * sends it, shows what was sent and offers a reboot. The filter type, coefficient and period feed
 * a derived τ, which is recomputed on edits but suppressed while Show fills the form, so it is
 * computed once from the shown values.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;
using HartLevelMonitor.Core.Devices.Urm;
using HartLevelMonitor.UI.Helpers;
using HartLevelMonitor.UI.Modules.Urm.Services;

namespace HartLevelMonitor.UI.Modules.Urm.Controls;

/// <summary>
/// Сервисный экран УРМ-1-07: параметры каналов и общие параметры измерения УЗ-сигнала.
/// Запись уходит в прибор из редактируемых полей; после успешной записи предлагается перезагрузка.
/// Постоянная времени τ — расчетная величина, только для показа.
/// </summary>
public sealed class UrmServiceSettingsControl : UrmOutputSettingsControl
{
    /// <summary>
    /// Called anew in each read and write, so the service used is whatever the factory returns at
    /// that moment; a null from RequireService ends that operation.
    /// </summary>
    private readonly Func<UrmServiceSettingsService> _getService;
    /// <summary>
    /// Item index 0 is Kalman and 1 is moving average; Show, ApplyIncoming and SelectedFilter all
    /// rely on this order, and -1 means no filter selected.
    /// </summary>
    private readonly ComboBox _filterBox;
    private readonly TextBox _delayBox;
    private readonly TextBox _amplitudeBox;
    private readonly TextBox _gainBox;
    private readonly TextBox _coefficientBox;
    /// <summary>
    /// Display only: TryCollect never reads it, so τ is never sent to the device.
    /// </summary>
    private readonly Label _tauLabel;
    private readonly TextBox _qminBox;
    private readonly TextBox _qmaxBox;
    private readonly TextBox _qcutBox;
    private readonly TextBox _periodBox;
    private readonly TextBox _soundBox;
    private readonly TextBox _weight1Box;
    private readonly TextBox _weight2Box;
    private readonly TextBox _weight3Box;
    private readonly TextBox _path1Box;
    private readonly TextBox _path2Box;
    private readonly TextBox _path3Box;
    private readonly TextBox _zero1Box;
    private readonly TextBox _zero2Box;
    private readonly TextBox _zero3Box;
    private readonly TextBox _diameterBox;
    private readonly TextBox _gkBox;

    // Пока показываются прочитанные значения, τ не пересчитывается на каждом изменении поля.
    private bool _showing;

    // Таблицы вкладок создаются при добавлении первой строки.
    private TableLayoutPanel? _system;
    private TableLayoutPanel? _channels;

    /// <summary>
    /// Row order here is display order, because each Add*Row call appends the next row to its
    /// page's table.
    /// </summary>
    public UrmServiceSettingsControl(Func<UrmServiceSettingsService> getService)
    {
        // Fails at construction instead of at the first read or write.
        _getService = getService ?? throw new ArgumentNullException(nameof(getService));

        _delayBox = AddSystemRow("Задержка (мкс)");
        _amplitudeBox = AddSystemRow("Амплитуда (мВ)");
        _gainBox = AddSystemRow("Коэффициент усиления (дБ)");
        _filterBox = AddFilterRow();
        _coefficientBox = AddSystemRow("Коэффициент фильтра");
        _tauLabel = AddObservedRow("τ (с)");
        _qminBox = AddSystemRow("Q мин. (м³/ч)");
        _qmaxBox = AddSystemRow("Q макс. (м³/ч)");
        _periodBox = AddSystemRow("Период измерений (мс)");
        _qcutBox = AddSystemRow("Q отсечки расхода (м³/ч)");
        _soundBox = AddSystemRow("Скорость звука (м/с)");
        _weight1Box = AddChannelRow("Вес. коэф. 1");
        _weight2Box = AddChannelRow("Вес. коэф. 2");
        _weight3Box = AddChannelRow("Вес. коэф. 3");
        _path1Box = AddChannelRow("Путь 1 (мм)");
        _path2Box = AddChannelRow("Путь 2 (мм)");
        _path3Box = AddChannelRow("Путь 3 (мм)");
        _zero1Box = AddChannelRow("Ноль 1 (пс)");
        _zero2Box = AddChannelRow("Ноль 2 (пс)");
        _zero3Box = AddChannelRow("Ноль 3 (пс)");
        _diameterBox = AddChannelRow("Ду (мм)");
        _gkBox = AddChannelRow("Gk");

        // Смена фильтра, коэффициента или периода пересчитывает τ.
        _filterBox.SelectedIndexChanged += (_, _) => RefreshTau();
        _coefficientBox.TextChanged += (_, _) => RefreshTau();
        _periodBox.TextChanged += (_, _) => RefreshTau();

        // Fixed at thirteen row heights plus Dpi(64) rather than derived from the tables, which
        // hold eleven rows each; it does not grow with the row count, so adding rows needs this
        // value checked.
        int hostHeight = Dpi(32) * 13 + Dpi(64);
        TabControl tabs = new()
        {
            Font = AppTheme.Button,
            Dock = DockStyle.Fill,
            Margin = Padding.Empty
        };
        // The null-forgiving operators hold only because rows were added to both tables above; a
        // page with no rows would still have a null table here.
        tabs.TabPages.Add(Page("Каналы", _channels!));
        tabs.TabPages.Add(Page("Система", _system!));

        Panel host = new()
        {
            Height = hostHeight,
            Dock = DockStyle.Top,
            Margin = Padding.Empty
        };
        host.Controls.Add(tabs);

        UseBody(host);
    }

    /// <summary>
    /// ConfigureAwait(true) resumes on the captured UI context, which Show and AppendLog need
    /// because they touch controls.
    /// </summary>
    protected override async void HandleRead()
    {
        UrmServiceSettingsService? service = RequireService(_getService, "Сервис");
        if (service == null)
        {
            return;
        }

        // ApplyIncoming gets each progress step while the read runs, so fields fill in one by one;
        // a null result ends the handler without a log line.
        UrmOperationResult<UrmServiceSettings>? result = await ExchangeReadAsync<UrmOperationResult<UrmServiceSettings>, UrmServiceProgress>(
            (progress, ct) => service.ReadAsync(progress, ct),
            ApplyIncoming).ConfigureAwait(true);

        // The control can be disposed while the exchange is awaited, and touching its fields
        // afterwards would fail.
        if (IsDisposed || result == null)
        {
            return;
        }

        if (result.Success && result.Value != null)
        {
            // Overwrites every field, including those already filled by ApplyIncoming, and sets τ
            // from the final values.
            Show(result.Value);
            AppendLog("Сервис: каналы и система прочитаны.");
        }
        else
        {
            AppendLog($"⚠️ {result.Message ?? "Сервис: чтение не выполнено."}");
        }
    }

    protected override async void HandleWrite()
    {
        // Validation runs before the service is requested, so bad input never reaches the device;
        // settings can be non-null even when TryCollect returns false, so the return value is
        // checked first.
        if (!TryCollect(out UrmServiceSettings? settings, out string? error) || settings == null)
        {
            AppendLog($"⚠️ Сервис: {error ?? "проверьте поля."}");
            return;
        }

        UrmServiceSettingsService? service = RequireService(_getService, "Сервис");
        if (service == null)
        {
            return;
        }

        // Unlike the read, no per-step callback is passed, so fields stay unchanged while the
        // write runs.
        UrmOperationResult? result = await ExchangeWriteAsync<UrmServiceProgress>(
            (progress, ct) => service.WriteAsync(settings, progress, ct)).ConfigureAwait(true);

        if (IsDisposed || result == null)
        {
            return;
        }

        if (result.Success)
        {
            // Shows the values as sent without reading them back; for example, a moving-average
            // coefficient sent as 4.6 is displayed as 5.
            Show(settings);
            AppendLog("Сервис: каналы и система записаны.");
            // Only reached after a successful write; OfferRebootAsync decides whether the
            // service's RebootAsync is invoked.
            await OfferRebootAsync(ct => service.RebootAsync(ct)).ConfigureAwait(true);
        }
        else
        {
            AppendLog($"⚠️ {result.Message ?? "Сервис: запись не выполнена."}");
        }
    }

    /// <summary>
    /// Показывает значения по мере прихода ответов прибора во время чтения.
    /// </summary>
    private void ApplyIncoming(UrmServiceProgress step)
    {
        // Steps without a slot carry no field value.
        if (step.Slot is not UrmServiceSlot slot)
        {
            return;
        }

        switch (slot)
        {
            // An unknown or missing filter kind clears the selection.
            case UrmServiceSlot.Filter:
                _filterBox.SelectedIndex = step.Filter switch
                {
                    UrmFilterKind.Kalman => 0,
                    UrmFilterKind.MovingAverage => 1,
                    _ => -1
                };
                _filterBox.BackColor = AppTheme.ReadValueBackground;
                break;
            case UrmServiceSlot.Period:
                // Period arrives as an integer in Whole; a missing value shows as 0, as does a
                // missing Number below.
                ShowIncoming(_periodBox, FormatInt(step.Whole ?? 0));
                break;
            case UrmServiceSlot.Coefficient:
                // The step's own Filter picks integer or fractional display; a step with no filter
                // kind is shown fractional.
                ShowIncoming(_coefficientBox, CoefficientText(step.Filter, step.Number ?? 0f));
                break;
            default:
                // Box throws for any slot it has no text box for, so Filter, Period and
                // Coefficient must stay handled above.
                ShowIncoming(Box(slot), Format(step.Number ?? 0f));
                break;
        }
    }

    private TextBox Box(UrmServiceSlot slot) => slot switch
    {
        UrmServiceSlot.Delay => _delayBox,
        UrmServiceSlot.Amplitude => _amplitudeBox,
        UrmServiceSlot.Gain => _gainBox,
        UrmServiceSlot.FlowMinimum => _qminBox,
        UrmServiceSlot.FlowMaximum => _qmaxBox,
        UrmServiceSlot.FlowCutoff => _qcutBox,
        UrmServiceSlot.Sound => _soundBox,
        UrmServiceSlot.Weight1 => _weight1Box,
        UrmServiceSlot.Weight2 => _weight2Box,
        UrmServiceSlot.Weight3 => _weight3Box,
        UrmServiceSlot.Path1 => _path1Box,
        UrmServiceSlot.Path2 => _path2Box,
        UrmServiceSlot.Path3 => _path3Box,
        UrmServiceSlot.Zero1 => _zero1Box,
        UrmServiceSlot.Zero2 => _zero2Box,
        UrmServiceSlot.Zero3 => _zero3Box,
        UrmServiceSlot.Diameter => _diameterBox,
        UrmServiceSlot.Gk => _gkBox,
        _ => throw new InvalidOperationException("Для этого поля нет текстового значения.")
    };

    /// <summary>
    /// Коэффициент скользящего среднего показывается целым числом, у остальных фильтров — дробным.
    /// </summary>
    private static string CoefficientText(UrmFilterKind? filter, float coefficient)
    {
        // Math.Round rounds midpoints to even by default: 3.5 gives 4, but 2.5 gives 2.
        return filter == UrmFilterKind.MovingAverage
            ? FormatInt((uint)Math.Round(coefficient))
            : Format(coefficient);
    }

    private void Show(UrmServiceSettings value)
    {
        // Held for the whole fill, so the change handlers do not compute τ from a half-filled
        // form, such as a new coefficient paired with the old period.
        _showing = true;
        ShowValue(_delayBox, Format(value.DelayMicroseconds));
        ShowValue(_amplitudeBox, Format(value.AmplitudeMillivolts));
        ShowValue(_gainBox, Format(value.GainDecibels));
        _filterBox.SelectedIndex = value.Filter switch
        {
            UrmFilterKind.Kalman => 0,
            UrmFilterKind.MovingAverage => 1,
            _ => -1
        };

        _filterBox.BackColor = AppTheme.ReadValueBackground;

        ShowValue(_coefficientBox, FormatCoefficient(value));
        ShowValue(_qminBox, Format(value.FlowMinimum));
        ShowValue(_qmaxBox, Format(value.FlowMaximum));
        ShowValue(_qcutBox, Format(value.FlowCutoff));
        ShowValue(_periodBox, FormatInt(value.MeasurementPeriodMilliseconds));
        ShowValue(_soundBox, Format(value.SoundSpeedMetersPerSecond));
        ShowValue(_weight1Box, Format(value.Weight1));
        ShowValue(_weight2Box, Format(value.Weight2));
        ShowValue(_weight3Box, Format(value.Weight3));
        ShowValue(_path1Box, Format(value.Path1Millimeters));
        ShowValue(_path2Box, Format(value.Path2Millimeters));
        ShowValue(_path3Box, Format(value.Path3Millimeters));
        ShowValue(_zero1Box, Format(value.Zero1Picoseconds));
        ShowValue(_zero2Box, Format(value.Zero2Picoseconds));
        ShowValue(_zero3Box, Format(value.Zero3Picoseconds));
        ShowValue(_diameterBox, Format(value.DiameterMillimeters));
        ShowValue(_gkBox, Format(value.Gk));

        // Computed from the settings object rather than the field text, so rounding in the fields
        // does not affect it; a null result leaves the label empty.
        float? tau = UrmServiceSettingsRules.TimeConstantSeconds(value.Filter,
            value.FilterCoefficient, value.MeasurementPeriodMilliseconds);
        ShowObserved(_tauLabel, tau == null ? "" : Format(tau.Value));
        _showing = false;
    }

    /// <summary>
    /// Returns true only when every field parses and RejectReason accepts the result.
    /// </summary>
    private bool TryCollect(out UrmServiceSettings? settings, out string? error)
    {
        settings = null;

        // Stops at the first field that fails, in this order, and the error does not name that
        // field; the period must parse as an unsigned integer.
        if (!TryParseFiniteFloat(_delayBox.Text, out float delay)
            || !TryParseFiniteFloat(_amplitudeBox.Text, out float amplitude)
            || !TryParseFiniteFloat(_gainBox.Text, out float gain)
            || !TryParseFiniteFloat(_coefficientBox.Text, out float coefficient)
            || !TryParseFiniteFloat(_qminBox.Text, out float qMin)
            || !TryParseFiniteFloat(_qmaxBox.Text, out float qMax)
            || !TryParseFiniteFloat(_qcutBox.Text, out float qCut)
            || !TryParseUInt(_periodBox.Text, out uint period)
            || !TryParseFiniteFloat(_soundBox.Text, out float sound)
            || !TryParseFiniteFloat(_weight1Box.Text, out float weight1)
            || !TryParseFiniteFloat(_weight2Box.Text, out float weight2)
            || !TryParseFiniteFloat(_weight3Box.Text, out float weight3)
            || !TryParseFiniteFloat(_path1Box.Text, out float path1)
            || !TryParseFiniteFloat(_path2Box.Text, out float path2)
            || !TryParseFiniteFloat(_path3Box.Text, out float path3)
            || !TryParseFiniteFloat(_zero1Box.Text, out float zero1)
            || !TryParseFiniteFloat(_zero2Box.Text, out float zero2)
            || !TryParseFiniteFloat(_zero3Box.Text, out float zero3)
            || !TryParseFiniteFloat(_diameterBox.Text, out float diameter)
            || !TryParseFiniteFloat(_gkBox.Text, out float constant))
        {
            error = "пустое или нечисловое поле не записывается.";
            return false;
        }

        // The filter is passed as null when nothing is selected.
        settings = new UrmServiceSettings(delay, amplitude, gain, SelectedFilter(), coefficient,
            qMin, qMax, qCut, period, sound, weight1, weight2, weight3, path1, path2, path3,
            zero1, zero2, zero3, diameter, constant);
        // A non-null reason from the settings' own rules becomes the error and blocks the write.
        error = settings.RejectReason();
        return error == null;
    }

    /// <summary>
    /// Inverse of the index mapping in Show and ApplyIncoming.
    /// </summary>
    private UrmFilterKind? SelectedFilter() => _filterBox.SelectedIndex switch
    {
        0 => UrmFilterKind.Kalman,
        1 => UrmFilterKind.MovingAverage,
        _ => null
    };

    /// <summary>
    /// Triggered by edits of the filter, coefficient or period; during Show it returns early,
    /// because Show sets τ itself at the end.
    /// </summary>
    private void RefreshTau()
    {
        if (_showing)
        {
            return;
        }
        ShowObserved(_tauLabel, TauText());
    }

    private string TauText()
    {
        // If either input is empty or non-numeric, τ is blanked instead of left stale; for
        // example, clearing the period empties the label.
        if (!TryParseFiniteFloat(_coefficientBox.Text, out float coefficient)
            || !TryParseUInt(_periodBox.Text, out uint period))
        {
            return "";
        }

        // Uses the current combo selection, so τ follows the filter before anything is written.
        float? tau = UrmServiceSettingsRules.TimeConstantSeconds(SelectedFilter(), coefficient, period);
        return tau == null ? "" : Format(tau.Value);
    }

    /// <summary>
    /// Коэффициент скользящего среднего — целым числом, у остальных фильтров — дробным.
    /// </summary>
    private static string FormatCoefficient(UrmServiceSettings value)
        => value.Filter == UrmFilterKind.MovingAverage
            ? FormatInt((uint)Math.Round(value.FilterCoefficient))
            : Format(value.FilterCoefficient);

    /// <summary>
    /// Число с точностью до пяти знаков после запятой в текущей культуре.
    /// </summary>
    private static string Format(float value)
        => value.ToString("0.#####", CultureInfo.CurrentCulture);

    /// <summary>
    /// Shares the lazily created _system table with AddObservedRow and AddFilterRow.
    /// </summary>
    private TextBox AddSystemRow(string caption)
    {
        _system ??= CreatePageTable();
        return AddRow(_system, caption);
    }

    private Label AddObservedRow(string caption)
    {
        _system ??= CreatePageTable();
        // Same row layout as AddRow, but with a label, so the value is shown without being
        // editable.
        int row = _system.RowCount++;
        _system.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi(32)));
        _system.Controls.Add(Caption(caption), 0, row);
        Label value = CreateValueLabel();
        _system.Controls.Add(value, 1, row);
        return value;
    }

    private TextBox AddChannelRow(string caption)
    {
        _channels ??= CreatePageTable();
        return AddRow(_channels, caption);
    }

    private ComboBox AddFilterRow()
    {
        _system ??= CreatePageTable();
        int row = _system.RowCount++;
        _system.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi(32)));
        _system.Controls.Add(Caption("Тип фильтра"), 0, row);

        // Fits the longer item text plus a Dpi(24) margin.
        int width = TextRenderer.MeasureText("Скользящее среднее", AppTheme.Button).Width
                    + Dpi(24);

        // DropDownList allows no typed text, so SelectedFilter only ever sees 0, 1 or -1.
        ComboBox box = new()
        {
            Font = AppTheme.Button,
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = width,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, Dpi(4), 0, Dpi(4))
        };
        box.Items.AddRange(new object[] { "Калман", "Скользящее среднее" });
        TrackEmptySurface(box);

        _system.Controls.Add(box, 1, row);
        return box;
    }

    private TextBox AddRow(TableLayoutPanel table, string caption)
    {
        // RowCount++ yields the new row's index and grows the table: the first row gets index 0
        // and RowCount becomes 1.
        int row = table.RowCount++;
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi(32)));
        table.Controls.Add(Caption(caption), 0, row);
        TextBox box = CreateValueBox();
        table.Controls.Add(box, 1, row);
        return box;
    }

    private Label Caption(string text) => new()
    {
        Text = text,
        Font = AppTheme.Button,
        Dock = DockStyle.Fill,
        TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
        AutoSize = false,
        Margin = new Padding(0, 0, Dpi(12), 0)
    };

    /// <summary>
    /// Called once per page; both tables get the same column widths, so the two tabs line up.
    /// </summary>
    private TableLayoutPanel CreatePageTable()
    {
        // The caption column fits whichever of these two captions measures wider, plus Dpi(8).
        int captionWidth = TextRenderer.MeasureText("Коэффициент усиления (дБ)", AppTheme.Button).Width;
        captionWidth = Math.Max(captionWidth, TextRenderer.MeasureText("Q отсечки расхода (м³/ч)",
            AppTheme.Button).Width);
        captionWidth += Dpi(8);

        // Matches the combo width from AddFilterRow, so the filter box fits the value column.
        int valueWidth = Math.Max(ValueWidth, TextRenderer.MeasureText(
            "Скользящее среднее", AppTheme.Button).Width + Dpi(24));

        // GrowAndShrink lets the height follow the rows, while the absolute column styles fix the
        // width.
        return new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Anchor = AnchorStyles.Top | AnchorStyles.Left,
            Dock = DockStyle.None,
            ColumnCount = 2,
            Margin = new Padding(
                Dpi(4),
                Dpi(8),
                Dpi(4),
                Dpi(4)),
            ColumnStyles =
            {
                new ColumnStyle(SizeType.Absolute, captionWidth),
                new ColumnStyle(SizeType.Absolute, valueWidth)
            }
        };
    }

    private static TabPage Page(string title, Control content)
        => new(title)
        {
            UseVisualStyleBackColor = true,
            Padding = new Padding(4),
            Controls = { content }
        };
}
