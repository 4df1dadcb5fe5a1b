/*
 * Builds the calibration screen for one HART device from WinForms controls and ties each field to
 * device reads, writes and commands. The constructor stores the read and write delegates and the
 * view mode, and CreateUI builds either one section or, in AllSections mode, a three-tab set.
 * Every parameter row passes through WireParameterToGrid, which registers its value control and
 * write button by parameter name; ApplyParameterValue, the post-trim highlight and the bulk
 * near-zone reread later find rows through those two dictionaries. Command rows bypass the
 * delegates, send HART commands through HartDriver themselves and report results in message boxes
 * and the log.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using HartLevelMonitor.Core;
using HartLevelMonitor.Drivers;
using HartLevelMonitor.UI.Controls;
using HartLevelMonitor.UI.Helpers;

namespace HartLevelMonitor.UI.Modules.UltraFlex1300.Controls
{
    public class CalibrationTabControl : BaseTabControl
    {
        /// <summary>
        /// Selects what CreateUI builds. AllSections gives a TabControl with three tabs: a
        /// single-column distance list, a single-column current list and the near-zone panel. Each
        /// other value builds just one section. DistanceOnly and CurrentOnly use the two-column
        /// grouped layout, and the near-zone panel is the same in both cases. The fixed-current
        /// command rows exist only in CurrentOnly.
        /// </summary>
        public enum CalibrationViewMode
        {
            AllSections,
            DistanceOnly,
            CurrentOnly,
            NearZoneOnly
        }

        /// <summary>
        /// Target type used when a TextBox value is parsed for writing. Float uses
        /// invariant-culture float parsing, Byte and SByte use integer parsing limited to their
        /// natural ranges, and String passes the trimmed text through. ComboBox rows ignore it and
        /// send the selected option's Value exactly as stored.
        /// </summary>
        private enum CalibrationValueType
        {
            Float,
            Byte,
            SByte,
            String
        }

        /// <summary>
        /// ComboBox is honoured only when Options is also set; otherwise useCombo is false, which
        /// the TextBox cast in BuildFixedCurrentModeGroupBox shows yields a text box.
        /// </summary>
        private enum CalibrationControlKind
        {
            TextBox,
            ComboBox
        }

        /// <summary>
        /// Item placed in a ComboBox. ToString returns Text, which WinForms displays for an item
        /// when no DisplayMember is set. Value carries the raw value, a boxed byte in every
        /// definition here, which TryGetCalibrationControlValue hands on unchanged.
        /// </summary>
        private sealed class CalibrationOption : IParameterOption
        {
            public CalibrationOption(string text, object value)
            {
                Text = text;
                Value = value;
            }

            public string Text { get; }

            public object Value { get; }

            public override string ToString() => Text;
        }

        /// <summary>
        /// Static description of one row. ParameterName is the key passed to the read and write
        /// delegates and stored in _parameterControls, and DisplayName is only the label text. The
        /// remaining properties shape the editor, its tooltip and how its text is parsed. Both
        /// names are required members, so an initializer that omits either does not compile.
        /// </summary>
        private sealed class CalibrationParameterDefinition
        {
            public required string ParameterName { get; init; }
            public required string DisplayName { get; init; }
            public CalibrationValueType ValueType { get; init; }
            public string? Format { get; init; }
            public string? RangeHint { get; init; }
            public int? MaxLength { get; init; }
            public CalibrationControlKind ControlKind { get; init; } = CalibrationControlKind.TextBox;
            public IReadOnlyList<CalibrationOption>? Options { get; init; }
        }

        /// <summary>
        /// Reads one parameter by name. A null result is treated everywhere in this class as no
        /// value, and the control is then left untouched.
        /// </summary>
        private readonly Func<string, Task<object?>> _readParameterAsync;
        /// <summary>
        /// Optional read delegate used only by ReadAllUpperZoneParametersAsync; when it is null,
        /// that bulk read falls back to _readParameterAsync.
        /// </summary>
        private readonly Func<string, Task<object?>>? _readParameterSilentAsync;
        /// <summary>
        /// Writes a parsed value by parameter name. Only a true result turns the field white and
        /// shows the success box; a false result changes nothing here apart from the button
        /// refresh.
        /// </summary>
        private readonly Func<string, object, Task<bool>> _writeParameterAsync;
        private readonly CalibrationViewMode _viewMode;
        /// <summary>
        /// Registry of parameter rows keyed by ParameterName, filled by WireParameterToGrid. A
        /// later row with the same name replaces the earlier entry, so ApplyParameterValue, the
        /// post-trim highlight and the bulk read reach only the last control registered under that
        /// name. The trim and fixed-current command rows are not stored here.
        /// </summary>
        private readonly Dictionary<string, (Control control, CalibrationParameterDefinition definition)> _parameterControls = new();
        /// <summary>
        /// Write button of each registered row, with the same keys as _parameterControls, so that a
        /// value set from outside or by the bulk read can pass its row's button to
        /// UnlockWriteButton.
        /// </summary>
        private readonly Dictionary<string, Button> _parameterWriteButtons = new();
        /// <summary>
        /// Write buttons that send a HART command directly and have no read button, so no read ever
        /// precedes them. They are passed to UnlockWriteButton when created and again whenever
        /// interaction is available.
        /// </summary>
        private readonly List<Button> _commandOnlyWriteButtons = new();

        public CalibrationTabControl(
            HartSerialDriver hartDriver,
            byte[] deviceAddress,
            Func<string, Task<object?>> readParameterAsync,
            Func<string, object, Task<bool>> writeParameterAsync,
            Func<string, Task<object?>>? readParameterSilentAsync = null,
            CalibrationViewMode viewMode = CalibrationViewMode.AllSections)
        {
            // The fields are assigned before Initialize is called, so any member that Initialize
            // reaches already sees the delegates and the view mode.
            _readParameterAsync = readParameterAsync;
            _readParameterSilentAsync = readParameterSilentAsync;
            _writeParameterAsync = writeParameterAsync;
            _viewMode = viewMode;
            Initialize(hartDriver, deviceAddress);
        }

        protected override void OnConnectionUpdated()
        {
            // The base reacts to the connection change first. Command-only buttons are then
            // unlocked before RefreshButtonStates runs, so the refresh starts from the unlocked
            // state.
            base.OnConnectionUpdated();
            EnsureCommandOnlyWriteButtonsUnlocked();
            RefreshButtonStates();
        }

        private void EnsureCommandOnlyWriteButtonsUnlocked()
        {
            // Does nothing while IsInteractionAvailable is false.
            if (!IsInteractionAvailable())
            {
                return;
            }

            // In NearZoneOnly mode, the first button this class adds to WriteButtons is the trim
            // button, because BuildNearZoneMainGroupBox wires that row before any other. It is
            // also in _commandOnlyWriteButtons, and the loop passes those to UnlockWriteButton
            // together with the fixed-current buttons.
            if (_viewMode == CalibrationViewMode.NearZoneOnly && WriteButtons.Count > 0)
            {
                UnlockWriteButton(WriteButtons[0]);
            }

            foreach (var btn in _commandOnlyWriteButtons)
            {
                UnlockWriteButton(btn);
            }
        }

        public override void SetButtonsEnabled(bool enabled)
        {
            // When enabling, the command-only buttons are unlocked before the base applies the
            // enabled state; when disabling, only the base call runs.
            if (enabled)
            {
                EnsureCommandOnlyWriteButtonsUnlocked();
            }

            base.SetButtonsEnabled(enabled);
        }

        protected override void CreateUI()
        {
            // Each single-section mode adds one scroll container and returns at once, so only
            // AllSections reaches the TabControl below.
            if (_viewMode == CalibrationViewMode.DistanceOnly)
            {
                Controls.Add(CreateDistanceCalibrationGroupedUI());
                return;
            }

            if (_viewMode == CalibrationViewMode.CurrentOnly)
            {
                Controls.Add(CreateCurrentCalibrationGroupedUI());
                return;
            }

            if (_viewMode == CalibrationViewMode.NearZoneOnly)
            {
                Controls.Add(CreateUpperZoneSettingsPanel());
                return;
            }

            // In AllSections mode the distance and current tabs use the flat single-column lists,
            // not the two-column grouped boxes, and the current tab has no fixed-current command
            // rows. The near-zone tab reuses the same panel as NearZoneOnly.
            var tabControl = new TabControl { Dock = DockStyle.Fill };

            var distanceTab = new TabPage { Text = "Калибровка дистанции" };
            var currentTab = new TabPage { Text = "Калибровка токового выхода" };
            var upperZoneTab = new TabPage { Text = "Настройка ближней зоны измерений" };

            distanceTab.Controls.Add(CreateCalibrationParametersPanel(GetDistanceCalibrationParameters()));
            currentTab.Controls.Add(CreateCalibrationParametersPanel(GetCurrentCalibrationParameters()));
            upperZoneTab.Controls.Add(CreateUpperZoneSettingsPanel());

            tabControl.TabPages.Add(distanceTab);
            tabControl.TabPages.Add(currentTab);
            tabControl.TabPages.Add(upperZoneTab);

            Controls.Add(tabControl);
        }

        private Control CreateCalibrationParametersPanel(IReadOnlyList<CalibrationParameterDefinition> parameters)
        {
            // Builds a one-column parameter list inside a scroll container. Each definition gets
            // its own auto-sized row at column offset 0, and all rows share one ToolTip. The
            // section panel is docked Top with AutoSize off, so its height is set by hand from the
            // layout's preferred height.
            return CreateScrollContainer(
                GetSingleColumnCalibrationMinWidth(),
                (content) =>
                {
                    var layout = ParameterFieldHelper.CreateParametersLayout(parameters.Count, DpiScale);
                    var tooltip = new ToolTip();
                    layout.MinimumSize = new Size(GetSingleColumnCalibrationMinWidth(), 0);

                    for (int i = 0; i < parameters.Count; i++)
                    {
                        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                        WireParameterToGrid(layout, parameters[i], i, 0, tooltip);
                    }

                    var sectionPanel = ParameterFieldHelper.CreateParametersSection(layout, DpiScale);
                    sectionPanel.Dock = DockStyle.Top;
                    sectionPanel.AutoSize = false;
                    layout.Dock = DockStyle.Fill;
                    layout.AutoSize = false;

                    // Measures the layout at the section's current width, because wrapped labels
                    // make the height depend on the width, then adds the section padding. The
                    // width is clamped to at least 1 so an unsized panel still gets a measurement.
                    // The height is assigned only when it differs, so the same value does not
                    // trigger another layout.
                    void FitSectionToLayout()
                    {
                        int w = Math.Max(sectionPanel.ClientSize.Width, 1);
                        int desired = layout.GetPreferredSize(new Size(w, 0)).Height + sectionPanel.Padding.Vertical;
                        if (sectionPanel.Height != desired)
                        {
                            sectionPanel.Height = desired;
                        }
                    }

                    // Refits on three events: the grid laying out, the section being resized (a
                    // new width changes the wrapping), and the content panel laying out after the
                    // scroll container widens it.
                    layout.Layout += (_, _) => FitSectionToLayout();
                    sectionPanel.SizeChanged += (_, _) => FitSectionToLayout();
                    content.Controls.Add(sectionPanel);
                    content.Layout += (_, _) => FitSectionToLayout();
                });
        }

        private void WireParameterToGrid(
            TableLayoutPanel layout,
            CalibrationParameterDefinition definition,
            int row,
            int colOffset,
            ToolTip toolTip)
        {
            // Creates one row in four consecutive cells starting at colOffset: label, value
            // control, read button and write button. colOffset is 0 for the left half and 4 for
            // the right half of an eight-column grid. The read button's starting state comes from
            // IsInteractionAvailable at creation time. Both buttons join the base ReadButtons and
            // WriteButtons lists.
            var label = ParameterFieldHelper.CreateParameterLabel(definition.DisplayName, DpiScale);
            ApplyCalibrationGridLabelLayout(label);
            var valueControl = CreateCalibrationValueControl(definition);
            ApplyCalibrationGridValueLayout(valueControl);
            bool connected = IsInteractionAvailable();
            float dpi = DpiScale;
            var readButton = ParameterFieldHelper.CreateReadButton(connected, dpiScale: dpi);
            ApplyCalibrationGridButtonLayout(readButton);
            var writeButton = ParameterFieldHelper.CreateWriteButton(dpiScale: dpi);
            ApplyCalibrationGridButtonLayout(writeButton);
            // A null RangeHint reaches the helper as an empty string.
            ParameterFieldHelper.AddRangeHintTooltip(toolTip, definition.RangeHint ?? string.Empty, label, valueControl);

            ReadButtons.Add(readButton);
            WriteButtons.Add(writeButton);

            // Disables its own button for the call and fills the control only when the delegate
            // returns non-null. It passes the write button to UnlockWriteButton even when nothing
            // came back. An exception from the delegate skips the unlock, but RefreshButtonStates
            // in finally still runs.
            readButton.Click += async (s, e) =>
            {
                readButton.Enabled = false;
                try
                {
                    var value = await _readParameterAsync(definition.ParameterName);
                    if (value != null)
                    {
                        SetCalibrationControlValue(definition, valueControl, value);
                    }
                    UnlockWriteButton(writeButton);
                }
                finally
                {
                    RefreshButtonStates();
                }
            };

            // The value is parsed before the button is disabled, so an invalid entry only shows a
            // warning and leaves the button as it was. For example, "1,5" in a Float row fails,
            // because invariant parsing with NumberStyles.Float rejects the comma, while "1.5" and
            // "1e-3" succeed.
            writeButton.Click += async (s, e) =>
            {
                if (!TryGetCalibrationControlValue(
                        definition,
                        valueControl,
                        out var newValue,
                        out var error))
                {
                    MessageBox.Show(error ?? "Некорректное значение", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                writeButton.Enabled = false;
                try
                {
                    // newValue is non-null here, because each success path of
                    // TryGetCalibrationControlValue assigns a parsed number, an option Value or
                    // the trimmed text.
                    if (await _writeParameterAsync(definition.ParameterName, newValue!))
                    {
                        if (valueControl is TextBox tb)
                        {
                            tb.BackColor = Color.White;
                        }
                        else if (valueControl is ComboBox cb)
                        {
                            cb.BackColor = Color.White;
                        }
                        MessageBox.Show($"{definition.DisplayName} успешно записан", "Успешно", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                finally
                {
                    // Runs after success, a false result or an exception from the write, so the
                    // disabled button is always re-evaluated once a write was attempted.
                    RefreshButtonStates();
                }
            };

            // colOffset shifts all four cells, so a right-hand row with offset 4 fills columns 4
            // to 7.
            layout.Controls.Add(label, 0 + colOffset, row);
            layout.Controls.Add(valueControl, 1 + colOffset, row);
            layout.Controls.Add(readButton, 2 + colOffset, row);
            layout.Controls.Add(writeButton, 3 + colOffset, row);

            // Indexer assignment rather than Add, so a repeated ParameterName overwrites the
            // earlier entry instead of throwing.
            _parameterControls[definition.ParameterName] = (valueControl, definition);
            _parameterWriteButtons[definition.ParameterName] = writeButton;
        }

        private static void ApplyCalibrationGridButtonLayout(Button button)
        {
            // Anchor None centres the button in its TableLayoutPanel cell, and GrowAndShrink lets
            // the AutoSize column follow the button's own text width.
            button.AutoSize = true;
            button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            button.Anchor = AnchorStyles.None;
        }

        private void ApplyCalibrationGridLabelLayout(Label label)
        {
            // Anchoring to both sides stretches the label across its column, which gives word wrap
            // a fixed width to break at. The same DPI-scaled margin as the value control keeps the
            // cells aligned.
            label.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            label.Margin = ParameterFieldHelper.GetScaledControlMargin(DpiScale);
            ParameterFieldHelper.ConfigureWordWrapLabel(label);
        }

        private void ApplyCalibrationGridValueLayout(Control valueControl)
        {
            // Left|Top keeps the value control at its own width in the cell's top-left corner. In
            // an auto-sized row whose label wraps, the field stays at the top of the row instead
            // of stretching or centring.
            valueControl.Anchor = AnchorStyles.Left | AnchorStyles.Top;
            valueControl.Margin = ParameterFieldHelper.GetScaledControlMargin(DpiScale);
        }

        private Control CreateDistanceCalibrationGroupedUI()
        {
            // Two-column distance view: main and additional coefficients with wrapping labels, and
            // the linearization table with fixed-height rows, stacked in one scroll container at
            // the two-column minimum width.
            return CreateScrollContainer(
                GetTwoColumnCalibrationMinWidth(),
                (content) =>
                {
                    var mainGroup = BuildTwoColumnCalibrationGroupBox("Основные параметры калибровки", GetMainCalibrationRows(), longLabels: true);
                    var extraGroup = BuildTwoColumnCalibrationGroupBox("Дополнительные параметры калибровки", GetAdditionalCalibrationRows(), longLabels: true);
                    var linearGroup = BuildTwoColumnCalibrationGroupBox("Таблица линеаризации", GetLinearizationRows());

                    var gapAfterLinear = new Panel { Dock = DockStyle.Top, Height = Dpi(12), BackColor = SystemColors.Control };

                    // Добавление в обратном порядке: первый = внизу, последний = сверху.
                    var gapBeforeLinear = new Panel { Dock = DockStyle.Top, Height = Dpi(12), BackColor = SystemColors.Control };
                    // With Dock Top, WinForms places later-added controls above earlier ones. The
                    // order from the top is therefore mainGroup, a 12-unit gap, extraGroup,
                    // another gap, then linearGroup at the bottom. Reordering these Add calls
                    // reorders the sections on screen.
                    content.Controls.Add(linearGroup);
                    content.Controls.Add(gapBeforeLinear);
                    content.Controls.Add(extraGroup);
                    content.Controls.Add(gapAfterLinear);
                    content.Controls.Add(mainGroup);
                });
        }

        private GroupBox BuildTwoColumnCalibrationGroupBox(
            string title,
            IReadOnlyList<(CalibrationParameterDefinition? left, CalibrationParameterDefinition? right)> rows,
            bool longLabels = false)
        {
            // Builds a titled box with an eight-column grid that holds two parameter rows per
            // line. Columns 0 to 3 take the left definition and 4 to 7 the right; a null side
            // leaves its four cells empty. longLabels gives auto-sized rows for wrapping labels;
            // otherwise every row has the fixed GetCalibrationRowHeight height.
            var groupBox = new GroupBox
            {
                Text = title,
                Font = AppTheme.GroupBoxTitle
            };

            var grid = new TableLayoutPanel
            {
                ColumnCount = 8,
                RowCount = rows.Count,
                Padding = new Padding(Dpi(6), Dpi(2), Dpi(6), Dpi(6))
            };

            // The two label columns split the spare width 50/50, both value columns are fixed at
            // this width, and the four button columns size to their buttons.
            int valueColMin = Dpi(110);

            // col0: labelLeft  col1: valueLeft  col2: readLeft   col3: writeLeft
            // col4: labelRight col5: valueRight  col6: readRight  col7: writeRight
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, valueColMin));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, valueColMin));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            var tooltip = new ToolTip();

            int rowHeight = GetCalibrationRowHeight();
            for (int i = 0; i < rows.Count; i++)
            {
                // For the linearization table, where longLabels is false, each of its nine rows is
                // a fixed Dpi(28) high. In the main distance box, a label that wraps onto two
                // lines makes its row taller.
                grid.RowStyles.Add(longLabels
                    ? new RowStyle(SizeType.AutoSize)
                    : new RowStyle(SizeType.Absolute, rowHeight));

                var row = rows[i];

                if (row.left != null)
                {
                    WireParameterToGrid(grid, row.left, i, 0, tooltip);
                }

                if (row.right != null)
                {
                    WireParameterToGrid(grid, row.right, i, 4, tooltip);
                }
            }

            // The minimum width keeps the eight columns from shrinking below the width the scroll
            // content is built for, so a narrow viewport scrolls sideways instead of squeezing the
            // grid.
            grid.MinimumSize = new Size(GetTwoColumnCalibrationMinWidth(), 0);

            groupBox.Controls.Add(grid);
            ConfigureStackedGroupBox(groupBox, grid);
            return groupBox;
        }

        /// <summary>
        /// GroupBox внутри вертикальной прокрутки: Top-стыковка и высота по содержимому,
        /// иначе при AutoSize TableLayoutPanel может занимать всё доступное пространство.
        /// </summary>
        private void ConfigureStackedGroupBox(GroupBox gb, Control inner)
        {
            // The box height is not left to AutoSize but computed from the grid's preferred height
            // at the box's current width.
            gb.Dock = DockStyle.Top;
            gb.AutoSize = false;
            inner.Dock = DockStyle.Fill;
            inner.AutoSize = false;

            void Fit() => FitGroupBoxHeight(gb);

            // Refits when the grid lays out, when the grid resizes and when the box resizes,
            // because a width change alters label wrapping and so the needed height. The direct
            // call sizes the box once right away.
            inner.Layout += (_, _) => Fit();
            inner.SizeChanged += (_, _) => Fit();
            gb.SizeChanged += (_, _) => Fit();
            Fit();
        }

        private void FitGroupBoxHeight(GroupBox gb)
        {
            // A box with no child is left at its current height.
            if (gb.Controls.Count == 0)
            {
                return;
            }

            var inner = gb.Controls[0];
            if (inner == null)
            {
                return;
            }

            // Measures the first child at the box's client width, clamped to at least 1. If that
            // measure gives zero or less, the child's PreferredSize height is used instead.
            int w = Math.Max(gb.ClientSize.Width, 1);
            int innerH = inner.GetPreferredSize(new Size(w, 0)).Height;
            if (innerH <= 0)
            {
                innerH = inner.PreferredSize.Height;
            }

            // padding GroupBox + запас под заголовок
            int desired = innerH + gb.Padding.Vertical + Dpi(14);
            // Changes of one pixel or less are ignored, so a refit triggered by its own resize
            // cannot flip the height back and forth. Example with Dpi(14) equal to 14: a 200-high
            // grid with 10 padding top and bottom gives 234, so a box that is already 233 or 235
            // high keeps its height.
            if (Math.Abs(gb.Height - desired) > 1)
            {
                gb.Height = desired;
            }
        }

        private int GetCalibrationRowHeight()
        {
            // Fixed row height for grids built with longLabels false, such as the linearization
            // and suppression tables.
            return Dpi(28);
        }

        private int GetTwoColumnCalibrationMinWidth()
        {
            // col0 label + col1 value + col2 read + col3 write  (левый блок)
            // col4 label + col5 value + col6 read + col7 write  (правый блок)
            int labelW = Dpi(110);
            int valueW = Dpi(95);
            int buttonW = Dpi(110);
            int gap = Dpi(12);
            return gap + 2 * (buttonW + labelW + 2 * valueW);
        }

        private int GetSingleColumnCalibrationMinWidth()
        {
            // With Dpi returning its argument this gives 200 + 260 + 2 × 95 + 24 = 674.
            int labelMinWidth = Dpi(260);
            int valueWidth = Dpi(95);
            return Dpi(200) + labelMinWidth + 2 * valueWidth + Dpi(24);
        }

        private Panel CreateScrollContainer(int minContentWidth, Action<Panel> buildContent)
        {
            // Wraps content in an auto-scrolling panel. The content panel is not docked. Its width
            // follows the viewport but never drops below minContentWidth, so a narrow window gets
            // a horizontal scroll bar. Its height equals the lowest Bottom among its children, so
            // vertical scrolling covers exactly the stacked sections.
            var scroll = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = SystemColors.Control,
                Padding = DpiPadding(10)
            };

            var content = new Panel
            {
                Location = Point.Empty,
                MinimumSize = new Size(minContentWidth, 0),
                Width = minContentWidth,
                AutoSize = false
            };

            // buildContent runs before the content panel is added to the scroll panel, so the
            // children already exist when the first fit happens.
            buildContent(content);

            scroll.Controls.Add(content);

            void FitContentHeight()
            {
                // The largest Bottom of all children, at least 1; with Dock Top children this
                // equals the height of the stack. The height is assigned only when it changes, to
                // avoid a loop with content.Layout.
                int bottom = 0;
                foreach (Control c in content.Controls)
                {
                    bottom = Math.Max(bottom, c.Bottom);
                }

                int h = Math.Max(bottom, 1);
                if (content.Height != h)
                {
                    content.Height = h;
                }
            }

            void ApplyViewportWidth()
            {
                // The viewport width excludes the scroll panel's padding. A width of zero or less
                // means there is no real size yet, so nothing changes. Example: a client width of
                // 900 with 10 padding per side gives 880, which is above a minimum of 832, so the
                // content becomes 880 wide. At 700 the result of 680 is raised to 832, and the
                // panel scrolls sideways.
                int client = scroll.ClientSize.Width - scroll.Padding.Horizontal;
                if (client <= 0)
                {
                    return;
                }

                int w = Math.Max(client, minContentWidth);
                if (content.Width != w)
                {
                    content.Width = w;
                }

                FitContentHeight();
            }

            // Width is reapplied on resize, on layout and on handle creation, so the first real
            // client width is picked up once the handle exists. Each of these paths ends in
            // FitContentHeight.
            content.Layout += (_, _) => FitContentHeight();
            scroll.Resize += (_, _) => ApplyViewportWidth();
            scroll.Layout += (_, _) => ApplyViewportWidth();
            scroll.HandleCreated += (_, _) => ApplyViewportWidth();
            return scroll;
        }

        private IReadOnlyList<(CalibrationParameterDefinition? left, CalibrationParameterDefinition? right)> GetMainCalibrationRows()
        {
            // Three rows of distance coefficients in left/right pairs. Only ParameterName acts as
            // a key; DisplayName may differ from it, as in the third row's left entry, whose two
            // names differ in letter case.
            return new List<(CalibrationParameterDefinition? left, CalibrationParameterDefinition? right)>
            {
                (
                    new CalibrationParameterDefinition
                    {
                        ParameterName = "Калибровка дистанции - коэфф. коррекции 1",
                        DisplayName = "Калибровка дистанции - коэфф. коррекции 1",
                        ValueType = CalibrationValueType.Float,
                        Format = "F6"
                    },
                    new CalibrationParameterDefinition
                    {
                        ParameterName = "Калибровка дистанции - коэфф. масштабирования 1",
                        DisplayName = "Калибровка дистанции - коэфф. масштабирования 1",
                        ValueType = CalibrationValueType.Float,
                        Format = "F6",
                        RangeHint = "0 … 0.1"
                    }
                ),
                (
                    new CalibrationParameterDefinition
                    {
                        ParameterName = "Калибровка дистанции - коэфф. коррекции 2",
                        DisplayName = "Калибровка дистанции - коэфф. коррекции 2",
                        ValueType = CalibrationValueType.Float,
                        Format = "F6"
                    },
                    new CalibrationParameterDefinition
                    {
                        ParameterName = "Калибровка дистанции - коэфф. масштабирования 2",
                        DisplayName = "Калибровка дистанции - коэфф. масштабирования 2",
                        ValueType = CalibrationValueType.Float,
                        Format = "F6",
                        RangeHint = "0 … 0.1"
                    }
                ),
                (
                    new CalibrationParameterDefinition
                    {
                        ParameterName = "Опорная точка измерений - Смещение",
                        DisplayName = "Опорная точка измерений - смещение",
                        ValueType = CalibrationValueType.Float,
                        Format = "F6",
                        RangeHint = "-10 … 10"
                    },
                    new CalibrationParameterDefinition
                    {
                        ParameterName = "Калибровка дистанции - смещение начальной точки",
                        DisplayName = "Калибровка дистанции - смещение начальной точки",
                        ValueType = CalibrationValueType.Float,
                        Format = "F6",
                        RangeHint = "-0.4 … 0.4"
                    }
                )
            };
        }

        private IReadOnlyList<(CalibrationParameterDefinition? left, CalibrationParameterDefinition? right)> GetAdditionalCalibrationRows()
        {
            // Temperature terms A, B and C for distance; each row pairs the offset with the
            // coefficient of the same letter.
            return new List<(CalibrationParameterDefinition? left, CalibrationParameterDefinition? right)>
            {
                (
                    new CalibrationParameterDefinition
                    {
                        ParameterName = "Дистанция - смещение по темп. A",
                        DisplayName = "Дистанция - смещение по темп. A",
                        ValueType = CalibrationValueType.Float,
                        Format = "F6",
                        RangeHint = "-1 … 1"
                    },
                    new CalibrationParameterDefinition
                    {
                        ParameterName = "Дистанция - темп. коэфф. A",
                        DisplayName = "Дистанция - темп. коэфф. A",
                        ValueType = CalibrationValueType.Float,
                        Format = "F6",
                        RangeHint = "-1 … 1"
                    }
                ),
                (
                    new CalibrationParameterDefinition
                    {
                        ParameterName = "Дистанция - смещение по темп. B",
                        DisplayName = "Дистанция - смещение по темп. B",
                        ValueType = CalibrationValueType.Float,
                        Format = "F6",
                        RangeHint = "-1 … 1"
                    },
                    new CalibrationParameterDefinition
                    {
                        ParameterName = "Дистанция - темп. коэфф. B",
                        DisplayName = "Дистанция - темп. коэфф. B",
                        ValueType = CalibrationValueType.Float,
                        Format = "F6",
                        RangeHint = "-1 … 1"
                    }
                ),
                (
                    new CalibrationParameterDefinition
                    {
                        ParameterName = "Дистанция - смещение по темп. C",
                        DisplayName = "Дистанция - смещение по темп. C",
                        ValueType = CalibrationValueType.Float,
                        Format = "F6",
                        RangeHint = "-10 … 10"
                    },
                    new CalibrationParameterDefinition
                    {
                        ParameterName = "Дистанция - темп. коэфф. C",
                        DisplayName = "Дистанция - темп. коэфф. C",
                        ValueType = CalibrationValueType.Float,
                        Format = "F6",
                        RangeHint = "-10 … 10"
                    }
                )
            };
        }

        private IReadOnlyList<(CalibrationParameterDefinition? left, CalibrationParameterDefinition? right)> GetLinearizationRows()
        {
            // Linearization table. It starts with a Yes/No combo alone on its row (right side
            // null), then a row with offset and step. The loop below adds seven more rows, nine in
            // total.
            var rows = new List<(CalibrationParameterDefinition? left, CalibrationParameterDefinition? right)>
            {
                (
                    new CalibrationParameterDefinition
                    {
                        ParameterName = "Таблица линеаризации - новые значения",
                        DisplayName = "Новые значения",
                        ValueType = CalibrationValueType.Byte,
                        ControlKind = CalibrationControlKind.ComboBox,
                        Options = new List<CalibrationOption>
                        {
                            new("Нет", (byte)0),
                            new("Да", (byte)1)
                        },
                        RangeHint = "0 (Нет) / 1 (Да)"
                    },
                    null
                ),
                (
                    new CalibrationParameterDefinition
                    {
                        ParameterName = "Таблица линеаризации - смещение",
                        DisplayName = "Смещение",
                        ValueType = CalibrationValueType.SByte,
                        RangeHint = "-128 … 127"
                    },
                    new CalibrationParameterDefinition
                    {
                        ParameterName = "Таблица линеаризации - шаг таблицы",
                        DisplayName = "Шаг таблицы",
                        ValueType = CalibrationValueType.Byte,
                        RangeHint = "1 … 255"
                    }
                )
            };

            // Pairs point i+1 with point i+8, so the left column lists points 1 to 7 and the right
            // column 8 to 14. For i = 0 the pair is points 1 and 8; for i = 6 it is points 7 and
            // 14.
            for (int i = 0; i < 7; i++)
            {
                rows.Add(
                    (
                        new CalibrationParameterDefinition
                        {
                            ParameterName = $"Таблица линеаризации - Точка №{i + 1}",
                            DisplayName = $"Точка №{i + 1}",
                            ValueType = CalibrationValueType.SByte,
                            RangeHint = "-128 … 127"
                        },
                        new CalibrationParameterDefinition
                        {
                            ParameterName = $"Таблица линеаризации - Точка №{i + 8}",
                            DisplayName = $"Точка №{i + 8}",
                            ValueType = CalibrationValueType.SByte,
                            RangeHint = "-128 … 127"
                        }
                    )
                );
            }

            return rows;
        }

        private Control CreateCurrentCalibrationGroupedUI()
        {
            // Two-column current-output view: main and additional coefficients above, with the
            // fixed-current command box at the bottom. As in the distance view, the last control
            // added ends up on top, so mainGroup is added last.
            return CreateScrollContainer(
                GetTwoColumnCalibrationMinWidth(),
                (content) =>
                {
                    var mainGroup = BuildTwoColumnCalibrationGroupBox("Основные параметры калибровки", GetCurrentMainCalibrationRows(), longLabels: true);
                    var extraGroup = BuildTwoColumnCalibrationGroupBox("Дополнительные параметры калибровки", GetCurrentAdditionalCalibrationRows(), longLabels: true);
                    var fixedGroup = BuildFixedCurrentModeGroupBox();

                    var gapAfterFixed = new Panel { Dock = DockStyle.Top, Height = Dpi(12), BackColor = SystemColors.Control };
                    var gapBeforeFixed = new Panel { Dock = DockStyle.Top, Height = Dpi(12), BackColor = SystemColors.Control };

                    content.Controls.Add(fixedGroup);
                    content.Controls.Add(gapBeforeFixed);
                    content.Controls.Add(extraGroup);
                    content.Controls.Add(gapAfterFixed);
                    content.Controls.Add(mainGroup);
                });
        }

        private IReadOnlyList<(CalibrationParameterDefinition? left, CalibrationParameterDefinition? right)> GetCurrentMainCalibrationRows()
        {
            // The base offset and gain are each paired with their user adjustment; the
            // nonlinearity coefficient stands alone with the right side empty.
            return new List<(CalibrationParameterDefinition? left, CalibrationParameterDefinition? right)>
            {
                (
                    new CalibrationParameterDefinition
                    {
                        ParameterName = "Ток. выход - смещение",
                        DisplayName = "Ток. выход - смещение",
                        ValueType = CalibrationValueType.Float,
                        Format = "F6",
                        RangeHint = "8000 … 15000"
                    },
                    new CalibrationParameterDefinition
                    {
                        ParameterName = "Ток. выход - смещение - настройка пользователя",
                        DisplayName = "Ток. выход - смещение - настройка пользователя",
                        ValueType = CalibrationValueType.Float,
                        Format = "F6",
                        RangeHint = "-1000 … 1000"
                    }
                ),
                (
                    new CalibrationParameterDefinition
                    {
                        ParameterName = "Ток. выход - коэфф. усиления",
                        DisplayName = "Ток. выход - коэфф. усиления",
                        ValueType = CalibrationValueType.Float,
                        Format = "F6",
                        RangeHint = "2000 … 4000"
                    },
                    new CalibrationParameterDefinition
                    {
                        ParameterName = "Ток. выход - коэфф. усиления - настройка пользователя",
                        DisplayName = "Ток. выход - коэфф. усиления - настройка пользователя",
                        ValueType = CalibrationValueType.Float,
                        Format = "F6",
                        RangeHint = "-100 … 100"
                    }
                ),
                (
                    new CalibrationParameterDefinition
                    {
                        ParameterName = "Ток. выход - коэфф. нелинейности",
                        DisplayName = "Ток. выход - коэфф. нелинейности",
                        ValueType = CalibrationValueType.Float,
                        Format = "F6",
                        RangeHint = "-0.01 … 0.01"
                    },
                    null
                )
            };
        }

        private IReadOnlyList<(CalibrationParameterDefinition? left, CalibrationParameterDefinition? right)> GetCurrentAdditionalCalibrationRows()
        {
            // Temperature terms A to D for the current output, with the offset and the coefficient
            // of the same letter on one row.
            return new List<(CalibrationParameterDefinition? left, CalibrationParameterDefinition? right)>
            {
                (
                    new CalibrationParameterDefinition
                    {
                        ParameterName = "Ток. выход - смещение по темп. A",
                        DisplayName = "Ток. выход - смещение по темп. A",
                        ValueType = CalibrationValueType.Float,
                        Format = "F6",
                        RangeHint = "-1 … 1"
                    },
                    new CalibrationParameterDefinition
                    {
                        ParameterName = "Ток. выход - темп. коэфф. А",
                        DisplayName = "Ток. выход - темп. коэфф. A",
                        ValueType = CalibrationValueType.Float,
                        Format = "F6",
                        RangeHint = "-1 … 1"
                    }
                ),
                (
                    new CalibrationParameterDefinition
                    {
                        ParameterName = "Ток. выход - смещение по темп. B",
                        DisplayName = "Ток. выход - смещение по темп. B",
                        ValueType = CalibrationValueType.Float,
                        Format = "F6",
                        RangeHint = "-1 … 1"
                    },
                    new CalibrationParameterDefinition
                    {
                        ParameterName = "Ток. выход - темп. коэфф. B",
                        DisplayName = "Ток. выход - темп. коэфф. B",
                        ValueType = CalibrationValueType.Float,
                        Format = "F6",
                        RangeHint = "-1 … 1"
                    }
                ),
                (
                    new CalibrationParameterDefinition
                    {
                        ParameterName = "Ток. выход - смещение по темп. C",
                        DisplayName = "Ток. выход - смещение по темп. C",
                        ValueType = CalibrationValueType.Float,
                        Format = "F6",
                        RangeHint = "-1 … 1"
                    },
                    new CalibrationParameterDefinition
                    {
                        ParameterName = "Ток. выход - темп. коэфф. C",
                        DisplayName = "Ток. выход - темп. коэфф. C",
                        ValueType = CalibrationValueType.Float,
                        Format = "F6",
                        RangeHint = "-1 … 1"
                    }
                ),
                (
                    new CalibrationParameterDefinition
                    {
                        ParameterName = "Ток. выход - смещение по темп. D",
                        DisplayName = "Ток. выход - смещение по темп. D",
                        ValueType = CalibrationValueType.Float,
                        Format = "F6",
                        RangeHint = "-10 … 10"
                    },
                    new CalibrationParameterDefinition
                    {
                        ParameterName = "Ток. выход - темп. коэфф. D",
                        DisplayName = "Ток. выход - темп. коэфф. D",
                        ValueType = CalibrationValueType.Float,
                        Format = "F6",
                        RangeHint = "-10 … 10"
                    }
                )
            };
        }

        private GroupBox BuildFixedCurrentModeGroupBox()
        {
            // Box of three command rows, each with a label, a text box and a write button. The
            // rows have no read button and are not registered in _parameterControls. Each button
            // parses its text as an invariant-culture float and hands it to its row's action,
            // which sends the HART command itself.
            var groupBox = new GroupBox
            {
                Text = "Калибровка токового выхода",
                Font = AppTheme.GroupBoxTitle
            };

            var grid = new TableLayoutPanel
            {
                ColumnCount = 3,
                RowCount = 3,
                Padding = new Padding(Dpi(6), Dpi(2), Dpi(6), Dpi(6))
            };

            int valueColMin = Dpi(110);
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, valueColMin));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            // Each entry pairs a label with its row's action. The two trim entries bind their
            // command and the name shown in logs and messages, so one ExecuteTrimDACAsync serves
            // both.
            var commands = new (string label, Func<float, Task> action)[]
            {
                ("Задать выходной ток:", ExecuteSetOutputCurrentAsync),
                ("Измеренный ток 4 мА:", (v) => ExecuteTrimDACAsync(HartCommand.TrimDACZero, v, "Trim DAC Zero")),
                ("Измеренный ток 20 мА:", (v) => ExecuteTrimDACAsync(HartCommand.TrimDACGain, v, "Trim DAC Gain"))
            };

            int rowHeight = Dpi(36);
            for (int i = 0; i < commands.Length; i++)
            {
                int row = i;
                // row, rowLabelText, capturedAction and capturedTextBox are declared inside the
                // loop body, so each click lambda captures its own row's action and text box
                // rather than the shared counter i.
                var (rowLabelText, capturedAction) = commands[i];
                grid.RowStyles.Add(new RowStyle(SizeType.Absolute, rowHeight));

                var label = ParameterFieldHelper.CreateParameterLabel(rowLabelText, DpiScale);
                ApplyCalibrationGridLabelLayout(label);

                var textBox = (TextBox)ParameterFieldHelper.CreateValueControl(false, null, null, DpiScale);
                ApplyCalibrationGridValueLayout(textBox);

                var writeBtn = ParameterFieldHelper.CreateWriteButton(dpiScale: DpiScale);
                ApplyCalibrationGridButtonLayout(writeBtn);
                // Added to both button lists and passed to UnlockWriteButton right away, because
                // no read step exists to unlock it.
                WriteButtons.Add(writeBtn);
                _commandOnlyWriteButtons.Add(writeBtn);
                UnlockWriteButton(writeBtn);

                var capturedTextBox = textBox;
                writeBtn.Click += async (s, e) =>
                {
                    // The trimmed text must parse as an invariant-culture float, so "4.0" and "20"
                    // pass while "4,0" is rejected before the button is disabled.
                    if (!float.TryParse(capturedTextBox.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                    {
                        MessageBox.Show("Некорректное значение тока", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    writeBtn.Enabled = false;
                    try
                    {
                        await capturedAction(v);
                    }
                    finally
                    {
                        RefreshButtonStates();
                    }
                };

                grid.Controls.Add(label, 0, row);
                grid.Controls.Add(textBox, 1, row);
                grid.Controls.Add(writeBtn, 2, row);
            }

            groupBox.Controls.Add(grid);
            ConfigureStackedGroupBox(groupBox, grid);
            return groupBox;
        }

        private Control CreateUpperZoneSettingsPanel()
        {
            // Near-zone view: a main box with the trim command and two settings, above the
            // 28-point suppression table. The same method serves NearZoneOnly and the third tab of
            // AllSections.
            return CreateScrollContainer(
                GetTwoColumnCalibrationMinWidth(),
                (content) =>
                {
                    var mainGroup = BuildNearZoneMainGroupBox();
                    var correctionGroup = BuildTwoColumnCalibrationGroupBox(
                        "Таблица подавления",
                        GetNearZoneCorrectionTableRows());
                    var gapAfter = new Panel { Dock = DockStyle.Top, Height = Dpi(12), BackColor = SystemColors.Control };

                    // Таблица подавления внизу, основные параметры с кнопкой настройки — сверху.
                    content.Controls.Add(correctionGroup);
                    content.Controls.Add(gapAfter);
                    content.Controls.Add(mainGroup);
                });
        }

        private GroupBox BuildNearZoneMainGroupBox()
        {
            // Two-row, eight-column grid with the same column plan as
            // BuildTwoColumnCalibrationGroupBox. Row 0 holds only the trim command. Row 1 holds
            // the suppression activation combo on the left and the user table point count on the
            // right. Both rows auto-size for wrapping labels.
            var groupBox = new GroupBox
            {
                Text = "Основные параметры настройки",
                Font = AppTheme.GroupBoxTitle
            };

            var grid = new TableLayoutPanel
            {
                ColumnCount = 8,
                RowCount = 2,
                Padding = new Padding(Dpi(6), Dpi(2), Dpi(6), Dpi(6))
            };

            int valueColMin = Dpi(110);
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, valueColMin));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, valueColMin));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            var tooltip = new ToolTip();

            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Wired first, so in NearZoneOnly mode the trim button is the first entry this class
            // adds to WriteButtons, which EnsureCommandOnlyWriteButtonsUnlocked relies on.
            WireTrimNearZoneToGrid(grid, 0, tooltip);

            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            WireParameterToGrid(grid, new CalibrationParameterDefinition
            {
                ParameterName = "ЛЭС - Активация подавления",
                DisplayName = "ЛЭС - Активация подавления",
                ValueType = CalibrationValueType.Byte,
                ControlKind = CalibrationControlKind.ComboBox,
                Options = new List<CalibrationOption>
                {
                    new("Нет", (byte)0),
                    new("Да", (byte)1)
                },
                RangeHint = "0 (Нет) / 1 (Да)"
            }, 1, 0, tooltip);

            WireParameterToGrid(grid, new CalibrationParameterDefinition
            {
                ParameterName = "Польз. таблица подавления ЛЭС - Количество точек",
                DisplayName = "Польз. таблица подавления ЛЭС - Количество точек",
                ValueType = CalibrationValueType.Byte,
                RangeHint = "0 … 255"
            }, 1, 4, tooltip);

            grid.MinimumSize = new Size(GetTwoColumnCalibrationMinWidth(), 0);

            groupBox.Controls.Add(grid);
            ConfigureStackedGroupBox(groupBox, grid);
            return groupBox;
        }

        private void WireTrimNearZoneToGrid(TableLayoutPanel layout, int row, ToolTip toolTip)
        {
            // Trim command row. Its combo options carry 100 for tuning and 101 for reset. The row
            // has a write button but no read button, so column 2 stays empty and the write button
            // lines up in column 3 with the other rows. This definition is never registered, so
            // neither ApplyParameterValue nor GetParameterNames can see it.
            var definition = new CalibrationParameterDefinition
            {
                ParameterName = "TrimNearZone",
                DisplayName = "Автонастройка таблицы подавления",
                ValueType = CalibrationValueType.Byte,
                ControlKind = CalibrationControlKind.ComboBox,
                Options = new List<CalibrationOption>
                {
                    new("Настройка", (byte)100),
                    new("Сброс", (byte)101)
                }
            };

            var label = ParameterFieldHelper.CreateParameterLabel(definition.DisplayName, DpiScale);
            ApplyCalibrationGridLabelLayout(label);
            var valueControl = CreateCalibrationValueControl(definition);
            ApplyCalibrationGridValueLayout(valueControl);

            var writeButton = ParameterFieldHelper.CreateWriteButton(dpiScale: DpiScale);
            ApplyCalibrationGridButtonLayout(writeButton);
            ParameterFieldHelper.AddRangeHintTooltip(toolTip, definition.RangeHint ?? string.Empty, label, valueControl);

            WriteButtons.Add(writeButton);
            _commandOnlyWriteButtons.Add(writeButton);
            UnlockWriteButton(writeButton);

            writeButton.Click += async (s, e) =>
            {
                // Validation runs before the button is disabled. Since both options are
                // CalibrationOption items, any selection passes, and only an empty selection is
                // refused.
                if (!TryGetCalibrationControlValue(definition, valueControl, out var newValue, out var error))
                {
                    MessageBox.Show(error ?? "Некорректное значение", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                writeButton.Enabled = false;
                try
                {
                    // The cast needs the option Value to be a boxed byte, which holds for both
                    // options here.
                    if (await ExecuteTrimNearZoneCommandAsync((byte)newValue!))
                    {
                        if (valueControl is ComboBox cb)
                        {
                            cb.BackColor = Color.White;
                        }

                        // The suppression fields keep this background until a write or the bulk
                        // reread sets them back to white, whether or not the user accepts the
                        // reread offered next.
                        HighlightUpperZoneParametersAfterTrim();

                        if (MessageBox.Show(
                            "Команда выполнена успешно.\n\nРекомендуется перечитать все значения, так как они могли измениться после выполнения команды.\n\nПеречитать все значения сейчас?",
                            "Команда выполнена",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Question) == DialogResult.Yes)
                        {
                            // Waits 5000 ms after tuning (100) and 3000 ms after reset (101);
                            // integer division makes the log show 5 or 3 seconds. The finally
                            // refresh runs only after the wait and the whole reread, so the button
                            // stays disabled through both.
                            int delayMs = (byte)newValue! == 100 ? 5000 : 3000;
                            AppendLog($"Ожидание {delayMs / 1000} сек перед чтением параметров (устройство обрабатывает команду)...");
                            await Task.Delay(delayMs);
                            await ReadAllUpperZoneParametersAsync();
                        }
                    }
                }
                finally
                {
                    RefreshButtonStates();
                }
            };

            layout.Controls.Add(label, 0, row);
            layout.Controls.Add(valueControl, 1, row);
            layout.Controls.Add(writeButton, 3, row);
        }

        private IReadOnlyList<(CalibrationParameterDefinition? left, CalibrationParameterDefinition? right)>
            GetNearZoneCorrectionTableRows()
        {
            // Fourteen fixed-height rows pairing point i+1 with point i+15, so the left column
            // lists points 1 to 14 and the right column 15 to 28.
            var rows = new List<(CalibrationParameterDefinition? left, CalibrationParameterDefinition? right)>();
            for (int i = 0; i < 14; i++)
            {
                rows.Add((
                    new CalibrationParameterDefinition
                    {
                        ParameterName = $"Польз. таблица подавления ЛЭС - Точка №{i + 1}",
                        DisplayName = $"Точка №{i + 1}",
                        ValueType = CalibrationValueType.SByte,
                        RangeHint = "-128 … 127"
                    },
                    new CalibrationParameterDefinition
                    {
                        ParameterName = $"Польз. таблица подавления ЛЭС - Точка №{i + 15}",
                        DisplayName = $"Точка №{i + 15}",
                        ValueType = CalibrationValueType.SByte,
                        RangeHint = "-128 … 127"
                    }));
            }

            return rows;
        }

        private async Task<bool> ExecuteTrimNearZoneCommandAsync(byte commandValue)
        {
            // A missing driver or address, or a disconnected driver, shows a warning and returns
            // false without sending anything.
            if (HartDriver == null || DeviceAddress == null || !HartDriver.IsConnected)
            {
                MessageBox.Show("Устройство не подключено", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            try
            {
                // The payload is a single byte holding the command value.
                var data = new byte[] { commandValue };
                var response = await HartDriver.SendCommandAsync(HartCommand.TrimNearZone, DeviceAddress, data, 5000, CancellationToken.None);

                if (response != null && response.IsSuccess)
                {
                    // Only 100 is logged as tuning; any other value, here 101, is logged as reset.
                    string action = commandValue == 100 ? "Настройка" : "Сброс";
                    AppendLog($"Команда Trim Near Zone ({action}) выполнена успешно");
                    return true;
                }

                // A null response is reported as "no answer". Failures and exceptions both return
                // false, so the click handler continues only after a confirmed success.
                string error = response?.GetErrorDescription() ?? "Нет ответа";
                MessageBox.Show($"Ошибка выполнения команды Trim Near Zone: {error}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                AppendLog($"Ошибка выполнения команды Trim Near Zone: {error}");
                return false;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Исключение при выполнении команды Trim Near Zone: {ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                AppendLog($"Исключение при выполнении команды Trim Near Zone: {ex.Message}");
                return false;
            }
        }

        private async Task ExecuteSetOutputCurrentAsync(float currentValue)
        {
            // Same connection guard as the other commands. Success, failure and exceptions are all
            // reported in a message box and in the log. Nothing is returned, so the click handler
            // only awaits completion.
            if (HartDriver == null || DeviceAddress == null || !HartDriver.IsConnected)
            {
                MessageBox.Show("Устройство не подключено", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // The requested current is sent as four big-endian float bytes from
                // FloatToHartBytes.
                var response = await HartDriver.SendCommandAsync(HartCommand.FixedCurrentMode, DeviceAddress,
                    FloatToHartBytes(currentValue), 5000, CancellationToken.None);

                if (response != null && response.IsSuccess)
                {
                    AppendLog($"Выходной ток задан: {currentValue:F3} мА");
                    MessageBox.Show($"Выходной ток задан: {currentValue:F3} мА", "Успешно", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    string error = response?.GetErrorDescription() ?? "Нет ответа";
                    MessageBox.Show($"Ошибка задания выходного тока: {error}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    AppendLog($"Ошибка задания выходного тока: {error}");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Исключение: {ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                AppendLog($"Исключение при задании выходного тока: {ex.Message}");
            }
        }

        private async Task ExecuteTrimDACAsync(HartCommand command, float measuredCurrent, string commandName)
        {
            // Shared by both DAC trim commands. The measured current the user typed goes out as a
            // big-endian float with the given command, and commandName is used only in log and
            // message text.
            if (HartDriver == null || DeviceAddress == null || !HartDriver.IsConnected)
            {
                MessageBox.Show("Устройство не подключено", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                var response = await HartDriver.SendCommandAsync(command, DeviceAddress, FloatToHartBytes(measuredCurrent), 5000, CancellationToken.None);

                if (response != null && response.IsSuccess)
                {
                    AppendLog($"{commandName} выполнена: {measuredCurrent:F3} мА");
                    MessageBox.Show($"{commandName} выполнена успешно", "Успешно", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    string error = response?.GetErrorDescription() ?? "Нет ответа";
                    MessageBox.Show($"Ошибка {commandName}: {error}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    AppendLog($"Ошибка {commandName}: {error}");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Исключение при {commandName}: {ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                AppendLog($"Исключение при {commandName}: {ex.Message}");
            }
        }

        private static byte[] FloatToHartBytes(float value)
        {
            // Returns the four IEEE 754 bytes of value in big-endian order. BitConverter gives
            // machine order, so the array is reversed on little-endian hosts. Example: 4.0f is
            // 0x40800000 and becomes 40 80 00 00, while 20.0f becomes 41 A0 00 00.
            byte[] bytes = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }
            return bytes;
        }

        private Control CreateCalibrationValueControl(CalibrationParameterDefinition definition)
        {
            // A combo is requested only when the kind is ComboBox and Options exist. The options
            // are passed as the CalibrationOption instances themselves, so
            // TryGetCalibrationControlValue can later recognise the selected item by its type.
            bool useCombo = definition.ControlKind == CalibrationControlKind.ComboBox && definition.Options != null;
            var options = definition.Options?.Cast<object>().ToList();
            return ParameterFieldHelper.CreateValueControl(useCombo, options, definition.MaxLength, DpiScale);
        }

        private bool SetCalibrationControlValue(CalibrationParameterDefinition definition, Control control, object value)
        {
            // Passes the definition's options and numeric format, such as F6 for the float rows,
            // to ParameterFieldHelper.SetControlValue and returns its success flag.
            // ApplyParameterValue uses that flag to decide whether to unlock the write button.
            List<object>? opts = definition.Options == null
                ? null
                : definition.Options.Cast<object>().ToList();
            return ParameterFieldHelper.SetControlValue(control, value, opts, definition.Format);
        }

        private bool TryGetCalibrationControlValue(
            CalibrationParameterDefinition definition,
            Control control,
            out object? newValue,
            out string? error)
        {
            // Both outputs start as null, so every failure path returns a null value, and only the
            // paths that set error carry a message.
            newValue = null;
            error = null;

            switch (control)
            {
                case ComboBox combo:
                    // Succeeds only when the selected item is a CalibrationOption; its Value is
                    // returned without conversion, so ValueType does not apply to combos.
                    if (combo.SelectedItem is CalibrationOption option)
                    {
                        newValue = option.Value;
                        return true;
                    }
                    error = "Не выбрано значение";
                    return false;
                case TextBox tb:
                {
                    // The text is trimmed before parsing, so surrounding spaces are accepted. An
                    // empty box fails every numeric type but passes as String.
                    string text = tb.Text.Trim();
                    switch (definition.ValueType)
                    {
                        case CalibrationValueType.Float:
                            if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float floatValue))
                            {
                                newValue = floatValue;
                                return true;
                            }
                            error = "Некорректное число с плавающей точкой";
                            return false;
                        case CalibrationValueType.Byte:
                            // Integer parsing limited to 0 to 255. For example, "200" is a valid
                            // Byte but an invalid SByte, and "300" or "-1" fails here.
                            if (byte.TryParse(text, out byte byteValue))
                            {
                                newValue = byteValue;
                                return true;
                            }
                            error = "Некорректное значение (ожидается 0…255)";
                            return false;
                        case CalibrationValueType.SByte:
                            // Integer parsing limited to -128 to 127; for example, "-128" passes
                            // and "128" fails.
                            if (sbyte.TryParse(text, out sbyte sbyteValue))
                            {
                                newValue = sbyteValue;
                                return true;
                            }
                            error = "Некорректное значение (ожидается -128…127)";
                            return false;
                        case CalibrationValueType.String:
                            newValue = text;
                            return true;
                        default:
                            error = $"Неподдерживаемый тип: {definition.ValueType}";
                            return false;
                    }
                }
                default:
                    error = "Неподдерживаемый тип контрола";
                    return false;
            }
        }

        public override IReadOnlyList<string>? GetParameterNames()
        {
            // Returns the keys of all registered rows, or null when none are registered. The trim
            // and fixed-current command rows are never among them.
            return _parameterControls.Count == 0 ? null : _parameterControls.Keys.ToList();
        }

        public override bool ApplyParameterValue(string parameterName, object value)
        {
            // Unknown names return false and leave every control untouched.
            if (!_parameterControls.TryGetValue(parameterName, out var state))
            {
                return false;
            }

            var (control, definition) = state;
            bool ok = SetCalibrationControlValue(definition, control, value);
            // The write button is passed to UnlockWriteButton only when the value was actually
            // set.
            if (ok && _parameterWriteButtons.TryGetValue(parameterName, out var btn))
            {
                UnlockWriteButton(btn);
            }
            return ok;
        }

        private IReadOnlyList<CalibrationParameterDefinition> GetDistanceCalibrationParameters()
        {
            // Flat list for the distance tab in AllSections mode. Linearization points get
            // coefficient labels shifted by one, so point №1 appears as P0 and point №14 as P13,
            // while ParameterName keeps the point numbering used by the grouped view.
            return new List<CalibrationParameterDefinition>
            {
                new()
                {
                    ParameterName = "Калибровка дистанции - смещение начальной точки",
                    DisplayName = "Калибровка дистанции - смещение начальной точки",
                    ValueType = CalibrationValueType.Float,
                    Format = "F6",
                    RangeHint = "-0.4 … 0.4"
                },
                new()
                {
                    ParameterName = "Калибровка дистанции - коэфф. масштабирования 1",
                    DisplayName = "Калибровка дистанции - коэфф. масштабирования 1",
                    ValueType = CalibrationValueType.Float,
                    Format = "F6",
                    RangeHint = "0 … 0.1"
                },
                new()
                {
                    ParameterName = "Калибровка дистанции - коэфф. масштабирования 2",
                    DisplayName = "Калибровка дистанции - коэфф. масштабирования 2",
                    ValueType = CalibrationValueType.Float,
                    Format = "F6",
                    RangeHint = "0 … 0.1"
                },
                new()
                {
                    ParameterName = "Опорная точка измерений - Смещение",
                    DisplayName = "Опорная точка измерений - смещение",
                    ValueType = CalibrationValueType.Float,
                    Format = "F6",
                    RangeHint = "-10 … 10"
                },
                new()
                {
                    ParameterName = "Дистанция - смещение по темп. A",
                    DisplayName = "Дистанция - смещение по темп. A",
                    ValueType = CalibrationValueType.Float,
                    Format = "F6",
                    RangeHint = "-1 … 1"
                },
                new()
                {
                    ParameterName = "Дистанция - смещение по темп. B",
                    DisplayName = "Дистанция - смещение по темп. B",
                    ValueType = CalibrationValueType.Float,
                    Format = "F6",
                    RangeHint = "-1 … 1"
                },
                new()
                {
                    ParameterName = "Дистанция - смещение по темп. C",
                    DisplayName = "Дистанция - смещение по темп. C",
                    ValueType = CalibrationValueType.Float,
                    Format = "F6",
                    RangeHint = "-10 … 10"
                },
                new()
                {
                    ParameterName = "Дистанция - темп. коэфф. A",
                    DisplayName = "Дистанция - темп. коэфф. A",
                    ValueType = CalibrationValueType.Float,
                    Format = "F6",
                    RangeHint = "-1 … 1"
                },
                new()
                {
                    ParameterName = "Дистанция - темп. коэфф. B",
                    DisplayName = "Дистанция - темп. коэфф. B",
                    ValueType = CalibrationValueType.Float,
                    Format = "F6",
                    RangeHint = "-1 … 1"
                },
                new()
                {
                    ParameterName = "Дистанция - темп. коэфф. C",
                    DisplayName = "Дистанция - темп. коэфф. C",
                    ValueType = CalibrationValueType.Float,
                    Format = "F6",
                    RangeHint = "-10 … 10"
                },
                new()
                {
                    ParameterName = "Таблица линеаризации - новые значения",
                    DisplayName = "Таблица линеаризации - новые значения",
                    ValueType = CalibrationValueType.Byte,
                    RangeHint = "0 (Нет) / 1 (Да)",
                    ControlKind = CalibrationControlKind.ComboBox,
                    Options = new List<CalibrationOption>
                    {
                        new("Нет", (byte)0),
                        new("Да", (byte)1)
                    }
                },
                new()
                {
                    ParameterName = "Таблица линеаризации - смещение",
                    DisplayName = "Таблица линеаризации - смещение",
                    ValueType = CalibrationValueType.SByte,
                    RangeHint = "-128 … 127"
                },
                new()
                {
                    ParameterName = "Таблица линеаризации - шаг таблицы",
                    DisplayName = "Таблица линеаризации - шаг таблицы",
                    ValueType = CalibrationValueType.Byte,
                    RangeHint = "1 … 255"
                },
                new()
                {
                    ParameterName = "Таблица линеаризации - Точка №1",
                    DisplayName = "Коэффициент P0",
                    ValueType = CalibrationValueType.SByte,
                    RangeHint = "-128 … 127"
                },
                new()
                {
                    ParameterName = "Таблица линеаризации - Точка №2",
                    DisplayName = "Коэффициент P1",
                    ValueType = CalibrationValueType.SByte,
                    RangeHint = "-128 … 127"
                },
                new()
                {
                    ParameterName = "Таблица линеаризации - Точка №3",
                    DisplayName = "Коэффициент P2",
                    ValueType = CalibrationValueType.SByte,
                    RangeHint = "-128 … 127"
                },
                new()
                {
                    ParameterName = "Таблица линеаризации - Точка №4",
                    DisplayName = "Коэффициент P3",
                    ValueType = CalibrationValueType.SByte,
                    RangeHint = "-128 … 127"
                },
                new()
                {
                    ParameterName = "Таблица линеаризации - Точка №5",
                    DisplayName = "Коэффициент P4",
                    ValueType = CalibrationValueType.SByte,
                    RangeHint = "-128 … 127"
                },
                new()
                {
                    ParameterName = "Таблица линеаризации - Точка №6",
                    DisplayName = "Коэффициент P5",
                    ValueType = CalibrationValueType.SByte,
                    RangeHint = "-128 … 127"
                },
                new()
                {
                    ParameterName = "Таблица линеаризации - Точка №7",
                    DisplayName = "Коэффициент P6",
                    ValueType = CalibrationValueType.SByte,
                    RangeHint = "-128 … 127"
                },
                new()
                {
                    ParameterName = "Таблица линеаризации - Точка №8",
                    DisplayName = "Коэффициент P7",
                    ValueType = CalibrationValueType.SByte,
                    RangeHint = "-128 … 127"
                },
                new()
                {
                    ParameterName = "Таблица линеаризации - Точка №9",
                    DisplayName = "Коэффициент P8",
                    ValueType = CalibrationValueType.SByte,
                    RangeHint = "-128 … 127"
                },
                new()
                {
                    ParameterName = "Таблица линеаризации - Точка №10",
                    DisplayName = "Коэффициент P9",
                    ValueType = CalibrationValueType.SByte,
                    RangeHint = "-128 … 127"
                },
                new()
                {
                    ParameterName = "Таблица линеаризации - Точка №11",
                    DisplayName = "Коэффициент P10",
                    ValueType = CalibrationValueType.SByte,
                    RangeHint = "-128 … 127"
                },
                new()
                {
                    ParameterName = "Таблица линеаризации - Точка №12",
                    DisplayName = "Коэффициент P11",
                    ValueType = CalibrationValueType.SByte,
                    RangeHint = "-128 … 127"
                },
                new()
                {
                    ParameterName = "Таблица линеаризации - Точка №13",
                    DisplayName = "Коэффициент P12",
                    ValueType = CalibrationValueType.SByte,
                    RangeHint = "-128 … 127"
                },
                new()
                {
                    ParameterName = "Таблица линеаризации - Точка №14",
                    DisplayName = "Коэффициент P13",
                    ValueType = CalibrationValueType.SByte,
                    RangeHint = "-128 … 127"
                }
            };
        }

        private IReadOnlyList<CalibrationParameterDefinition> GetCurrentCalibrationParameters()
        {
            // Flat list for the current tab in AllSections mode, with each user adjustment placed
            // before the base coefficient it is paired with in the grouped view.
            return new List<CalibrationParameterDefinition>
            {
                new()
                {
                    ParameterName = "Ток. выход - смещение - настройка пользователя",
                    DisplayName = "Подстройка смещения токового выхода",
                    ValueType = CalibrationValueType.Float,
                    Format = "F6",
                    RangeHint = "-1000 … 1000"
                },
                new()
                {
                    ParameterName = "Ток. выход - смещение",
                    DisplayName = "Коэффициент смещения токового выхода",
                    ValueType = CalibrationValueType.Float,
                    Format = "F6",
                    RangeHint = "8000 … 15000"
                },
                new()
                {
                    ParameterName = "Ток. выход - коэфф. усиления - настройка пользователя",
                    DisplayName = "Подстройка усиления токового выхода",
                    ValueType = CalibrationValueType.Float,
                    Format = "F6",
                    RangeHint = "-100 … 100"
                },
                new()
                {
                    ParameterName = "Ток. выход - коэфф. усиления",
                    DisplayName = "Коэффициент усиления токового выхода",
                    ValueType = CalibrationValueType.Float,
                    Format = "F6",
                    RangeHint = "2000 … 4000"
                },
                new()
                {
                    ParameterName = "Ток. выход - коэфф. нелинейности",
                    DisplayName = "Коэффициент нелинейности токового выхода",
                    ValueType = CalibrationValueType.Float,
                    Format = "F6",
                    RangeHint = "-1 … 1"
                }
            };
        }

        private void HighlightUpperZoneParametersAfterTrim()
        {
            // After a successful trim, resets the activation combo, the point count and points 1
            // to 28 to AppTheme.EmptyFieldBackground. Names not found in _parameterControls are
            // skipped.
            var upperZoneParams = new List<string>
            {
                "ЛЭС - Активация подавления",
                "Польз. таблица подавления ЛЭС - Количество точек"
            };

            for (int i = 0; i < 28; i++)
            {
                upperZoneParams.Add($"Польз. таблица подавления ЛЭС - Точка №{i + 1}");
            }

            Color defaultBack = AppTheme.EmptyFieldBackground;
            foreach (string paramName in upperZoneParams)
            {
                if (_parameterControls.TryGetValue(paramName, out var state))
                {
                    if (state.control is TextBox tb)
                    {
                        tb.BackColor = defaultBack;
                    }
                    else if (state.control is ComboBox cb)
                    {
                        cb.BackColor = defaultBack;
                    }
                }
            }
        }

        private async Task ReadAllUpperZoneParametersAsync()
        {
            // Rereads points 1 to 28 first, then the activation flag and the point count, one
            // parameter at a time. Names missing from _parameterControls are skipped without
            // counting as success or failure. A summary box reports the counts at the end.
            if (HartDriver == null || DeviceAddress == null || !HartDriver.IsConnected)
            {
                MessageBox.Show("Устройство не подключено", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var upperZoneParams = new List<string>();
            for (int i = 0; i < 28; i++)
            {
                upperZoneParams.Add($"Польз. таблица подавления ЛЭС - Точка №{i + 1}");
            }
            upperZoneParams.Add("ЛЭС - Активация подавления");
            upperZoneParams.Add("Польз. таблица подавления ЛЭС - Количество точек");

            // Uses the silent delegate when one was supplied; otherwise the regular read delegate.
            var readFunc = _readParameterSilentAsync ?? _readParameterAsync;
            AppendLog("=== Чтение всех параметров верхней зоны ===");

            int successCount = 0;
            int failCount = 0;
            int consecutiveFailures = 0;

            foreach (string paramName in upperZoneParams)
            {
                if (!_parameterControls.TryGetValue(paramName, out var state))
                {
                    continue;
                }

                var (valueControl, definition) = state;
                object? value = null;

                // The pause grows with the failure streak: 600 ms after two consecutive failed
                // parameters, 900 ms after three, and from seven on it stays at the 2000 ms cap,
                // since 7 × 300 = 2100.
                if (consecutiveFailures >= 2)
                {
                    int extraDelay = Math.Min(consecutiveFailures * 300, 2000);
                    AppendLog($"Дополнительная пауза {extraDelay} мс (серия ошибок: {consecutiveFailures})...");
                    await Task.Delay(extraDelay);
                }

                try
                {
                    // Up to three attempts per parameter. A first null waits 600 ms, a second
                    // waits 1200 ms, and a third ends the loop with value still null.
                    for (int attempt = 1; attempt <= 3; attempt++)
                    {
                        value = await readFunc(paramName);
                        if (value != null)
                        {
                            break;
                        }

                        if (attempt < 3)
                        {
                            int delay = 600 * attempt;
                            AppendLog($"Повтор чтения {definition.DisplayName} (попытка {attempt + 1}/{3}, пауза {delay} мс)...");
                            await Task.Delay(delay);
                        }
                    }

                    if (value != null)
                    {
                        // On success the field turns white, its write button is passed to
                        // UnlockWriteButton, and the failure streak resets to zero.
                        SetCalibrationControlValue(definition, valueControl, value);
                        if (valueControl is TextBox tb)
                        {
                            tb.BackColor = Color.White;
                        }
                        else if (valueControl is ComboBox cb)
                        {
                            cb.BackColor = Color.White;
                        }
                        if (_parameterWriteButtons.TryGetValue(paramName, out var btn))
                        {
                            UnlockWriteButton(btn);
                        }
                        successCount++;
                        consecutiveFailures = 0;
                    }
                    else
                    {
                        AppendLog($"Ошибка чтения {definition.DisplayName} после {3} попыток");
                        failCount++;
                        consecutiveFailures++;
                    }
                }
                catch (Exception ex)
                {
                    // An exception from the delegate or from setting the control counts the same
                    // as a null result, so one bad parameter does not stop the rest.
                    AppendLog($"Ошибка чтения {definition.DisplayName}: {ex.Message}");
                    failCount++;
                    consecutiveFailures++;
                }

                // Spacing between consecutive parameter reads, after success and failure alike.
                // value is cleared so nothing carries over to the next parameter.
                await Task.Delay(350);
                value = null;
            }

            AppendLog($"=== Чтение завершено: успешно {successCount}, ошибок {failCount} ===");

            // Any failure switches the summary to a warning that gives both counts.
            if (failCount > 0)
            {
                MessageBox.Show(
                    $"Чтение параметров завершено.\n\nУспешно прочитано: {successCount}\nОшибок: {failCount}\n\n" +
                    "Параметры с ошибками можно перечитать по отдельности.",
                    "Результат чтения",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
            else
            {
                MessageBox.Show(
                    $"Все параметры успешно прочитаны ({successCount} параметров).",
                    "Успешно",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }

            // Runs only after the summary box is closed, because MessageBox.Show blocks until
            // then.
            RefreshButtonStates();
        }
    }
}
