/*
 * Builds a device settings tab with a tank picture, a tag field and grouped parameter rows, each
 * with a value control plus read and write buttons. Every row registers its value control and
 * definition in _parameterControls and its write button in _parameterWriteButtons, keyed by
 * parameter name. Imports, GetParameterNames and the per-row click handlers all use these maps.
 * Device access goes only through the three delegates passed in by the owner. Each valid
 * measurement mode value, whether read, written, imported or picked by the user, goes through
 * RaiseMeasurementModeChangedIfNeeded, which stores it, swaps the tank image, raises
 * MeasurementModeChanged and refreshes buttons, so the max-thickness row is enabled only in mode
 * 3.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using HartLevelMonitor.Core;
using HartLevelMonitor.Drivers;
using HartLevelMonitor.UI.Controls;
using HartLevelMonitor.UI.Helpers;

namespace HartLevelMonitor.UI.Modules.UltraFlex1300.Controls;

public class AdditionalSettingsTabControl : BaseTabControl
{
    /// <summary>
    /// Serves both as the definition key and as the lookup key for the max-thickness row's
    /// controls, so both uses must share this exact string.
    /// </summary>
    private const string MaxUpperLayerThicknessParameterName = "Верхняя жидкость - Макс. толщина";
    /// <summary>
    /// Unscaled row height; each parameter row and the tag's first row pass it through Dpi.
    /// </summary>
    private static int ParamRowHeight => 36;

    /// <summary>
    /// Raised each time a valid mode byte arrives from a read, a successful write, an import or a
    /// user selection, even when it equals the current mode.
    /// </summary>
    public event EventHandler<byte>? MeasurementModeChanged;

    /// <summary>
    /// Filled while the group boxes are built, so it is empty until then. A later row with the same
    /// name replaces the earlier entry.
    /// </summary>
    private readonly Dictionary<string, (Control Control, ParameterDefinition Definition)> _parameterControls = new();
    private readonly Dictionary<string, Button> _parameterWriteButtons = new();
    /// <summary>
    /// A null result means there is nothing to show, and ReadParameterAsync then leaves the row
    /// untouched.
    /// </summary>
    private readonly Func<string, Task<object?>> _readParameterAsync;
    /// <summary>
    /// Only a true result triggers the success handling in WriteParameterAsync.
    /// </summary>
    private readonly Func<string, object, Task<bool>> _writeParameterAsync;
    /// <summary>
    /// A null result makes the tag field fall back to a length of 8.
    /// </summary>
    private readonly Func<string, int?> _getParameterMaxLength;

    /// <summary>
    /// Null until CreateUI runs; UpdateTankImage returns early until then.
    /// </summary>
    private PictureBox? _pictureBox;
    /// <summary>
    /// Starts at 0, so the first image is a mode 0 image and the max-thickness row stays disabled
    /// until mode 3 arrives.
    /// </summary>
    private byte _measurementMode;
    /// <summary>
    /// Only changes the image chosen for mode 0.
    /// </summary>
    private bool _isTubeMounting;
    /// <summary>
    /// The label and read button are taken from the table by position, because
    /// BuildParameterGroupBox only registers value controls and write buttons in the maps.
    /// </summary>
    private Label? _maxThicknessRowLabel;
    private Button? _maxThicknessReadButton;

    public AdditionalSettingsTabControl(
        HartSerialDriver hartDriver,
        byte[] deviceAddress,
        Func<string, Task<object?>> readParameterAsync,
        Func<string, object, Task<bool>> writeParameterAsync,
        Func<string, int?> getParameterMaxLength)
    {
        // The delegates are stored before Initialize, so they are already set when the base class
        // takes over.
        _readParameterAsync = readParameterAsync;
        _writeParameterAsync = writeParameterAsync;
        _getParameterMaxLength = getParameterMaxLength;
        Initialize(hartDriver, deviceAddress);
    }

    protected override void OnConnectionUpdated()
    {
        // Runs the base update first, then re-applies the button states, including the
        // max-thickness gating.
        base.OnConnectionUpdated();
        RefreshButtonStates();
    }

    protected override void RefreshButtonStates()
    {
        // The thickness gating runs after the base logic, so its result for that row's controls is
        // the one that stays in place.
        base.RefreshButtonStates();
        ApplyMaxThicknessParameterAvailability();
    }

    public override void SetButtonsEnabled(bool enabled)
    {
        // Same ordering as RefreshButtonStates: a global enable is followed by re-applying the
        // mode 3 rule to the thickness row.
        base.SetButtonsEnabled(enabled);
        ApplyMaxThicknessParameterAvailability();
    }

    public void SetMountingType(bool isTube)
    {
        // The image is reloaded at once, though only mode 0 shows a different picture for tube
        // mounting.
        _isTubeMounting = isTube;
        UpdateTankImage();
    }

    /// <summary>
    /// Returns null rather than an empty list before any rows are registered.
    /// </summary>
    public override IReadOnlyList<string>? GetParameterNames()
        => _parameterControls.Count == 0 ? null : _parameterControls.Keys.ToList();

    public override bool ApplyParameterValue(string parameterName, object value)
    {
        // Unknown names return false without touching any control.
        if (!_parameterControls.TryGetValue(parameterName, out var control))
        {
            return false;
        }

        // Options are passed as objects so the helper can match the value against combo items;
        // Format, such as "F3", applies to the float fields.
        var applied = ParameterFieldHelper.SetControlValue(
            control.Control,
            value,
            control.Definition.Options?.Cast<object>().ToList(),
            control.Definition.Format);

        // The write button is unlocked only when the value was actually placed into the control.
        if (applied && _parameterWriteButtons.TryGetValue(parameterName, out var writeButton))
        {
            UnlockWriteButton(writeButton);
        }

        // Синхронизация картинки бака при загрузке параметра (import)
        if (applied && parameterName == "Режим измерения")
        {
            // The raw imported value is passed on; only a byte or an int from 0 to 255 changes the
            // mode, so any other type leaves the image unchanged.
            RaiseMeasurementModeChangedIfNeeded(value);
        }

        return applied;
    }

    protected override void CreateUI()
    {
        // Builds a scrolling panel holding a two-column table: the tag and tank picture on the
        // left, the mode, address and dynamic variable groups on the right.
        Dock = DockStyle.Fill;

        var scroll = new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            BackColor = SystemColors.Control,
            Padding = DpiPadding(8)
        };

        // Created before UpdateTankImage so that the first call finds a picture box to fill.
        _pictureBox = new PictureBox
        {
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle,
            Dock = DockStyle.Top,
            Height = Dpi(370)
        };

        UpdateTankImage();

        var tagGroup = BuildTagGroupBox();
        // This builder looks up the mode combo in _parameterControls right after registering it,
        // so it must create its own rows before wiring the handler.
        var modeGroup = BuildMeasurementModeGroupBox();
        var addressGroup = BuildAddressGroupBox();
        var dynamicVariablesGroup = BuildDynamicVariablesGroupBox();

        // Основная развёрнутая область (левая плитка + правая колонка)
        var mainLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            RowCount = 1,
            Padding = new Padding(0)
        };

        // Splits the width 35/65 between the left and right columns.
        mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35F));
        mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65F));
        mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        modeGroup.Dock = addressGroup.Dock = dynamicVariablesGroup.Dock = DockStyle.Top;
        modeGroup.AutoSize = addressGroup.AutoSize = dynamicVariablesGroup.AutoSize = true;
        addressGroup.AutoSizeMode = dynamicVariablesGroup.AutoSizeMode = modeGroup.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        // The mode group keeps its default margin; only the two groups below it get a top gap.
        addressGroup.Margin = dynamicVariablesGroup.Margin = new Padding(0, Dpi(8), 0, 0);
        // Левая колонка: тег + бак
        tagGroup.Dock = DockStyle.Top;
        tagGroup.Margin = new Padding(0, Dpi(8), 0, 0);

        var leftColumn = new Panel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0)
        };
        // With Dock set to Top, the control added last takes the top edge, so the picture sits
        // above the tag group.
        leftColumn.Controls.Add(tagGroup);
        leftColumn.Controls.Add(_pictureBox);

        var rightColumn = new Panel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(Dpi(8), 0, 0, 0)
        };
        // Added in reverse, so the stacking from top to bottom is mode, address, then dynamic
        // variables.
        rightColumn.Controls.Add(dynamicVariablesGroup);
        rightColumn.Controls.Add(addressGroup);
        rightColumn.Controls.Add(modeGroup);

        mainLayout.Controls.Add(leftColumn, 0, 0);
        mainLayout.Controls.Add(rightColumn, 1, 0);

        scroll.Controls.Add(mainLayout);
        Controls.Add(scroll);
    }

    private GroupBox BuildMeasurementModeGroupBox()
    {
        // Labels may come from the "CalcMode_3302" config section, keyed by value; only values 0,
        // 2 and 3 are offered.
        var modeOptions = CreateOptionsFromConfig(
            "CalcMode_3302",
            ((byte)0, "Уровень"),
            ((byte)2, "Уровень по оконч.волновода"),
            ((byte)3, "Уровень + раздел фаз"));

        var parameters = new List<ParameterDefinition>
        {
            new()
            {
                ParameterName = "Режим измерения",
                DisplayName = "Режим измерения:",
                ValueType = ValueType.Byte,
                ControlKind = ControlKind.ComboBox,
                Options = modeOptions
            },
            new()
            {
                ParameterName = "Er верхнего продукта",
                DisplayName = "Отн. диэл. верх. жидкости:",
                FullDescription = "Отн. диэл. проницаемость верхн. жидкости",
                ValueType = ValueType.Float,
                Format = "F3",
                RangeHint = "1.0 … 10.0"
            },
            new()
            {
                ParameterName = "Er газовой фазы",
                DisplayName = "Отн. диэл. газа:",
                FullDescription = "Отн. диэл. проницаемость газа",
                ValueType = ValueType.Float,
                Format = "F3",
                RangeHint = "1.0 … 5.0"
            },
            new()
            {
                ParameterName = MaxUpperLayerThicknessParameterName,
                DisplayName = "Макс. толщина слоя:",
                FullDescription = "Макс. толщина слоя верхн. жидкости",
                ValueType = ValueType.Float,
                Format = "F3",
                RangeHint = "0.1 … 100.0"
            }
        };

        // Rows follow the list order, so a definition's index is also its table row.
        var box = BuildParameterGroupBox("Режим работы уровнемера", parameters);

        // Ссылки на контролы максимальной толщины слоя — для toggle видимости
        if (box.Controls.Count > 0 && box.Controls[0] is TableLayoutPanel table)
        {
            var idx = parameters.FindIndex(p => p.ParameterName == MaxUpperLayerThicknessParameterName);
            if (idx >= 0)
            {
                _maxThicknessRowLabel = table.GetControlFromPosition(0, idx) as Label;
                _maxThicknessReadButton = table.GetControlFromPosition(2, idx) as Button;
            }
        }

        // Wires user selections on the mode combo to the same mode handling that reads and imports
        // use.
        if (_parameterControls.TryGetValue("Режим измерения", out var modeControl) && modeControl.Control is ComboBox modeCb)
        {
            modeCb.SelectedIndexChanged += (_, _) =>
            {
                // Selections made while the combo's Tag is "ProgrammaticChange" are ignored here;
                // the read, write and import paths raise the mode change themselves.
                if (modeCb.Tag?.ToString() == "ProgrammaticChange")
                {
                    return;
                }

                // Option values are bytes from CreateOptionsFromConfig, so the byte pattern
                // matches any configured item.
                if (modeCb.SelectedItem is IParameterOption option && option.Value is byte mode)
                {
                    RaiseMeasurementModeChangedIfNeeded(mode);
                }
            };
        }

        // Applies the initial disabled state (mode 0) as soon as the thickness row exists.
        ApplyMaxThicknessParameterAvailability();

        return box;
    }

    private GroupBox BuildAddressGroupBox()
    {
        // Offers addresses 0 to 15 as fixed numeric items, with no config lookup.
        var addressOptions = CreatePollAddressOptions();

        var parameters = new List<ParameterDefinition>
        {
            new()
            {
                ParameterName = "Адрес HART",
                DisplayName = "Адрес HART",
                ValueType = ValueType.Byte,
                ControlKind = ControlKind.ComboBox,
                Options = addressOptions
            }
        };

        return BuildParameterGroupBox("Адрес устройства", parameters);
    }

    private GroupBox BuildDynamicVariablesGroupBox()
    {
        // One option list instance is shared by all three combos; it holds values 0 to 12 and 251.
        var dynamicVariableOptions = CreateOptionsFromConfig(
            "VariableAssign",
            ((byte)0, "Уровень"),
            ((byte)1, "Дистанция"),
            ((byte)2, "Объем"),
            ((byte)3, "Температура электроники"),
            ((byte)4, "Дистанция раздела фаз"),
            ((byte)5, "Уровень раздела фаз"),
            ((byte)6, "Амплитуда пика ОИ"),
            ((byte)7, "Амплитуда пика ПС"),
            ((byte)8, "Амплитуда пика ПРС"),
            ((byte)9, "Слой верхнего продукта"),
            ((byte)10, "Контроль работоспособности"),
            ((byte)11, "Качество сигнала"),
            ((byte)12, "Соотношение сигнал/шум"),
            ((byte)251, "Не определено"));

        var parameters = new List<ParameterDefinition>
        {
            new()
            {
                ParameterName = "HART - Вторичная переменная",
                DisplayName = "Вторичная (SV):",
                ValueType = ValueType.Byte,
                ControlKind = ControlKind.ComboBox,
                Options = dynamicVariableOptions
            },
            new()
            {
                ParameterName = "HART - Третичная переменная",
                DisplayName = "Третичная (TV):",
                ValueType = ValueType.Byte,
                ControlKind = ControlKind.ComboBox,
                Options = dynamicVariableOptions
            },
            new()
            {
                ParameterName = "HART - Четверичная переменная",
                DisplayName = "Четверичная (QV):",
                ValueType = ValueType.Byte,
                ControlKind = ControlKind.ComboBox,
                Options = dynamicVariableOptions
            }
        };

        return BuildParameterGroupBox("Динамические переменные", parameters);
    }

    private GroupBox BuildTagGroupBox()
    {
        // For example, a null result gives 8, and the hint reads "до 8 символов ASCII".
        var techTagLength = _getParameterMaxLength("Технол. позиция") ?? 8;

        var techTagDefinition = new ParameterDefinition
        {
            ParameterName = "Технол. позиция",
            DisplayName = "Тех. позиция:",
            ValueType = ValueType.String,
            MaxLength = techTagLength,
            RangeHint = $"до {techTagLength} символов ASCII"
        };

        var box = new GroupBox
        {
            Text = "Технологическая позиция",
            Font = GroupBoxFont,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = DpiSize(220, 0)
        };

        // Two rows: label and text box first, then the buttons spanning both columns.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            RowCount = 2,
            Padding = new Padding(Dpi(6), Dpi(18), Dpi(6), Dpi(6))
        };

        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi(ParamRowHeight)));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var lbl = new Label
        {
            Text = techTagDefinition.DisplayName,
            AutoSize = true,
            Font = LabelFont,
            Anchor = AnchorStyles.Left,
            Margin = DpiPadding(3)
        };

        var textBox = new TextBox
        {
            Font = LabelFont,
            MaxLength = techTagLength,
            BackColor = ParameterFieldHelper.EmptyFieldBackgroundColor,
            Dock = DockStyle.Fill
        };
        ParameterFieldHelper.ApplyInputBorder(textBox);
        // Passes null handlers, unlike the other rows, which get their handlers from
        // ParameterFieldHelper.CreateValueControl.
        ParameterFieldHelper.AttachChangeHandlers(textBox, null);

        // The read button's initial state comes from IsInteractionAvailable at build time; the
        // write button starts disabled until UnlockWriteButton runs after a read or import. Both
        // go into the base lists so that later refreshes cover them.
        var findButton = ParameterFieldHelper.CreateReadButton(IsInteractionAvailable(), null, null, ButtonFont);
        findButton.AutoSize = true;
        findButton.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        findButton.Margin = DpiPadding(3);
        ReadButtons.Add(findButton);

        var writeButton = ParameterFieldHelper.CreateWriteButton(false, null, null, ButtonFont);
        writeButton.AutoSize = true;
        writeButton.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        writeButton.Margin = DpiPadding(3);
        WriteButtons.Add(writeButton);

        // Right-to-left flow puts the first added control, the write button, at the right edge
        // with the read button to its left.
        var actionPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };

        actionPanel.Controls.Add(writeButton);
        actionPanel.Controls.Add(findButton);

        // The lambdas capture this row's definition and controls, so each button acts only on its
        // own field.
        findButton.Click += async (_, _) => await ReadParameterAsync(techTagDefinition, textBox, findButton, writeButton);
        writeButton.Click += async (_, _) => await WriteParameterAsync(techTagDefinition, textBox, writeButton);

        layout.Controls.Add(lbl, 0, 0);
        layout.Controls.Add(textBox, 1, 0);
        layout.Controls.Add(actionPanel, 0, 1);
        layout.SetColumnSpan(actionPanel, 2);

        // Registered so imports and GetParameterNames include the tag like any other row.
        _parameterControls[techTagDefinition.ParameterName] = (textBox, techTagDefinition);
        _parameterWriteButtons[techTagDefinition.ParameterName] = writeButton;

        box.Controls.Add(layout);
        return box;
    }

    /// <summary>
    /// Builds one four-column row per definition: label at 60%, value at 25%, and auto-sized read
    /// and write buttons. A row index always equals the definition's index, which
    /// BuildMeasurementModeGroupBox depends on.
    /// </summary>
    private GroupBox BuildParameterGroupBox(string title, IReadOnlyList<ParameterDefinition> parameters)
    {
        var box = new GroupBox
        {
            Text = title,
            Font = GroupBoxFont,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = DpiSize(340, 0)
        };

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Font = LabelFont,
            ColumnCount = 4,
            RowCount = parameters.Count,
            Margin = new Padding(0),
            Padding = new Padding(Dpi(6), Dpi(18), Dpi(6), Dpi(6))
        };

        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60F));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        // One tooltip component is shared by every row in the group; the delays are in
        // milliseconds.
        var tooltip = new ToolTip
        {
            AutoPopDelay = 8000,
            InitialDelay = 400,
            ReshowDelay = 100
        };

        for (var i = 0; i < parameters.Count; i++)
        {
            // Declared inside the loop body, so each iteration's click lambdas capture their own
            // definition.
            var definition = parameters[i];
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi(ParamRowHeight)));

            var label = new Label
            {
                Text = definition.DisplayName,
                AutoSize = false,
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = LabelFont,
                Dock = DockStyle.Fill,
                Margin = DpiPadding(3)
            };

            var valueControl = CreateValueControl(definition);
            valueControl.Dock = DockStyle.Fill;
            valueControl.Font = LabelFont;

            var readButton = ParameterFieldHelper.CreateReadButton(IsInteractionAvailable(), null, null, null, null, DpiScale);
            readButton.Font = ButtonFont;
            readButton.AutoSize = true;
            readButton.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            readButton.Anchor = AnchorStyles.Top;

            var writeButton = ParameterFieldHelper.CreateWriteButton(false, null, null, null, null, DpiScale);
            writeButton.Font = ButtonFont;
            writeButton.AutoSize = true;
            writeButton.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            writeButton.Anchor = AnchorStyles.Top;

            // FullDescription falls back to DisplayName for rows that have no longer text.
            AddCombinedTooltip(tooltip, label, valueControl, definition.FullDescription ?? definition.DisplayName, definition.RangeHint);

            ReadButtons.Add(readButton);
            WriteButtons.Add(writeButton);

            readButton.Click += async (_, _) => await ReadParameterAsync(definition, valueControl, readButton, writeButton);
            writeButton.Click += async (_, _) => await WriteParameterAsync(definition, valueControl, writeButton);

            layout.Controls.Add(label, 0, i);
            layout.Controls.Add(valueControl, 1, i);
            layout.Controls.Add(readButton, 2, i);
            layout.Controls.Add(writeButton, 3, i);

            // A later definition with the same name overwrites the entry, and imports then reach
            // only the last control.
            _parameterControls[definition.ParameterName] = (valueControl, definition);
            _parameterWriteButtons[definition.ParameterName] = writeButton;
        }

        box.Controls.Add(layout);
        return box;
    }

    /// <summary>
    /// Disables the read button while the delegate runs; the finally block re-evaluates all buttons
    /// even when the read throws.
    /// </summary>
    private async Task ReadParameterAsync(
        ParameterDefinition definition,
        Control valueControl,
        Button readButton,
        Button writeButton)
    {
        readButton.Enabled = false;
        try
        {
            var value = await _readParameterAsync(definition.ParameterName);
            // A null result skips the update, so the control, the write button and the mode stay
            // as they were.
            if (value != null)
            {
                // The helper's result is not checked here, so any non-null read unlocks the write
                // button.
                ParameterFieldHelper.SetControlValue(
                    valueControl,
                    value,
                    definition.Options?.Cast<object>().ToList(),
                    definition.Format);

                UnlockWriteButton(writeButton);

                // A read mode value updates the tank image and notifies listeners just as an
                // import does.
                if (definition.ParameterName == "Режим измерения")
                {
                    RaiseMeasurementModeChangedIfNeeded(value);
                }
            }
        }
        finally
        {
            RefreshButtonStates();
        }
    }

    private async Task WriteParameterAsync(ParameterDefinition definition, Control valueControl, Button writeButton)
    {
        // Input is validated before the button is disabled or the device is called; invalid text
        // shows a warning and stops here.
        var valueType = ConvertToParameterValueType(definition.ValueType);
        if (!ParameterFieldHelper.TryGetControlValue(valueControl, valueType, out var newValue, out var error))
        {
            MessageBox.Show(error ?? "Некорректное значение", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The button is disabled only for the write itself; RefreshButtonStates in finally decides
        // its state afterward.
        writeButton.Enabled = false;
        try
        {
            var success = await _writeParameterAsync(definition.ParameterName, newValue);
            if (success)
            {
                // A white background marks the field as matching the device after a successful
                // write.
                if (valueControl is TextBox textBox)
                {
                    textBox.BackColor = Color.White;
                }
                else if (valueControl is ComboBox comboBox)
                {
                    comboBox.BackColor = Color.White;
                }

                if (definition.ParameterName == "Режим измерения")
                {
                    // The mode combo is Byte-typed, so the converted value normally takes the byte
                    // case of the mode check.
                    RaiseMeasurementModeChangedIfNeeded(newValue);
                }

                // Only success is reported here; a false result simply falls through to the
                // refresh.
                MessageBox.Show($"{definition.DisplayName} успешно записан", "Успешно",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        finally
        {
            RefreshButtonStates();
        }
    }

    private void UpdateTankImage()
    {
        if (_pictureBox == null || _pictureBox.IsDisposed)
        {
            return;
        }

        // For example, mode 0 with tube mounting gives the extended probe image, while mode 1 or
        // any other unknown value gives the partial image.
        var imageFile = _measurementMode switch
        {
            0 => _isTubeMounting
                ? "single_phase_extended_probe.png"
                : "single_phase_partial.png",
            2 => "level_at_sensor_end.png",
            3 => "two_phase_interface.png",
            _ => "single_phase_partial.png"
        };

        var image = ImageHelper.LoadImage(imageFile);
        // A missing file keeps the current image instead of clearing it.
        if (image == null)
        {
            return;
        }

        // The old image is disposed only after the new one is assigned, so the picture box never
        // shows a disposed image.
        var oldImage = _pictureBox.Image;
        _pictureBox.Image = image;
        oldImage?.Dispose();
    }

    private void RaiseMeasurementModeChangedIfNeeded(object? value)
    {
        byte mode;

        // Only a byte or an int from 0 to 255 counts: int 3 becomes mode 3, while int 300 or a
        // float 3.0 returns with no state change and no event.
        switch (value)
        {
            case byte b:
                mode = b;
                break;
            case int i when i is >= 0 and <= byte.MaxValue:
                mode = (byte)i;
                break;
            default:
                return;
        }

        // The field and image are updated before the event, and RefreshButtonStates runs last so
        // the thickness gating reflects the new mode.
        _measurementMode = mode;
        UpdateTankImage();

        MeasurementModeChanged?.Invoke(this, mode);
        RefreshButtonStates();
    }

    private void ApplyMaxThicknessParameterAvailability()
    {
        // Only mode 3, "Уровень + раздел фаз", allows the upper-layer thickness to be edited.
        var shouldEnable = _measurementMode == 3;

        if (_maxThicknessRowLabel != null && !_maxThicknessRowLabel.IsDisposed)
        {
            _maxThicknessRowLabel.Enabled = shouldEnable;
        }

        if (_parameterControls.TryGetValue(MaxUpperLayerThicknessParameterName, out var entry)
            && !entry.Control.IsDisposed)
        {
            entry.Control.Enabled = shouldEnable;
        }

        if (_maxThicknessReadButton != null && !_maxThicknessReadButton.IsDisposed)
        {
            // The read button also needs IsInteractionAvailable, so a disconnected device keeps it
            // off even in mode 3.
            _maxThicknessReadButton.Enabled = IsInteractionAvailable() && shouldEnable;
        }

        if (_parameterWriteButtons.TryGetValue(MaxUpperLayerThicknessParameterName, out var writeButton)
            && !writeButton.IsDisposed)
        {
            // This step can only switch the write button off; in mode 3 it keeps its current
            // state, so it is enabled only after an unlock.
            writeButton.Enabled = shouldEnable && writeButton.Enabled;
        }
    }

    private Control CreateValueControl(ParameterDefinition definition)
    {
        // A combo box is used only when the kind is ComboBox and options exist; otherwise the
        // helper builds a text box limited by MaxLength.
        var usesComboBox = definition.ControlKind == ControlKind.ComboBox && definition.Options != null;
        var options = definition.Options?.Cast<object>().ToList();
        return ParameterFieldHelper.CreateValueControl(usesComboBox, options, definition.MaxLength, DpiScale);
    }

    private static void AddCombinedTooltip(
        ToolTip toolTip,
        Label label,
        Control valueControl,
        string displayName,
        string? rangeHint)
    {
        // The label tooltip shows the description with the range on a second line, for example
        // "Отн. диэл. проницаемость газа" then "Диапазон: 1.0 … 5.0". The value control gets the
        // range alone, and no tooltip at all when there is no range.
        var labelTooltip = displayName;
        if (!string.IsNullOrWhiteSpace(rangeHint))
        {
            labelTooltip += Environment.NewLine + "Диапазон: " + rangeHint;
        }

        toolTip.SetToolTip(label, labelTooltip);

        if (!string.IsNullOrWhiteSpace(rangeHint))
        {
            toolTip.SetToolTip(valueControl, "Диапазон: " + rangeHint);
        }
    }

    /// <summary>
    /// Maps the local enum to the helper's type; any value outside the listed cases becomes String.
    /// </summary>
    private static ParameterValueType ConvertToParameterValueType(ValueType valueType) => valueType switch
    {
        ValueType.Float => ParameterValueType.Float,
        ValueType.Byte => ParameterValueType.Byte,
        ValueType.SByte => ParameterValueType.SByte,
        ValueType.String => ParameterValueType.String,
        _ => ParameterValueType.String
    };

    /// <summary>
    /// Produces 16 options whose text is the number itself, from 0 to 15.
    /// </summary>
    private static IReadOnlyList<ParameterOption> CreatePollAddressOptions()
    {
        var options = new List<ParameterOption>();
        for (byte address = 0; address <= 15; address++)
        {
            options.Add(new ParameterOption(address.ToString(), address));
        }

        return options;
    }

    /// <summary>
    /// Values and order always come from entries, and config can only rename them. When no config
    /// is loaded, the fallback texts are used. Otherwise each value's decimal string is the key,
    /// for example 251 looks up "251", and a missing or blank entry keeps the fallback.
    /// </summary>
    private static IReadOnlyList<ParameterOption> CreateOptionsFromConfig(string sectionName, params (byte Value, string Fallback)[] entries)
    {
        var options = new List<ParameterOption>();

        if (!ConfigurationManager.IsConfigurationLoaded)
        {
            foreach (var (value, fallback) in entries)
            {
                options.Add(new ParameterOption(fallback, value));
            }

            return options;
        }

        var section = ConfigurationManager.CurrentConfiguration.GetSection(sectionName);
        foreach (var (value, fallback) in entries)
        {
            var key = value.ToString();
            var text = section.TryGetValue(key, out var configured) && !string.IsNullOrWhiteSpace(configured)
                ? configured
                : fallback;

            options.Add(new ParameterOption(text, value));
        }

        return options;
    }

    /// <summary>
    /// Theme fonts are shared by all instances and every control built here.
    /// </summary>
    private static readonly Font LabelFont = AppTheme.Label;
    private static readonly Font GroupBoxFont = AppTheme.GroupBoxTitle;
    private static readonly Font ButtonFont = AppTheme.Button;

    /// <summary>
    /// A local list of value kinds, translated for the helper by ConvertToParameterValueType.
    /// </summary>
    private enum ValueType
    {
        Float,
        Byte,
        SByte,
        String
    }

    private enum ControlKind
    {
        TextBox,
        ComboBox
    }

    /// <summary>
    /// ToString returns Text so combo boxes display the label while the value stays in Value.
    /// </summary>
    private sealed class ParameterOption : IParameterOption
    {
        public ParameterOption(string text, object? value)
        {
            Text = text;
            Value = value;
        }

        public string Text { get; }

        public object? Value { get; }

        public override string ToString() => Text;
    }

    /// <summary>
    /// Init-only description of one row; BuildParameterGroupBox and the read, write and import
    /// paths take name, type, format and options from it.
    /// </summary>
    private sealed class ParameterDefinition
    {
        public required string ParameterName { get; init; }

        public required string DisplayName { get; init; }

        public string? FullDescription { get; init; }

        public ValueType ValueType { get; init; }

        public string? Format { get; init; }

        public string? RangeHint { get; init; }

        public int? MaxLength { get; init; }

        public ControlKind ControlKind { get; init; }

        public IReadOnlyList<ParameterOption>? Options { get; init; }
    }
}
