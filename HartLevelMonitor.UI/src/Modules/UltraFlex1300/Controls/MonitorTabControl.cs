/*
 * Polls the checked HART parameters of one device in a loop and writes each reading as a row of a
 * table that keeps only the newest rows. Start copies the checked codes into _columns, rebuilds
 * the headers through Reset, then alternates PollOnceAsync and a delay until the token of its
 * CancellationTokenSource is cancelled. PollOnceAsync reads through HartVariableReader, smooths
 * lengths with AdaptiveLengthFilter when averaging is on, and turns the result into a timestamped
 * sample that AddSample writes in _columns order. Stop, a lost connection and disposal all end the
 * loop, and a non-null _pollCts is what marks polling as running for the button states.
 */
using System.Globalization;
using HartLevelMonitor.Drivers;
using HartLevelMonitor.UI.Controls;
using HartLevelMonitor.UI.Helpers;
using HartLevelMonitor.UI.Services;

namespace HartLevelMonitor.UI.Modules.UltraFlex1300.Controls;

/// <summary>
/// «Монитор»: отмеченные параметры читаются через <see cref="HartVariableReader"/> каждый
/// «Интервал» и выводятся строками таблицы; в окне остаётся не больше «Записей» строк.
/// Усреднение длины — тот же фильтр, что у тренда, который читает <see cref="IsAveragingEnabled"/>.
/// </summary>
public class MonitorTabControl : BaseTabControl
{
    private readonly HartVariableReader _variableReader = new();
    /// <summary>
    /// Shares the length-unit delegate with UnitOf, so smoothing and the column headers work in the
    /// same unit.
    /// </summary>
    private readonly AdaptiveLengthFilter _lengthFilter;
    private readonly Func<LengthUnitConverter.LengthUnit> _getLengthUnit;
    private readonly Func<VolumeUnitConverter.VolumeUnit> _getVolumeUnit;
    private readonly Func<TemperatureUnitConverter.TemperatureUnit> _getTemperatureUnit;
    /// <summary>
    /// Used by IsAveragingEnabled while the checkbox does not exist yet, and as the checkbox's
    /// first state.
    /// </summary>
    private readonly bool _averagingByDefault;
    private CheckedListBox _parameters = null!;
    private NumericUpDown _interval = null!;
    private NumericUpDown _records = null!;
    private CheckBox _averaging = null!;
    private Button _start = null!;
    private Button _stop = null!;
    private DataGridView _table = null!;
    /// <summary>
    /// Non-null only while a poll loop runs; Stop cancels it and sets it back to null.
    /// </summary>
    private CancellationTokenSource? _pollCts;
    /// <summary>
    /// Codes fixed when Start runs; Reset builds one column per code and AddSample writes cells in
    /// this same order, so headers and cells stay aligned.
    /// </summary>
    private List<int> _columns = new();

    public MonitorTabControl(
        HartSerialDriver hartDriver,
        byte[] deviceAddress,
        Func<LengthUnitConverter.LengthUnit> getLengthUnit,
        Func<VolumeUnitConverter.VolumeUnit> getVolumeUnit,
        Func<TemperatureUnitConverter.TemperatureUnit> getTemperatureUnit,
        bool averagingByDefault)
    {
        // These fields are set before Initialize because CreateUI reads _averagingByDefault and
        // the column headers read the unit delegates.
        _getLengthUnit = getLengthUnit;
        _getVolumeUnit = getVolumeUnit;
        _getTemperatureUnit = getTemperatureUnit;
        _averagingByDefault = averagingByDefault;
        _lengthFilter = new AdaptiveLengthFilter(getLengthUnit);
        Initialize(hartDriver, deviceAddress);
    }

    /// <summary>Сглаживать ли уровень и дистанцию (то же включает тренд).</summary>
    public bool IsAveragingEnabled => _averaging?.Checked ?? _averagingByDefault;

