/*
 * Reads an echo curve from the device in chunks and draws it with its peaks against four threshold
 * lines, which can be read, written or reset through the parameter service. Command 129 supplies
 * the point count, metres per point and peak indices. Command 141 is then called repeatedly, 32
 * points at a time, and each reply must repeat the request's three bytes before its amplitudes are
 * copied. Draw rebuilds every series from _curve, _peaks, _metersPerPoint, the unit and the
 * threshold boxes, so a change to any of them only needs a Draw call.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Windows.Forms.DataVisualization.Charting;
using HartLevelMonitor.Core;
using HartLevelMonitor.Drivers;
using HartLevelMonitor.UI.Controls;
using HartLevelMonitor.UI.Helpers;
using HartLevelMonitor.UI.Modules.UltraFlex1300.Services;

namespace HartLevelMonitor.UI.Modules.UltraFlex1300.Controls;

/// <summary>
/// «Эхограмма»: кривая отражённого сигнала вдоль волновода с пиками P1–P3 и порогами T1–T4.
/// Обмен эхограммы (он же в stubs/DeviceStandIn):
/// команда 129 без данных → u16 число точек, f32 шаг в метрах, u16 индексы P1, P2, P3 (всё big-endian);
/// команда 141 с «u16 первая точка, u8 число точек (до 32)» → то же эхо и по байту амплитуды на точку.
/// Пороги — параметры DCF «T1 - Порог ОИ» … «T4 - Порог ОВ».
/// </summary>
public class GraphTabControl : BaseTabControl
{
    /// <summary>
    /// The largest number of points per command 141 request: a count of 70 needs requests for
    /// points 0–31, 32–63 and 64–69.
    /// </summary>
    private const int PointsPerRequest = 32;

    /// <summary>
    /// The position in this array links each name to its color, its box and the chart series "T1"
    /// to "T4". Reading and writing follow this order.
    /// </summary>
    private static readonly string[] ThresholdNames = { "T1 - Порог ОИ", "T2 - Порог ПС", "T3 - Порог ПРФ", "T4 - Порог ОВ" };
    private static readonly Color[] ThresholdColors = { Color.DarkOrange, Color.Green, Color.Purple, Color.Brown };

    private readonly UltraFlexParameterService _parameters;
    private readonly NumericUpDown[] _thresholdBoxes = new NumericUpDown[ThresholdNames.Length];
    private Chart _chart = null!;
    private Button _read = null!;
    private Button _save = null!;
    private Button _writeThresholds = null!;
    private LengthUnitConverter.LengthUnit _lengthUnit = LengthUnitConverter.LengthUnit.Meters;
    /// <summary>
    /// Starts at 1, so distances are plain point indices until a header has been read.
    /// </summary>
    private double _metersPerPoint = 1;
    /// <summary>
    /// Empty until the first complete read, so the echo series starts with no points.
    /// </summary>
    private byte[] _curve = Array.Empty<byte>();
    /// <summary>
    /// Peak indices come from the header, and Draw leaves out any index beyond the curve.
    /// </summary>
    private int[] _peaks = Array.Empty<int>();

    public GraphTabControl(HartSerialDriver hartDriver, byte[] deviceAddress)
    {
        // The address is passed as a delegate, so each call uses the address set by the latest
        // Initialize or UpdateConnection.
        _parameters = new UltraFlexParameterService(hartDriver, () => DeviceAddress);
        Initialize(hartDriver, deviceAddress);
    }

    /// <summary>Эхограмма прочитана и нарисована.</summary>
    public event EventHandler? ChartDataLoaded;

    /// <summary>Единица оси расстояния (строка из <see cref="LengthUnitConverter.GetUnitString"/>).</summary>
    public void SetLengthUnits(string unit)
    {
        // Every unit is checked: an unknown string leaves the unit unchanged, and if two units
        // share a string the last one wins. The chart is then redrawn.
        foreach (LengthUnitConverter.LengthUnit candidate in Enum.GetValues(typeof(LengthUnitConverter.LengthUnit)))
        {
            if (LengthUnitConverter.GetUnitString(candidate) == unit)
                _lengthUnit = candidate;
        }
        Draw();
    }

    protected override void CreateUI()
    {
        Dock = DockStyle.Fill;
        Padding = DpiPadding(6);

        var panel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Font = AppTheme.GroupBoxContent };
        _read = CreateButton("Читать", async () => await ReadEchogramAsync());
        _save = CreateButton("Сохранить", SaveImage);
        panel.Controls.Add(_read);
        panel.Controls.Add(_save);
        for (int i = 0; i < ThresholdNames.Length; i++)
        {
            panel.Controls.Add(new Label { Text = $"T{i + 1}:", AutoSize = true, Margin = DpiPadding(12, 8, 3, 3) });
            // The boxes cover 0–255, the same range as the byte amplitudes on the Y axis.
            _thresholdBoxes[i] = new NumericUpDown { Maximum = 255, DecimalPlaces = 0, Width = Dpi(60) };
            // Any value change unlocks the write button and redraws, including changes made by
            // reading or resetting the thresholds.
            _thresholdBoxes[i].ValueChanged += (_, _) => { UnlockWriteButton(_writeThresholds); Draw(); };
            panel.Controls.Add(_thresholdBoxes[i]);
        }
        var readThresholds = CreateButton("Читать пороги", async () => await ReadThresholdsAsync());
        _writeThresholds = CreateButton("Записать", async () => await WriteThresholdsAsync(useDefaults: false));
        var resetThresholds = CreateButton("Сброс", async () => await WriteThresholdsAsync(useDefaults: true));
        panel.Controls.AddRange(new Control[] { readThresholds, _writeThresholds, resetThresholds });
        // «Сброс» needs no read first: it follows the connection like the read buttons.
        ReadButtons.AddRange(new[] { _read, readThresholds, resetThresholds });
        // Enabled only after UnlockWriteButton, which any threshold box change triggers.
        WriteButtons.Add(_writeThresholds);

        _chart = new Chart { Dock = DockStyle.Fill, BackColor = Color.White };
        var area = new ChartArea("echoArea");
        area.AxisX.TitleFont = AppTheme.ChartAxisTitle;
        area.AxisX.LabelStyle.Font = AppTheme.ChartAxisLabel;
        area.AxisX.LabelStyle.Format = "0.##";
        area.AxisX.MajorGrid.LineColor = Color.LightGray;
        area.AxisX.MajorGrid.LineDashStyle = ChartDashStyle.Dash;
        area.AxisY.Title = "Амплитуда, отсч.";
        area.AxisY.TitleFont = AppTheme.ChartAxisTitle;
        area.AxisY.LabelStyle.Font = AppTheme.ChartAxisLabel;
        area.AxisY.MajorGrid.LineColor = Color.LightGray;
        area.AxisY.MajorGrid.LineDashStyle = ChartDashStyle.Dash;
        area.AxisY.Minimum = 0;
        // The Y axis is fixed at 0–255 because each amplitude is a single byte.
        area.AxisY.Maximum = 255;
        _chart.ChartAreas.Add(area);
        _chart.Series.Add(new Series("echo") { ChartType = SeriesChartType.Line, Color = Color.Blue, BorderWidth = 2, LegendText = "Эхограмма" });
        _chart.Series.Add(new Series("peaks") { ChartType = SeriesChartType.Point, Color = Color.Red, MarkerSize = 8, LegendText = "P1–P3" });
        for (int i = 0; i < ThresholdNames.Length; i++)
        {
            _chart.Series.Add(new Series("T" + (i + 1))
            {
                ChartType = SeriesChartType.Line,
                Color = ThresholdColors[i],
                BorderDashStyle = ChartDashStyle.Dash,
                LegendText = ThresholdNames[i],
            });
        }
        _chart.Legends.Add(new Legend { Docking = Docking.Bottom, Font = AppTheme.ChartLegend });

        // The chart is added before the panel, so the panel docked at the top is laid out first
        // and the chart fills the rest.
        Controls.Add(_chart);
        Controls.Add(panel);
        // The first draw has no curve, so only the threshold lines appear, running from 0 to the
        // distance of index 1.
        Draw();
    }

    private Button CreateButton(string text, Action action)
    {
        var button = new Button { Text = text, Font = AppTheme.Button, AutoSize = true, MinimumSize = DpiSize(80, 28) };
        button.Click += (_, _) => action();
        return button;
    }

    private async Task ReadEchogramAsync()
    {
        if (!IsInteractionAvailable())
            return;

        // All buttons stay disabled for the whole read, and the finally block restores them,
        // including after an early return.
        SetButtonsEnabled(false);
        try
        {
            var header = await HartDriver!.SendCommandAsync(HartCommand.ReadGraphParameters, DeviceAddress!);
            // The header needs 12 bytes: 2 for the count, 4 for the float step and 2 for each of
            // the three peaks. A shorter reply or an error aborts the read and keeps the previous
            // curve.
            if (header is not { IsSuccess: true } || header.Data.Length < 12)
            {
                AppendLog("❌ Эхограмма: нет параметров графика (команда 129)");
                return;
            }

            // Big-endian: the bytes 01 2C give 300 points.
            int count = BinaryPrimitives.ReadUInt16BigEndian(header.Data.AsSpan(0, 2));
            _metersPerPoint = BinaryPrimitives.ReadSingleBigEndian(header.Data.AsSpan(2, 4));
            _peaks = Enumerable.Range(0, 3).Select(i => (int)BinaryPrimitives.ReadUInt16BigEndian(header.Data.AsSpan(6 + 2 * i, 2))).ToArray();
            var curve = new byte[count];
            for (int first = 0; first < count; first += PointsPerRequest)
            {
                int chunk = Math.Min(PointsPerRequest, count - first);
                // The request holds the first point's high byte, its low byte and the chunk size:
                // for 300 points the last request is 01 20 0C, which asks for 12 points starting
                // at 288.
                var request = new byte[] { (byte)(first >> 8), (byte)first, (byte)chunk };
                var reply = await HartDriver.SendCommandAsync(HartCommand.ReadGraphCommand8D, DeviceAddress!, request);
                // The reply must hold at least 3 + chunk bytes and start with the same three bytes
                // as the request. Otherwise the partial curve is dropped and the old curve stays,
                // although _metersPerPoint and _peaks already hold the new header values.
                if (reply is not { IsSuccess: true } || reply.Data.Length < 3 + chunk || !reply.Data.Take(3).SequenceEqual(request))
                {
                    AppendLog($"❌ Эхограмма: нет точек {first}–{first + chunk - 1} (команда 141)");
                    return;
                }
                // Amplitudes start after the three repeated request bytes.
                Array.Copy(reply.Data, 3, curve, first, chunk);
            }

            // The new curve replaces the old one only after every chunk has arrived.
            _curve = curve;
            HasBeenRead = true;
            Draw();
            AppendLog($"✅ Эхограмма прочитана: {count} точек");
            // Raised only after the chart has been redrawn.
            ChartDataLoaded?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            RefreshButtonStates();
        }
    }

    private async Task ReadThresholdsAsync()
    {
        for (int i = 0; i < ThresholdNames.Length; i++)
        {
            // A read that returns null leaves the box unchanged, and values are clamped to 0–255,
            // so 300 becomes 255. The success message is logged even when some reads returned
            // null.
            if (await _parameters.ReadAsync(ThresholdNames[i]) is { } value)
                _thresholdBoxes[i].Value = Math.Max(0, Math.Min(255, Convert.ToDecimal(value, CultureInfo.InvariantCulture)));
        }
        AppendLog("✅ Пороги T1–T4 прочитаны");
    }

    private async Task WriteThresholdsAsync(bool useDefaults)
    {
        for (int i = 0; i < ThresholdNames.Length; i++)
        {
            // Values are sent as invariant text, for example "40".
            var value = _thresholdBoxes[i].Value.ToString(CultureInfo.InvariantCulture);
            if (useDefaults)
            {
                // With useDefaults, the DCF default text replaces the box value. If the parameter
                // or its default is missing, the box value is written as it stands.
                value = ConfigurationManager.CurrentConfiguration.GetMemoryParameter(ThresholdNames[i])?.Default ?? value;
                _thresholdBoxes[i].Value = decimal.Parse(value, CultureInfo.InvariantCulture);
            }
            // The first failed write stops the loop, and thresholds written before it are kept;
            // nothing is logged here in that case.
            if (!await _parameters.WriteAsync(ThresholdNames[i], value))
                return;
        }
        AppendLog(useDefaults ? "✅ Пороги T1–T4 сброшены" : "✅ Пороги T1–T4 записаны");
    }

    private void SaveImage()
    {
        // The suggested file name is built from the local time when the dialog opens.
        using var dialog = new SaveFileDialog { Filter = "JPEG (*.jpg)|*.jpg", FileName = $"echogram_{DateTime.Now:yyyyMMdd_HHmmss}.jpg" };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        // Saves the chart exactly as it is currently drawn.
        _chart.SaveImage(dialog.FileName, ChartImageFormat.Jpeg);
        AppendLog("💾 Эхограмма сохранена: " + dialog.FileName);
    }

    private void Draw()
    {
        // Draw can be called before CreateUI has built the chart, for example from a box's
        // ValueChanged or from SetLengthUnits, so it returns early then.
        if (_chart == null)
            return;

        // Distance is the index times metres per point, converted to the chosen unit: index 100
        // with 0.05 m per point gives 5 m before conversion.
        double Distance(int index) => LengthUnitConverter.ConvertFromMeters((float)(index * _metersPerPoint), _lengthUnit);

        var echo = _chart.Series["echo"].Points;
        echo.Clear();
        for (int i = 0; i < _curve.Length; i++)
            echo.AddXY(Distance(i), _curve[i]);

        var peaks = _chart.Series["peaks"].Points;
        peaks.Clear();
        // Peaks outside the curve are skipped, so an empty curve shows no peaks.
        foreach (var index in _peaks.Where(index => index < _curve.Length))
            peaks.AddXY(Distance(index), _curve[index]);

        // The lines end at the last point, and at least at index 1, so they keep some width when
        // the curve is empty or has a single point.
        double right = Distance(Math.Max(1, _curve.Length - 1));
        for (int i = 0; i < ThresholdNames.Length; i++)
        {
            var line = _chart.Series["T" + (i + 1)].Points;
            line.Clear();
            // Each threshold is drawn as a horizontal line at the box value, from distance 0 to
            // the right end.
            line.AddXY(0, (double)_thresholdBoxes[i].Value);
            line.AddXY(right, (double)_thresholdBoxes[i].Value);
        }

        // The axis title is rebuilt on each draw, so it follows a unit change.
        _chart.ChartAreas[0].AxisX.Title = "Расстояние, " + LengthUnitConverter.GetUnitString(_lengthUnit);
        _chart.Invalidate();
    }
}
