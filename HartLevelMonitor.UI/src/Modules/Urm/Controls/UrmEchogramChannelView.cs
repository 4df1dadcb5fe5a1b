/*
 * Shows one channel's echogram as two sampled signals, forward and reverse, on a WinForms chart,
 * each with a dashed line at its trigger level, and a two-row grid of eight numeric readings
 * underneath. The constructor builds the layout once. ShowFrame refills the four series, rescales
 * both axes from the frame's data, formats the readings and puts the frame time in the group
 * title. ShowWaveGap lays an error strip over the old picture, while ShowReadError and Clear wipe
 * the chart and readings. SetStatus owns the group title and always hides the error label, so the
 * error methods make the label visible only after any status change. The two visibility flags
 * outlive frames and are reapplied on every ShowFrame.
 */
using System.Globalization;
using System.Windows.Forms.DataVisualization.Charting;
using HartLevelMonitor.Core.Devices.Urm;
using HartLevelMonitor.UI.Helpers;

namespace HartLevelMonitor.UI.Modules.Urm.Controls;

/// <summary>
/// Эхограмма одного канала УРМ: два сигнала разным цветом и их показатели.
/// </summary>
internal sealed class UrmEchogramChannelView : UserControl
{
    /// <summary>
    /// Colour shared by the forward signal and its trigger line.
    /// </summary>
    internal static readonly Color ForwardColor = Color.FromArgb(30, 144, 255);

    /// <summary>
    /// Colour shared by the reverse signal and its trigger line.
    /// </summary>
    internal static readonly Color ReverseColor = Color.FromArgb(200, 148, 0);

    /// <summary>
    /// Series names used to look up the chart series. They must match the names given in
    /// CreateChart.
    /// </summary>
    private const string ForwardSeries = "forward";
    private const string ReverseSeries = "reverse";
    private const string ForwardTriggerSeries = "forwardTrigger";
    private const string ReverseTriggerSeries = "reverseTrigger";
    private const string Placeholder = "-";
    public const int ChannelsCount = UrmEchogram.ChannelCount;

    /// <summary>
    /// Number of caption/value pairs per row of the readings grid. Each pair takes two grid
    /// columns.
    /// </summary>
    private const int MetricColumns = 4;

    /// <summary>
    /// Подписи оси, по модулю меньшие порога, выводятся нулём.
    /// </summary>
    private const double ZeroLabelEpsilon = 1e-6;

    /// <summary>
    /// Показан ли кадр.
    /// </summary>
    public bool HasFrame { get; private set; }

    private readonly int _channelNumber;
    private readonly GroupBox _group;
    private readonly Chart _chart;
    private readonly Label _triggerValue;
    private readonly Label _gainValue;
    private readonly Label _snrForwardValue;
    private readonly Label _snrReverseValue;
    private readonly Label _tofForwardValue;
    private readonly Label _tofReverseValue;
    private readonly Label _deltaTValue;
    private readonly Label _marginValue;
    private readonly Label _errorLabel;

    /// <summary>
    /// Kept across frames, so a trace hidden by the user stays hidden when the next frame arrives.
    /// </summary>
    private bool _showForward = true;
    private bool _showReverse = true;