    /// <summary>Сервисный режим показывает диагностические параметры (амплитуды, сигнал/шум).</summary>
    public void SetServiceMode(bool serviceMode)
    {
        // Clearing the list also drops the user's checks: only codes 0 to 2 come back checked.
        _parameters.Items.Clear();
        foreach (var parameter in HartParameterDefinitions.All)
        {
            // In user mode only codes up to 6 and code 10 are listed, since IsDiagnostic treats 7
            // to 9 and 11 and above as diagnostic.
            if (serviceMode || !IsDiagnostic(parameter.Code))
                _parameters.Items.Add(new ParameterItem(parameter), parameter.Code <= 2);
        }
    }

    protected override void CreateUI()
    {
        Dock = DockStyle.Fill;
        Padding = DpiPadding(10);

        var left = new TableLayoutPanel { Dock = DockStyle.Left, Width = Dpi(300), ColumnCount = 2, Font = AppTheme.GroupBoxContent };
        _parameters = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, Height = Dpi(260) };
        left.Controls.Add(_parameters, 0, 0);
        left.SetColumnSpan(_parameters, 2);
        // The polling period runs from 0.5 s to one hour in 0.5 s steps.
        _interval = new NumericUpDown { Minimum = 0.5M, Maximum = 3600, DecimalPlaces = 1, Increment = 0.5M, Value = 1 };
        _records = new NumericUpDown { Minimum = 1, Maximum = 10000, Value = 100 };
        AddRow(left, "Интервал, с:", _interval, 1);
        AddRow(left, "Записей:", _records, 2);
        _averaging = new CheckBox { Text = "Усреднение", Checked = _averagingByDefault, AutoSize = true };
        left.Controls.Add(_averaging, 0, 3);
        var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        _start = CreateButton("Старт", Start);
        _stop = CreateButton("Стоп", Stop);
        buttons.Controls.AddRange(new Control[] { _start, _stop, CreateButton("Сброс", Reset) });
        left.Controls.Add(buttons, 0, 4);
        left.SetColumnSpan(buttons, 2);

