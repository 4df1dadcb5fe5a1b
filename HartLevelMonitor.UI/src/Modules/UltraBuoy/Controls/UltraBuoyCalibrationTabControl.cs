/*
 * Builds a scrollable calibration tab with three stacked groups (factory, user MIN/MAX points,
 * calculated) and enables only the group that matches the current calibration mode. The
 * constructor builds every control first. It then fills the calculated group's read-only boxes and
 * unit labels from the shared settings control, and refreshes them whenever that control raises
 * DisplaySelectionChanged. Capture and write buttons only log and show an information box through
 * Reject. The two reset buttons change the screen and log through LogMessage; the buoy-model reset
 * also clears the settings parameters and moves the mode from Calculated to User.
 */
using System.Drawing;
using System.Windows.Forms;
using HartLevelMonitor.UI.Helpers;
using HartLevelMonitor.UI.Shell;

namespace HartLevelMonitor.UI.Modules.UltraBuoy.Controls;

/// <summary>
/// Вкладка «Калибровка» УЛЬТРАБУЙ: заводская, пользовательская (точки MIN/MAX)
/// и расчетная калибровка с зеркалом параметров буя и среды со страницы «Настройки».
/// Карта команд ещё не задана: кнопки «Захватить» и «Записать» только сообщают об этом,
/// сбросы выполняются лишь на экране, без записи в прибор.
/// </summary>
public sealed class UltraBuoyCalibrationTabControl : UserControl
{
    /// <summary>
    /// Decides which of the three groups is enabled; ApplyMode maps each value to exactly one
    /// enabled group.
    /// </summary>
    private enum CalibrationMode { Factory, User, Calculated }

    /// <summary>
    /// Placeholder that every value box shows when created and that the user-point reset writes
    /// back.
    /// </summary>
    private const string EmptyValue = "---";

    private const string MapNotReady = "Карта параметров «УЛЬТРАБУЙ» ещё не задана. В прибор значение не отправлено.";

    /// <summary>
    /// Source of the mirrored values: this tab reads its texts, subscribes to its
    /// DisplaySelectionChanged event and calls its ClearBuoyParameters.
    /// </summary>
    private readonly UltraBuoySettingsTabControl _settings;
    /// <summary>
    /// Starts as Calculated, so on creation only the calculated group is enabled; ResetBuoyModel is
    /// the only method here that changes it, and only to User.
    /// </summary>
    private CalibrationMode _mode = CalibrationMode.Calculated;

    /// <summary>
    /// These fields are assigned by BuildUi and its helpers, some through out parameters, so
    /// nothing may touch them before BuildUi runs in the constructor.
    /// </summary>
    private GroupBox _factoryGroup = null!;
    private GroupBox _userGroup = null!;
    private GroupBox _calculatedGroup = null!;
    private Label _factoryState = null!;
    private TextBox _minCode = null!;
    private TextBox _minMass = null!;
    private TextBox _maxCode = null!;
    private TextBox _maxMass = null!;
    private TextBox _length = null!;
    private TextBox _diameter = null!;
    private TextBox _buoyMass = null!;
    private TextBox _suspension = null!;
    private TextBox _lowerDensity = null!;
    private TextBox _upperDensity = null!;
    private TextBox _temperature = null!;
    private TextBox _pressure = null!;
    private Label _lengthUnit = null!;
    private Label _diameterUnit = null!;
    private Label _buoyMassUnit = null!;
    private Label _suspensionUnit = null!;
    private Label _lowerDensityUnit = null!;
    private Label _upperDensityUnit = null!;

    /// <summary>
    /// Raised with a ready log line for the user-point reset, the buoy-model reset and each
    /// rejected capture or write; the device module forwards it to the shell log.
    /// </summary>
    public event EventHandler<string>? LogMessage;

    public UltraBuoyCalibrationTabControl(UltraBuoySettingsTabControl settings)
    {
        // A null settings control throws at once, before any control is built.
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        Dock = DockStyle.Fill;
        AutoScroll = true;
        // Must run before the subscription and CopyFromSettings, because both write into the boxes
        // and labels it creates.
        BuildUi();
        // Keeps the mirror current: each display-selection change on the settings control recopies
        // all eight values and six unit texts.
        _settings.DisplaySelectionChanged += (_, _) => CopyFromSettings();
        CopyFromSettings();
        // Applies the initial Calculated mode, which disables the factory and user groups and sets
        // the factory status text.
        ApplyMode();
        // Runs last so its font pass replaces the fonts given to boxes and labels while the
        // controls were built.
        UsePlainInnerFont(this);
    }

