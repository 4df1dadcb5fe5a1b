/*
 * Drives one of three device stimulus tests (frequency output, pulse output or flow simulation) as
 * a page on top of the shared start/stop base class. The constructor hides the read and write
 * buttons and builds one input. Frequency and pulse get a fixed drop-down list, and flow gets a
 * free text box. When the base class starts a test, it first asks StartBlockReason for a veto. It
 * then calls BeginStartAsync, which fetches the service, converts the input through TryValue and
 * runs the matching service start method through RunExchangeAsync. Stopping dispatches the
 * matching stop method the same way and needs no value.
 */
using HartLevelMonitor.UI.Helpers;
using HartLevelMonitor.UI.Modules.Urm.Services;

namespace HartLevelMonitor.UI.Modules.Urm.Controls;

internal sealed class UrmStimulusTestControl : UrmTestPageControl
{
    /// <summary>
    /// The drop-down entries are kept as text and parsed back when a test starts. The first entry
    /// is preselected, so an untouched frequency page starts at 10.
    /// </summary>
    private static readonly string[] FrequencyChoices = ["10", "100", "1000", "4000"];
    private static readonly string[] PulseChoices = ["1000", "5000", "10000"];

    /// <summary>
    /// Set once per control. It picks the caption, both questions, which input is built and which
    /// service methods are called.
    /// </summary>
    private readonly UrmStimulusKind _kind;
    /// <summary>
    /// Invoked at every start and stop instead of being captured once, so each exchange uses
    /// whatever service the delegate returns at that moment.
    /// </summary>
    private readonly Func<UrmOutputTestService?> _getService;
    /// <summary>
    /// Exactly one of _choices and _flow is set. _flow is set for Flow, and _choices for every
    /// other kind.
    /// </summary>
    private readonly ComboBox? _choices;
    private readonly TextBox? _flow;

    public UrmStimulusTestControl(
        UrmStimulusKind kind,
        Func<UrmOutputTestService?> getService,
        Func<Task> waitOthers)
        : base(Caption(kind), waitOthers)
    {
        _kind = kind;
        _getService = getService ?? throw new ArgumentNullException(nameof(getService));

        HideReadButton();
        HideWriteButton();
        // Any kind other than Flow or Frequency falls to the pulse choices here.
        if (kind == UrmStimulusKind.Flow)
            _flow = AddFlowBox();
        else
            _choices = AddChoiceList(kind == UrmStimulusKind.Frequency ? FrequencyChoices : PulseChoices);
    }

    protected override string StartQuestion => _kind switch
    {
        UrmStimulusKind.Frequency => "Запустить тестирование частотного выхода?",
        UrmStimulusKind.Pulse => "Запустить тестирование импульсного выхода?",
        _ => "Запустить имитацию расхода?",
    };

    protected override string? StartBlockReason()
    {
        // Only a Flow page can be vetoed, and only when TryParseFiniteFloat rejects its text. The
        // base class then logs the notice and skips the confirmation dialog.
        if (_kind != UrmStimulusKind.Flow || _flow is null || UrmOutputSettingsControl.TryParseFiniteFloat(_flow.Text, out _))
            return null;
        return $"⚠️ {Title}: пустое или нечисловое поле не запускает тест.";
    }

    protected override string StopQuestion => _kind switch
    {
        UrmStimulusKind.Frequency => "Остановить тестирование частотного выхода?",
        UrmStimulusKind.Pulse => "Остановить тестирование импульсного выхода?",
        _ => "Остановить имитацию расхода?",
    };

    protected override Task<UrmOperationResult?> BeginStartAsync()
    {
        // A null service makes the start complete with a null result, which the base class reports
        // as not started.
        var service = RequireService(_getService, Title);
        // TryValue runs only once a service exists, so a missing service produces no input notice.
        if (service is null || !TryValue(out var value))
            return Task.FromResult<UrmOperationResult?>(null);
        var operation = _kind switch
        {
            UrmStimulusKind.Frequency => RunExchangeAsync(ct => service.StartFrequencyAsync(value, ct)),
            UrmStimulusKind.Pulse => RunExchangeAsync(ct => service.StartPulseAsync((uint)value, ct)),
            _ => RunExchangeAsync(ct => service.StartFlowAsync(value, ct)),
        };
        return operation;
    }

