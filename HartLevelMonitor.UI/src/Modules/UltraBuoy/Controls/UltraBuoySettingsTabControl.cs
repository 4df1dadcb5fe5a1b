/*
 * Builds the «УЛЬТРАБУЙ» settings tab: a mounting sketch with three zone rows, measurement
 * settings, buoy parameters, a current-output test and medium parameters, each in its own group
 * box. The unit combo boxes rewrite the unit labels next to every length, mass and density field.
 * A change of mode or unit, or an edit in any watched field, raises DisplaySelectionChanged so the
 * host can reread the text properties. None of the Read, Write, Start or Stop buttons talks to the
 * device; each one logs a line and shows a notice instead.
 */
using HartLevelMonitor.UI.Helpers;

namespace HartLevelMonitor.UI.Modules.UltraBuoy.Controls;

public sealed class UltraBuoySettingsTabControl : UserControl {
    private const string EmptyValue = "---";
    private const string MapNotReady = "Карта параметров «УЛЬТРАБУЙ» ещё не задана. Значение остаётся только на экране.";
    /// <summary>
    /// AddValueRow fills these lists, and ApplySelectedUnits overwrites every label in a list with
    /// the unit currently chosen; the A/B/C mounting rows join _lengthUnits too.
    /// </summary>
    private readonly List<Label> _lengthUnits = [];
    private readonly List<Label> _massUnits = [];
    private readonly List<Label> _densityUnits = [];
    /// <summary>
    /// These are assigned while BuildLayout runs, so the getters below fall back to an empty string
    /// if a field is still null.
    /// </summary>
    private ComboBox? _mode;
    private ComboBox? _levelUnit;
    private ComboBox? _massUnit;
    private ComboBox? _densityUnit;
    private TextBox? _buoyLength;
    private TextBox? _buoyDiameter;
    private TextBox? _buoyMass;
    private TextBox? _suspensionMass;
    private TextBox? _lowerDensity;
    private TextBox? _upperDensity;
    private TextBox? _temperature;
    private TextBox? _pressure;

    public event EventHandler<string>? LogMessage;
    /// <summary>
    /// Raised on a mode or unit change, on text edits in the eight watched boxes, and once at the
    /// end of BuildLayout.
    /// </summary>
    public event EventHandler? DisplaySelectionChanged;

    public string MeasurementMode => SelectedOrEmpty(_mode);
    public string LevelUnitText => SelectedOrEmpty(_levelUnit);
    public string MassUnitText => SelectedOrEmpty(_massUnit);
    public string DensityUnitText => SelectedOrEmpty(_densityUnit);
    public string BuoyLengthText => _buoyLength?.Text ?? string.Empty;
    public string BuoyDiameterText => _buoyDiameter?.Text ?? string.Empty;
    public string BuoyMassText => _buoyMass?.Text ?? string.Empty;
    public string SuspensionMassText => _suspensionMass?.Text ?? string.Empty;
    public string LowerDensityText => _lowerDensity?.Text ?? string.Empty;
    public string UpperDensityText => _upperDensity?.Text ?? string.Empty;
    public string TemperatureText => _temperature?.Text ?? string.Empty;
    public string PressureText => _pressure?.Text ?? string.Empty;

    public UltraBuoySettingsTabControl() {
        Dock = DockStyle.Fill;
        AutoScroll = true;
        // The event raised inside BuildLayout reaches no handler, because nothing can subscribe
        // before the constructor returns.
        BuildLayout();
    }

    private void BuildLayout() {
        // A 2×3 grid: the top row (38%) holds the mounting section across both columns, and the
        // two lower rows get 31% each.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Padding = new Padding(6) };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 38));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 31));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 31));
        var mounting = Section("Вид монтажа", CreateMounting());
        root.Controls.Add(mounting, 0, 0);
        root.SetColumnSpan(mounting, 2);
        root.Controls.Add(Section("Настройки измерений", CreateMeasurements()), 0, 1);
        root.Controls.Add(Section("Параметры буя", CreateBuoy()), 1, 1);
        root.Controls.Add(Section("Тест токового выхода", CreateCurrentTest()), 0, 2);
        root.Controls.Add(Section("Параметры среды", CreateMedium()), 1, 2);
        Controls.Add(root);
        // This must come after all sections are built so the label lists are full; it fills them
        // with the first combo items (мм, кг, кг/м³).
        ApplySelectedUnits();
    }

