/*
 * Shows a chart whose vertical axis and caption follow the measurement mode chosen on the settings
 * tab. The constructor builds the label and chart, subscribes to the settings'
 * DisplaySelectionChanged event, and calls ApplyScale once so the initial axis matches the current
 * selection. ApplyScale reads the mode string and derives the unit, title and axis range through
 * UnitFor, TitleFor and RangeMaximum; the last of these parses the entered buoy length. The series
 * is created empty, and no points are added here.
 */
namespace HartLevelMonitor.UI.Modules.UltraBuoy.Controls;

using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using HartLevelMonitor.UI.Helpers;

/// <summary>
/// Вкладка «График уровня» Ultrabuoy. Показывает текущее значение выбранной величины и
/// график с возможностью масштабирования выделением.
/// </summary>
public sealed class UltraBuoyLevelChartTabControl : UserControl
{
    private readonly UltraBuoySettingsTabControl _settings;
    private Chart _chart = null!;
    private Label _currentValue = null!;

    public UltraBuoyLevelChartTabControl(UltraBuoySettingsTabControl settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        Dock = DockStyle.Fill;

        // BuildUi must run before ApplyScale, which dereferences the chart and label fields
        // declared with null!.
        BuildUi();

        _settings.DisplaySelectionChanged += (_, _) => ApplyScale();
        ApplyScale();
    }

    private void BuildUi()
    {
        var box = new GroupBox
        {
            Text = "График уровня",
            Font = AppTheme.GroupBoxTitle,
            Dock = DockStyle.Fill,
            Padding = new Padding(8, 4, 8, 8),
        };

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        _currentValue = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = AppTheme.HeaderMedium,
            Text = "Текущий уровень: ------",
        };

        _chart = CreateChart();

        layout.Controls.Add(_currentValue, 0, 0);
        layout.Controls.Add(_chart, 0, 1);
        box.Controls.Add(layout);
        Controls.Add(box);
    }

    private static Chart CreateChart()
    {
        var chart = new Chart
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
        };

        var area = new ChartArea("levelArea")
        {
            BackColor = Color.White,
            BorderColor = Color.Gray,
            BorderWidth = 1,
            BorderDashStyle = ChartDashStyle.Solid,
        };
        area.AxisX.Title = "Время, ч";
        area.AxisX.TitleFont = AppTheme.ChartAxisTitle;
        area.AxisX.LabelStyle.Font = AppTheme.ChartAxisLabel;
        area.AxisX.LabelStyle.Format = "0.##";
        area.AxisX.MajorGrid.LineColor = Color.LightGray;
        area.AxisX.MajorGrid.LineDashStyle = ChartDashStyle.Dash;
        area.AxisX.ArrowStyle = AxisArrowStyle.Triangle;
        // The time axis starts at 0–1 h; with a zoomable scale view and cursor selection enabled,
        // dragging over a range zooms into it and the scrollbar pans.
        area.AxisX.Minimum = 0;
        area.AxisX.Maximum = 1;
        area.AxisX.ScaleView.Zoomable = true;
        area.AxisX.ScrollBar.Enabled = true;
        area.CursorX.IsUserEnabled = true;
        area.CursorX.IsUserSelectionEnabled = true;

        area.AxisY.TitleFont = AppTheme.ChartAxisTitle;
        area.AxisY.LabelStyle.Font = AppTheme.ChartAxisLabel;
        area.AxisY.MajorGrid.LineColor = Color.LightGray;
        area.AxisY.MajorGrid.LineDashStyle = ChartDashStyle.Dash;
        area.AxisY.ArrowStyle = AxisArrowStyle.Triangle;
        area.AxisY.IsStartedFromZero = true;
        area.AxisY.ScaleView.Zoomable = true;
        area.CursorY.IsUserEnabled = true;
        area.CursorY.IsUserSelectionEnabled = true;

        chart.ChartAreas.Add(area);

        var series = new Series("Level")
        {
            ChartType = SeriesChartType.Line,
            BorderWidth = 2,
            Color = Color.Black,
            XValueType = ChartValueType.Double,
        };
        chart.Series.Add(series);

        return chart;
    }

    private void ApplyScale()
    {
        if (_chart.ChartAreas.Count == 0)
        {
            return;
        }

        ChartArea area = _chart.ChartAreas[0];
        // Passing 0 resets every stored zoom step on both axes, so the view returns to the full
        // range set below.
        area.AxisX.ScaleView.ZoomReset(0);
        area.AxisY.ScaleView.ZoomReset(0);

        string mode = _settings.MeasurementMode;
        string unit = UnitFor(mode);
        string title = TitleFor(mode);

        // An empty unit leaves the bare title; for example, mode "%" gives unit "%" and, through
        // TitleFor's default, the axis title "Текущий уровень, %".
        area.AxisY.Title = string.IsNullOrEmpty(unit) ? title : $"{title}, {unit}";
        _currentValue.Text = string.IsNullOrEmpty(unit) ? $"{title}: ------" : $"{title}: ------ {unit}";

        double maximum = RangeMaximum(mode);
        area.AxisY.Minimum = 0;
        area.AxisY.Maximum = maximum;
        // The axis is split into four equal intervals, with integer labels for ranges of 10 or
        // more: "%" gives 0..100 in steps of 25, while a buoy length of 1.5 gives steps of 0.375
        // labelled with one decimal.
        area.AxisY.Interval = maximum / 4.0;
        area.AxisY.LabelStyle.Format = maximum >= 10.0 ? "0" : "0.0";
    }

    private string UnitFor(string mode)
    {
        // Mass and density use their own unit texts, "%" is literal, and any other mode, including
        // "Раздел фаз", takes the level unit.
        return mode switch
        {
            "Масса" => _settings.MassUnitText,
            "Плотность" => _settings.DensityUnitText,
            "%" => "%",
            _ => _settings.LevelUnitText,
        };
    }

    private static string TitleFor(string mode)
    {
        // Any unlisted mode, "%" and "Уровень" among them, gets the current-level title.
        return mode switch
        {
            "Масса" => "Текущая масса",
            "Плотность" => "Плотность",
            "Раздел фаз" => "Раздел фаз",
            _ => "Текущий уровень",
        };
    }

    /// <summary>
    /// Расчётный диапазон вертикальной оси: уровень и раздел фаз ограничиваются введённой
    /// длиной поплавка, процентная запись — 100, остальные величины — 2.
    /// </summary>
    private double RangeMaximum(string mode)
    {
        if (mode == "%")
        {
            return 100.0;
        }

        // Level and phase-interface modes use the buoy length only when it parses to a positive
        // number; otherwise they fall back to 2.0, as mass and density do.
        if ((mode == "Уровень" || mode == "Раздел фаз")
            && TryParsePositive(_settings.BuoyLengthText, out double buoyLength))
        {
            return buoyLength;
        }

        return 2.0;
    }

    private static bool TryParsePositive(string text, out double value)
    {
        // A comma is accepted as the decimal separator by swapping it for a dot before invariant
        // parsing, so "1,5" becomes 1.5; empty text and the "---" placeholder count as not
        // entered.
        string trimmed = text.Trim().Replace(',', '.');
        if (trimmed.Length == 0 || trimmed == "---")
        {
            value = 0;
            return false;
        }

        // Zero and negative values are rejected, so the axis maximum and interval stay positive.
        return double.TryParse(trimmed, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out value) && value > 0;
    }
}