    protected override Task<UrmOperationResult?> BeginStopAsync()
    {
        var service = RequireService(_getService, Title);
        if (service is null)
            return Task.FromResult<UrmOperationResult?>(null);
        var operation = _kind switch
        {
            UrmStimulusKind.Frequency => RunExchangeAsync(service.StopFrequencyAsync),
            UrmStimulusKind.Pulse => RunExchangeAsync(service.StopPulseAsync),
            _ => RunExchangeAsync(service.StopFlowAsync),
        };
        return operation;
    }

    /// <summary>
    /// Turns the current input into one float and logs a notice when it cannot. Flow parses the
    /// text box, Pulse parses an unsigned count and widens it, and Frequency parses a float.
    /// </summary>
    private bool TryValue(out float value)
    {
        value = 0f;
        if (_kind == UrmStimulusKind.Flow)
        {
            if (_flow is not null
                && UrmOutputSettingsControl.TryParseFiniteFloat(_flow.Text, out value))
            {
                return true;
            }

            AppendLog($"⚠️ {Title}: пустое или нечисловое поле не запускает тест.");
            return false;
        }

        // A missing combo or an empty selection yields an empty string, which is handed to the
        // parser as is.
        var text = _choices?.SelectedItem as string ?? "";
        if (_kind == UrmStimulusKind.Pulse)
        {
            if (UrmOutputSettingsControl.TryParseUInt(text, out var count))
            {
                value = count;
                return true;
            }
        }
        else if (UrmOutputSettingsControl.TryParseFiniteFloat(text, out value))
        {
            return true;
        }

        AppendLog($"⚠️ {Title}: выберите значение.");
        return false;
    }

    private ComboBox AddChoiceList(string[] choices)
    {
        var caption = _kind == UrmStimulusKind.Frequency ? "Частота (Гц)" : "Количество импульсов";
        var table = FieldTable(caption);
        // RowCount++ returns the old count, so row is the index of the row being added (0 on a
        // fresh table).
        var row = table.RowCount++;
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi(32)));
        table.Controls.Add(FieldCaption(caption), 0, row);
        var combo = new ComboBox
        {
            Font = AppTheme.Button,
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = ValueWidth,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, Dpi(4), 0, Dpi(4)),
        };
        combo.Items.AddRange(choices);
        // Preselecting the first entry means a drop-down page always has a value to start with.
        combo.SelectedIndex = 0;
        table.Controls.Add(combo, 1, row);
        UseBody(table);
        return combo;
    }

    private TextBox AddFlowBox()
    {
        var title = "Скорость потока (м/с)";
        var table = FieldTable(title);
        var row = table.RowCount++;
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi(32)));
        table.Controls.Add(FieldCaption(title), 0, row);
        var box = new TextBox
        {
            Font = AppTheme.Button,
            Width = ValueWidth,
            MaximumSize = new Size(ValueWidth, 0),
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, Dpi(4), 0, Dpi(4)),
        };
        ParameterFieldHelper.ApplyInputBorder(box);
        table.Controls.Add(box, 1, row);
        UseBody(table);
        return box;
    }

    private TableLayoutPanel FieldTable(string caption)
    {
        // The caption column is as wide as the caption's measured text plus a margin, so the label
        // is not clipped.
        var width = TextRenderer.MeasureText(caption, AppTheme.Button).Width + Dpi(12);
        var table = new TableLayoutPanel
        {
            Height = Dpi(32),
            Anchor = AnchorStyles.Top | AnchorStyles.Left,
            ColumnCount = 2,
            Dock = DockStyle.Top,
            Margin = Padding.Empty,
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, width));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, ValueWidth));
        return table;
    }

    /// <summary>
    /// Static because it runs in the base constructor call, before any field of this instance is
    /// set.
    /// </summary>
    private static string Caption(UrmStimulusKind kind) => kind switch
    {
        UrmStimulusKind.Frequency => "Частотный выход",
        UrmStimulusKind.Pulse => "Импульсный выход",
        _ => "Имитация расхода",
    };
}
