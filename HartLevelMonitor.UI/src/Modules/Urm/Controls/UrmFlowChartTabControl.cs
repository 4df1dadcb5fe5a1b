/*
 * Plots one selected flowmeter value as a live line chart against the seconds elapsed since the
 * first point of the session. Each time the connection state changes, the tab subscribes once to
 * the reader's VariablesUpdated event and plots the reader's last snapshot straight away; when
 * interaction is unavailable, it empties the chart and the current-value label instead. Snapshots
 * from the event are marshalled to the UI thread and, like the connection handler's snapshot, go
 * through AppendPoint. AppendPoint takes the value and unit from the combo box selection, trims
 * the series to a fixed window and rescales Y unless the user has zoomed it. Changing the
 * parameter or pressing Clear empties the series and restarts the time origin.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using HartLevelMonitor.UI.Controls;
using HartLevelMonitor.UI.Helpers;
using HartLevelMonitor.UI.Modules.Urm.Services;

namespace HartLevelMonitor.UI.Modules.Urm.Controls;

/// <summary>
/// Вкладка графика технологического параметра расходомера.
/// Сверху — панель выбора параметра и кнопок, ниже — Chart с осью времени в секундах.
/// Подписка VariablesUpdated стартует, когда доступно взаимодействие с прибором.
/// </summary>
public sealed class UrmFlowChartTabControl : BaseTabControl
{
    /// <summary>
    /// Length of the sliding window: when the 601st point is added, the oldest point is removed, so
    /// the series never holds more than 600 points.
    /// </summary>
    private const int MaxPoints = 600;
    /// <summary>
    /// The same name is used to create the series and to look it up in AppendPoint and ClearSeries,
    /// so all these places must agree.
    /// </summary>
    private const string SeriesName = "Flow";

    private enum ChartParameter { Pv, Sv, Tv, Qv, LoopCurrent }

    /// <summary>
    /// Combo box entry pairing a parameter with its caption; ToString supplies the text the combo
    /// box displays.
    /// </summary>
    private sealed class ChartParamItem
    {
        public ChartParamItem(ChartParameter parameter, string title)
        {
            Parameter = parameter;
            Title = title;
        }

        public ChartParameter Parameter { get; }
        public string Title { get; }

        public override string ToString() => Title;
    }

    private readonly UrmVariableReader _reader;
    /// <summary>
    /// Prevents attaching the handler twice, because OnConnectionUpdated can run many times; it
    /// also tells Dispose whether there is a handler to detach.
    /// </summary>
    private bool _subscribed;
    /// <summary>
    /// While set, incoming snapshots are dropped rather than queued; the time origin is kept, so
    /// after resuming the line jumps forward in x across the gap.
    /// </summary>
    private bool _paused;
    /// <summary>
    /// Origin of the time axis; null means the next plotted snapshot becomes x = 0.
    /// </summary>
    private DateTime? _startUtc;

    /// <summary>
    /// Assigned in BuildUi, which the constructor calls before anything else can use these fields.
    /// </summary>
    private Chart _chart = null!;
    private ComboBox _cmbParameter = null!;
    private Label _lblCurrentValue = null!;
    private Button _btnClear = null!;
    private Button _btnPause = null!;
    private Button _btnExportLater = null!;

    public UrmFlowChartTabControl(UrmVariableReader reader)
    {
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        BuildUi();
    }

    protected override void OnConnectionUpdated()
    {
        base.OnConnectionUpdated();
        if (IsInteractionAvailable())
        {
            EnsureSubscribed();
            // Немедленно показываем последнее значение и сразу рисуем точку.
            if (_reader.LastSnapshot != null)
            {
                // The snapshot goes through the same AppendPoint path as live updates, so it also
                // fixes the time origin if none is set yet.
                AppendPoint(_reader.LastSnapshot);
            }
        }
        else
        {
            // Emptying the chart and origin while offline means the next session starts again from
            // zero seconds.
            ClearSeries();
            _lblCurrentValue.Text = "------ ---";
            _startUtc = null;
        }

        RefreshToolbarState();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && _subscribed)
        {
            // Detaching keeps the reader from holding on to this control and calling it after
            // disposal.
            _reader.VariablesUpdated -= OnVariablesUpdated;
            _subscribed = false;
        }

        base.Dispose(disposing);
    }

    private void EnsureSubscribed()
    {
        if (_subscribed)
        {
            return;
        }

        _reader.VariablesUpdated += OnVariablesUpdated;
        _subscribed = true;
    }

    private void OnVariablesUpdated(object? sender, UrmVariableSnapshot snap)
    {
        // Checked before BeginInvoke, since queuing work onto a disposed control is not possible.
        if (IsDisposed || _paused)
        {
            return;
        }

        // The event may be raised off the UI thread; BeginInvoke queues the update without
        // blocking the reader.
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => AppendPoint(snap)));
            return;
        }

        AppendPoint(snap);
    }

    /// <summary>
    /// Example: the first snapshot sets _startUtc and plots at x = 0; a snapshot stamped 2.5 s
    /// later plots at x = 2.5.
    /// </summary>
    private void AppendPoint(UrmVariableSnapshot snap)
    {
        if (_chart.Series.Count == 0)
        {
            return;
        }

        // Ось времени — секунды от первой точки сессии.
        var xSec = ((snap.UtcTimestamp - (_startUtc ??= snap.UtcTimestamp)).TotalSeconds);
        var y = SelectValue(snap);
        var unit = SelectUnit();

        var series = _chart.Series[SeriesName];
        series.Points.AddXY(xSec, y);
        // A loop rather than a single removal, so the series is trimmed to the limit even if it
        // somehow holds several extra points.
        while (series.Points.Count > MaxPoints)
        {
            series.Points.RemoveAt(0);
        }

        _lblCurrentValue.Text = Format(y, unit);
        var area = _chart.ChartAreas[0];

        // A Y view zoomed by the user is left as it is; otherwise the axis is refitted to include
        // the new point.
        if (!area.AxisY.ScaleView.IsZoomed)
        {
            area.RecalculateAxesScale();
        }
    }

    /// <summary>
    /// Pv, and any value without its own case, read the primary variable.
    /// </summary>
    private float SelectValue(UrmVariableSnapshot snap) => SelectedParameter() switch
    {
        ChartParameter.Sv => snap.SecondaryVariable,
        ChartParameter.Tv => snap.TertiaryVariable,
        ChartParameter.Qv => snap.QuaternaryVariable,
        ChartParameter.LoopCurrent => snap.LoopCurrentMa,
        _ => snap.PrimaryVariable
    };

    // Единицы прибора: расход в м³/ч, скорости в м/с, ток в мА.
    private string SelectUnit() => SelectedParameter() switch
    {
        ChartParameter.LoopCurrent => "мА",
        ChartParameter.Sv or ChartParameter.Tv => "м/с",
        ChartParameter.Qv => "м³",
        _ => "м³/ч"
    };

    /// <summary>
    /// With nothing selected this falls back to Pv, so SelectValue, SelectUnit and the axis title
    /// stay consistent.
    /// </summary>
    private ChartParameter SelectedParameter() => _cmbParameter.SelectedItem is ChartParamItem item
        ? item.Parameter
        : ChartParameter.Pv;

    /// <summary>
    /// Zoom is reset on both axes too, so new data is not hidden behind a view left over from the
    /// old range.
    /// </summary>
    private void ClearSeries()
    {
        if (_chart.Series.Count > 0)
        {
            _chart.Series[SeriesName].Points.Clear();
        }

        _startUtc = null;

        _chart.ChartAreas[0].AxisX.ScaleView.ZoomReset(0);
        _chart.ChartAreas[0].AxisY.ScaleView.ZoomReset(0);
    }

    /// <summary>
    /// Clear and Pause follow connectivity; the parameter list stays usable offline and export
    /// stays disabled.
    /// </summary>
    private void RefreshToolbarState()
    {
        var online = IsInteractionAvailable();
        _btnClear.Enabled = online;
        _btnPause.Enabled = online;
        _cmbParameter.Enabled = true;
        _btnExportLater.Enabled = false;
    }

    private void BuildUi()
    {
        SuspendLayout();
        BackColor = SystemColors.Control;

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Padding = DpiPadding(4)
        };
        // Fixed DPI-scaled height for the toolbar row; the chart gets all remaining space.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi(56)));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.Controls.Add(BuildToolbar(), 0, 0);

        _chart = CreateChart();
        layout.Controls.Add(_chart, 0, 1);
        Controls.Add(layout);
        ResumeLayout(false);

        // Sets the initial button state before any connection notification arrives.
        RefreshToolbarState();
    }

    private Control BuildToolbar()
    {
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Padding = DpiPadding(4)
        };

        bar.Controls.Add(new Label
        {
            Text = "Параметр:",
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, Dpi(8), Dpi(4), 0)
        });

        _cmbParameter = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = Dpi(200),
            Font = AppTheme.Button
        };
        _cmbParameter.Items.AddRange(new object[]
        {
            new ChartParamItem(ChartParameter.Pv, "PV (расход)"),
            new ChartParamItem(ChartParameter.Sv, "SV (скорость потока)"),
            new ChartParamItem(ChartParameter.Tv, "TV (скорость звука)"),
            new ChartParamItem(ChartParameter.Qv, "QV (общий счётчик)"),
            new ChartParamItem(ChartParameter.LoopCurrent, "Ток петли")
        });
        // Set before the SelectedIndexChanged handler is attached, because BuildToolbar runs
        // before CreateChart and the handler would otherwise touch a chart that does not exist
        // yet.
        _cmbParameter.SelectedIndex = 0;
        _cmbParameter.SelectedIndexChanged += (_, _) =>
        {
            // Values with different units cannot share one Y axis, so the series is restarted; the
            // label is refreshed from the last snapshot instead of waiting for the next update.
            ClearSeries();
            UpdateAxisTitle();
            if (_reader.LastSnapshot != null)
            {
                _lblCurrentValue.Text = Format(SelectValue(_reader.LastSnapshot), SelectUnit());
            }
        };
        bar.Controls.Add(_cmbParameter);

        bar.Controls.Add(new Label
        {
            Text = "Текущее:",
            AutoSize = true,
            Margin = new Padding(Dpi(16), Dpi(8), Dpi(4), 0)
        });

        _lblCurrentValue = new Label
        {
            Text = "------ ---",
            AutoSize = true,
            Font = AppTheme.HeaderMedium,
            Margin = new Padding(0, Dpi(6), Dpi(12), 0)
        };
        bar.Controls.Add(_lblCurrentValue);

        _btnPause = new Button
        {
            Text = "Пауза",
            AutoSize = true,
            Font = AppTheme.Button
        };
        _btnPause.Click += (_, _) =>
        {
            // Only gates OnVariablesUpdated; a snapshot plotted from OnConnectionUpdated is still
            // added while paused.
            _paused = !_paused;
            _btnPause.Text = _paused ? "Продолжить" : "Пауза";
        };
        bar.Controls.Add(_btnPause);

        _btnClear = new Button
        {
            Text = "Очистить",
            AutoSize = true,
            Font = AppTheme.Button
        };
        _btnClear.Click += (_, _) =>
        {
            ClearSeries();
            _lblCurrentValue.Text = "------ ---";
        };
        bar.Controls.Add(_btnClear);

        _btnExportLater = new Button
        {
            Text = "Экспорт (позже)",
            AutoSize = true,
            Font = AppTheme.Button,
            Enabled = false
        };
        bar.Controls.Add(_btnExportLater);

        return bar;
    }

    private Chart CreateChart()
    {
        var chart = new Chart
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            MinimumSize = DpiSize(100, 100)
        };

        var chartArea = new ChartArea("flowArea")
        {
            BackColor = Color.White,
            BorderColor = Color.Gray,
            BorderWidth = 1,
            BorderDashStyle = ChartDashStyle.Solid
        };
        chartArea.AxisX.Title = "Время, с";
        chartArea.AxisX.TitleFont = AppTheme.ChartAxisTitle;
        chartArea.AxisX.LabelStyle.Font = AppTheme.ChartAxisLabel;
        chartArea.AxisX.LabelStyle.Format = "0";
        chartArea.AxisX.MajorGrid.LineColor = Color.LightGray;
        chartArea.AxisX.MajorGrid.LineDashStyle = ChartDashStyle.Dash;
        chartArea.AxisX.ScaleView.Zoomable = true;
        chartArea.CursorX.IsUserEnabled = true;
        chartArea.CursorX.IsUserSelectionEnabled = true;
        chartArea.AxisX.ScrollBar.Enabled = true;

        chartArea.AxisY.TitleFont = AppTheme.ChartAxisTitle;
        chartArea.AxisY.LabelStyle.Font = AppTheme.ChartAxisLabel;
        chartArea.AxisY.LabelStyle.Format = "G";
        chartArea.AxisY.MajorGrid.LineColor = Color.LightGray;
        chartArea.AxisY.MajorGrid.LineDashStyle = ChartDashStyle.Dash;
        chartArea.AxisY.ScaleView.Zoomable = true;
        // Lets the Y range fit the data instead of always including zero, so small changes in the
        // value stay visible.
        chartArea.AxisY.IsStartedFromZero = false;
        chartArea.CursorY.IsUserEnabled = true;
        chartArea.CursorY.IsUserSelectionEnabled = true;

        chart.ChartAreas.Add(chartArea);

        var series = new Series(SeriesName)
        {
            ChartType = SeriesChartType.Line,
            BorderWidth = 2,
            Color = Color.DodgerBlue,
            LegendText = "Значение",
            XValueType = ChartValueType.Double
        };
        chart.Series.Add(series);

        chart.Legends.Add(new Legend
        {
            Docking = Docking.Bottom,
            Font = AppTheme.ChartLegend,
            BackColor = Color.Transparent
        });

        // The new chart is passed explicitly because _chart is assigned only after CreateChart
        // returns.
        UpdateAxisTitle(chart);

        return chart;
    }

    // Подпись оси Y привязана к выбранному параметру и подставляется при его смене.
    private void UpdateAxisTitle(Chart? chart = null)
    {
        chart ??= _chart;
        if (chart.ChartAreas.Count == 0)
        {
            return;
        }

        var unit = SelectUnit();
        // For example, with SV selected the title becomes "Значение, м/с".
        chart.ChartAreas[0].AxisY.Title = string.IsNullOrEmpty(unit) ? "Значение" : "Значение, " + unit;
    }

    /// <summary>
    /// NaN or infinity gives the same dash placeholder used when offline; otherwise the value has
    /// three decimals with a point separator regardless of the system culture, e.g. 12.5 with
    /// "м³/ч" gives "12.500 м³/ч".
    /// </summary>
    private static string Format(float value, string unit)
    {
        if (float.IsNaN(value) || float.IsInfinity(value))
        {
            return "------ ---";
        }

        return string.IsNullOrEmpty(unit)
            ? value.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)
            : value.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) + " " + unit;
    }
}
