/*
 * Renders live measured values in a WinForms host. Bind builds a two-column table of five
 * title/value label rows and subscribes once to the reader's VariablesUpdated event. Each snapshot
 * is marshalled to the UI thread and written to the labels: loop current, the primary variable as
 * current flow and the quaternary variable as the total counter. Flow and total are multiplied by
 * 1000 when a litre unit is selected. SetDisplayUnits redraws at once from the reader's
 * LastSnapshot, and Dispose only detaches the event handler.
 */
using System.Drawing;
using System.Globalization;

namespace HartLevelMonitor.UI.Modules.Urm.Services;

public sealed class UrmMeasuredValuesController : IDisposable
{
    private readonly UrmVariableReader _reader;

    private Control? _host;
    private Label? _valCurrent;
    private Label? _valFreq;
    private Label? _valFlow;
    private Label? _valTotal;
    private Label? _valAmp;

    // Устанавливается внешним кодом из настройки приложения. Текущие значения УРМ поступают
    // в м³/ч и м³ и при необходимости переводятся в выбранные единицы.
    private string _flowUnit = "м³/ч";
    private string _totalUnit = "м³";
    private bool _subscribed;

    public UrmMeasuredValuesController(UrmVariableReader reader)
    {
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
    }

    public void Bind(Control host)
    {
        ArgumentNullException.ThrowIfNull(host);
        _host = host;
        // Calling Bind again discards the previous table and label references, while _subscribed
        // keeps the event handler from being attached twice.
        host.Controls.Clear();

        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 5,
            Padding = new Padding(8, 16, 8, 8)
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));

        _valCurrent = AddRow(table, 0, "Токовый выход:");
        _valFreq = AddRow(table, 1, "Частотный выход:");
        _valFlow = AddRow(table, 2, "Текущий расход:");
        _valTotal = AddRow(table, 3, "Общий счётчик:");
        _valAmp = AddRow(table, 4, "Амплитуда сигнала 1:");

        host.Controls.Add(table);
        ResetPlaceholders();

        if (!_subscribed)
        {
            _reader.VariablesUpdated += OnVariablesUpdated;
            _subscribed = true;
        }
    }

    /// <summary>
    /// Units are compared as exact strings in ConvertFlow and ConvertTotal, so any unit other than
    /// "л/ч" or "л" shows the value unchanged in m³/h or m³.
    /// </summary>
    public void SetDisplayUnits(string currentFlowUnit, string totalFlowUnit)
    {
        _flowUnit = currentFlowUnit;
        _totalUnit = totalFlowUnit;

        // Если последний снимок уже есть, перерисовать значения немедленно в новых единицах.
        if (_reader.LastSnapshot is { } snapshot)
        {
            ApplySnapshot(snapshot);
        }
    }

    public void ResetPlaceholders()
    {
        SetText(_valCurrent, "---------- ---");
        SetText(_valFreq, "н/д");
        SetText(_valFlow, "---------- ---");
        SetText(_valTotal, "---------- ---");
        SetText(_valAmp, "н/д");
    }

    private void OnVariablesUpdated(object? sender, UrmVariableSnapshot snap)
    {
        // Snapshots that arrive before Bind, or after the host is disposed, are dropped without
        // any output.
        if (_host is null || _host.IsDisposed)
        {
            return;
        }

        // Событие может прийти из фонового потока опроса; метки обновляются
        // только в потоке интерфейса.
        if (_host.InvokeRequired)
        {
            // BeginInvoke queues the update without waiting for it, and the captured snapshot is
            // applied later on the UI thread.
            _host.BeginInvoke(new Action(() => ApplySnapshot(snap)));
            return;
        }

        ApplySnapshot(snap);
    }

    private void ApplySnapshot(UrmVariableSnapshot snap)
    {
        // Here fromM3h and fromM3 are always true. For example, a flow of 2.5 with unit "л/ч"
        // becomes 2500 and is shown as "2500.000 л/ч".
        var flow = ConvertFlow(snap.PrimaryVariable, fromM3h: true);
        var total = ConvertTotal(snap.QuaternaryVariable, fromM3: true);

        // "F3" with InvariantCulture always gives three decimals and a dot separator, so 12.3456
        // is shown as "12.346 мА" whatever the system locale.
        SetText(_valCurrent, $"{snap.LoopCurrentMa.ToString("F3", CultureInfo.InvariantCulture)} мА");
        SetText(_valFlow, $"{flow.ToString("F3", CultureInfo.InvariantCulture)} {_flowUnit}");
        SetText(_valTotal, $"{total.ToString("F3", CultureInfo.InvariantCulture)} {_totalUnit}");

        // Частота и амплитуда в снимке переменных не передаются.
        SetText(_valFreq, "н/д");
        SetText(_valAmp, "н/д");
    }

    private float ConvertFlow(float valueM3h, bool fromM3h)
    {
        if (!fromM3h)
        {
            return valueM3h;
        }

        return _flowUnit == "л/ч" ? valueM3h * 1000f : valueM3h;
    }

    private float ConvertTotal(float valueM3, bool fromM3)
    {
        if (!fromM3)
        {
            return valueM3;
        }

        return _totalUnit == "л" ? valueM3 * 1000f : valueM3;
    }

    private static Label AddRow(TableLayoutPanel table, int row, string title)
    {
        // Each row is a fixed 28 px high, and the five AddRow calls at rows 0–4 match RowCount = 5
        // set in Bind.
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));

        var titleLabel = new Label
        {
            Text = title,
            AutoSize = true,
            ForeColor = Color.White,
            Anchor = AnchorStyles.Left
        };

        var valueLabel = new Label
        {
            Text = "---------- ---",
            AutoSize = true,
            ForeColor = Color.White,
            Anchor = AnchorStyles.Left
        };

        table.Controls.Add(titleLabel, 0, row);
        table.Controls.Add(valueLabel, 1, row);
        return valueLabel;
    }

    /// <summary>
    /// Null labels are ignored, so ResetPlaceholders, SetDisplayUnits and ApplySnapshot are
    /// harmless before Bind has created the labels.
    /// </summary>
    private static void SetText(Label? label, string text)
    {
        if (label is not null && !label.IsDisposed)
        {
            label.Text = text;
        }
    }

    /// <summary>
    /// The labels and table stay with the host's Controls collection, so this method only removes
    /// the event subscription.
    /// </summary>
    public void Dispose()
    {
        if (_subscribed)
        {
            _reader.VariablesUpdated -= OnVariablesUpdated;
            _subscribed = false;
        }
    }
}
