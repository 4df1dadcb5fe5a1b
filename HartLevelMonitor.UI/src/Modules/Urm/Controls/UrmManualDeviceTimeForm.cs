/*
 * Modal dialog for picking a device date and time. The initial value is clamped into the fixed
 * `Earliest`–`Latest` range before it reaches the picker. The caller reads `SelectedTime` after
 * the dialog closes; the buttons set `DialogResult`, which closes the dialog.
 */
using HartLevelMonitor.UI.Helpers;

namespace HartLevelMonitor.UI.Modules.Urm.Controls;

/// <summary>
/// Ручной ввод даты и времени прибора.
/// </summary>
public sealed class UrmManualDeviceTimeForm : Form
{
    private readonly DateTimePicker _time = new();

    public UrmManualDeviceTimeForm(DateTime initialLocal)
    {
        // Clamping first matters because `DateTimePicker` throws when `Value` falls outside
        // `MinDate`/`MaxDate`.
        BuildUi(Clamp(initialLocal));
    }

    /// <summary>
    /// Returned whichever button closed the dialog, so the dialog result decides whether the value
    /// is used.
    /// </summary>
    public DateTime SelectedTime => _time.Value;

    private void BuildUi(DateTime initialLocal)
    {
        Text = "Время прибора";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        Font = AppTheme.TabContent;
        ClientSize = new Size(280, 108);
        BackColor = SystemColors.Control;

        var rootLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 2,
            Padding = new Padding(12, 12, 12, 8),
        };
        rootLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        rootLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The picker row takes the spare height, and the button row sizes to its content.
        rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        rootLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        rootLayout.Controls.Add(new Label
        {
            Text = "Дата и время:",
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, 6, 8, 0),
        }, 0, 0);

        _time.Format = DateTimePickerFormat.Custom;
        _time.CustomFormat = "dd.MM.yyyy HH:mm:ss";
        // The bounds are set before `Value`, so the clamped initial value always lies within them.
        _time.MinDate = Earliest;
        _time.MaxDate = Latest;
        _time.Value = initialLocal;
        _time.Width = 160;
        _time.Anchor = AnchorStyles.Left;
        _time.Margin = new Padding(0, 3, 0, 0);
        rootLayout.Controls.Add(_time, 1, 0);

        var okButton = new Button { Text = "Записать", AutoSize = true, DialogResult = DialogResult.OK };
        var cancelButton = new Button { Text = "Отмена", AutoSize = true, DialogResult = DialogResult.Cancel };

        var buttons = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Dock = DockStyle.Fill,
            Margin = new Padding(0),
        };
        // With right-to-left flow, the first control added sits rightmost: Cancel on the right,
        // the write button to its left.
        buttons.Controls.Add(cancelButton);
        buttons.Controls.Add(okButton);
        rootLayout.SetColumnSpan(buttons, 2);
        rootLayout.Controls.Add(buttons, 0, 1);

        Controls.Add(rootLayout);
        // Enter triggers the write button and Esc triggers Cancel.
        AcceptButton = okButton;
        CancelButton = cancelButton;
    }

    private static DateTime Clamp(DateTime value)
    {
        // A value before `Earliest` becomes `Earliest` and one after `Latest` becomes `Latest`;
        // the bounds themselves pass unchanged.
        if (value < Earliest) return Earliest;
        if (value > Latest) return Latest;
        return value;
    }

    /// <summary>
    /// Static initializers run before the constructor first calls `Clamp`, so declaring the fields
    /// after it does not matter.
    /// </summary>
    private static readonly DateTime Earliest = new(1970, 1, 1);
    private static readonly DateTime Latest = new(2106, 1, 1);
}
