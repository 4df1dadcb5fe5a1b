/*
 * Builds a Windows Forms tab for a level gauge's volume settings: the tank type, the tank height
 * and diameter, and a strapping table of up to ten level/volume points. Read sends HART command
 * 0x83. When the returned type code is 0, it also sends 0x87 and then one 0x85 per row. Write
 * sends 0x82, and for type 0 it also sends 0x86 and then one 0x84 per row. Geometry and table
 * values are held in meters and cubic meters. They are shown in the units the injected callbacks
 * report and converted to the device's unit codes on the wire. Writing stays locked until the
 * device's level unit is known, and a disconnect locks it again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using HartLevelMonitor.UI.Controls;
using HartLevelMonitor.UI.Helpers;
using HartLevelMonitor.Core;
using HartLevelMonitor.Drivers;

namespace HartLevelMonitor.UI.Modules.UltraFlex1300.Controls
{
    /// <summary>
    /// Вкладка "Объем" (параметры объема)
    /// 
    /// ========== ПРАВИЛА РАБОТЫ С ЕДИНИЦАМИ ИЗМЕРЕНИЙ (ОБЪЕМ) ==========
    /// 
    /// GET (Чтение с устройства):
    /// - Команда 0x83: тип резервуара, единицы уровня, геометрия резервуара (высота, диаметр)
    ///   - Прибор возвращает значения в единицах уровня из того же ответа
    ///   - Сохраняем в метрах для внутреннего хранения: _tankHeightInMeters, _tankDiameterInMeters
    ///   - Отображаем в выбранных единицах
    /// - Команда 0x85: строки таблицы соответствия
    ///   - Прибор возвращает УРОВЕНЬ и ОБЪЕМ в единицах устройства (коды единиц в той же строке)
    ///   - Сохраняем в м и м³ для внутренней логики
    /// - Команда 0x87: размер таблицы (0-10) - без единиц
    /// 
    /// SET (Запись на устройство):
    /// - Команда 0x82: записываем тип и геометрию в ЕДИНИЦАХ УСТРОЙСТВА
    /// - Команда 0x86: размер таблицы
    /// - Команда 0x84: записываем строки таблицы в ЕДИНИЦАХ УСТРОЙСТВА (уровень и объем)
    /// - Конвертируем из м и м³ в единицы устройства перед записью через LengthUnitConverter и VolumeUnitConverter
    /// 
    /// КОНВЕРТАЦИЯ:
    /// - Используем LengthUnitConverter и VolumeUnitConverter для преобразований
    /// - Формат: F3 для высоты/диаметра из 0x83, F0 для уровня из 0x85, F3 для объема
    /// 
    /// =============================================================
    /// </summary>
    public class VolumeTabControl : BaseTabControl
    {
        private readonly Func<string, Task<object>> _readParameterAsync;
        private readonly Func<string, object, Task<bool>> _writeParameterAsync;
        /// <summary>
        /// Checked at the start of every read and write and each time button states are recomputed,
        /// so this callback gates all device exchanges made from this tab.
        /// </summary>
        private readonly Func<bool> _isInteractionAvailable;
        /// <summary>
        /// Optional display-unit source. When it is null, every label, conversion and parse in this
        /// class falls back to meters, so the displayed and stored length values are the same
        /// numbers.
        /// </summary>
        private readonly Func<Helpers.LengthUnitConverter.LengthUnit>? _getCurrentLengthUnit;
        /// <summary>
        /// Optional display-unit source for volume. When it is null, the volume column header,
        /// conversions and parsing fall back to cubic meters.
        /// </summary>
        private readonly Func<Helpers.VolumeUnitConverter.VolumeUnit>? _getCurrentVolumeUnit;

        /// <summary>Событие чтения единицы длины с устройства (для обновления комбобокса на вкладке Калибровка)</summary>
        public event EventHandler<byte>? DeviceLengthUnitRead;

        // Элементы UI
        private GroupBox _geometryGroupBox = null!;
        /// <summary>
        /// Rows 1–3 are hidden in two ways: UpdateUIForTankType sets their RowStyle height to 0 and
        /// also clears Visible on their controls, so a hidden row takes no vertical space.
        /// </summary>
        private TableLayoutPanel _geometryTlp = null!;  // Контейнер для геометрии (4 строки × 3 колонки)
        /// <summary>
        /// Each item is a ComboBoxOption whose Value holds a boxed byte tank-type code. Every
        /// lookup in this class tests for that byte pattern, so items of another shape would never
        /// be matched.
        /// </summary>
        private ComboBox _volCalcMethodComboBox = null!;
        private TextBox _tankHeightTextBox = null!;
        private TextBox _tankDiameterTextBox = null!;
        private Label _tankHeightLabel = null!;
        private Label _tankDiameterLabel = null!;
        private Label _tankHeightUnitLabel = null!;
        private Label _tankDiameterUnitLabel = null!;
        private Label _tableSizeLabel = null!;
        private TextBox _tableSizeTextBox = null!;
        
        // Хранение значений геометрии в метрах (внутренний формат)
        private float? _tankHeightInMeters = null;
        /// <summary>
        /// Both values stay null until a 0x83 read or a geometry write fills them. While a value is
        /// null, UpdateLengthUnitDisplay leaves the matching text box untouched, and
        /// WriteTankGeometryAsync sends 0 for it when the type has no geometry fields.
        /// </summary>
        private float? _tankDiameterInMeters = null;

        private GroupBox _strappingTableGroupBox = null!;
        private DataGridView _strappingTable = null!;
        private Label _correctPointsLabel = null!;
        /// <summary>
        /// Index i of each array is grid row i and also the IDX byte used in 0x84 and 0x85, so all
        /// three stay in step at ten entries. The arrays hold the stored values; grid cell text is
        /// only a rendering of them in the current display units.
        /// </summary>
        private readonly float[] _levelValuesInMeters = new float[10];
        private readonly float[] _volumeValuesInCubicMeters = new float[10];
        /// <summary>
        /// Set while the code itself writes grid cells. Without it, OnCellValueChanged would parse
        /// the rounded display text, for example an F0 level, and overwrite the precise meter value
        /// in the array.
        /// </summary>
        private bool _suppressTableEvents;
        
        /// <summary>
        /// Raw device unit code. It is first taken from byte 1 of the 0x83 reply and then replaced
        /// by byte 1 of table row 0 from 0x85. It is sent back unchanged in 0x82 and 0x84 so that
        /// the device receives its own code.
        /// </summary>
        private byte? _levelUnitsCode = null;  // Единицы уровня (из команд 0x83 и 0x85)
        /// <summary>
        /// Set only from byte 6 of table row 0. While it is still null, WriteStrappingTableAsync
        /// sends the cubic-meter code and converts volumes to cubic meters.
        /// </summary>
        private byte? _volumeUnitsCode = null; // Единицы объема (из команды 0x85)
        
        // Блокировка записи: только строки таблицы (0x84) и геометрия (0x82).
        // Записывать можно только после чтения единиц устройства (0x83 Level Units).
        private bool _unitsReadFromDevice = false;

        private GroupBox _tankImageGroupBox = null!;
        private PictureBox _tankImagePlaceholder = null!;

        private Button _readButton = null!;
        private Button _writeButton = null!;

        private static readonly Font LabelFont = HartLevelMonitor.UI.Helpers.AppTheme.Label;
        private static readonly Font GroupBoxFont = HartLevelMonitor.UI.Helpers.AppTheme.GroupBoxTitle;
        private static readonly Font ButtonFont = HartLevelMonitor.UI.Helpers.AppTheme.Button;

        /// <summary>
        /// Used as the initial combo selection, as the result when no selection is a byte, and as
        /// the substitute for any type code read from the device that is not among the options.
        /// </summary>
        private const byte UnspecifiedTankTypeCode = 251;
        /// <summary>
        /// The only predefined geometry shown without a height row. When writing, its height is
        /// sent as 0.
        /// </summary>
        private const byte SphereTankTypeCode = 5;

        /// <summary>
        /// Logical height of a visible geometry row. It is always scaled through Dpi before use, so
        /// the same number works at any screen scaling.
        /// </summary>
        private static int ParamRowHeight => 36;

        /// <summary>
        /// Keyed by type codes 1–6. LoadTankImage clears the picture when a code has no entry or
        /// when ImageHelper.LoadImage returns null.
        /// </summary>
        private readonly Dictionary<byte, string> _tankTypeImages = new()
        {
            { 1, "verticalCylinder.png" },
            { 2, "horizontalCylinder.png" },
            { 3, "verticalTank.png" },
            { 4, "horizontalTank.png" },
            { 5, "sphere.png" },
            { 6, "ParshalsTray.png" }
        };

        // Опции типа резервуара — код для 0x82 (один байт данных).
        private readonly List<(byte TankTypeCode, string Label)> _volCalcMethodOptions = new()
        {
            ( 0, "Таблица соответствия" ),
            ( 1, "Вертикальный цилиндр" ),
            ( 2, "Горизонтальный цилиндр" ),
            ( 3, "Вертикальная цистерна" ),
            ( 4, "Горизонтальная цистерна" ),
            ( 5, "Сфера" ),
            ( 6, "Лоток Паршаля" ),
            ( 251, "Не задано" )
        };

        public VolumeTabControl(
            HartSerialDriver hartDriver,
            byte[] deviceAddress,
            Func<string, Task<object>> readParameterAsync,
            Func<string, object, Task<bool>> writeParameterAsync,
            Func<bool> isInteractionAvailable,
            Func<Helpers.LengthUnitConverter.LengthUnit>? getCurrentLengthUnit = null,
            Func<Helpers.VolumeUnitConverter.VolumeUnit>? getCurrentVolumeUnit = null)
        {
            // The callbacks are stored before Initialize receives the driver and address.
            // BuildButtons and UpdateButtonsState invoke _isInteractionAvailable, so it must
            // already be set whenever the UI is built.
            _readParameterAsync = readParameterAsync;
            _writeParameterAsync = writeParameterAsync;
            _isInteractionAvailable = isInteractionAvailable;
            _getCurrentLengthUnit = getCurrentLengthUnit;
            _getCurrentVolumeUnit = getCurrentVolumeUnit;

            Initialize(hartDriver, deviceAddress);
        }

        /// <summary>
        /// Вызывается после успешного чтения параметров с устройства.
        /// Разрешает запись командами 0x82 и 0x84 (геометрия и строки таблицы).
        /// </summary>
        public void NotifyUnitsRead()
        {
            // Only the flag is set here. If _levelUnitsCode is still null, WriteTankGeometryAsync
            // uses the code of the current display unit, or of meters, and
            // WriteStrappingTableAsync uses the meters code.
            _unitsReadFromDevice = true;
            UpdateButtonsState();
        }

        /// <summary>
        /// Обновление единиц измерения для отображения в поле высоты резервуара.
        /// </summary>
        public void UpdateLengthUnitDisplay()
        {
            // Without a unit callback, geometry is shown in meters.
            var currentUnit = _getCurrentLengthUnit?.Invoke() ?? Helpers.LengthUnitConverter.LengthUnit.Meters;
            // The same unit string labels both the height row and the diameter row, because both
            // are lengths in the level unit.
            var unitString = Helpers.LengthUnitConverter.GetUnitString(currentUnit);

            if (_tankHeightUnitLabel != null) _tankHeightUnitLabel.Text = unitString;
            if (_tankDiameterUnitLabel != null) _tankDiameterUnitLabel.Text = unitString;

            // Конвертируем значения из метров в выбранные единицы
            if (_tankHeightInMeters.HasValue && _tankHeightTextBox != null)
            {
                // This converts the stored meter value into the display unit. With meters
                // selected, a stored 2.5 becomes "2.500". Invariant culture gives a dot separator,
                // which matches the invariant parse in WriteTankGeometryAsync, so the text
                // round-trips on any system locale.
                var displayValue = Helpers.LengthUnitConverter.ConvertFromMeters(
                    _tankHeightInMeters.Value, currentUnit);
                _tankHeightTextBox.Text = displayValue.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
            }

            // Handled independently of height, so a sphere reading, which has only a meaningful
            // diameter, still refreshes the diameter box.
            if (_tankDiameterInMeters.HasValue && _tankDiameterTextBox != null)
            {
                var displayValue = Helpers.LengthUnitConverter.ConvertFromMeters(
                    _tankDiameterInMeters.Value, currentUnit);
                _tankDiameterTextBox.Text = displayValue.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
            }

            // Обновляем заголовки таблицы и пересчитываем отображаемые значения
            UpdateTableHeaders();
            // This re-renders all ten grid rows from the meter and cubic-meter arrays without
            // changing the arrays, so switching units only changes what is shown.
            RefreshTableDisplayValues();
        }
        
        /// <summary>
        /// Обновление единиц объема для отображения в заголовке таблицы
        /// </summary>
        public void UpdateVolumeUnitDisplay()
        {
            // Обновляем заголовки таблицы
            UpdateTableHeaders();
            
            // Конвертируем данные таблицы в новые единицы и отображаем
            RefreshTableDisplayValues();
        }

        protected override void OnConnectionUpdated()
        {
            // Runs the base update first, so HartDriver already reflects the new connection state
            // when it is tested below.
            base.OnConnectionUpdated();
            // При отключении HartDriver = null — сбрасываем флаг «единицы прочитаны» и блокируем запись
            if (HartDriver == null)
                _unitsReadFromDevice = false;
            // A disconnect clears only the flag; _levelUnitsCode keeps its old value. After
            // reconnecting, the user must read again before Write becomes enabled.
            UpdateButtonsState();
        }

        /// <summary>
        /// Builds the whole control tree once, while layout is suspended. It finishes by applying
        /// the visibility rules for the initial "Не задано" selection.
        /// </summary>
        protected override void CreateUI()
        {
            SuspendLayout();
            Dock = DockStyle.Fill;
            BackColor = SystemColors.Control;

            // Внешний прокручиваемый контейнер — как на других вкладках модуля
            var container = new Panel { Dock = DockStyle.Fill };
            container.AutoScroll = true;
            // AutoScroll on the outer panel, together with AutoSize on the inner panels, lets the
            // tab scroll rather than clip content when the window is smaller than the table and
            // image.
            container.Padding = DpiPadding(8);

            // Main layout: 2 columns — слева Геометрия, справа Изображение резервуара и Таблица соответствия
            var mainTlp = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(0)
            };
            // The geometry column gets 35% of the width and the image/table column gets 65%. The
            // single AutoSize row takes the height of the taller panel.
            mainTlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35f));
            mainTlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65f));
            mainTlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // === КОЛОНКА 1: Геометрия ===
            var leftPanel = new Panel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0)
            };
            
            // The groups must be built before they are added to the panels, because the panels
            // receive the fields these build methods assign.
            BuildGeometryGroupBox();
            leftPanel.Controls.Add(_geometryGroupBox);
            
            // === КОЛОНКА 2: Изображение резервуара и таблица соответствия ===
            var rightPanel = new Panel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(Dpi(8), 0, 0, 0)
            };
            
            // The table group and the image group never show together: the table is visible only
            // for code 0 and the image only for codes 1–6.
            BuildStrappingTableGroupBox();
            BuildTankImageGroupBox();
            rightPanel.Controls.Add(_tankImageGroupBox);
            rightPanel.Controls.Add(_strappingTableGroupBox);

            // Обе панели напрямую в mainTlp (каждая ячейка заполнена полностью)
            mainTlp.Controls.Add(leftPanel, 0, 0);   // Колонка 1: геометрия
            mainTlp.Controls.Add(rightPanel, 1, 0); // Колонка 2: изображение + таблица

            // === КНОПКИ ЧТЕНИЯ/ЗАПИСИ ===
            var buttonPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(0, Dpi(8), 0, 0)
            };
            // The buttons' initial Enabled state is read from _isInteractionAvailable and
            // _unitsReadFromDevice while they are built.
            BuildButtons(buttonPanel);

            // Собираем иерархию
            container.Controls.Add(buttonPanel);
            // Controls docked Top that are added later are docked first and end up higher, so
            // mainTlp is placed above the button row even though it is added second.
            container.Controls.Add(mainTlp);
            Controls.Add(container);
            // Layout resumes without an immediate pass. The visibility changes that follow trigger
            // their own layout.
            ResumeLayout(false);

            // Applies the row heights and visibility for the default selection. The
            // SelectedIndexChanged handler was attached after that selection was made, so it did
            // not run for it.
            UpdateUIForTankType();
        }

        private void BuildGeometryGroupBox()
        {
            // The group auto-sizes around _geometryTlp, so hiding rows by setting their height to
            // 0 shrinks the whole box.
            _geometryGroupBox = new GroupBox
            {
                Text = "Геометрия резервуара",
                Font = GroupBoxFont,
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink
            };

            // Параметры - контейнер для полей ввода
            _geometryTlp = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 3,
                RowCount = 4,
                Padding = new Padding(Dpi(6), Dpi(18), Dpi(6), Dpi(6))
            };
            // The percent columns share what is left after the fixed 50-pixel unit column. The
            // third column only ever holds the height and diameter unit labels.
            _geometryTlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40f));
            _geometryTlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            _geometryTlp.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Dpi(50)));
            var geomRowH = Dpi(ParamRowHeight);
            // Only row 0, the type selector, gets a real height here. The other rows start
            // collapsed until UpdateUIForTankType opens them.
            _geometryTlp.RowStyles.Add(new RowStyle(SizeType.Absolute, geomRowH));
            // Высота остальных строк устанавливается в UpdateUIForTankType()
            _geometryTlp.RowStyles.Add(new RowStyle(SizeType.Absolute, 0f));
            _geometryTlp.RowStyles.Add(new RowStyle(SizeType.Absolute, 0f));
            _geometryTlp.RowStyles.Add(new RowStyle(SizeType.Absolute, 0f));

            // Строка 0: Тип резервуара (код для 0x82)
            var volCalcMethodLabel = new Label { Text = "Тип резервуара:", Font = LabelFont, AutoSize = true, Anchor = AnchorStyles.Left };
            _volCalcMethodComboBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = LabelFont, BackColor = Color.White, Dock = DockStyle.Fill, MinimumSize = DpiSize(120, 24) };
            // The combo entries follow the order of _volCalcMethodOptions, so "Таблица
            // соответствия" (code 0) is first and "Не задано" (code 251) is last.
            foreach ((byte code, string label) in _volCalcMethodOptions)
                _volCalcMethodComboBox.Items.Add(new ComboBoxOption(label, code));
            // The default is selected before the SelectedIndexChanged handler is attached, so no
            // handler runs during construction.
            SelectComboByCode(_volCalcMethodComboBox, UnspecifiedTankTypeCode);
            Helpers.ParameterFieldHelper.ApplyInputBorder(_volCalcMethodComboBox);
            _volCalcMethodComboBox.SelectedIndexChanged += OnVolCalcMethodChanged;
            _geometryTlp.Controls.Add(volCalcMethodLabel, 0, 0);
            _geometryTlp.Controls.Add(_volCalcMethodComboBox, 1, 0);

            // Строка 1: Размер таблицы (скрыто по умолчанию, 0x87)
            _tableSizeLabel = new Label { Text = "Размер таблицы:", Font = LabelFont, AutoSize = true, Anchor = AnchorStyles.Left, Visible = false };
            // The starting text "2" means two table rows are visible and counted before any read.
            // It matches the default size ReadAllParametersAsync uses when 0x87 fails.
            _tableSizeTextBox = new TextBox { Font = LabelFont, Text = "2", Dock = DockStyle.Fill, Visible = false };
            Helpers.ParameterFieldHelper.ApplyInputBorder(_tableSizeTextBox);
            // Every change to this text, including the programmatic one made after 0x87,
            // re-applies row visibility and recounts valid points.
            _tableSizeTextBox.TextChanged += OnTableSizeChanged;
            _geometryTlp.Controls.Add(_tableSizeLabel, 0, 1);
            _geometryTlp.Controls.Add(_tableSizeTextBox, 1, 1);

            // Строка 2: Высота резервуара (скрыто по умолчанию)
            _tankHeightLabel = new Label { Text = "Высота резервуара:", Font = LabelFont, AutoSize = true, Anchor = AnchorStyles.Left, Visible = false };
            _tankHeightTextBox = new TextBox { Font = LabelFont, BackColor = Color.White, Dock = DockStyle.Fill, Visible = false };
            Helpers.ParameterFieldHelper.ApplyInputBorder(_tankHeightTextBox);
            // The initial unit text comes from the callback, or is "м" without one. Later changes
            // arrive through UpdateLengthUnitDisplay.
            _tankHeightUnitLabel = new Label { Text = GetCurrentLevelUnitString(), Font = LabelFont, AutoSize = true, Anchor = AnchorStyles.Left, Visible = false };
            _geometryTlp.Controls.Add(_tankHeightLabel, 0, 2);
            _geometryTlp.Controls.Add(_tankHeightTextBox, 1, 2);
            _geometryTlp.Controls.Add(_tankHeightUnitLabel, 2, 2);

            // Строка 3: Диаметр резервуара (скрыто по умолчанию)
            _tankDiameterLabel = new Label { Text = "Диаметр резервуара:", Font = LabelFont, AutoSize = true, Anchor = AnchorStyles.Left, Visible = false };
            _tankDiameterTextBox = new TextBox { Font = LabelFont, BackColor = Color.White, Dock = DockStyle.Fill, Visible = false };
            Helpers.ParameterFieldHelper.ApplyInputBorder(_tankDiameterTextBox);
            _tankDiameterUnitLabel = new Label { Text = GetCurrentLevelUnitString(), Font = LabelFont, AutoSize = true, Anchor = AnchorStyles.Left, Visible = false };
            _geometryTlp.Controls.Add(_tankDiameterLabel, 0, 3);
            _geometryTlp.Controls.Add(_tankDiameterTextBox, 1, 3);
            _geometryTlp.Controls.Add(_tankDiameterUnitLabel, 2, 3);

            _geometryGroupBox.Controls.Add(_geometryTlp);
        }

        private void BuildStrappingTableGroupBox()
        {
            _strappingTableGroupBox = new GroupBox
            {
                Text = "Таблица соответствия",
                Font = GroupBoxFont,
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Visible = false,
                Padding = DpiPadding(6, 20, 6, 6)
            };

            // Adding and deleting rows is disabled, so the grid keeps exactly the ten rows that
            // the fixed-size arrays and the device row indexes assume.
            _strappingTable = new DataGridView
            {
                Dock = DockStyle.Top,
                Height = Dpi(300),
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.EnableResizing,
                ColumnHeadersHeight = Dpi(40),
                ReadOnly = false,
                BackColor = Color.White,
                Font = LabelFont,
                ScrollBars = ScrollBars.Vertical,
                SelectionMode = DataGridViewSelectionMode.CellSelect,
                MultiSelect = false
            };
            _strappingTable.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            _strappingTable.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            _strappingTable.ColumnHeadersDefaultCellStyle.Font = AppTheme.Small;

            // The row-number column is read-only and grey even when selected. OnCellFormatting
            // skips it, so it is never coloured red.
            _strappingTable.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "RowNum",
                HeaderText = "№",
                Width = Dpi(40),
                MinimumWidth = Dpi(30),
                ReadOnly = true,
                SortMode = DataGridViewColumnSortMode.NotSortable,
                DefaultCellStyle = new DataGridViewCellStyle 
                { 
                    BackColor = Color.LightGray, 
                    ForeColor = Color.Black,
                    SelectionBackColor = Color.LightGray,
                    SelectionForeColor = Color.Black,
                    Alignment = DataGridViewContentAlignment.MiddleCenter
                }
            });

            // Используем динамические заголовки, которые будут обновляться
            _strappingTable.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Level",
                HeaderText = "Уровень\n" + GetCurrentLevelUnitString(),
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
            _strappingTable.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Volume",
                HeaderText = "Объем\n" + GetCurrentVolumeUnitString(),
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });

            // Ten rows are created once and numbered from 0, matching the IDX byte of 0x84 and
            // 0x85. Each cell starts as "0", which agrees with the zeroed arrays.
            for (int i = 0; i < 10; i++)
            {
                var rowIndex = _strappingTable.Rows.Add();
                _strappingTable.Rows[rowIndex].Cells["RowNum"].Value = i.ToString();
                _strappingTable.Rows[rowIndex].Cells["Level"].Value = "0";
                _strappingTable.Rows[rowIndex].Cells["Volume"].Value = "0";
            }

            // Formatting colours invalid text, value changes copy parsed numbers into the arrays,
            // and the CellEndEdit commit makes sure an edited value is committed when the user
            // leaves the cell.
            _strappingTable.CellFormatting += OnCellFormatting;
            _strappingTable.CellValueChanged += OnCellValueChanged;
            _strappingTable.CellEndEdit += (_, _) => _strappingTable.CommitEdit(DataGridViewDataErrorContexts.Commit);

            _correctPointsLabel = new Label
            {
                Font = LabelFont,
                AutoSize = true,
                Dock = DockStyle.Top,
                Padding = new Padding(Dpi(4), Dpi(4), 0, 0)
            };

            // The label is added first and the grid second. Because later Top-docked controls sit
            // higher, the valid-point count appears under the grid.
            _strappingTableGroupBox.Controls.Add(_correctPointsLabel);
            _strappingTableGroupBox.Controls.Add(_strappingTable);

            // Applies the "2" already in the size box, so only the first two rows are visible at
            // start.
            UpdateTableVisibleRows();
            UpdateCorrectPointsLabel();
        }

        private void BuildTankImageGroupBox()
        {
            _tankImageGroupBox = new GroupBox
            {
                Text = "Геометрия резервуара",
                Font = GroupBoxFont,
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Visible = false,
                Padding = DpiPadding(6, 20, 6, 6)
            };

            _tankImagePlaceholder = new PictureBox
            {
                Dock = DockStyle.Top,
                Height = Dpi(350),
                BorderStyle = BorderStyle.None,
                BackColor = Color.White,
                SizeMode = PictureBoxSizeMode.Zoom
            };

            _tankImageGroupBox.Controls.Add(_tankImagePlaceholder);
        }

        private void BuildButtons(FlowLayoutPanel panel)
        {
            // Write also requires _unitsReadFromDevice, so it starts disabled until a read or
            // NotifyUnitsRead.
            _readButton = new Button { Text = "Читать", Font = ButtonFont, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Enabled = _isInteractionAvailable() };
            // The handlers are async lambdas. ReadAllParametersAsync and WriteAllParametersAsync
            // catch their own exceptions and show them in a message box.
            _readButton.Click += async (_, _) => await ReadAllParametersAsync();

            _writeButton = new Button { Text = "Записать", Font = ButtonFont, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Enabled = _isInteractionAvailable() && _unitsReadFromDevice };
            _writeButton.Click += async (_, _) => await WriteAllParametersAsync();

            panel.Controls.Add(_readButton);
            panel.Controls.Add(_writeButton);
        }

        private void OnVolCalcMethodChanged(object? sender, EventArgs e) => UpdateUIForTankType();
        private void OnTableSizeChanged(object? sender, EventArgs e)
        {
            UpdateTableVisibleRows();
            UpdateCorrectPointsLabel();
        }

        /// <summary>
        /// Only the text colour changes; the cell value is left alone. "1.5" and "1e3" parse with
        /// NumberStyles.Float and invariant culture and stay black. "1,5", an empty cell and blank
        /// text turn red.
        /// </summary>
        private void OnCellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
        {
            if (_strappingTable == null || e.RowIndex < 0 || e.CellStyle == null)
                return;
            if (_strappingTable.Columns[e.ColumnIndex].Name is "RowNum")
                return;

            // The cell is read from the grid here, not from e.Value.
            var str = _strappingTable.Rows[e.RowIndex].Cells[e.ColumnIndex].Value?.ToString();
            bool isValid = !string.IsNullOrWhiteSpace(str) &&
                float.TryParse(str, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out _);

            e.CellStyle.ForeColor = isValid ? Color.Black : Color.Red;
        }

        /// <summary>
        /// Skips negative row indexes and changes made while _suppressTableEvents is set. For a
        /// user edit, the typed number is treated as being in the current display unit and
        /// converted to meters or cubic meters before it is stored.
        /// </summary>
        private void OnCellValueChanged(object? sender, DataGridViewCellEventArgs e)
        {
            if (_strappingTable == null || _suppressTableEvents || e.RowIndex < 0)
                return;

            var columnName = _strappingTable.Columns[e.ColumnIndex].Name;

            // Обновляем внутренний массив значений (в м и м³)
            if (float.TryParse(_strappingTable.Rows[e.RowIndex].Cells[e.ColumnIndex].Value?.ToString(),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float value))
            {
                // The read-only RowNum column matches neither branch, so only Level and Volume
                // edits reach the arrays.
                if (columnName == "Level")
                {
                    _levelValuesInMeters[e.RowIndex] = Helpers.LengthUnitConverter.ConvertToMeters(
                        value, _getCurrentLengthUnit?.Invoke() ?? Helpers.LengthUnitConverter.LengthUnit.Meters);
                }
                else if (columnName == "Volume")
                {
                    _volumeValuesInCubicMeters[e.RowIndex] = Helpers.VolumeUnitConverter.ConvertToCubicMeters(
                        value, _getCurrentVolumeUnit?.Invoke() ?? Helpers.VolumeUnitConverter.VolumeUnit.CubicMeters);
                }
            }

            UpdateCorrectPointsLabel();
        }

        /// <summary>
        /// Recomputes which geometry rows, which right-side group and which image are shown, using
        /// only the selected code. Code 0 shows the size row and the table. Codes 1–4 and 6 show
        /// height, diameter and the image. Code 5 shows diameter and the image. Code 251 shows only
        /// the type selector.
        /// </summary>
        private void UpdateUIForTankType()
        {
            byte tankType = UnspecifiedTankTypeCode;
            if (_volCalcMethodComboBox?.SelectedItem is ComboBoxOption option)
                tankType = option.Value is byte b ? b : UnspecifiedTankTypeCode;

            bool isTable = tankType == 0;
            // Example: for code 5, isPredefinedGeometry is true and hasHeight is false, so row 2
            // collapses while row 3 and the image stay visible.
            bool isPredefinedGeometry = tankType >= 1 && tankType <= 6;
            bool hasHeight = isPredefinedGeometry && tankType != SphereTankTypeCode;
            bool isHtDiam = isPredefinedGeometry;

            // Управляем видимостью и высотой строк геометрии через RowStyles
            // Строка 0 (combobox) всегда видна
            // Строка 1 (размер таблицы) - видна только для таблицы
            // Строка 2 (высота) - видна для заданной геометрии, кроме сферы
            // Строка 3 (диаметр) - видна для заданной геометрии
            int geomRowH = Dpi(ParamRowHeight);
            if (_geometryTlp != null)
            {
                // RowStyles[1..3] line up with the rows the controls were placed in by
                // BuildGeometryGroupBox. Changing that placement means changing these indexes too.
                _geometryTlp.RowStyles[1].Height = isTable ? geomRowH : 0;
                _geometryTlp.RowStyles[2].Height = hasHeight ? geomRowH : 0;
                _geometryTlp.RowStyles[3].Height = isHtDiam ? geomRowH : 0;
            }
            
            SetVisible(_tableSizeLabel, isTable);
            SetVisible(_tableSizeTextBox, isTable);
            SetVisible(_tankHeightLabel, hasHeight);
            SetVisible(_tankHeightTextBox, hasHeight);
            SetVisible(_tankHeightUnitLabel, hasHeight);
            SetVisible(_tankDiameterLabel, isHtDiam);
            SetVisible(_tankDiameterTextBox, isHtDiam);
            SetVisible(_tankDiameterUnitLabel, isHtDiam);

            if (_strappingTableGroupBox != null)
            {
                _strappingTableGroupBox.Visible = isTable;
            }

            if (_tankImageGroupBox != null)
            {
                _tankImageGroupBox.Visible = isHtDiam;
            }

            // An image is loaded only for codes 1–6. For 0 or 251 the image group is hidden, and
            // its previous picture stays assigned but is not shown.
            if (isHtDiam)
                LoadTankImage(tankType);
        }

        private void UpdateTableVisibleRows()
        {
            if (_strappingTable == null || _tableSizeTextBox == null) return;

            // byte.TryParse limits the accepted input. "12" gives min(12, 10) = 10 rows. "300",
            // "-1", "abc" and an empty box all fail to parse and give 0 rows.
            int visibleRows = byte.TryParse(_tableSizeTextBox.Text, out byte size)
                ? Math.Min(size, (byte)10)
                : 0;

            // Hidden rows keep their values and array entries; only their visibility changes.
            for (int i = 0; i < _strappingTable.Rows.Count; i++)
                _strappingTable.Rows[i].Visible = i < visibleRows;
        }

        /// <summary>
        /// Обновление заголовков таблицы в соответствии с выбранными единицами измерения
        /// </summary>
        private void UpdateTableHeaders()
        {
            // Rebuilds both headers from the current unit callbacks. It is called after unit
            // changes and after a read.
            if (_strappingTable == null) return;
            
            var levelColumn = _strappingTable.Columns["Level"];
            var volumeColumn = _strappingTable.Columns["Volume"];
            
            if (levelColumn != null)
                levelColumn.HeaderText = "Уровень\n" + GetCurrentLevelUnitString();
            
            if (volumeColumn != null)
                volumeColumn.HeaderText = "Объем\n" + GetCurrentVolumeUnitString();
            
            // Invalidate forces a repaint so the new header text appears without waiting for
            // another layout change.
            _strappingTable.Invalidate();
        }

        /// <summary>
        /// Пересчёт и перерисовка значений в таблице в соответствии с выбранными единицами измерения
        /// </summary>
        private void RefreshTableDisplayValues()
        {
            // Overwrites all ten rows, including hidden ones, so rows that become visible later
            // already show the current units.
            if (_strappingTable == null) return;

            // Both units are read once here, so every row in this pass uses the same units.
            var lengthUnit = _getCurrentLengthUnit?.Invoke() ?? Helpers.LengthUnitConverter.LengthUnit.Meters;
            var volumeUnit = _getCurrentVolumeUnit?.Invoke() ?? Helpers.VolumeUnitConverter.VolumeUnit.CubicMeters;

            // The try/finally makes sure the suppress flag is cleared even if a conversion throws.
            // Otherwise user edits would stop reaching the arrays.
            _suppressTableEvents = true;
            try
            {
                for (int i = 0; i < _strappingTable.Rows.Count; i++)
                {
                    // Конвертируем из метров в выбранные единицы
                    float levelDisplay = Helpers.LengthUnitConverter.ConvertFromMeters(_levelValuesInMeters[i], lengthUnit);
                    float volumeDisplay = Helpers.VolumeUnitConverter.ConvertFromCubicMeters(_volumeValuesInCubicMeters[i], volumeUnit);
                    
                    // Levels are shown with no decimals and volumes with three. Example in meters:
                    // a stored 1.234 m level shows as "1", while the array keeps 1.234 because
                    // suppression blocks the parse-back.
                    _strappingTable.Rows[i].Cells["Level"].Value = levelDisplay.ToString("F0", System.Globalization.CultureInfo.InvariantCulture);
                    _strappingTable.Rows[i].Cells["Volume"].Value = volumeDisplay.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            finally
            {
                _suppressTableEvents = false;
            }

            UpdateCorrectPointsLabel();
        }

        /// <summary>
        /// Counts the rows among the first declared ones whose Level and Volume cells both contain
        /// numbers in invariant format. This is the text shown under the grid.
        /// </summary>
        private void UpdateCorrectPointsLabel()
        {
            if (_strappingTable == null || _tableSizeTextBox == null || _correctPointsLabel == null) return;

            int declaredSize = byte.TryParse(_tableSizeTextBox.Text, out byte sz) ? sz : 0;
            int correctCount = 0;

            // The size text can parse to as much as 255, but the loop stops at the grid's ten
            // rows. Size text that does not parse gives a count of 0.
            for (int i = 0; i < Math.Min(declaredSize, _strappingTable.Rows.Count); i++)
            {
                var levelStr = _strappingTable.Rows[i].Cells["Level"].Value?.ToString();
                var volStr = _strappingTable.Rows[i].Cells["Volume"].Value?.ToString();
                if (!string.IsNullOrWhiteSpace(levelStr) && float.TryParse(levelStr, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out _) &&
                    !string.IsNullOrWhiteSpace(volStr) && float.TryParse(volStr, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out _))
                    correctCount++;
            }

            _correctPointsLabel.Text = FormatCorrectPoints(correctCount);
        }

        /// <summary>
        /// Chooses the Russian plural form from the last digits. 1 and 21 take "корректная точка".
        /// 2, 3, 4 and 23 take "корректных точки". 0, 5, 11, 12 and 14 take "корректных точек",
        /// because 11–19 always take that form whatever the last digit is.
        /// </summary>
        private static string FormatCorrectPoints(int count)
        {
            int lastTwo = count % 100;
            int lastOne = count % 10;
            if (lastTwo is >= 11 and <= 19)
                return $"{count} корректных точек в таблице";
            return lastOne switch
            {
                1 => $"{count} корректная точка в таблице",
                2 or 3 or 4 => $"{count} корректных точки в таблице",
                _ => $"{count} корректных точек в таблице"
            };
        }

        /// <summary>
        /// Shows the file mapped to the type code, as loaded by ImageHelper.LoadImage. Any failure,
        /// including a missing key or a null image, leaves the picture empty rather than showing
        /// the previous tank.
        /// </summary>
        private void LoadTankImage(byte tankType)
        {
            if (_tankImagePlaceholder == null) return;

            if (_tankTypeImages.TryGetValue(tankType, out string? fileName))
            {
                Image? image = Helpers.ImageHelper.LoadImage(fileName);
                if (image != null)
                {
                    _tankImagePlaceholder.Image = image;
                    return;
                }
            }

            _tankImagePlaceholder.Image = null;
        }

        /// <summary>
        /// Чтение: геометрия и тип 0x83, при типе «Таблица соответствия»
        /// дополнительно размер таблицы 0x87 и строки 0x85.
        /// </summary>
        private async Task ReadAllParametersAsync()
        {
            // These checks run before the buttons are disabled, so returning here leaves the
            // button state unchanged.
            if (!_isInteractionAvailable() || HartDriver == null || DeviceAddress == null)
            {
                MessageBox.Show("Устройство не подключено", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Both buttons stay disabled during the whole command sequence. The finally block
            // re-enables them, still subject to availability and, for Write, the units flag.
            SetButtonsEnabled(false);

            try
            {
                // If 0x83 fails or its reply is short, this stays at the unspecified code, so 0x87
                // and 0x85 are skipped and only the table-related UI is refreshed.
                byte tankType = UnspecifiedTankTypeCode;

                // 1. Геометрия резервуара (0x83)
                AppendLog("📖 Чтение геометрии и типа резервуара (команда 0x83)...");
                var geometryResponse = await HartDriver.SendCommandAsync(HartCommand.ReadTankGeometry, DeviceAddress, null);
                
                if (geometryResponse != null && geometryResponse.IsSuccess && geometryResponse.Data != null)
                {
                    AppendLog($"   Получено байт данных: {geometryResponse.Data.Length}");
                    AppendLog($"   Данные (hex): {BitConverter.ToString(geometryResponse.Data)}");
                    
                    // A reply of 10 or more bytes is decoded. Type is at byte 0, the level unit
                    // code at byte 1, height at bytes 2–5 and diameter at bytes 6–9. Any extra
                    // bytes are ignored.
                    if (geometryResponse.Data.Length >= 10)
                    {
                        // Структура: Type(1) + LevelUnits(1) + Height(4) + Diameter(4) = 10 байт
                        byte readType = geometryResponse.Data[0];
                        // This code is stored and logged even when LengthUnitConverter does not
                        // recognise it. It is then sent back unchanged by the geometry write.
                        byte levelUnits = geometryResponse.Data[1];
                        
                        // Сохраняем LevelUnits для использования в других командах (0x82, 0x84)
                        _levelUnitsCode = levelUnits;
                        // Writing is unlocked only for a recognised length unit. An unrecognised
                        // code leaves Write disabled unless NotifyUnitsRead is called.
                        if (Helpers.LengthUnitConverter.IsLengthUnit(levelUnits))
                        {
                            _unitsReadFromDevice = true;
                            // Listeners receive the raw unit byte, not a converted enum value.
                            DeviceLengthUnitRead?.Invoke(this, levelUnits);
                        }
                        
                        AppendLog($"   Тип резервуара: {readType}");
                        AppendLog($"   Единицы уровня: {levelUnits:X2} ({GetUnitText(levelUnits, "LevelUnits", "?")})");
                        
                        tankType = readType;
                        if (_volCalcMethodComboBox != null)
                        {
                            // A code with no matching option is replaced by "Не задано" both in
                            // the combo and in tankType, so an unknown type never triggers the
                            // table reads.
                            if (!TrySelectTankType(readType))
                            {
                                AppendLog($"   ⚠️ Неизвестный тип: {readType}. Установлено «Не задано»");
                                tankType = UnspecifiedTankTypeCode;
                                TrySelectTankType(UnspecifiedTankTypeCode);
                            }
                            // Called explicitly because TrySelectTankType changes SelectedIndex
                            // only when it differs. Re-reading the same type would otherwise not
                            // refresh the rows.
                            UpdateUIForTankType();
                        }
                        
                        byte[] heightBytes = new byte[4];
                        byte[] diameterBytes = new byte[4];
                        // Each float is copied into its own array so it can be byte-reversed on
                        // its own. The reply carries the most significant byte first.
                        Array.Copy(geometryResponse.Data, 2, heightBytes, 0, 4);
                        Array.Copy(geometryResponse.Data, 6, diameterBytes, 0, 4);
                        if (BitConverter.IsLittleEndian)
                        {
                            Array.Reverse(heightBytes);
                            Array.Reverse(diameterBytes);
                        }
                        
                        float height = BitConverter.ToSingle(heightBytes, 0);
                        float diameter = BitConverter.ToSingle(diameterBytes, 0);
                        
                        // Конвертируем значения из единиц устройства в метры (внутренний формат)
                        if (Helpers.LengthUnitConverter.IsLengthUnit(levelUnits))
                        {
                            // When the unit is not recognised, this block is skipped and the raw
                            // device numbers are stored as if they were meters.
                            var deviceUnit = Helpers.LengthUnitConverter.GetUnitByCode(levelUnits);
                            height = Helpers.LengthUnitConverter.ConvertToMeters(height, deviceUnit);
                            diameter = Helpers.LengthUnitConverter.ConvertToMeters(diameter, deviceUnit);
                        }
                        
                        // Сохраняем значения в метрах
                        _tankHeightInMeters = height;
                        _tankDiameterInMeters = diameter;
                        
                        // Сбрасываем красную подсветку невалидного поля
                        if (_tankHeightTextBox != null)
                            _tankHeightTextBox.BackColor = Color.White;
                        if (_tankDiameterTextBox != null)
                            _tankDiameterTextBox.BackColor = Color.White;
                        
                        // Обновляем отображение в выбранных единицах
                        UpdateLengthUnitDisplay();
                        
                        // These values have already passed through the conversion above, so with a
                        // recognised unit the log shows meters, not the device's numbers.
                        AppendLog($"   Height={height:F3}, Diameter={diameter:F3}");
                    }
                    else
                    {
                        AppendLog($"   ⚠️ Недостаточно данных: {geometryResponse.Data.Length} байт");
                    }
                }
                else
                {
                    AppendLog($"   ⚠️ Ошибка чтения геометрии: {geometryResponse?.GetErrorDescription() ?? "нет ответа"}");
                }

                // 2. Размер таблицы соответствия (0x87) — только при типе «Таблица соответствия»
                if (tankType == 0)
                {
                    // The size and rows are requested only when the device itself reported code 0,
                    // not when the user has selected it in the combo.
                    AppendLog("📖 Чтение размера таблицы (команда 0x87)...");
                    var sizeResponse = await HartDriver.SendCommandAsync(HartCommand.ReadStrappingTableSize, DeviceAddress, null);
                    
                    // If 0x87 fails or returns no data, two rows are still requested and the size
                    // box keeps its previous text.
                    byte tableSize = 2; // По умолчанию
                    
                    if (sizeResponse != null && sizeResponse.IsSuccess && sizeResponse.Data != null)
                    {
                        AppendLog($"   Получено байт: {sizeResponse.Data.Length}");
                        AppendLog($"   Данные (hex): {BitConverter.ToString(sizeResponse.Data)}");
                        
                        if (sizeResponse.Data.Length >= 1)
                        {
                            // The raw byte is put in the box even if it is above 10. That change
                            // fires OnTableSizeChanged, which shows at most 10 rows, and the loop
                            // below also stops at 10.
                            tableSize = sizeResponse.Data[0];
                            if (_tableSizeTextBox != null)
                                _tableSizeTextBox.Text = tableSize.ToString();
                            AppendLog($"   Размер таблицы: {tableSize}");
                        }
                        else
                        {
                            AppendLog($"   ⚠️ Недостаточно данных в ответе");
                        }
                    }
                    else
                    {
                        AppendLog($"   ⚠️ Ошибка чтения размера: {sizeResponse?.GetErrorDescription() ?? "нет ответа"}");
                    }

                    // 3. Строки таблицы соответствия (0x85) - по одной команде на строку
                    AppendLog("📖 Чтение строк таблицы (команда 0x85)...");
                    
                    // Получаем единицы для конвертации
                    var lengthUnit = _getCurrentLengthUnit?.Invoke() ?? Helpers.LengthUnitConverter.LengthUnit.Meters;
                    // The display units are captured once before the loop, so every row read in
                    // this pass is rendered in the same units.
                    var volumeUnit = _getCurrentVolumeUnit?.Invoke() ?? Helpers.VolumeUnitConverter.VolumeUnit.CubicMeters;
                    
                    // Rows are requested one at a time and in order. A failed or short row is
                    // logged and skipped, and its array entries and cells keep their earlier
                    // values.
                    for (int i = 0; i < Math.Min(tableSize, (byte)10); i++)
                    {
                        // The request payload is just the zero-based row index, matching the
                        // RowNum column.
                        var rowIndex = new byte[] { (byte)i };
                        var response = await HartDriver.SendCommandAsync(HartCommand.ReadStrappingRow, DeviceAddress, rowIndex);
                        
                        if (response != null && response.IsSuccess && response.Data != null)
                        {
                            AppendLog($"   Строка {i}: {response.Data.Length} байт");
                            AppendLog($"   Данные (hex): {BitConverter.ToString(response.Data)}");
                            
                            // Структура строки: IDX(1) + LevelUnits(1) + Level(4) + VolumeUnits(1) + Volume(4) = 11 байт
                            if (response.Data.Length >= 11)
                            {
                                // Единицы сохраняем только ОДИН раз (из первой строки) - для команд 0x82, 0x84
                                if (i == 0)
                                {
                                    // Only row 0 supplies the unit codes. It replaces the level
                                    // code taken from 0x83 and sets the volume code used by 0x84.
                                    // The unit bytes in later rows are ignored, and if row 0 fails
                                    // the codes from before are kept.
                                    _levelUnitsCode = response.Data[1];
                                    _volumeUnitsCode = response.Data[6];
                                    AppendLog($"   Единицы: Level={_levelUnitsCode:X2} ({GetUnitText(_levelUnitsCode, "LevelUnits", "?")}), " +
                                             $"Volume={_volumeUnitsCode:X2} ({GetUnitText(_volumeUnitsCode, "VolumeUnits", "?")})");
                                }
                                
                                // Level начинается с индекса 2 (после IDX и LevelUnits)
                                // Volume начинается с индекса 7 (после Level и VolumeUnits) = 2 + 4 + 1 = 7
                                byte[] levelBytes = new byte[4];
                                byte[] volumeBytes = new byte[4];
                                // The row layout is IDX at 0, level unit at 1, level at 2–5,
                                // volume unit at 6 and volume at 7–10, with the floats most
                                // significant byte first.
                                Array.Copy(response.Data, 2, levelBytes, 0, 4);
                                Array.Copy(response.Data, 7, volumeBytes, 0, 4);
                                
                                if (BitConverter.IsLittleEndian)
                                {
                                    Array.Reverse(levelBytes);
                                    Array.Reverse(volumeBytes);
                                }
                                
                                float levelRaw = BitConverter.ToSingle(levelBytes, 0);
                                float volumeRaw = BitConverter.ToSingle(volumeBytes, 0);
                                
                                // Конвертируем из единиц устройства в м и м³ (внутренние единицы)
                                if (_levelUnitsCode.HasValue && Helpers.LengthUnitConverter.IsLengthUnit(_levelUnitsCode.Value))
                                {
                                    // Every row is converted with the row-0 codes, not with the
                                    // unit bytes in its own reply.
                                    var deviceUnit = Helpers.LengthUnitConverter.GetUnitByCode(_levelUnitsCode.Value);
                                    _levelValuesInMeters[i] = Helpers.LengthUnitConverter.ConvertToMeters(levelRaw, deviceUnit);
                                }
                                else
                                {
                                    // With no recognised level code, the raw number is stored as
                                    // meters, the same fallback used for the geometry.
                                    _levelValuesInMeters[i] = levelRaw;
                                }
                                
                                if (_volumeUnitsCode.HasValue && Helpers.VolumeUnitConverter.IsVolumeUnit(_volumeUnitsCode.Value))
                                {
                                    var deviceUnit = Helpers.VolumeUnitConverter.GetUnitByCode(_volumeUnitsCode.Value);
                                    _volumeValuesInCubicMeters[i] = Helpers.VolumeUnitConverter.ConvertToCubicMeters(volumeRaw, deviceUnit);
                                }
                                else
                                {
                                    _volumeValuesInCubicMeters[i] = volumeRaw;
                                }
                                
                                // Конвертируем в выбранные единицы для отображения
                                float levelDisplay = Helpers.LengthUnitConverter.ConvertFromMeters(_levelValuesInMeters[i], lengthUnit);
                                float volumeDisplay = Helpers.VolumeUnitConverter.ConvertFromCubicMeters(_volumeValuesInCubicMeters[i], volumeUnit);
                                
                                // Suppression is set around this single pair of cell writes so
                                // that OnCellValueChanged does not convert the rounded display
                                // text back into the arrays.
                                _suppressTableEvents = true;
                                // The loop index never passes 9, so with the ten fixed rows this
                                // guard only protects against a missing grid.
                                if (_strappingTable != null && i < _strappingTable.Rows.Count)
                                {
                                    _strappingTable.Rows[i].Cells["Level"].Value = levelDisplay.ToString("F0", System.Globalization.CultureInfo.InvariantCulture);
                                    _strappingTable.Rows[i].Cells["Volume"].Value = volumeDisplay.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
                                }
                                _suppressTableEvents = false;
                                
                                // The log shows the raw device values, before any conversion.
                                AppendLog($"   Строка {i}: Level={levelRaw:F0}, Volume={volumeRaw:F3}");
                            }
                            else
                            {
                                AppendLog($"   ⚠️ Строка {i}: недостаточно данных ({response.Data.Length} байт)");
                            }
                        }
                        else
                        {
                            AppendLog($"   ⚠️ Строка {i}: ошибка - {response?.GetErrorDescription() ?? "нет ответа"}");
                        }
                    }
                }

                // This runs for every tank type, so the visible rows, the point count and the
                // headers match the data after every read.
                UpdateTableVisibleRows();
                UpdateCorrectPointsLabel();
                UpdateTableHeaders(); // Обновляем заголовки таблицы
                _strappingTable?.Invalidate();

                // Reached whenever no exception occurs. Missing or short replies are only logged
                // above, so this message can appear after partial reads.
                AppendLog("✅ Параметры объёма успешно считаны");
                MessageBox.Show("Параметры объёма успешно считаны из устройства.", "Успех", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                AppendLog($"❌ Ошибка при чтении: {ex.Message}");
                MessageBox.Show($"Ошибка при чтении: {ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                SetButtonsEnabled(true);
            }
        }

        /// <summary>
        /// Запись на устройство только после чтения единиц измерения (_unitsReadFromDevice == true).
        /// Геометрия (0x82); при типе «Таблица соответствия» дополнительно размер таблицы (0x86) и строки (0x84).
        /// </summary>
        private async Task WriteAllParametersAsync()
        {
            // The checks run in order: connection, device units known, then a tank type selected.
            // The first one that fails shows its message and nothing is sent.
            if (!_isInteractionAvailable() || HartDriver == null || DeviceAddress == null)
            {
                MessageBox.Show("Устройство не подключено", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!_unitsReadFromDevice)
            {
                MessageBox.Show("Сначала прочитайте параметры (кнопка «Читать»), чтобы узнать единицы измерения устройства.",
                    "Единицы не определены", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (_volCalcMethodComboBox?.SelectedItem == null)
            {
                MessageBox.Show("Выберите тип резервуара", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            SetButtonsEnabled(false);

            try
            {
                // Every item added in BuildGeometryGroupBox is a ComboBoxOption, so this cast
                // holds for any non-null selection.
                var opt = (ComboBoxOption)_volCalcMethodComboBox.SelectedItem!;
                byte tankType = opt.Value is byte b ? b : UnspecifiedTankTypeCode;
                AppendLog($"📝 Запись типа резервуара: {opt.Text} (код {tankType})");

                // Geometry is written first. If it fails, the table commands are never sent.
                if (!await WriteTankGeometryAsync(tankType))
                {
                    MessageBox.Show("Не удалось записать геометрию резервуара.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                if (tankType == 0)
                {
                    int rowCount = 0;
                    // int.TryParse with clamping means "300" becomes 10 rows and "-1" becomes 0.
                    // Text that does not parse also becomes 0, which still writes size 0 to the
                    // device.
                    if (_tableSizeTextBox != null && int.TryParse(_tableSizeTextBox.Text, out var size))
                        rowCount = Math.Clamp(size, 0, 10);

                    if (!await WriteStrappingTableAsync(rowCount))
                    {
                        MessageBox.Show("Ошибка при записи таблицы соответствия. См. лог.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }

                AppendLog("✅ Параметры записаны");
                // For table type 0, the success message also advises restarting the device so the
                // table takes effect.
                MessageBox.Show(tankType == 0
                    ? "Параметры объёма успешно записаны в устройство.\n\nРекомендуется перезагрузить устройство для применения изменений."
                    : "Параметры объёма успешно записаны в устройство.",
                    "Успех", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                AppendLog($"❌ Ошибка при записи: {ex.Message}");
                MessageBox.Show($"Ошибка при записи: {ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                SetButtonsEnabled(true);
            }
        }

        /// <summary>
        /// Returns true only when 0x82 is acknowledged. For types 1–6 it re-reads the text boxes in
        /// the display unit, updates the stored meter values, converts them to the device unit and
        /// packs a 10-byte request laid out like the 0x83 reply.
        /// </summary>
        private async Task<bool> WriteTankGeometryAsync(byte tankType)
        {
            if (HartDriver == null || DeviceAddress == null)
                return false;

            // The first available source wins. The code read from the device is used if known.
            // Otherwise the code of the current display unit is used, or the meters code when
            // there is no callback.
            byte levelUnitsCode = _levelUnitsCode ?? (_getCurrentLengthUnit != null
                ? Helpers.LengthUnitConverter.GetCodeByUnit(_getCurrentLengthUnit())
                : Helpers.LengthUnitConverter.GetCodeByUnit(Helpers.LengthUnitConverter.LengthUnit.Meters));
            // currentUnit is the unit the numbers are converted into. An unrecognised code still
            // goes out in byte 1, but the numbers are converted to meters.
            Helpers.LengthUnitConverter.LengthUnit currentUnit =
                Helpers.LengthUnitConverter.IsLengthUnit(levelUnitsCode)
                    ? Helpers.LengthUnitConverter.GetUnitByCode(levelUnitsCode)
                    : Helpers.LengthUnitConverter.LengthUnit.Meters;

            // The text boxes were filled in this unit by UpdateLengthUnitDisplay, so the parse
            // below reads them in the same unit.
            var displayUnit = _getCurrentLengthUnit?.Invoke() ?? Helpers.LengthUnitConverter.LengthUnit.Meters;

            float heightInDevUnits = 0f;
            float diameterInDevUnits = 0f;

            // For types 1–6 the text-box numbers are in the display unit. They are stored in
            // meters and sent converted to the unit of levelUnitsCode, so later displays stay
            // consistent with what was written.
            if (tankType >= 1 && tankType <= 6)
            {
                // A sphere needs only the diameter. Height goes out as 0, and _tankHeightInMeters
                // is left as it was.
                if (tankType == SphereTankTypeCode)
                {
                    if (_tankDiameterTextBox == null ||
                        !float.TryParse(_tankDiameterTextBox.Text, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out float d))
                    {
                        AppendLog("⚠️ Некорректное значение диаметра");
                        return false;
                    }

                    heightInDevUnits = 0f;
                    // The text is converted from the display unit to meters, and from meters to
                    // the device unit. With both set to meters, "2.5" is sent as 2.5.
                    _tankDiameterInMeters = Helpers.LengthUnitConverter.ConvertToMeters(d, displayUnit);
                    diameterInDevUnits = Helpers.LengthUnitConverter.ConvertFromMeters(_tankDiameterInMeters.Value, currentUnit);
                }
                else if (_tankHeightTextBox != null && _tankDiameterTextBox != null)
                {
                    // Both fields must parse with invariant culture. If either fails, the method
                    // returns false before anything is sent and before either stored value
                    // changes.
                    if (!float.TryParse(_tankHeightTextBox.Text, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out float h) ||
                        !float.TryParse(_tankDiameterTextBox.Text, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out float dVal))
                    {
                        AppendLog("⚠️ Некорректные значения высоты или диаметра");
                        return false;
                    }

                    // The stored meter values are updated before the command is sent, so they keep
                    // the typed numbers even if the device then rejects the write.
                    _tankHeightInMeters = Helpers.LengthUnitConverter.ConvertToMeters(h, displayUnit);
                    _tankDiameterInMeters = Helpers.LengthUnitConverter.ConvertToMeters(dVal, displayUnit);
                    heightInDevUnits = Helpers.LengthUnitConverter.ConvertFromMeters(_tankHeightInMeters.Value, currentUnit);
                    diameterInDevUnits = Helpers.LengthUnitConverter.ConvertFromMeters(_tankDiameterInMeters.Value, currentUnit);
                }
            }
            else
            {
                // Table type 0, "Не задано" and any other code send the last stored geometry
                // converted to device units. A value never read or typed is sent as 0.
                if (_tankHeightInMeters.HasValue)
                    heightInDevUnits = Helpers.LengthUnitConverter.ConvertFromMeters(_tankHeightInMeters.Value, currentUnit);
                if (_tankDiameterInMeters.HasValue)
                    diameterInDevUnits = Helpers.LengthUnitConverter.ConvertFromMeters(_tankDiameterInMeters.Value, currentUnit);
            }

            // Height goes in bytes 2–5 and diameter in bytes 6–9, after the type and unit-code
            // bytes, the same order that ReadAllParametersAsync decodes.
            byte[] heightBytes = ToBigEndian(heightInDevUnits);
            byte[] diameterBytes = ToBigEndian(diameterInDevUnits);
            var requestData = new byte[10];
            requestData[0] = tankType;
            requestData[1] = levelUnitsCode;
            Array.Copy(heightBytes, 0, requestData, 2, 4);
            Array.Copy(diameterBytes, 0, requestData, 6, 4);

            AppendLog($"📝 Запись геометрии (команда 0x82)...");
            AppendLog($"   Данные (hex): {BitConverter.ToString(requestData)}");
            var response = await HartDriver.SendCommandAsync(HartCommand.WriteTankGeometry, DeviceAddress, requestData);

            // A failed response leaves the boxes' background colour unchanged.
            if (response?.IsSuccess == true)
            {
                if (_tankHeightTextBox != null)
                    _tankHeightTextBox.BackColor = Color.White;
                if (_tankDiameterTextBox != null)
                    _tankDiameterTextBox.BackColor = Color.White;
                AppendLog($"   ✅ Type={tankType}, Height={heightInDevUnits:F3}, Diameter={diameterInDevUnits:F3} записаны");
                return true;
            }
            AppendLog($"❌ Ошибка записи геометрии: {response?.GetErrorDescription() ?? "нет ответа"}");
            return false;
        }

        /// <summary>
        /// Sends the row count with 0x86 and then rows 0 to tableSize−1 with 0x84. Returns true
        /// only if the count and every row are acknowledged. It expects tableSize in 0..10, the
        /// length of the arrays, which the caller enforces by clamping.
        /// </summary>
        private async Task<bool> WriteStrappingTableAsync(int tableSize)
        {
            if (HartDriver == null || DeviceAddress == null)
                return false;

            AppendLog($"📝 Запись размера таблицы (команда 0x86): {tableSize}...");
            // The size is sent before the rows. If it is refused, no rows are sent.
            var sizeResponse = await HartDriver.SendCommandAsync(
                HartCommand.WriteStrappingTableSize, 
                DeviceAddress, 
                new byte[] { (byte)tableSize }
            );

            if (sizeResponse?.IsSuccess != true)
            {
                AppendLog($"   ❌ Ошибка: {sizeResponse?.GetErrorDescription() ?? "нет ответа"}");
                return false;
            }

            AppendLog($"   ✅ Размер таблицы записан: {tableSize}");

            // A size of 0 clears the table and needs no row commands.
            if (tableSize == 0)
                return true;

            // The codes come from the last read, or default to the meter and cubic-meter codes. A
            // code the converters do not recognise is still sent, while the numbers are converted
            // to meters or cubic meters.
            byte levelCode = _levelUnitsCode ?? Helpers.LengthUnitConverter.GetCodeByUnit(Helpers.LengthUnitConverter.LengthUnit.Meters);
            byte volumeCode = _volumeUnitsCode ?? Helpers.VolumeUnitConverter.GetCodeByUnit(Helpers.VolumeUnitConverter.VolumeUnit.CubicMeters);
            var devLenUnit = Helpers.LengthUnitConverter.IsLengthUnit(levelCode)
                ? Helpers.LengthUnitConverter.GetUnitByCode(levelCode)
                : Helpers.LengthUnitConverter.LengthUnit.Meters;
            var devVolUnit = Helpers.VolumeUnitConverter.IsVolumeUnit(volumeCode)
                ? Helpers.VolumeUnitConverter.GetUnitByCode(volumeCode)
                : Helpers.VolumeUnitConverter.VolumeUnit.CubicMeters;

            AppendLog($"📝 Запись строк таблицы (команда 0x84), точек: {tableSize}...");

            int writeErrors = 0;
            // A failed row is counted and the loop continues, so one bad response does not stop
            // the remaining rows from being sent.
            for (int i = 0; i < tableSize; i++)
            {
                float levelInDevUnits = Helpers.LengthUnitConverter.ConvertFromMeters(_levelValuesInMeters[i], devLenUnit);
                float volInDevUnits = Helpers.VolumeUnitConverter.ConvertFromCubicMeters(_volumeValuesInCubicMeters[i], devVolUnit);

                // Строка: 1 байт IDX + 1 байт Level Units + 4 байта Level + 1 байт Volume Units + 4 байта Volume = 11 байт
                var rowData = new byte[11];
                // The row layout matches the 0x85 reply: IDX, level code, big-endian level, volume
                // code, big-endian volume, 11 bytes in all.
                rowData[0] = (byte)i;
                rowData[1] = levelCode;
                Array.Copy(ToBigEndian(levelInDevUnits), 0, rowData, 2, 4);
                rowData[6] = volumeCode;
                Array.Copy(ToBigEndian(volInDevUnits), 0, rowData, 7, 4);

                var response = await HartDriver.SendCommandAsync(HartCommand.WriteStrappingRow, DeviceAddress, rowData);

                if (response?.IsSuccess == true)
                    AppendLog($"   ✅ Точка {i + 1}: {levelInDevUnits:F3} / {volInDevUnits:F3}");
                else
                {
                    AppendLog($"   ❌ Точка {i + 1}: {response?.GetErrorDescription() ?? "нет ответа"}");
                    writeErrors++;
                }
            }

            // Any row error makes the method return false, and WriteAllParametersAsync then shows
            // the warning that points to the log.
            if (writeErrors == 0)
            {
                AppendLog($"   ✅ Все {tableSize} точек таблицы записаны");
                return true;
            }

            AppendLog($"   ⚠️ Ошибок при записи таблицы: {writeErrors}");
            return false;
        }

        /// <summary>
        /// Puts the IEEE single-precision bytes most significant first on any host. For example,
        /// 1.0f becomes 3F-80-00-00.
        /// </summary>
        private static byte[] ToBigEndian(float value)
        {
            var b = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian) Array.Reverse(b);
            return b;
        }

        private void UpdateButtonsState()
        {
            // UpdateButtonsState applies the availability and units rules on their own, while
            // SetButtonsEnabled combines them with an extra flag used during commands.
            bool available = _isInteractionAvailable();
            if (_readButton != null) _readButton.Enabled = available;
            if (_writeButton != null) _writeButton.Enabled = available && _unitsReadFromDevice;
        }

        public override void SetButtonsEnabled(bool enabled)
        {
            // Passing true does not force the buttons on. They are still limited by availability
            // and, for Write, by _unitsReadFromDevice.
            if (_readButton != null) _readButton.Enabled = enabled && _isInteractionAvailable();
            if (_writeButton != null) _writeButton.Enabled = enabled && _isInteractionAvailable() && _unitsReadFromDevice;
        }

        /// <summary>
        /// Получить текущую единицу измерения уровня как строку
        /// </summary>
        private string GetCurrentLevelUnitString()
        {
            // Without a callback, the unit text is "м", which agrees with the meter fallback used
            // for conversions.
            if (_getCurrentLengthUnit != null)
            {
                var unit = _getCurrentLengthUnit();
                return Helpers.LengthUnitConverter.GetUnitString(unit);
            }
            return "м";
        }

        /// <summary>
        /// Получить текущую единицу измерения объёма как строку
        /// </summary>
        private string GetCurrentVolumeUnitString()
        {
            if (_getCurrentVolumeUnit != null)
            {
                var unit = _getCurrentVolumeUnit();
                return Helpers.VolumeUnitConverter.GetUnitString(unit);
            }
            return "м³";
        }
        
        /// <summary>
        /// Получить текст единицы измерения из INI конфигурации.
        /// </summary>
        /// <param name="unitCode">Код единицы измерения (null, если ещё не прочитана)</param>
        /// <param name="sectionName">Имя секции в INI (LevelUnits, VolumeUnits и т.д.)</param>
        /// <param name="defaultText">Текст по умолчанию</param>
        /// <returns>Текст из INI или текст по умолчанию</returns>
        private string GetUnitText(byte? unitCode, string sectionName, string defaultText)
        {
            // Falls back to defaultText when the code is null or no configuration is loaded. The
            // lookup key is the code's decimal text, not the hex form printed in the logs.
            if (!unitCode.HasValue || !ConfigurationManager.IsConfigurationLoaded)
            {
                return defaultText;
            }
            
            var section = ConfigurationManager.CurrentConfiguration.GetSection(sectionName);
            // A key that is present but holds blank text also returns the default.
            if (section.TryGetValue(unitCode.Value.ToString(), out string? unitText) && !string.IsNullOrWhiteSpace(unitText))
            {
                return unitText;
            }
            
            return defaultText;
        }

        /// <summary>Выбор в комбобоксе типа резервуара по коду для 0x82.</summary>
        private bool TrySelectTankType(byte tankTypeCode)
        {
            // Finds the option by byte code. Changing SelectedIndex fires OnVolCalcMethodChanged,
            // which redraws the geometry layout. The match is logged even when that type was
            // already selected.
            if (_volCalcMethodComboBox == null)
                return false;
            for (int i = 0; i < _volCalcMethodComboBox.Items.Count; i++)
            {
                if (_volCalcMethodComboBox.Items[i] is ComboBoxOption opt && opt.Value is byte b && b == tankTypeCode)
                {
                    if (_volCalcMethodComboBox.SelectedIndex != i)
                        _volCalcMethodComboBox.SelectedIndex = i;
                    AppendLog($"   Обновлен тип резервуара: {opt.Text}");
                    return true;
                }
            }
            return false;
        }

        private static void SelectComboByCode(ComboBox combo, byte code)
        {
            // Unlike TrySelectTankType, this writes no log and leaves the selection unchanged when
            // no option matches.
            for (int i = 0; i < combo.Items.Count; i++)
            {
                if (combo.Items[i] is ComboBoxOption opt && opt.Value is byte b && b == code)
                {
                    combo.SelectedIndex = i;
                    return;
                }
            }
        }

        private static void SetVisible(Control? control, bool visible)
        {
            if (control != null)
                control.Visible = visible;
        }

        /// <summary>
        /// The combo shows ToString, so Text is what the user sees. Value holds the byte code that
        /// every lookup compares.
        /// </summary>
        private class ComboBoxOption
        {
            public string Text { get; }
            public object Value { get; }
            public ComboBoxOption(string text, object value) { Text = text; Value = value; }
            public override string ToString() => Text;
        }
    }
}
