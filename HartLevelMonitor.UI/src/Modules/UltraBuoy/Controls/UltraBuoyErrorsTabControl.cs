/*
 * Builds a grid of error indicators grouped by category from the UltraBuoy error catalog and
 * recolors them on demand. BuildUi creates one group box per error group in a fixed order.
 * BuildGroup asks the catalog for that group's definitions, and CreateIndicator makes a label for
 * each one and registers it in the id-keyed map. SetSeverity later finds the label by id, and
 * ApplySeverity sets its colors and font; the map is filled only during construction.
 */
namespace HartLevelMonitor.UI.Modules.UltraBuoy.Controls;

using System.Drawing;
using System.Windows.Forms;
using HartLevelMonitor.Core.Devices.UltraBuoy;
using HartLevelMonitor.UI.Helpers;

/// <summary>
/// Вкладка «Коды ошибок» Ultrabuoy. Для каждого кода ошибки из каталога —
/// отдельный индикатор. Не активен — серый, ошибка — красный, предупреждение — оранжевый.
/// </summary>
public sealed class UltraBuoyErrorsTabControl : UserControl
{
    private static readonly Color FailureBack = Color.FromArgb(220, 60, 60);
    private static readonly Color WarningBack = Color.FromArgb(230, 140, 20);
    private static readonly Color ActiveFore = Color.White;
    private static readonly Color IdleBack = SystemColors.Control;
    private static readonly Color IdleFore = SystemColors.ControlText;

    /// <summary>
    /// Maps each catalog error id to its label, compared ordinally and case-sensitively; if two
    /// definitions share an id, the later label replaces the earlier one here, so the earlier one
    /// stays on screen but is never updated.
    /// </summary>
    private readonly Dictionary<string, Label> _indicators = new(StringComparer.Ordinal);
    /// <summary>
    /// A single tooltip component serves every indicator; it is not a child control, so Dispose
    /// releases it explicitly.
    /// </summary>
    private readonly ToolTip _toolTip = new() { AutoPopDelay = 20000, InitialDelay = 300, ReshowDelay = 100, ShowAlways = true };

    public UltraBuoyErrorsTabControl()
    {
        Dock = DockStyle.Fill;
        AutoScroll = true;
        // BuildUi runs in the constructor, so every indicator exists before SetSeverity can be
        // called.
        BuildUi();
    }

    /// <summary>Отобразить степень серьёзности ошибки по её идентификатору.</summary>
    public void SetSeverity(string id, UltraBuoyErrorSeverity severity)
    {
        // Ids with no indicator, such as ones absent from the catalog when the UI was built, are
        // silently ignored.
        if (!_indicators.TryGetValue(id, out var label))
        {
            return;
        }

        ApplySeverity(label, severity);
    }

    private void BuildUi()
    {
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            Padding = new Padding(8),
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

        layout.Controls.Add(BuildGroup(UltraBuoyErrorGroup.EnteredRange, "Ошибки введённого диапазона"));
        layout.Controls.Add(BuildGroup(UltraBuoyErrorGroup.Connection, "Ошибки подключения"));
        layout.Controls.Add(BuildGroup(UltraBuoyErrorGroup.Configuration, "Ошибки конфигурации"));
        layout.Controls.Add(BuildGroup(UltraBuoyErrorGroup.System, "Системные ошибки"));

        Controls.Add(layout);
    }

    private GroupBox BuildGroup(UltraBuoyErrorGroup group, string title)
    {
        var box = new GroupBox
        {
            Text = title,
            Font = AppTheme.GroupBoxTitle,
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(8, 8, 8, 12),
            Margin = new Padding(4, 8, 4, 4),
        };

        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 72,
            ColumnCount = 3,
            RowCount = 1,
        };
        // Three percentage columns summing to 100 split the group width evenly, and each indicator
        // goes into the next column of the single row.
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33F));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33F));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.34F));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 64F));

        int column = 0;
        foreach (UltraBuoyErrorDefinition error in UltraBuoyErrorCatalog.GetByGroup(group))
        {
            var indicator = CreateIndicator(error);
            _indicators[error.Id] = indicator;
            grid.Controls.Add(indicator, column, 0);
            column++;
        }

        box.Controls.Add(grid);
        return box;
    }

    private Label CreateIndicator(UltraBuoyErrorDefinition error)
    {
        var label = new Label
        {
            Text = error.Name,
            Font = AppTheme.Button,
            Dock = DockStyle.Fill,
            Margin = new Padding(6, 4, 6, 4),
            TextAlign = ContentAlignment.MiddleCenter,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = IdleBack,
            ForeColor = IdleFore,
            Cursor = Cursors.Help,
            Tag = error.Id,
        };
        // The tooltip shows the severity text on the first line and the description below it.
        _toolTip.SetToolTip(label, $"{error.SeverityText}\n{error.Description}");
        return label;
    }

    private static void ApplySeverity(Label indicator, UltraBuoyErrorSeverity severity)
    {
        // None restores the idle look including the regular font, so a cleared error loses its
        // bold text; Warning is orange, and every other value falls through to the red failure
        // style.
        switch (severity)
        {
            case UltraBuoyErrorSeverity.None:
                indicator.BackColor = IdleBack;
                indicator.ForeColor = IdleFore;
                indicator.Font = AppTheme.Button;
                break;
            case UltraBuoyErrorSeverity.Warning:
                indicator.BackColor = WarningBack;
                indicator.ForeColor = ActiveFore;
                indicator.Font = AppTheme.ButtonBold;
                break;
            default:
                indicator.BackColor = FailureBack;
                indicator.ForeColor = ActiveFore;
                indicator.Font = AppTheme.ButtonBold;
                break;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _toolTip.Dispose();
        }

        base.Dispose(disposing);
    }
}