    public UrmEchogramChannelView(int channelNumber)
    {
        if (!UrmEchogram.IsValidChannel(channelNumber))
        {
            throw new ArgumentOutOfRangeException(
                nameof(channelNumber),
                channelNumber,
                "Канал вне диапазона 1-3.");
        }

        _channelNumber = channelNumber;

        // Automatic form scaling is off. Pixel sizes in this control go through the Dpi helpers at
        // the bottom instead.
        AutoScaleMode = AutoScaleMode.None;
        SuspendLayout();

        var content = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2
        };
        // График занимает всё место, строка показателей фиксированной высоты
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        // The readings row is a fixed 52 scaled pixels high. The chart row gets all remaining
        // height.
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi(52)));

        _chart = CreateChart();
        _errorLabel = CreateErrorLabel();
        // The chart and the error label share one host panel so the label can cover part or all of
        // the chart.
        content.Controls.Add(CreateChartHost(_chart, _errorLabel), 0, 0);
        content.Controls.Add(CreateMetricsGrid(
            out _triggerValue, out _gainValue,
            out _snrForwardValue, out _snrReverseValue,
            out _tofForwardValue, out _tofReverseValue,
            out _deltaTValue, out _marginValue), 0, 1);

        _group = new GroupBox
        {
            Dock = DockStyle.Fill,
            Font = AppTheme.GroupBoxTitle,
            Padding = DpiPadding(4)
        };
        _group.Controls.Add(content);
        Controls.Add(_group);

        // The call to SetStatus(null) runs after layout resumes. It sets the plain "Канал N" title
        // and keeps the error label hidden.
        ResumeLayout(performLayout: false);
        SetStatus(null);
    }

    /// <summary>
    /// Показывает принятый кадр: форму и показатели.
    /// </summary>
    public void ShowFrame(UrmEchogramFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);

        // FillTrace clears and refills each signal and trigger series. It returns the X of that
        // signal's last sample, and the wider of the two sets the X axis.
        var forwardRight = FillTrace(ForwardSeries, ForwardTriggerSeries, frame.Forward, frame.SampleIntervalUs);
        var reverseRight = FillTrace(ReverseSeries, ReverseTriggerSeries, frame.Reverse, frame.SampleIntervalUs);

        var area = _chart.ChartAreas[0];
        // Without a sample interval, X holds sample numbers rather than microseconds, matching the
        // fallback inside FillTrace.
        area.AxisX.Title = frame.SampleIntervalUs is null ? "Отсчёты" : "Время, мкс";
        SetAxisXRange(area.AxisX, Math.Max(forwardRight, reverseRight));
        // The Y range takes the largest magnitude over both signals and their trigger levels. Both
        // traces therefore share one symmetric scale, even when one of them is hidden.
        SetAxisYRange(area.AxisY, Math.Max(MaxAbsSample(frame.Forward), MaxAbsSample(frame.Reverse)));

        // Reapplied here because the series were just refilled. The user's show/hide choice must
        // still hold for the new frame.
        ApplyTraceVisibility();

        _chart.Invalidate();

        _triggerValue.Text = Format(frame.TriggerPercent, "F0", "%");
        _gainValue.Text = Format(frame.GainDb, "F1", "дБ");
        _snrForwardValue.Text = Format(frame.Forward?.SignalToNoiseDb, "F1", "дБ");
        _snrReverseValue.Text = Format(frame.Reverse?.SignalToNoiseDb, "F1", "дБ");
        _tofForwardValue.Text = Format(frame.Forward?.TimeOfFlightUs, "F2", "мкс");
        _tofReverseValue.Text = Format(frame.Reverse?.TimeOfFlightUs, "F2", "мкс");
        _deltaTValue.Text = Format(frame.TimeDifferenceNs, "F2", "нс");
        _marginValue.Text = FormatRange(frame.MarginLowDb, frame.MarginHighDb);

        HasFrame = true;
        // SetStatus also hides any error label left by ShowWaveGap or ShowReadError, so a good
        // frame clears a previous error.
        SetStatus(frame.Timestamp.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.CurrentCulture));
    }

    /// <summary>
    /// Сообщение об ошибке чтения над графиком; прошлая форма и показатели остаются на экране.
    /// </summary>
    public void ShowWaveGap(string reason)
    {
        // The title is written directly rather than through SetStatus, because SetStatus would
        // hide the error label that this method is about to show.
        HasFrame = true;

        _group.Text = $"Канал {_channelNumber} - ошибка чтения";
        // Docked to the top with a fixed height, the label covers only a strip of the chart. The
        // previous signals and readings stay visible below it.
        _errorLabel.Dock = DockStyle.Top;
        _errorLabel.Height = Dpi(48);
        _errorLabel.Text = FormatReadError(reason);
        _errorLabel.Visible = true;
        // The label is added to the host after the chart, which puts it behind the chart in
        // z-order. Bringing it to the front makes it visible.
        _errorLabel.BringToFront();
    }

    /// <summary>
    /// Ошибка самого чтения.
    /// Прошлая форма и прошлые показатели стираются, текст ошибки занимает область графика целиком.
    /// </summary>
    public void ShowReadError(string reason)
    {
        // This also sets HasFrame to false and hides the label. The label is then shown again
        // below, after SetStatus has hidden it once more.
        ClearChartAndMetrics();

        SetStatus("ошибка чтения");
        // With Fill docking, the label covers the whole chart area, since there is nothing left to
        // show behind it.
        _errorLabel.Dock = DockStyle.Fill;
        _errorLabel.Text = FormatReadError(reason);
        _errorLabel.Visible = true;
        _errorLabel.BringToFront();
    }

    /// <summary>
    /// Wipes the chart and readings and sets the title in one call. A null or empty status leaves
    /// only the channel number in the title.
    /// </summary>
    public void Clear(string? status = null)
    {
        ClearChartAndMetrics();
        SetStatus(status);
    }

    private void ClearChartAndMetrics()
    {
        HasFrame = false;
        _errorLabel.Visible = false;
        // Clears every series, the trigger lines included. The series objects themselves stay so
        // later frames can refill them by name.
        foreach (var series in _chart.Series)
        {
            series.Points.Clear();
        }

        var area = _chart.ChartAreas[0];
        // A range of zero sends both axes back to automatic scaling, as SetAxisXRange and
        // SetAxisYRange treat non-positive input.
        SetAxisXRange(area.AxisX, 0d);
        SetAxisYRange(area.AxisY, 0d);
        _triggerValue.Text = Placeholder;
        _gainValue.Text = Placeholder;
        _snrForwardValue.Text = Placeholder;
        _snrReverseValue.Text = Placeholder;
        _tofForwardValue.Text = Placeholder;
        _tofReverseValue.Text = Placeholder;
        _deltaTValue.Text = Placeholder;
        _marginValue.Text = Placeholder;
    }

    /// <summary>
    /// Какие из двух форм видны. Влияет только на показ.
    /// </summary>
    public void SetTraceVisibility(bool showForward, bool showReverse)
    {
        _showForward = showForward;
        _showReverse = showReverse;
        ApplyTraceVisibility();
        // Enabled only hides or shows the series. The points stay loaded, so toggling needs no
        // refill, and the axis ranges set by ShowFrame do not change.
        _chart.Invalidate();
    }

    /// <summary>
    /// Any status change hides the error label. That is why the error methods show the label after
    /// calling this.
    /// </summary>
    public void SetStatus(string? status)
    {
        _errorLabel.Visible = false;
        _group.Text = string.IsNullOrEmpty(status)
            ? $"Канал {_channelNumber}"
            : $"Канал {_channelNumber} - {status}";
    }

    /// <summary>
    /// Заполняет сигнал и линию его уровня запуска.
    /// </summary>
    /// <returns>Время последнего отсчёта, мкс; 0, если у кадра нет формы.</returns>
    private double FillTrace(
        string seriesName,
        string triggerSeriesName,
        UrmEchogramTrace? trace,
        double? sampleIntervalUs)
    {
        var series = _chart.Series[seriesName];
        var triggerSeries = _chart.Series[triggerSeriesName];
        series.Points.Clear();
        triggerSeries.Points.Clear();

        if (trace is null || trace.Samples.Count == 0)
        {
            return 0d;
        }

        // Без интервала по оси откладываются номера отсчётов
        var interval = sampleIntervalUs ?? 1d;
        // Every sample slot gets a point, so X spacing stays uniform even where data is missing.
        for (var i = 0; i < trace.Samples.Count; i++)
        {
            // A missing sample is stored as 0 and marked empty. The series' transparent
            // EmptyPointStyle then leaves a gap in the line instead of a drop to zero.
            var index = series.Points.AddXY(i * interval, trace.HasSample(i) ? trace.Samples[i] : 0);
            if (!trace.HasSample(i))
            {
                series.Points[index].IsEmpty = true;
            }
        }

        // For example, 1024 samples at 0.5 µs give right = 1023 × 0.5 = 511.5. A single sample
        // gives 0, which the X axis treats as no data and autoscales.
        var right = (trace.Samples.Count - 1) * interval;
        if (trace.TriggerLevel is { } triggerLevel)
        {
            // The trigger level is a horizontal line drawn across the full signal width, from X =
            // 0 to X = right.
            triggerSeries.Points.AddXY(0d, triggerLevel);
            triggerSeries.Points.AddXY(right, triggerLevel);
        }

        return right;
    }

    /// <summary>
    /// Ось от нуля до последнего отсчёта; без данных - автомасштаб.
    /// </summary>
    private static void SetAxisXRange(Axis axisX, double right)
    {
        if (right <= 0)
        {
            // NaN minimum and maximum together with an interval of 0 hand the axis back to the
            // chart's automatic scaling.
            axisX.Minimum = double.NaN;
            axisX.Maximum = double.NaN;
            axisX.Interval = 0;
            return;
        }

        // For example, right = 511.5 gives NiceInterval(511.5) = 100, so gridlines fall at 0, 100
        // and so on, and the axis ends exactly at 511.5.
        axisX.Interval = NiceInterval(right);
        axisX.Minimum = 0;
        axisX.Maximum = right;
    }

    /// <summary>
    /// Симметрично нулю по наибольшей амплитуде кадра; без данных - автомасштаб.
    /// </summary>
    private static void SetAxisYRange(Axis axisY, double maxAbsAmplitude)
    {
        if (maxAbsAmplitude <= 0)
        {
            axisY.Minimum = double.NaN;
            axisY.Maximum = double.NaN;
            axisY.Interval = 0;
            return;
        }

        // For example, a peak of 37: NiceInterval(74) gives raw 12.33 and magnitude 10. The value
        // 12.33 exceeds 10 but fits 20, so the interval is 20. The bound becomes ceil(37 / 20) ×
        // 20 = 40, and the axis runs from −40 to 40 in steps of 20.
        var interval = NiceInterval(2 * maxAbsAmplitude);
        var bound = Math.Ceiling(maxAbsAmplitude / interval) * interval;
        axisY.Interval = interval;
        axisY.Minimum = -bound;
        axisY.Maximum = bound;
    }

    private static double MaxAbsSample(UrmEchogramTrace? trace)
    {
        if (trace is null)
        {
            return 0d;
        }

        // The search starts from the trigger level's magnitude, so the dashed trigger line always
        // fits in the Y range even when it is above every sample.
        double max = Math.Abs(trace.TriggerLevel ?? 0);
        for (var i = 0; i < trace.Samples.Count; i++)
        {
            // Missing samples are skipped. Their placeholder 0 never counts toward the peak.
            if (trace.HasSample(i))
            {
                max = Math.Max(max, Math.Abs((double)trace.Samples[i]));
            }
        }

        return max;
    }

    /// <summary>
    /// Деления вида 1 / 2 / 2.5 / 5, умноженные на степень десяти.
    /// Около шести делений на диапазон.
    /// </summary>
    private static double NiceInterval(double range)
    {
        // For example, range 12 gives raw 2 and magnitude 10^0 = 1. Step 1 is too small and step 2
        // fits, so the result is 2.
        var raw = range / 6;
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        foreach (var step in new[] { 1d, 2d, 2.5d, 5d })
        {
            if (raw <= step * magnitude)
            {
                return step * magnitude;
            }
        }

        // Because raw is below 10 × magnitude by the choice of magnitude, this line is reached
        // only when raw lies between 5 and 10 times the magnitude.
        return 10 * magnitude;
    }

    private void ApplyTraceVisibility()
    {
        // Each trigger line follows the visibility of its own signal.
        _chart.Series[ForwardSeries].Enabled = _showForward;
        _chart.Series[ForwardTriggerSeries].Enabled = _showForward;
        _chart.Series[ReverseSeries].Enabled = _showReverse;
        _chart.Series[ReverseTriggerSeries].Enabled = _showReverse;
    }

    private static Panel CreateChartHost(Chart chart, Label errorLabel)
    {
        // Метка ошибки чтения лежит поверх графика
        var host = new Panel
        {
            Dock = DockStyle.Fill
        };
        host.Controls.Add(chart);
        host.Controls.Add(errorLabel);
        return host;
    }

    /// <summary>
    /// Hidden at start. Its docking, height and text are set by ShowWaveGap or ShowReadError each
    /// time it is shown.
    /// </summary>
    private Label CreateErrorLabel() => new()
    {
        Dock = DockStyle.Fill,
        AutoSize = false,
        Visible = false,
        TextAlign = ContentAlignment.MiddleCenter,
        ForeColor = Color.FromArgb(176, 34, 34),
        BackColor = Color.White,
        Font = AppTheme.GroupBoxContent,
        Padding = DpiPadding(12),
        AutoEllipsis = false
    };

    private static string FormatReadError(string? reason)
    {
        // Surrounding spaces and trailing dots are removed, because the result below adds its own
        // final dot.
        var text = string.IsNullOrWhiteSpace(reason) ? "чтение не выполнено" : reason.Trim().TrimEnd('.');
        const string prefix = "Эхограмма, канал ";
        var separator = text.IndexOf(':');
        // A leading "Эхограмма, канал " is dropped together with the colon, but only when the
        // colon comes one to three characters after that prefix. For example, a reason made of
        // that prefix, "2", a colon and " timeout." becomes "Кадр недействителен. timeout.".
        if (text.StartsWith(prefix, StringComparison.Ordinal) && separator > prefix.Length && separator < prefix.Length + 4)
        {
            text = text[(separator + 1)..].Trim();
        }

        return $"Кадр недействителен. {text}.";
    }

    private Chart CreateChart()
    {
        var chart = new Chart
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            MinimumSize = DpiSize(100, 80)
        };

        var area = new ChartArea("echogramArea")
        {
            BackColor = Color.White,
            BorderColor = Color.Gray,
            BorderWidth = 1,
            BorderDashStyle = ChartDashStyle.Solid
        };
        area.AxisX.Title = "Отсчёты";
        area.AxisX.TitleFont = AppTheme.ChartAxisTitle;
        area.AxisX.LabelStyle.Font = AppTheme.ChartAxisLabel;
        area.AxisX.MajorGrid.LineColor = Color.LightGray;
        area.AxisX.MajorGrid.LineDashStyle = ChartDashStyle.Dash;
        area.AxisX.ScaleView.Zoomable = true;
        area.CursorX.IsUserEnabled = true;
        area.CursorX.IsUserSelectionEnabled = true;
        area.AxisY.LabelStyle.Font = AppTheme.ChartAxisLabel;
        area.AxisY.MajorGrid.LineColor = Color.LightGray;
        area.AxisY.MajorGrid.LineDashStyle = ChartDashStyle.Dash;
        area.AxisY.IsStartedFromZero = false;
        area.AxisY.ScaleView.Zoomable = true;
        area.CursorY.IsUserEnabled = true;
        area.CursorY.IsUserSelectionEnabled = true;
        chart.ChartAreas.Add(area);

        // Подписи осей, близкие к нулю, выводятся как 0
        chart.FormatNumber += (_, e) =>
        {
            if (e.ElementType == ChartElementType.AxisLabels && Math.Abs(e.Value) < ZeroLabelEpsilon)
            {
                e.LocalizedValue = "0";
            }
        };

        // Order matters for drawing: the signals are added first, so the trigger lines are drawn
        // over them.
        chart.Series.Add(CreateTraceSeries(ForwardSeries, ForwardColor));
        chart.Series.Add(CreateTraceSeries(ReverseSeries, ReverseColor));
        chart.Series.Add(CreateTriggerSeries(ForwardTriggerSeries, ForwardColor));
        chart.Series.Add(CreateTriggerSeries(ReverseTriggerSeries, ReverseColor));

        return chart;
    }

    private static Series CreateTraceSeries(string name, Color color)
    {
        var series = new Series(name)
        {
            ChartType = SeriesChartType.Line,
            BorderWidth = 1,
            Color = color,
            XValueType = ChartValueType.Double
        };
        // Empty points, which FillTrace uses for missing samples, are drawn invisibly and leave a
        // gap in the line.
        series.EmptyPointStyle.Color = Color.Transparent;
        series.EmptyPointStyle.BorderWidth = 0;
        series.EmptyPointStyle.BorderColor = Color.Transparent;
        return series;
    }

    private static Series CreateTriggerSeries(string name, Color color)
    {
        var series = new Series(name)
        {
            ChartType = SeriesChartType.Line,
            BorderWidth = 1,
            BorderDashStyle = ChartDashStyle.Dash,
            Color = color,
            XValueType = ChartValueType.Double
        };
        return series;
    }

    private TableLayoutPanel CreateMetricsGrid(
        out Label triggerValue,
        out Label gainValue,
        out Label snrForwardValue,
        out Label snrReverseValue,
        out Label tofForwardValue,
        out Label tofReverseValue,
        out Label deltaTValue,
        out Label marginValue)
    {
        // Columns alternate between an auto-sized caption and a value column taking a quarter of
        // the free width.
        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = MetricColumns * 2,
            RowCount = 2,
            // Небольшой зазор сверху
            Margin = DpiPadding(0, 2, 0, 0)
        };
        for (var i = 0; i < MetricColumns; i++)
        {
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / MetricColumns));
        }

        // Строки делят высоту поровну
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));

        triggerValue = AddMetric(grid, 0, 0, "Триг.:");
        gainValue = AddMetric(grid, 1, 0, "Усил.:");
        snrForwardValue = AddMetric(grid, 2, 0, "С/Ш ▲:");
        snrReverseValue = AddMetric(grid, 3, 0, "С/Ш ▼:");
        tofForwardValue = AddMetric(grid, 0, 1, "t ▲:");
        tofReverseValue = AddMetric(grid, 1, 1, "t ▼:");
        deltaTValue = AddMetric(grid, 2, 1, "Δt:");
        marginValue = AddMetric(grid, 3, 1, "Запас:");

        return grid;
    }

    /// <summary>
    /// The slot is the caption/value pair index. The caption goes in column slot × 2 and the value
    /// in the column after it.
    /// </summary>
    private static Label AddMetric(TableLayoutPanel grid, int slot, int row, string caption)
    {
        grid.Controls.Add(new Label
        {
            Text = caption,
            Font = AppTheme.Small,
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0)
        }, slot * 2, row);

        var value = new Label
        {
            Text = Placeholder,
            Font = AppTheme.ButtonBold,
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(4, 0, 0, 0)
        };
        grid.Controls.Add(value, slot * 2 + 1, row);

        return value;
    }

    private static string Format(float? value, string format, string unit)
    {
        // Null, NaN and infinity all show the placeholder rather than a number.
        if (value is not { } number || float.IsNaN(number) || float.IsInfinity(number))
        {
            return Placeholder;
        }

        return number.ToString(format, CultureInfo.CurrentCulture) + " " + unit;
    }

    private static string FormatRange(float? low, float? high)
    {
        if (low is null && high is null)
        {
            return Placeholder;
        }

        // When both ends are known, the output is "low - high дБ", for example "3.0 - 12.5 дБ"
        // with one decimal, in the current culture.
        if (low is { } lowValue && high is { } highValue)
        {
            return lowValue.ToString("F1", CultureInfo.CurrentCulture)
                + " - " + highValue.ToString("F1", CultureInfo.CurrentCulture) + " дБ";
        }

        // When only one end is known, that end is shown on its own through Format, which also
        // turns NaN into the placeholder.
        return Format(low ?? high, "F1", "дБ");
    }

    private int Dpi(int value) => DpiHelper.ScaleDpi(this, value);

    private Size DpiSize(int width, int height) => DpiHelper.ScaleSize(this, width, height);

    private Padding DpiPadding(int all) => DpiHelper.ScalePadding(this, all);

    private Padding DpiPadding(int left, int top, int right, int bottom) =>
        DpiHelper.ScalePadding(this, left, top, right, bottom);
}