        _table = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
        };
        // The Fill table is added before the Left panel so the panel docks first and the table
        // takes the remaining width.
        Controls.Add(_table);
        Controls.Add(left);
        ReadButtons.Add(_start);
        // Fills the parameter list in user mode.
        SetServiceMode(false);
    }

    protected override void RefreshButtonStates()
    {
        base.RefreshButtonStates();
        // Start is blocked while a loop runs, so two loops cannot share _columns.
        _start.Enabled = IsInteractionAvailable() && _pollCts is null;
        _stop.Enabled = _pollCts is not null;
    }

    protected override void OnConnectionUpdated()
    {
        // Polling stops as soon as the device can no longer be used, rather than logging a failed
        // read every interval.
        if (!IsInteractionAvailable())
            Stop();
        base.OnConnectionUpdated();
    }

    protected override void Dispose(bool disposing)
    {
        // Cancels a running loop so it does not keep touching a disposed table.
        if (disposing)
            Stop();
        base.Dispose(disposing);
    }

    /// <summary>
    /// For example, 8 and 12 are diagnostic, but 6 and 10 are not.
    /// </summary>
    private static bool IsDiagnostic(int code) => code is >= 7 and <= 9 or >= 11;

    private static void AddRow(TableLayoutPanel layout, string caption, Control control, int row)
    {
        layout.Controls.Add(new Label { Text = caption, AutoSize = true, Anchor = AnchorStyles.Left }, 0, row);
        layout.Controls.Add(control, 1, row);
    }

    private Button CreateButton(string text, Action action)
    {
        var button = new Button { Text = text, Font = AppTheme.Button, Size = DpiSize(80, 28) };
        button.Click += (_, _) => action();
        return button;
    }

    private async void Start()
    {
        // With nothing checked the monitor does not start and _pollCts stays null.
        _columns = _parameters.CheckedItems.Cast<ParameterItem>().Select(item => item.Info.Code).ToList();
        if (_columns.Count == 0)
        {
            AppendLog("⚠️ Монитор: отметьте хотя бы один параметр");
            return;
        }

        // New column set, so old rows and headers are dropped.
        Reset();
        var cts = new CancellationTokenSource();
        // The loop tests its local cts, not the field, because Stop sets the field to null right
        // after cancelling.
        _pollCts = cts;
        RefreshButtonStates();
        AppendLog("▶️ Монитор запущен");
        try
        {
            // The delay follows each read, so rows come at the interval plus the read time; the
            // interval is read again each pass, so a change takes effect at once.
            while (!cts.IsCancellationRequested)
            {
                // A null sample (no device, no reply, an error) adds no row and the loop goes on.
                if (await PollOnceAsync(cts.Token) is { } sample)
                    AddSample(sample);
                // Cancellation during the delay throws OperationCanceledException, which ends the
                // loop in the catch below.
                await Task.Delay(TimeSpan.FromSeconds((double)_interval.Value), cts.Token);
            }
        }
        catch (OperationCanceledException)
        {
            // Остановка монитора штатна.
        }
    }

    private void Stop()
    {
        // Calling Stop when nothing runs does nothing, so the connection and disposal paths can
        // call it freely.
        if (_pollCts is null)
            return;
        _pollCts.Cancel();
        _pollCts = null;
        AppendLog("⏹ Монитор остановлен");
        // Dispose also calls Stop, and the buttons must not be touched then.
        if (!IsDisposed)
            RefreshButtonStates();
    }

    private void Reset()
    {
        _table.Rows.Clear();
        _table.Columns.Clear();
        _table.Columns.Add("time", "Время");
        foreach (var code in _columns)
        {
            var info = HartParameterDefinitions.GetByCode(code);
            // Units are read now, so a unit change shows in the headers only after the next Start;
            // TrimEnd drops the trailing separator when the unit is empty, e.g. "Name, " becomes
            // "Name".
            _table.Columns.Add("p" + code, $"{info.Name}, {UnitOf(info)}".TrimEnd(',', ' '));
        }
    }

    /// <summary>Одно чтение отмеченных параметров; null — ответа нет.</summary>
    private async Task<MonitorSampleEventArgs?> PollOnceAsync(CancellationToken cancellationToken)
    {
        // Without a driver or address the poll yields no sample instead of failing.
        if (HartDriver == null || DeviceAddress == null)
            return null;

        try
        {
            var result = await _variableReader.ReadAsync(HartDriver, DeviceAddress, _columns, cancellationToken);
            if (result.Values.Count == 0)
                return null;
            // The filter changes result in place before the values are turned into doubles.
            if (IsAveragingEnabled)
                _lengthFilter.ApplyTo(result);
            return new MonitorSampleEventArgs(DateTime.Now, result.Values.ToDictionary(pair => pair.Key, pair => (double)pair.Value));
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed on so the loop in Start stops.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure is logged and this poll is skipped; polling continues.
            AppendLog("⚠️ Монитор: " + ex.Message);
            return null;
        }
    }

    private void AddSample(MonitorSampleEventArgs sample)
    {
        // The first cell is the local time, matching the "Время" column.
        var cells = new List<object> { sample.Timestamp.ToString("HH:mm:ss", CultureInfo.CurrentCulture) };
        foreach (var code in _columns)
            cells.Add(sample.Values.TryGetValue(code, out var value) ? value.ToString("0.###", CultureInfo.CurrentCulture) : "—");
        _table.Rows.Add(cells.ToArray());
        // Oldest rows go first; if Records is lowered from 100 to 50, the next sample removes 51
        // rows.
        while (_table.Rows.Count > (int)_records.Value)
            _table.Rows.RemoveAt(0);
    }

    /// <summary>
    /// IsLength is tested first, so any length parameter follows the length unit whatever its code;
    /// 3 takes the volume unit, 4 the temperature unit, others their fixed unit.
    /// </summary>
    private string UnitOf(HartParameterInfo info) => info.Code switch
    {
        _ when info.IsLength => LengthUnitConverter.GetUnitString(_getLengthUnit()),
        3 => VolumeUnitConverter.GetUnitString(_getVolumeUnit()),
        4 => TemperatureUnitConverter.GetUnitString(_getTemperatureUnit()),
        _ => info.FixedUnit,
    };

    /// <summary>
    /// List entry that keeps the parameter definition and shows its name as the item text.
    /// </summary>
    private sealed class ParameterItem
    {
        public ParameterItem(HartParameterInfo info) => Info = info;

        public HartParameterInfo Info { get; }

        public override string ToString() => Info.Name;
    }
}