    private Control CreateMounting() {
        var panel = new TableLayoutPanel {
            Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // The bottom row has a fixed 36 px height for the read/write bar, while the two sketches
        // span both rows at the sides.
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        var center = new TableLayoutPanel {
            Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 3
        };
        center.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
        center.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 64));
        center.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 36));
        AddValueRow(center, 0, "A: верхняя зона:", _lengthUnits);
        AddValueRow(center, 1, "B: длина буйка:", _lengthUnits);
        AddValueRow(center, 2, "C: нижняя зона:", _lengthUnits);
        var left = CreateMountPicture("Tank Level Schematic Left.png");
        var right = CreateMountPicture("Tank Level Schematic Right.png");
        panel.Controls.Add(left, 0, 0);
        panel.Controls.Add(center, 1, 0);
        panel.Controls.Add(right, 2, 0);
        panel.SetRowSpan(left, 2);
        panel.SetRowSpan(right, 2);
        panel.Controls.Add(CreateReadWriteBar(), 1, 1);
        return panel;
    }

    private static Control CreateMountPicture(string fileName) {
        var image = ImageHelper.LoadImage(fileName);
        // If ImageHelper returns no image, a text placeholder takes the sketch's place.
        if (image is null) {
            return new Label {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Text = "Эскиз не найден"
            };
        }
        return new PictureBox {
            Dock = DockStyle.Fill,
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.White,
            Image = image
        };
    }

    private Control CreateMeasurements() {
        var grid = ValueGrid(4);
        // AddComboRow selects index 0 before the handlers below are attached, so the initial
        // selection raises nothing.
        AddComboRow(grid, 0, "Режим измерений:", out _mode, "Уровень", "Масса", "Плотность", "%", "Раздел фаз");
        AddComboRow(grid, 1, "Ед. измерения уровня:", out _levelUnit, "мм", "м");
        AddComboRow(grid, 2, "Ед. измерения массы:", out _massUnit, "кг", "т");
        AddComboRow(grid, 3, "Ед. измерения плотности:", out _densityUnit, "кг/м³", "т/м³");
        // The out parameters above have already assigned these combos.
        _levelUnit!.SelectedIndexChanged += (_, _) => ApplySelectedUnits();
        _massUnit!.SelectedIndexChanged += (_, _) => ApplySelectedUnits();
        _densityUnit!.SelectedIndexChanged += (_, _) => ApplySelectedUnits();
        _mode!.SelectedIndexChanged += (_, _) => RaiseDisplaySelectionChanged();
        return Stack(grid, CreateReadWriteBar());
    }

    private Control CreateBuoy() {
        var grid = ValueGrid(4);
        _buoyLength = AddValueRow(grid, 0, "Длина буйка:", _lengthUnits);
        _buoyDiameter = AddValueRow(grid, 1, "Диаметр буйка:", _lengthUnits);
        _buoyMass = AddValueRow(grid, 2, "Масса буйка:", _massUnits);
        _suspensionMass = AddValueRow(grid, 3, "Масса подвеса:", _massUnits);
        Watch(_buoyLength);
        Watch(_buoyDiameter);
        Watch(_buoyMass);
        Watch(_suspensionMass);
        // This applies only to the buoy grid, so the other sections keep the Button font in their
        // value boxes.
        UsePlainValueFont(grid);
        return Stack(grid, CreateReadWriteBar());
    }

    private Control CreateCurrentTest() {
        // The first column is a fixed 56 px for the current caption, and the Start and Stop
        // buttons share the rest equally.
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 4 };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 56));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        AddTestRow(grid, 0, "4 мА");
        AddTestRow(grid, 1, "12 мА");
        AddTestRow(grid, 2, "20 мА");
        AddTestRow(grid, 3, "22 мА");
        return grid;
    }

    private Control CreateMedium() {
        var grid = ValueGrid(4);
        _lowerDensity = AddValueRow(grid, 0, "Плотность ниж.:", _densityUnits);
        _upperDensity = AddValueRow(grid, 1, "Плотность верх.:", _densityUnits);
        // Temperature and pressure carry fixed unit labels that are not in any list, so the unit
        // combos never change them.
        _temperature = AddFixedRow(grid, 2, "Температура:", "°C");
        _pressure = AddFixedRow(grid, 3, "Давление:", "бар");
        Watch(_lowerDensity);
        Watch(_upperDensity);
        Watch(_temperature);
        Watch(_pressure);
        return Stack(grid, CreateReadWriteBar());
    }

    private void ApplySelectedUnits() {
        SetUnitText(_lengthUnits, SelectedOrEmpty(_levelUnit));
        SetUnitText(_massUnits, SelectedOrEmpty(_massUnit));
        SetUnitText(_densityUnits, SelectedOrEmpty(_densityUnit));
        RaiseDisplaySelectionChanged();
    }

    private void RaiseDisplaySelectionChanged() => DisplaySelectionChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Returns the selected item's text, or empty when nothing is selected or the item is not a
    /// string.
    /// </summary>
    private static string SelectedOrEmpty(ComboBox? box) => box?.SelectedItem as string ?? string.Empty;

    /// <summary>
    /// Очищает поля параметров буя.
    /// </summary>
    public void ClearBuoyParameters() {
        // Only the four buoy boxes are reset; the density, temperature and pressure fields keep
        // their text.
        SetEmpty(_buoyLength);
        SetEmpty(_buoyDiameter);
        SetEmpty(_buoyMass);
        SetEmpty(_suspensionMass);
    }

    private static void SetEmpty(TextBox? box) {
        // Boxes already showing the placeholder are skipped, so only a box whose text actually
        // changes fires TextChanged.
        if (box is not null && box.Text != EmptyValue) {
            box.Text = EmptyValue;
        }
    }

    private static void SetUnitText(List<Label> labels, string text) {
        foreach (var label in labels) {
            label.Text = text;
        }
    }

    private static TableLayoutPanel ValueGrid(int rows) {
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = rows };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
        // Columns are caption 55%, value 30% and a fixed 52 px for the unit label.
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 52));
        return grid;
    }

    private TextBox AddValueRow(TableLayoutPanel grid, int row, string caption, List<Label> units) {
        EnsureRow(grid, row);
        var unit = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
        var box = ValueBox();
        // The unit label is created empty and gets its text from ApplySelectedUnits.
        units.Add(unit);
        grid.Controls.Add(Caption(caption), 0, row);
        grid.Controls.Add(box, 1, row);
        grid.Controls.Add(unit, 2, row);
        return box;
    }

    private static void UsePlainValueFont(TableLayoutPanel fields) {
        foreach (Control control in fields.Controls) {
            // Column 0 holds the captions; columns 1 and 2 hold the value box and its unit label.
            if (fields.GetColumn(control) >= 1) {
                control.Font = AppTheme.TabContent;
            }
        }
    }

    private void Watch(TextBox box) => box.TextChanged += (_, _) => RaiseDisplaySelectionChanged();

    private TextBox AddFixedRow(TableLayoutPanel grid, int row, string caption, string unit) {
        EnsureRow(grid, row);
        var box = ValueBox();
        grid.Controls.Add(Caption(caption), 0, row);
        grid.Controls.Add(box, 1, row);
        grid.Controls.Add(new Label { Text = unit, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 2, row);
        return box;
    }

    private void AddComboRow(TableLayoutPanel grid, int row, string caption, out ComboBox combo, params string[] items) {
        EnsureRow(grid, row);
        // DropDownList stops free typing, so SelectedItem is always one of the listed items or
        // null.
        combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = AppTheme.Button, Dock = DockStyle.Fill, Margin = new Padding(2, 4, 2, 4) };
        combo.Items.AddRange(items);
        combo.SelectedIndex = 0;
        grid.Controls.Add(Caption(caption), 0, row);
        grid.Controls.Add(combo, 1, row);
        // The combo spans the value and unit columns because combo rows have no unit label.
        grid.SetColumnSpan(combo, 2);
    }

    private void AddTestRow(TableLayoutPanel grid, int row, string current) {
        EnsureRow(grid, row);
        grid.Controls.Add(Caption(current), 0, row);
        grid.Controls.Add(ActionButton("Старт", current), 1, row);
        grid.Controls.Add(ActionButton("Стоп", current), 2, row);
    }

    private Button ActionButton(string caption, string current) {
        var button = CommandButton(caption);
        button.Dock = DockStyle.Fill;
        // The logged action combines the button caption with the current, for example "Старт 4
        // мА".
        button.Click += (_, _) => RejectExchange($"{caption} {current}");
        return button;
    }

    private Control CreateReadWriteBar() {
        var bar = new FlowLayoutPanel {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
            Padding = new Padding(0)
        };
        var read = CommandButton("Читать");
        var write = CommandButton("Записать");
        read.Click += (_, _) => RejectExchange("Чтение");
        write.Click += (_, _) => RejectExchange("Запись");
        bar.Controls.Add(read);
        bar.Controls.Add(write);
        // Padding is recomputed on every resize to keep the two buttons centred.
        bar.Resize += (_, _) => CenterBar(bar, read, write);
        return bar;
    }

    private static void CenterBar(FlowLayoutPanel bar, Button first, Button second) {
        // With two 72 px buttons and 8 px horizontal margins each, width = 160; a 400 px bar gets
        // left padding 120, and a bar narrower than 160 gets 0.
        var width = first.Width + first.Margin.Horizontal + second.Width + second.Margin.Horizontal;
        var left = Math.Max(0, (bar.ClientSize.Width - width) / 2);
        bar.Padding = new Padding(left, 0, 0, 0);
    }

    private static Button CommandButton(string text) => new() {
        Text = text,
        Font = AppTheme.Button,
        AutoSize = true,
        MinimumSize = new Size(72, 26),
        Margin = new Padding(4, 2, 4, 2),
        UseVisualStyleBackColor = true,
        Cursor = Cursors.Hand
    };

    private static TextBox ValueBox() {
        var box = new TextBox {
            Text = EmptyValue,
            Font = AppTheme.Button,
            Dock = DockStyle.Fill,
            Margin = new Padding(2, 4, 2, 4),
            BackColor = AppTheme.EmptyFieldBackground,
            TextAlign = HorizontalAlignment.Center
        };
        // ParameterFieldHelper supplies the input border shared with the other parameter fields.
        ParameterFieldHelper.ApplyInputBorder(box);
        return box;
    }

    private static Label Caption(string text) => new() { Text = text, Font = AppTheme.Button, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };

    private static void EnsureRow(TableLayoutPanel grid, int row) {
        while (grid.RowStyles.Count <= row) {
            // Each added style gets an equal share of 100/RowCount percent: 25% for four rows,
            // about 33.3% for the three-row mounting grid. Max guards against RowCount = 0.
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / Math.Max(grid.RowCount, 1)));
        }
    }

    private static GroupBox Section(string title, Control content) {
        var box = new GroupBox { Text = title, Font = AppTheme.GroupBoxTitle, Dock = DockStyle.Fill, Padding = new Padding(8, 4, 8, 6), Margin = new Padding(4) };
        // The content is forced to fill so that the group box padding alone sets the margins.
        content.Dock = DockStyle.Fill;
        box.Controls.Add(content);
        return box;
    }

    private static Control Stack(Control fields, Control buttons) {
        var panel = new Panel { Dock = DockStyle.Fill };
        // The fixed 36 px matches the button row of the mounting panel.
        buttons.Dock = DockStyle.Bottom;
        buttons.Height = 36;
        panel.Controls.Add(fields);
        // WinForms docks controls from the last added to the first, so the bottom bar is placed
        // before the filling fields, which then take only the space above it.
        panel.Controls.Add(buttons);
        return panel;
    }

    private void RejectExchange(string action) {
        // The log line comes before the modal notice, so it is recorded even while the dialog
        // stays open.
        LogMessage?.Invoke(this, $"ℹ️ УЛЬТРАБУЙ, «Настройки», {action}: карта параметров ещё не задана.");
        MessageBox.Show(MapNotReady, "Недоступно", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