    /// <summary>Внутренности групп и переключателей — обычное начертание без жирности; заголовки групп сохраняют свой шрифт.</summary>
    private static void UsePlainInnerFont(Control parent)
    {
        // Recurses depth first through every child; group boxes keep their own font but their
        // contents are still processed, so section titles keep the title font.
        foreach (Control child in parent.Controls)
        {
            if (child is GroupBox)
            {
                UsePlainInnerFont(child);
                continue;
            }

            // Buttons get the button font; every other control, text boxes included, gets the tab
            // content font.
            child.Font = child is Button ? AppTheme.Button : AppTheme.TabContent;
            UsePlainInnerFont(child);
        }
    }

    private void BuildUi()
    {
        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            Padding = new Padding(8)
        };
        // A single full-width column, so the three groups are added in order and stack top to
        // bottom.
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        table.Controls.Add(CreateFactoryGroup());
        table.Controls.Add(CreateUserGroup());
        table.Controls.Add(CreateCalculatedGroup());
        Controls.Add(table);
    }

    private GroupBox CreateFactoryGroup()
    {
        // Bordered status cell whose text ApplyMode sets to active or inactive.
        _factoryState = new Label
        {
            Dock = DockStyle.Fill,
            Height = 36,
            TextAlign = ContentAlignment.MiddleCenter,
            BorderStyle = BorderStyle.FixedSingle
        };
        _factoryGroup = Section("Заводская калибровка", _factoryState);
        return _factoryGroup;
    }

    private GroupBox CreateUserGroup()
    {
        var content = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1,
            Padding = new Padding(4)
        };
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // The 180-pixel left margin matches the fixed 180-pixel caption width in CreatePointRow,
        // so this header lines up over the code boxes.
        var headers = new Label
        {
            Text = "Захватить код АЦП",
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(180, 0, 0, 4)
        };
        var massHeader = new Label
        {
            Text = "Масса, гр",
            AutoSize = true,
            Margin = new Padding(8, 0, 0, 4)
        };
        var headerRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false
        };
        headerRow.Controls.Add(headers);
        headerRow.Controls.Add(massHeader);
        content.Controls.Add(headerRow);
        // The out arguments assign the MIN code and mass fields as the row is built.
        content.Controls.Add(CreatePointRow("Калибровочная точка MIN:", out _minCode, out _minMass));
        content.Controls.Add(CreatePointRow("Калибровочная точка MAX:", out _maxCode, out _maxMass));
        // This reset clears both points on screen only; nothing is sent to the device.
        content.Controls.Add(Center(ActionButton("Сброс калибровки", ResetUserPoints)));

        _userGroup = Section("Пользовательская калибровка", content);
        return _userGroup;
    }

    /// <summary>Строка точки: слева подпись, код АЦП и «Захватить», справа поле массы и «Записать».</summary>
    private Control CreatePointRow(string caption, out TextBox code, out TextBox mass)
    {
        var row = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0, 2, 0, 2)
        };
        // The fixed 180x26 caption keeps the code boxes of the MIN and MAX rows in the same
        // column.
        row.Controls.Add(new Label { Text = caption, AutoSize = false, Size = new Size(180, 26), TextAlign = ContentAlignment.MiddleLeft });
        // The code box is read-only and the mass box is editable; neither row button changes
        // either box, both only call Reject.
        code = ReadOnlyBox();
        row.Controls.Add(code);
        row.Controls.Add(ActionButton("Захватить", () => Reject("Захват кода АЦП")));
        row.Controls.Add(new Label { Text = "Масса, гр", AutoSize = false, Size = new Size(80, 26), TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(16, 0, 0, 0) });
        mass = EditableBox();
        row.Controls.Add(mass);
        row.Controls.Add(ActionButton("Записать", () => Reject("Запись массы")));
        return row;
    }

    private GroupBox CreateCalculatedGroup()
    {
        var columns = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2
        };
        columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        // Buoy rows pass plainValues true, so their boxes and units get the content font here; the
        // medium group passes false. Both groups share row 0, in columns 0 and 1 of a 50/50 table.
        columns.Controls.Add(CreateMirrorGroup("Параметры буя", new[]
        {
            MirrorRow("Длина буйка:", out _length, out _lengthUnit),
            MirrorRow("Диаметр буйка:", out _diameter, out _diameterUnit),
            MirrorRow("Масса буйка:", out _buoyMass, out _buoyMassUnit),
            MirrorRow("Масса подвеса:", out _suspension, out _suspensionUnit)
        }, true), 0, 0);
        // The density rows take their units from settings, while temperature and pressure use
        // fixed unit texts.
        columns.Controls.Add(CreateMirrorGroup("Параметры среды", new[]
        {
            MirrorRow("Плотность ниж.:", out _lowerDensity, out _lowerDensityUnit),
            MirrorRow("Плотность верх.:", out _upperDensity, out _upperDensityUnit),
            FixedMirrorRow("Температура:", out _temperature, "°C"),
            FixedMirrorRow("Давление:", out _pressure, "бар")
        }, false), 1, 0);
        var content = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1
        };
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        content.Controls.Add(columns);
        // This button sits inside the calculated group, so it can be clicked only while that group
        // is enabled.
        content.Controls.Add(Center(ActionButton("Сброс модели буя", ResetBuoyModel)));

        _calculatedGroup = Section("Расчетная калибровка", content);
        return _calculatedGroup;
    }

    /// <summary>
    /// The unit label starts empty and CopyFromSettings fills it from the settings unit texts.
    /// </summary>
    private static (string Caption, TextBox Box, Label Unit) MirrorRow(string caption, out TextBox box, out Label unit)
    {
        box = ReadOnlyBox();
        unit = UnitLabel(string.Empty);
        return (caption, box, unit);
    }

    /// <summary>
    /// The unit text is fixed here, and CopyFromSettings never touches these labels.
    /// </summary>
    private static (string Caption, TextBox Box, Label Unit) FixedMirrorRow(string caption, out TextBox box, string unitText)
    {
        box = ReadOnlyBox();
        return (caption, box, UnitLabel(unitText));
    }

    private static Label UnitLabel(string text) => new()
    {
        Text = text,
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleLeft
    };

    /// <summary>
    /// Lays out the rows as caption, value box and unit in a three-column table inside a titled
    /// section: columns of 55 percent, 72 pixels and 52 pixels, rows 32 pixels high.
    /// </summary>
    private static GroupBox CreateMirrorGroup(string title, (string Caption, TextBox Box, Label Unit)[] rows, bool plainValues = false)
    {
        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 3,
            Padding = new Padding(4)
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55f));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72f));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 52f));
        for (var row = 0; row < rows.Length; row++)
        {
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
            table.Controls.Add(new Label { Text = rows[row].Caption, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, row);
            // Docking fill makes the box take the 72-pixel column width instead of its own width.
            rows[row].Box.Dock = DockStyle.Fill;
            if (plainValues)
            {
                rows[row].Box.Font = AppTheme.TabContent;
                rows[row].Unit.Font = AppTheme.TabContent;
            }
            table.Controls.Add(rows[row].Box, 1, row);
            table.Controls.Add(rows[row].Unit, 2, row);
        }
        return Section(title, table);
    }

    /// <summary>Зеркало параметров буя и среды со страницы «Настройки».</summary>
    private void CopyFromSettings()
    {
        Copy(_length, _settings.BuoyLengthText);
        Copy(_diameter, _settings.BuoyDiameterText);
        Copy(_buoyMass, _settings.BuoyMassText);
        Copy(_suspension, _settings.SuspensionMassText);
        Copy(_lowerDensity, _settings.LowerDensityText);
        Copy(_upperDensity, _settings.UpperDensityText);
        Copy(_temperature, _settings.TemperatureText);
        Copy(_pressure, _settings.PressureText);
        // Length and diameter share the level unit, both masses share the mass unit and both
        // densities share the density unit.
        SetUnit(_lengthUnit, _settings.LevelUnitText);
        SetUnit(_diameterUnit, _settings.LevelUnitText);
        SetUnit(_buoyMassUnit, _settings.MassUnitText);
        SetUnit(_suspensionUnit, _settings.MassUnitText);
        SetUnit(_lowerDensityUnit, _settings.DensityUnitText);
        SetUnit(_upperDensityUnit, _settings.DensityUnitText);
    }

    /// <summary>Перерисовывает текст только при отличии, чтобы не сбивать выделение курсора в поле.</summary>
    private static void Copy(TextBox? box, string text)
    {
        // A null box is ignored.
        if (box is not null && box.Text != text)
        {
            box.Text = text;
        }
    }

    private static void SetUnit(Label? label, string text)
    {
        // Unlike Copy, this assigns the text even when it has not changed.
        if (label is not null)
        {
            label.Text = text;
        }
    }

    private void ResetUserPoints()
    {
        // Code and mass boxes both go back to the placeholder, including the editable mass boxes
        // where the user may have typed.
        _minCode.Text = EmptyValue;
        _maxCode.Text = EmptyValue;
        _minMass.Text = EmptyValue;
        _maxMass.Text = EmptyValue;
        LogMessage?.Invoke(this, "ℹ️ УЛЬТРАБУЙ: точки пользовательской калибровки очищены на экране. Сброс в приборе ждёт карту команд.");
    }

    /// <summary>
    /// В режиме расчетной калибровки сбрасывает параметры буя на экране и
    /// переключает на пользовательскую калибровку; запись в прибор отложена.
    /// </summary>
    private void ResetBuoyModel()
    {
        // Outside Calculated mode the click is ignored; after the first reset the mode is User, so
        // a second click does nothing.
        if (_mode != CalibrationMode.Calculated)
        {
            return;
        }

        // Clears the buoy parameters on the settings control itself, not only the mirrored boxes
        // here.
        _settings.ClearBuoyParameters();
        // After the switch to User, ApplyMode disables the calculated group, this button with it,
        // and enables the user group.
        _mode = CalibrationMode.User;
        ApplyMode();
        LogMessage?.Invoke(this, "ℹ️ УЛЬТРАБУЙ: на экране сброшены параметры буя и включена пользовательская калибровка. Запись сброса в прибор ждёт карту команд.");
    }

    private void ApplyMode()
    {
        // The factory group is enabled and marked active only in Factory mode; each group's
        // Enabled follows its own mode value.
        _factoryState.Text = _mode == CalibrationMode.Factory ? "Активна" : "Неактивна";
        _factoryGroup.Enabled = _mode == CalibrationMode.Factory;
        _userGroup.Enabled = _mode == CalibrationMode.User;
        _calculatedGroup.Enabled = _mode == CalibrationMode.Calculated;
    }

    private void Reject(string action)
    {
        // Logs the action name first, then shows a modal information box that blocks until it is
        // closed.
        LogMessage?.Invoke(this, $"ℹ️ УЛЬТРАБУЙ, «Калибровка», {action}: карта параметров ещё не задана.");
        MessageBox.Show(MapNotReady, "Недоступно", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>Поле значения только для чтения.</summary>
    private static TextBox ReadOnlyBox()
    {
        // Starts from an editable box so both kinds share the placeholder, width, alignment and
        // border.
        var box = EditableBox();
        box.ReadOnly = true;
        box.BackColor = SystemColors.Control;
        // Without a tab stop, keyboard focus skips the read-only values.
        box.TabStop = false;
        return box;
    }

    /// <summary>Редактируемое поле значения.</summary>
    private static TextBox EditableBox()
    {
        // New boxes show the placeholder right-aligned, 72 pixels wide, on the empty-field
        // background; the border helper is applied after construction.
        var box = new TextBox
        {
            Text = EmptyValue,
            Font = AppTheme.Button,
            Width = 72,
            Margin = new Padding(2),
            BackColor = AppTheme.EmptyFieldBackground,
            TextAlign = HorizontalAlignment.Right
        };
        ParameterFieldHelper.ApplyInputBorder(box);
        return box;
    }

    private static Button ActionButton(string text, Action click)
    {
        var button = new Button
        {
            Text = text,
            Font = AppTheme.Button,
            AutoSize = true,
            MinimumSize = new Size(88, 26),
            Margin = new Padding(4, 2, 4, 2)
        };
        button.UseVisualStyleBackColor = true;
        button.Cursor = Cursors.Hand;
        // The handler ignores sender and arguments and just runs the given action.
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>Обёртка, центрирующая элемент по ширине области при любом её размере.</summary>
    private static Control Center(Control child)
    {
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false
        };
        bar.Controls.Add(child);
        // Recomputes the left padding on each resize so the child stays centred.
        bar.Resize += (_, _) =>
        {
            // Half the free width, clamped at zero when the bar is narrower than the child; for
            // example, width 400, child 120 and margins 8 give (400-120-8)/2 = 136.
            var side = Math.Max(0, (bar.ClientSize.Width - child.Width - child.Margin.Horizontal) / 2);
            bar.Padding = new Padding(side, 4, 0, 4);
        };
        return bar;
    }

    /// <summary>Группа с выделенным заголовком, автоширина и автовысота.</summary>
    private static GroupBox Section(string title, Control content)
    {
        // The group grows and shrinks with its content and is docked to the top so sections stack.
        var group = new GroupBox
        {
            Text = title,
            Font = AppTheme.GroupBoxTitle,
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(8, 8, 8, 10),
            Margin = new Padding(4, 6, 4, 6)
        };
        // The content is docked to the top so its auto-sized height sets the group's height.
        content.Dock = DockStyle.Top;
        group.Controls.Add(content);
        return group;
    }
}
