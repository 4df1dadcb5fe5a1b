/*
 * Polls one or two chosen device parameters on a timer, plots them on a line chart with two Y axes
 * and writes each sample as a semicolon-separated CSV row. Start prepares the CSV file in
 * TryInitCsvFile, records the start time and launches PollLoopAsync. That loop calls PollOnceAsync
 * and then waits the chosen interval until its token is cancelled. Each poll reads the selected
 * codes, optionally runs the length filter, adds chart points, rescales the axes and appends a
 * row. Pause cancels the token but keeps the run and file open. Stop cancels, closes the file and
 * unlocks the inputs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using HartLevelMonitor.Drivers;
using HartLevelMonitor.UI.Controls;
using HartLevelMonitor.UI.Helpers;
using HartLevelMonitor.UI.Services;

namespace HartLevelMonitor.UI.Modules.UltraFlex1300.Controls
{
    /// <summary>
    /// Вкладка "Тренд параметров" для UltraFlex 1300.
    /// Графическое отображение одного или двух выбранных параметров прибора
    /// с возможностью управления опросом (интервал, старт, пауза, стоп),
    /// включения усреднения по длине и записи в CSV файл.
    /// </summary>
    public class TrendTabControl : BaseTabControl
    {
        // ====== Цвета и константы ======
        private static readonly System.Drawing.Color Series1Color = System.Drawing.Color.Blue;
        /// <summary>
        /// Each series colour is reused for the title and labels of its Y axis, so the first series
        /// reads against the left axis and the second against the right one.
        /// </summary>
        private static readonly System.Drawing.Color Series2Color = System.Drawing.Color.Red;

        // Каталог, в который по умолчанию сохраняются файлы тренда.
        private static readonly string DefaultTrendFolder = System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "My Trends");

        // ====== UI элементы ======
        private System.Windows.Forms.DataVisualization.Charting.Chart _chart;
        private System.Windows.Forms.ComboBox _param1Combo;
        private System.Windows.Forms.ComboBox _param2Combo;
        private System.Windows.Forms.Button _startButton;
        private System.Windows.Forms.Button _pauseButton;
        private System.Windows.Forms.Button _stopButton;
        private System.Windows.Forms.Button _clearButton;
        private System.Windows.Forms.NumericUpDown _intervalNumeric;
        private System.Windows.Forms.ComboBox _intervalUnitCombo;
        /// <summary>
        /// At Start, these two radio buttons decide whether TryInitCsvFile asks for an existing
        /// file to append to (and loads it into the chart) or for a new file to create.
        /// </summary>
        private System.Windows.Forms.RadioButton _continueFileRadio;
        private System.Windows.Forms.RadioButton _newFileRadio;
        private System.Windows.Forms.LinkLabel _fileLinkLabel;
        private System.Windows.Forms.ContextMenuStrip _chartContextMenu;
        private System.Windows.Forms.ToolStripMenuItem _showPointValuesItem;

        // ====== Сервисы и источники настроек ======
        private readonly HartVariableReader _variableReader = new HartVariableReader();
        /// <summary>
        /// The filter gets the same unit callback as the axis titles, so it works in the length
        /// unit the user currently has selected.
        /// </summary>
        private readonly AdaptiveLengthFilter _lengthFilter;
        private readonly Func<LengthUnitConverter.LengthUnit> _getCurrentLengthUnit;
        /// <summary>
        /// May be null; PollOnceAsync evaluates it as `?.Invoke() ?? false`, so a missing callback
        /// means averaging is off.
        /// </summary>
        private readonly Func<bool> _isAveragingEnabled;

        // ====== Состояние опроса ======
        private System.Threading.CancellationTokenSource _pollCts;
        /// <summary>
        /// Computed once in StartPolling from the numeric box and the unit combo. Both inputs stay
        /// disabled while _isRunning is true, including during a pause, so this value stays valid
        /// across resumes.
        /// </summary>
        private int _pollIntervalMs;
        /// <summary>
        /// True from a successful Start until Stop, and still true while paused; _isPaused only has
        /// meaning while this is set.
        /// </summary>
        private bool _isRunning;
        private bool _isPaused;
        /// <summary>
        /// Stays false until the first poll that returns values, which then records _firstPointSec.
        /// ClearChartData and StopPolling reset it. Continuing a file that has history sets it to
        /// true up front.
        /// </summary>
        private bool _axesActivated;
        /// <summary>
        /// Elapsed time of the first plotted poll. Its floor becomes the X-axis minimum. It is set
        /// to 0 when continuing a file, so the loaded history starting near 0 stays in view.
        /// </summary>
        private double _firstPointSec;
        /// <summary>
        /// Last ElapsedSec read from a continued file, added to every new elapsed value. Example:
        /// the last row says 120.5 and 3 s pass after Start, so the new point is plotted at 123.5.
        /// It is 0 for a new file.
        /// </summary>
        private double _elapsedOffsetSec;
        /// <summary>
        /// Set only in StartPolling and not on resume, so time spent paused is still counted in the
        /// elapsed values.
        /// </summary>
        private System.DateTime _startTime;

        // ====== Файл записи тренда (CSV) ======
        private System.IO.StreamWriter _csvWriter;
        /// <summary>
        /// Kept after Stop, so the link label and the next file dialog's starting folder still
        /// point at the last file used.
        /// </summary>
        private string _trendFilePath = "";

        /// <summary>
        /// Создаёт вкладку тренда.
        /// </summary>
        /// <param name="getCurrentLengthUnit">
        /// Функция получения текущей единицы измерения длины. Параметры, помеченные
        /// <see cref="HartParameterInfo.IsLength"/>, отображаются в выбранной единице.
        /// </param>
        /// <param name="isAveragingEnabled">
        /// Функция получения состояния усреднения. При включённом усреднении
        /// результаты опроса проходят через <see cref="AdaptiveLengthFilter"/>.
        /// </param>
        public TrendTabControl(HartSerialDriver hartDriver, byte[] deviceAddress,
            Func<LengthUnitConverter.LengthUnit> getCurrentLengthUnit = null, Func<bool> isAveragingEnabled = null)
        {
            // Either callback may be null. With no unit callback, axis titles use each parameter's
            // FixedUnit, including length parameters. With no averaging callback, the filter is
            // never applied.
            _getCurrentLengthUnit = getCurrentLengthUnit;
            _isAveragingEnabled = isAveragingEnabled;
            _lengthFilter = new AdaptiveLengthFilter(getCurrentLengthUnit);

            Initialize(hartDriver, deviceAddress);
        }

        /// <summary>
        /// Whether Start can be enabled depends on IsInteractionAvailable, so the button states are
        /// recomputed each time this override runs.
        /// </summary>
        protected override void OnConnectionUpdated()
        {
            base.OnConnectionUpdated();
            UpdateButtonsState();
        }


        // ====== Построение UI ======

        protected override void CreateUI()
        {
            // The layout is suspended while the nested tables are filled and resumed at the end
            // without forcing an immediate layout pass.
            SuspendLayout();

            BackColor = SystemColors.Control;

            // Общий компоновщик: один столбец x две строки
            // [0,0]: график + select панель
            // [0,1]: управление опросом + управление файлом
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));  // График
            // The chart row takes all remaining height, and the control row keeps a fixed height
            // of 150 units scaled through Dpi.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi(150))); // Управление

            // Строка 0: график + выбор параметров
            var topLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 75f));
            topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            topLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            // The context menu is built here and attached to the chart, so right-clicking the plot
            // gives the copy, print and zoom commands.
            _chart = CreateChart();
            _chartContextMenu = BuildChartContextMenu();
            _chart.ContextMenuStrip = _chartContextMenu;
            topLayout.Controls.Add(_chart, 0, 0);

            var paramPanel = BuildParameterSelectionPanel();
            topLayout.Controls.Add(paramPanel, 1, 0);

            layout.Controls.Add(topLayout, 0, 0);

            // Строка 1: управление опросом и файлом
            var controlLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            controlLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40f));
            controlLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60f));
            controlLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            var pollGroup = BuildPollControlGroupBox();
            controlLayout.Controls.Add(pollGroup, 0, 0);

            var fileGroup = BuildFileControlGroupBox();
            controlLayout.Controls.Add(fileGroup, 1, 0);

            layout.Controls.Add(controlLayout, 0, 1);

            Controls.Add(layout);
            ResumeLayout(false);

            // Инициализация легенды и осей с учётом выбранных параметров
            UpdateSeriesLegend();
            // The combo handlers are attached only after their initial SelectedIndex is set, so
            // these two calls are what first put the parameter names into the legend and the
            // Y-axis titles.
            UpdateAxisTitles();
        }

        /// <summary>
        /// Создаёт chart с двумя сериями и двумя осями Y.
        /// </summary>
        private Chart CreateChart()
        {
            // The chart has one area named "trendArea", one legend and two line series. Later code
            // finds the area as ChartAreas[0] and the series by name or by index.
            var chart = new Chart
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                MinimumSize = DpiSize(100, 100),
                TabStop = true
            };

            // Область графика
            var chartArea = new ChartArea("trendArea")
            {
                BackColor = Color.White,
                BorderColor = Color.Gray,
                BorderWidth = 1,
                BorderDashStyle = ChartDashStyle.Solid
            };

            // Ось X
            chartArea.AxisX.Title = "Время, с";
            chartArea.AxisX.TitleFont = AppTheme.ChartAxisTitle;
            chartArea.AxisX.LabelStyle.Font = AppTheme.ChartAxisLabel;
            chartArea.AxisX.LabelStyle.Format = "0";
            chartArea.AxisX.MajorGrid.LineColor = Color.LightGray;
            chartArea.AxisX.MajorGrid.LineDashStyle = ChartDashStyle.Dash;
            chartArea.AxisX.IsLabelAutoFit = true;
            // The automatic interval only applies until the first poll; PollOnceAsync then sets
            // AxisX.Interval explicitly from the visible range.
            chartArea.AxisX.IntervalAutoMode = IntervalAutoMode.VariableCount;

            // Ось Y (левая) - цветная
            chartArea.AxisY.TitleFont = AppTheme.ChartAxisTitle;
            chartArea.AxisY.TitleForeColor = Series1Color;
            chartArea.AxisY.LabelStyle.Font = AppTheme.ChartAxisLabel;
            chartArea.AxisY.LabelStyle.ForeColor = Series1Color;
            chartArea.AxisY.LabelStyle.Format = "G"; // Убирает разделение цифр
            chartArea.AxisY.MajorGrid.LineColor = Color.LightGray;
            chartArea.AxisY.MajorGrid.LineDashStyle = ChartDashStyle.Dash;
            chartArea.AxisY.IntervalAutoMode = IntervalAutoMode.VariableCount;
            // While Minimum is NaN (automatic), the scale is pulled to include zero.
            // EnsureYAxisRange replaces this with explicit limits when the signal is almost flat.
            chartArea.AxisY.IsStartedFromZero = true;

            // Ось Y2 (правая) - цветная
            chartArea.AxisY2.TitleFont = AppTheme.ChartAxisTitle;
            chartArea.AxisY2.TitleForeColor = Series2Color;
            chartArea.AxisY2.LabelStyle.Font = AppTheme.ChartAxisLabel;
            chartArea.AxisY2.LabelStyle.ForeColor = Series2Color;
            chartArea.AxisY2.LabelStyle.Format = "G"; // Убирает разделение цифр
            chartArea.AxisY2.MajorGrid.Enabled = false;
            chartArea.AxisY2.IntervalAutoMode = IntervalAutoMode.VariableCount;
            chartArea.AxisY2.IsStartedFromZero = true;

            // Включение курсоров для перемещения и масштабирования
            chartArea.CursorX.IsUserEnabled = true;
            // Dragging across the plot selects an X range, and together with the zoomable X scale
            // view this zooms into the selection.
            chartArea.CursorX.IsUserSelectionEnabled = true;

            // Включение масштабирования по оси X
            chartArea.AxisX.ScaleView.Zoomable = true;

            chart.ChartAreas.Add(chartArea);

            // Легенда
            var legend = new Legend("MainLegend")
            {
                Docking = Docking.Bottom,
                Alignment = StringAlignment.Center,
                Font = AppTheme.ChartLegend,
                BackColor = System.Drawing.Color.Transparent
            };
            chart.Legends.Add(legend);

            // Серия 1 - слева
            var series1 = new Series("Param1")
            {
                ChartType = SeriesChartType.Line,
                BorderWidth = 2,
                Color = Series1Color,
                LegendText = "Параметр 1",
                YAxisType = AxisType.Primary
            };
            // The name "Param1" is looked up in PollOnceAsync. Being added first also makes this
            // Series[0], which UpdateSeriesLegend and LoadCsvIntoChart rely on.
            chart.Series.Add(series1);

            // Серия 2 - справа
            var series2 = new Series("Param2")
            {
                ChartType = SeriesChartType.Line,
                BorderWidth = 2,
                Color = Series2Color,
                LegendText = "Параметр 2",
                YAxisType = AxisType.Secondary
            };
            // The name "Param2" is looked up in PollOnceAsync, and being added second makes this
            // Series[1]. It is drawn against the secondary (right) Y axis.
            chart.Series.Add(series2);

            // Обработчик для убирания минуса у нулевых значений
            chart.FormatNumber += OnChartFormatNumber;

            return chart;
        }

        /// <summary>
        /// Панель выбора параметров (два выпадающих списка).
        /// </summary>
        private Panel BuildParameterSelectionPanel()
        {
            var panel = new Panel { Dock = DockStyle.Fill };

            // Вертикальный макет для двух select'ов
            var vertLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            vertLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            vertLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            vertLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));

            var font = AppTheme.Button;
            // Combo index i maps directly to HartParameterDefinitions.All[i]. The extra entry
            // appended at index All.Count fails every range check used later, so choosing it means
            // no parameter for that slot.
            var paramNames = HartParameterDefinitions.All.Select(p => (object)p.Name).ToList();
            paramNames.Add("Не определено");

            // Параметр 1
            var box1 = new GroupBox
            {
                Text = "Параметр 1",
                Dock = DockStyle.Fill,
                Font = AppTheme.GroupBoxTitle,
                Padding = DpiPadding(8, 20, 8, 8)
            };
            _param1Combo = new ComboBox { Dock = DockStyle.Top, Font = font, DropDownStyle = ComboBoxStyle.DropDownList };
            _param1Combo.Items.AddRange(paramNames.ToArray());
            // The selection is set before the handler is attached, so building the combo raises no
            // OnParameterComboChanged.
            _param1Combo.SelectedIndex = 0;
            _param1Combo.SelectedIndexChanged += OnParameterComboChanged;
            box1.Controls.Add(_param1Combo);
            vertLayout.Controls.Add(box1, 0, 0);

            // Параметр 2
            var box2 = new GroupBox
            {
                Text = "Параметр 2",
                Dock = DockStyle.Fill,
                Font = AppTheme.GroupBoxTitle,
                Padding = DpiPadding(8, 20, 8, 8)
            };
            _param2Combo = new ComboBox { Dock = DockStyle.Top, Font = font, DropDownStyle = ComboBoxStyle.DropDownList };
            _param2Combo.Items.AddRange(paramNames.ToArray());
            // Index 7 needs at least eight items, so All must hold at least seven definitions. If
            // it holds exactly seven, this index is the appended no-parameter entry.
            _param2Combo.SelectedIndex = 7;
            _param2Combo.SelectedIndexChanged += OnParameterComboChanged;
            box2.Controls.Add(_param2Combo);
            vertLayout.Controls.Add(box2, 0, 1);

            panel.Controls.Add(vertLayout);
            return panel;
        }

        /// <summary>
        /// Группбокс управления опросом (интервал, старт/пауза/стоп/очистить).
        /// </summary>
        private GroupBox BuildPollControlGroupBox()
        {
            var groupBox = new GroupBox
            {
                Text = "Управление опросом параметров",
                Dock = DockStyle.Fill,
                Font = AppTheme.GroupBoxTitle,
                Padding = DpiPadding(5, 18, 5, 5) // Маленькие отступы
            };

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 3,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.4f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi(32)));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi(32)));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi(30))); // Строка с интервалом компактнее

            var font = AppTheme.Button;

            // Кнопки старт/пауза/стоп
            _startButton = new Button
            {
                Text = "Старт",
                Dock = DockStyle.Fill,
                Font = font,
                Cursor = Cursors.Hand
            };
            // The same handler starts a fresh run and resumes a paused one; OnStartClick tells the
            // two cases apart.
            _startButton.Click += OnStartClick;
            layout.Controls.Add(_startButton, 0, 0);

            _pauseButton = new Button
            {
                Text = "Пауза",
                Dock = DockStyle.Fill,
                Font = font,
                Cursor = Cursors.Hand,
                Enabled = false
            };
            _pauseButton.Click += OnPauseClick;
            layout.Controls.Add(_pauseButton, 1, 0);

            _stopButton = new Button
            {
                Text = "Стоп",
                Dock = DockStyle.Fill,
                Font = font,
                Cursor = Cursors.Hand,
                Enabled = false
            };
            _stopButton.Click += OnStopClick;
            layout.Controls.Add(_stopButton, 2, 0);

            // Кнопка очистки на всю ширину
            _clearButton = new Button
            {
                Text = "Очистить",
                Dock = DockStyle.Fill,
                Font = font,
                Cursor = Cursors.Hand
            };
            _clearButton.Click += OnClearClick;
            layout.Controls.Add(_clearButton, 0, 1);
            // The Clear button spans all three columns of the second row, under the Start, Pause
            // and Stop buttons.
            layout.SetColumnSpan(_clearButton, 3);

            // Интервал опроса с самого левого столбца
            var lblInterval = new Label { Text = "Интервал:", Dock = DockStyle.Fill, Font = font, TextAlign = ContentAlignment.MiddleLeft };
            layout.Controls.Add(lblInterval, 0, 2);

            // These bounds are for the seconds mode. OnIntervalUnitChanged switches the step and
            // decimal places for minutes, and UpdateMinimumInterval raises the floor to 1.
            _intervalNumeric = new NumericUpDown
            {
                Dock = DockStyle.Fill,
                Font = font,
                DecimalPlaces = 1,
                Increment = 0.5M,
                Minimum = 0.5M,
                Maximum = 60,
                Value = 1.0M
            };
            layout.Controls.Add(_intervalNumeric, 1, 2);

            _intervalUnitCombo = new ComboBox
            {
                Dock = DockStyle.Fill,
                Font = font,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // Index 0 means seconds and index 1 means minutes. StartPolling and
            // UpdateMinimumInterval both test SelectedIndex == 1.
            _intervalUnitCombo.Items.AddRange(new object[] { "сек", "мин" });
            _intervalUnitCombo.SelectedIndex = 0;
            _intervalUnitCombo.SelectedIndexChanged += OnIntervalUnitChanged;
            layout.Controls.Add(_intervalUnitCombo, 2, 2);

            groupBox.Controls.Add(layout);
            return groupBox;
        }

        /// <summary>
        /// Группбокс управления файлом тренда.
        /// </summary>
        private GroupBox BuildFileControlGroupBox()
        {
            var groupBox = new GroupBox
            {
                Text = "Управление файлом тренда",
                Dock = DockStyle.Fill,
                Font = AppTheme.GroupBoxTitle,
                Padding = DpiPadding(5, 18, 5, 5) // Маленькие отступы
            };

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            // The first column auto-sizes to the longer radio label, and the second column takes
            // the rest of the width.
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi(28)));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            var font = AppTheme.Button;

            // Рэдио-кнопки
            _continueFileRadio = new RadioButton
            {
                Text = "Продолжить ранее сохранённый файл",
                Dock = DockStyle.Fill,
                Font = font,
                AutoSize = true,
                Checked = false
            };
            layout.Controls.Add(_continueFileRadio, 0, 0);
            layout.SetColumnSpan(_continueFileRadio, 1);

            // New file is the default choice, so a plain Start asks for a file name to create
            // rather than one to continue.
            _newFileRadio = new RadioButton
            {
                Text = "Новый файл",
                Dock = DockStyle.Fill,
                Font = font,
                AutoSize = true,
                Checked = true
            };
            layout.Controls.Add(_newFileRadio, 1, 0);

            // Ссылка на текущий файл
            _fileLinkLabel = new LinkLabel
            {
                Dock = DockStyle.Fill,
                Font = font,
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleLeft,
                Text = ""
            };
            // The text and link area are filled by UpdateTrendFileLink after a file is opened.
            // Clicking the link shows the file in Explorer.
            _fileLinkLabel.LinkClicked += OnFileLinkClicked;
            layout.Controls.Add(_fileLinkLabel, 0, 1);
            layout.SetColumnSpan(_fileLinkLabel, 2);

            groupBox.Controls.Add(layout);
            return groupBox;
        }


        // ====== Контекстное меню графика ======

        private ContextMenuStrip BuildChartContextMenu()
        {
            // The menu handlers act only on the chart view (clipboard, image file, printing, label
            // display and zoom). None of them affect polling or the CSV file.
            var menu = new ContextMenuStrip();

            // Копировать, Сохранить рисунок как, Настройка страницы, Печать
            menu.Items.Add("Копировать...", null, OnCopyChart);
            menu.Items.Add("Сохранить рисунок как...", null, OnSaveChartImage);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Настройка страницы...", null, OnPageSetup);
            menu.Items.Add("Печать...", null, OnPrintChart);
            menu.Items.Add(new ToolStripSeparator());

            // Показать значение точек
            _showPointValuesItem = new ToolStripMenuItem("Показать значение точек...")
            {
                CheckOnClick = true,
                Checked = true
            };
            _showPointValuesItem.CheckedChanged += OnShowPointValuesChanged;
            menu.Items.Add(_showPointValuesItem);
            menu.Items.Add(new ToolStripSeparator());

            // Масштабирование
            menu.Items.Add("Увеличить...", null, OnZoomIn);
            menu.Items.Add("Сбросить увеличение...", null, OnResetZoom);
            menu.Items.Add("Масштаб по умолчанию...", null, OnDefaultScale);

            return menu;
        }

        private void OnCopyChart(object sender, EventArgs e)
        {
            if (_chart == null) return;
            using (var img = new MemoryStream())
            {
                // The chart is rendered as PNG into memory, and the stream is rewound so
                // Image.FromStream reads the image from its first byte before it goes on the
                // clipboard.
                _chart.SaveImage(img, ChartImageFormat.Png);
                img.Seek(0, SeekOrigin.Begin);
                Clipboard.SetImage(Image.FromStream(img));
            }
        }

        private void OnSaveChartImage(object sender, EventArgs e)
        {
            if (_chart == null) return;
            using (var dlg = new SaveFileDialog
            {
                Filter = "PNG (*.png)|*.png|JPEG (*.jpg)|*.jpg|BMP (*.bmp)|*.bmp",
                DefaultExt = "png",
                FileName = $"Trend_{DateTime.Now:yyyy-MM-dd_HHmmss}"
            })
            {
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    ChartImageFormat format;
                    // The format follows the chosen file's extension, compared case-insensitively.
                    // "trend.JPG" gives Jpeg, while ".jpeg", ".png" or any other extension falls
                    // to PNG.
                    switch (System.IO.Path.GetExtension(dlg.FileName).ToLowerInvariant())
                    {
                        case ".jpg": format = ChartImageFormat.Jpeg; break;
                        case ".bmp": format = ChartImageFormat.Bmp; break;
                        default: format = ChartImageFormat.Png; break;
                    }
                    _chart.SaveImage(dlg.FileName, format);
                }
            }
        }

        private void OnPageSetup(object sender, EventArgs e)
        {
            if (_chart == null) return;
            // The dialog edits the chart's own PrintDocument, so its page settings carry over to a
            // later print preview from OnPrintChart.
            using (var dlg = new PageSetupDialog { Document = _chart.Printing.PrintDocument })
            {
                dlg.ShowDialog();
            }
        }

        private void OnPrintChart(object sender, EventArgs e)
        {
            if (_chart == null) return;
            // Opens the chart's print preview; printing is started from that preview window.
            _chart.Printing.PrintPreview();
        }

        private void OnShowPointValuesChanged(object sender, EventArgs e)
        {
            if (_chart == null || _showPointValuesItem == null) return;
            // Applies to every series. Shown labels use two decimals, so 12.3456 appears as 12.35,
            // and hiding them also clears the format.
            bool show = _showPointValuesItem.Checked;
            foreach (var series in _chart.Series)
            {
                series.IsValueShownAsLabel = show;
                series.LabelFormat = show ? "F2" : "";
            }
        }

        private void OnZoomIn(object sender, EventArgs e)
        {
            if (_chart?.ChartAreas.Count > 0)
            {
                var area = _chart.ChartAreas[0];
                // The explicit limits read here are the ones PollOnceAsync writes. Before the
                // first poll they are NaN, so `range > 1` is false and nothing happens.
                double min = area.AxisX.Minimum;
                double max = area.AxisX.Maximum;
                double range = max - min;
                if (range > 1)
                {
                    double center = (min + max) / 2;
                    // Zooms to the middle half of the current limits. Example: with 0..40, the
                    // centre is 20 and the view becomes 10..30.
                    area.AxisX.ScaleView.Zoom(center - range / 4, center + range / 4);
                }
            }
        }

        private void OnResetZoom(object sender, EventArgs e)
        {
            if (_chart?.ChartAreas.Count > 0)
            {
                // ZoomReset() with no argument undoes the last zoom step only. OnDefaultScale
                // passes 0 to undo every step and also resets both Y axes.
                _chart.ChartAreas[0].AxisX.ScaleView.ZoomReset();
            }
        }

        private void OnDefaultScale(object sender, EventArgs e)
        {
            if (_chart?.ChartAreas.Count > 0)
            {
                var area = _chart.ChartAreas[0];
                area.AxisX.ScaleView.ZoomReset(0);
                area.AxisY.ScaleView.ZoomReset(0);
                area.AxisY2.ScaleView.ZoomReset(0);
            }
        }


        // ====== Обработчики событий UI ======

        private void OnStartClick(object sender, EventArgs e)
        {
            // Возобновление после паузы: новый CTS
            if (_isRunning && _isPaused)
            {
                // On resume, a new token source is needed because the previous one was cancelled
                // and set to null. _startTime and the CSV writer are left as they were, so elapsed
                // time keeps counting from the original Start.
                _isPaused = false;
                _pollCts = new System.Threading.CancellationTokenSource();
                _ = PollLoopAsync(_pollCts.Token);
                UpdateButtonsState();
                return;
            }

            // Ignored while a run is active and not paused, or while the base class reports that
            // interaction is unavailable.
            if (_isRunning || !IsInteractionAvailable()) return;
            StartPolling();
        }

        private void OnPauseClick(object sender, EventArgs e)
        {
            // Cancelling stops the loop's Task.Delay, whose OperationCanceledException
            // PollLoopAsync catches. Setting the field to null makes a poll that is still running
            // fall back to CancellationToken.None for any later read. The file stays open and the
            // inputs stay locked.
            if (!_isRunning || _isPaused) return;
            _isPaused = true;
            _pollCts?.Cancel();
            _pollCts = null;
            UpdateButtonsState();
        }

        private void OnStopClick(object sender, EventArgs e)
        {
            // Stop is allowed in both the running and the paused state; StopPolling handles both
            // the same way.
            StopPolling();
        }

        private void OnClearClick(object sender, EventArgs e)
        {
            ClearChartData();
        }

        /// <summary>
        /// Полная очистка графика без закрытия файла тренда и связанных данных.
        /// </summary>
        private void ClearChartData()
        {
            // Only the chart is reset; the CSV writer, _elapsedOffsetSec and _startTime are kept.
            // Because _axesActivated is cleared, the next poll's elapsed time becomes the new X
            // start. Example: if the next point comes at 96.2 s, the axis starts at 96.
            if (_chart == null) return;

            // Очистка данных всех серий
            foreach (var series in _chart.Series)
            {
                series.Points.Clear();
            }

            // Сброс областей
            if (_chart.ChartAreas.Count > 0)
            {
                var area = _chart.ChartAreas[0];
                area.AxisX.ScaleView.ZoomReset(0);
                area.AxisY.ScaleView.ZoomReset(0);
                area.AxisY2.ScaleView.ZoomReset(0);
                area.AxisY.Minimum = double.NaN;
                area.AxisY.Maximum = double.NaN;
                area.AxisY2.Minimum = double.NaN;
                area.AxisY2.Maximum = double.NaN;
            }

            _axesActivated = false;
        }

        private void OnIntervalUnitChanged(object sender, EventArgs e)
        {
            if (_intervalNumeric == null || _intervalUnitCombo == null) return;

            // The number in the box is not converted when the unit changes: 30 in seconds becomes
            // 30 in minutes.
            bool isMinutes = _intervalUnitCombo.SelectedIndex == 1;

            // Для минут - целые значения с шагом 1, для секунд - шаг 0.5
            _intervalNumeric.DecimalPlaces = isMinutes ? 0 : 1;
            _intervalNumeric.Increment = isMinutes ? 1 : 0.5M;
            // The maximum stays 60 in both modes, so the longest interval is 60 minutes.
            _intervalNumeric.Maximum = 60;
            
            // Обновляем минимальное значение
            UpdateMinimumInterval();
        }

        private void OnParameterComboChanged(object sender, EventArgs e)
        {
            UpdateSeriesLegend();
            UpdateAxisTitles();
            // The parameter choice does not affect the minimum. This call only re-applies the
            // minimum that matches the current unit.
            UpdateMinimumInterval();
        }

        private void UpdateMinimumInterval()
        {
            if (_intervalNumeric == null || _intervalUnitCombo == null) return;

            // Для минут минимум 1, для секунд 0.5
            decimal minInterval = _intervalUnitCombo.SelectedIndex == 1 ? 1 : 0.5M;
            _intervalNumeric.Minimum = minInterval;

            // When switching to minutes with 0.5 in the box, the value is raised to 1 to match the
            // new floor.
            if (_intervalNumeric.Value < minInterval)
            {
                _intervalNumeric.Value = minInterval;
            }
        }

        private void OnFileLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Explorer's /select switch opens the folder with the file highlighted. With an empty
            // path or a missing file nothing happens, and failures to start Explorer are ignored.
            if (!string.IsNullOrEmpty(_trendFilePath) && System.IO.File.Exists(_trendFilePath))
            {
                try
                {
                    System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + _trendFilePath + "\"");
                }
                catch { }
            }
        }


        // ====== Управление опросом параметров ======

        private void StartPolling()
        {
            // TryInitCsvFile shows a file dialog. A cancelled dialog or a failure to open the file
            // returns false, and the run is not started.
            if (!TryInitCsvFile()) return;

            _isRunning = true;
            _isPaused = false;
            _startTime = System.DateTime.Now;
            _pollCts = new System.Threading.CancellationTokenSource();

            // Example: 1.5 in seconds gives 1500 ms, and 2 in minutes gives 120000 ms. The largest
            // value, 60 minutes, gives 3,600,000 ms, which fits in an int.
            double interval = (double)(_intervalNumeric?.Value ?? 1.0M);
            bool isMinutes = _intervalUnitCombo?.SelectedIndex == 1;
            _pollIntervalMs = isMinutes ? (int)(interval * 60 * 1000) : (int)(interval * 1000);

            UpdateButtonsState();
            UpdateSeriesLegend();
            UpdateAxisTitles();

            // The task is started without being awaited. Because it is started from a UI handler
            // and awaits without ConfigureAwait, its continuations run on the WinForms UI context,
            // which is what lets PollOnceAsync update the chart and controls directly.
            _ = PollLoopAsync(_pollCts.Token);
        }

        private async System.Threading.Tasks.Task PollLoopAsync(System.Threading.CancellationToken ct)
        {
            try
            {
                // The delay starts after each poll finishes, so the real period is the read time
                // plus _pollIntervalMs.
                while (!ct.IsCancellationRequested)
                {
                    await PollOnceAsync();
                    // Cancelling during the delay throws OperationCanceledException, which is
                    // caught below and ends the loop quietly.
                    await System.Threading.Tasks.Task.Delay(_pollIntervalMs, ct);
                }
            }
            catch (System.OperationCanceledException) { /* штатное завершение */ }
        }

        /// <summary>
        /// Stopping leaves the plotted points in place. It clears the run flags, cancels the loop
        /// and closes the CSV file, so the next Start prepares a file again.
        /// </summary>
        private void StopPolling()
        {
            _isRunning = false;
            _isPaused = false;
            _axesActivated = false;

            _pollCts?.Cancel();
            _pollCts = null;

            CloseCsvWriter();
            UpdateButtonsState();
        }

        /// <summary>
        /// Выполняет одну итерацию опроса: пакетный запрос выбранных параметров,
        /// усреднение по длине, добавление точек на график, запись в CSV.
        /// </summary>
        private async Task PollOnceAsync()
        {
            // Nothing is read until both a driver and a device address are available; the next
            // tick tries again.
            if (HartDriver == null || DeviceAddress == null) return;

            try
            {
                var codes = GetSelectedParamCodes();
                // An empty list means both combos are on the no-parameter entry, so no read is
                // sent.
                if (codes.Count == 0) return;

                // Пакетно читаем оба параметра одной транзакцией
                var result = await _variableReader.ReadAsync(
                    HartDriver, DeviceAddress, codes, _pollCts?.Token ?? System.Threading.CancellationToken.None);
                // An empty reply plots nothing, writes no row and does not activate the axes.
                if (result.Values.Count == 0) return;

                // Усреднение по длине: плавное адаптивное выравнивание
                if (_isAveragingEnabled?.Invoke() ?? false)
                {
                    // The filter runs before plotting and CSV writing, so the chart and the file
                    // both get the same result object.
                    _lengthFilter.ApplyTo(result);
                }

                // Elapsed время в секундах
                double elapsedSec = _elapsedOffsetSec + (System.DateTime.Now - _startTime).TotalSeconds;
                // This is a separate clock read from the one used for elapsedSec. WriteCsvLine
                // recomputes elapsed from this timestamp, so the CSV ElapsedSec can differ
                // slightly from the plotted X value.
                var timestamp = System.DateTime.Now;

                // Активация осей только при первом непустом сообщении
                if (!_axesActivated)
                {
                    // Only the first non-empty poll after Start, Clear or Stop records its elapsed
                    // time as the X-axis origin.
                    _axesActivated = true;
                    ActivateAxes();
                    _firstPointSec = elapsedSec;
                }

                // Добавление точек на график (максимум 2 серии)
                AddChartPoint("Param1", codes.ElementAtOrDefault(0), result, elapsedSec);
                // codes follows combo order with no-parameter and duplicate entries dropped. The
                // first code always feeds Param1, and a second code exists only when the two
                // combos pick different parameters.
                if (codes.Count > 1)
                {
                    AddChartPoint("Param2", codes[1], result, elapsedSec);
                }

                // Обновление оси X: динамическое расширение без резкого скачка
                if (_chart?.ChartAreas.Count > 0)
                {
                    var area = _chart.ChartAreas[0];
                    // Example: the first point is at 3.4 s and now is 7.2 s. The floor is 3,
                    // maxTime is max(7.2, 13) = 13, and the axis shows 3..13, so a new run starts
                    // with at least ten seconds of width.
                    double firstPointFloor = Math.Floor(_firstPointSec);
                    double maxTime = Math.Max(elapsedSec, firstPointFloor + 10);
                    area.AxisX.Minimum = firstPointFloor;
                    area.AxisX.Maximum = Math.Ceiling(maxTime);

                    double range = area.AxisX.Maximum - firstPointFloor;
                    // This aims for about ten grid steps. Example: with the axis at 3..48 the
                    // range is 45 and the interval is ceil(4.5) = 5, and it never drops below 1.
                    area.AxisX.Interval = Math.Max(1, Math.Ceiling(range / 10));

                    // Подстройка пределов осей Y по точкам каждой серии
                    EnsureYAxisRange(area.AxisY, _chart.Series.FirstOrDefault(s => s.Name == "Param1"));
                    // Each Y axis is adjusted only from its own series' points. A series with no
                    // points leaves its axis unchanged.
                    EnsureYAxisRange(area.AxisY2, _chart.Series.FirstOrDefault(s => s.Name == "Param2"));
                }

                // Запись в CSV
                WriteCsvLine(timestamp, result, codes);
            }
            catch (System.OperationCanceledException) { /* остановка или пауза */ }
            catch { /* интервал предоставит следующую возможность обновить значения */ }
        }

        /// <summary>
        /// Removes the minus from labels whose value is within 1e-10 of zero, so a tick at -0 shows
        /// as "0". Real negative values keep their sign.
        /// </summary>
        private void OnChartFormatNumber(object sender, FormatNumberEventArgs e)
        {
            // Если значение нулевое, убираем минус
            if (e.LocalizedValue.StartsWith("-") && Math.Abs(e.Value) < 1e-10)
            {
                // TrimStart removes only leading minus signs, leaving the rest of the formatted
                // text as the chart produced it.
                e.LocalizedValue = e.LocalizedValue.TrimStart('-');
            }
        }

        /// <summary>
        /// Добавляет точку на указанную серию. <paramref name="paramCode"/> == 0 означает,
        /// что серия не привязана к параметру — точка не добавляется.
        /// </summary>
        private void AddChartPoint(string seriesName, int paramCode,
            HartVariableReadResult result, double elapsedSec)
        {
            // Code 0 means the series has no parameter. A code that is missing from the reply also
            // adds no point, leaving that series without a value for this tick.
            if (_chart == null || paramCode == 0) return;
            if (!result.Values.TryGetValue(paramCode, out float value)) return;

            var series = _chart.Series.FirstOrDefault(s => s.Name == seriesName);
            if (series == null) return;

            // X is elapsed seconds and Y is the value as read, or as filtered when averaging is
            // on.
            series.Points.AddXY(elapsedSec, value);

            // Ограничение количества точек (максимум 5000)
            while (series.Points.Count > 5000)
                series.Points.RemoveAt(0);
        }

        /// <summary>
        /// Активация осей при первой непустой команде.
        /// </summary>
        private void ActivateAxes()
        {
            // When the axes activate, only the Y-axis titles are refreshed, so they pick up the
            // current length unit.
            UpdateAxisTitles();
        }

        /// <summary>
        /// Подстраивает пределы оси Y по точкам серии: для почти неизменяющегося
        /// сигнала задаёт окно вокруг значения, иначе включает автомасштаб.
        /// </summary>
        private static void EnsureYAxisRange(System.Windows.Forms.DataVisualization.Charting.Axis axis,
            System.Windows.Forms.DataVisualization.Charting.Series series)
        {
            // A missing or empty series leaves the axis limits as they are.
            if (series == null || series.Points.Count == 0) return;

            double min = double.MaxValue;
            double max = double.MinValue;

            foreach (System.Windows.Forms.DataVisualization.Charting.DataPoint point in series.Points)
            {
                double v = point.YValues[0];
                if (v < min) min = v;
                if (v > max) max = v;
            }

            double span = max - min;
            // Spans under 0.001 count as flat. For a flat positive value the window starts at 0;
            // otherwise it extends v below the minimum. The top is always v above the maximum.
            if (span < 0.001)
            {
                // Почти неизменяющийся сигнал: показываем узкое окно вокруг значения
                double v = Math.Max(1.0, Math.Abs(max) * 0.1);
                // Example: a constant 25 gives v = 2.5 and the axis 0..27.5. A constant -4 gives v
                // = 1, since 0.4 < 1, and the axis -5..-3.
                axis.Minimum = min >= 0 ? 0 : min - v;
                axis.Maximum = max + v;
            }
            else
            {
                // Setting NaN returns the axis to automatic scaling over the series' points.
                axis.Minimum = double.NaN;
                axis.Maximum = double.NaN;
            }
        }

        /// <summary>
        /// Обновляет подписи серий в легенде по выбранным параметрам.
        /// </summary>
        private void UpdateSeriesLegend()
        {
            // Legend texts are set by series index, with Series[0] for the first combo and
            // Series[1] for the second, matching the order used in CreateChart.
            if (_chart == null) return;

            var allParams = HartParameterDefinitions.All;
            var param1Name = GetComboParamName(_param1Combo, allParams);
            var param2Name = GetComboParamName(_param2Combo, allParams);

            if (_chart.Series.Count > 0) _chart.Series[0].LegendText = param1Name;
            if (_chart.Series.Count > 1) _chart.Series[1].LegendText = param2Name;
        }

        /// <summary>
        /// Обновляет подписи осей Y с выбранными единицами измерения.
        /// </summary>
        private void UpdateAxisTitles()
        {
            if (_chart?.ChartAreas.Count == 0) return;
            var area = _chart.ChartAreas[0];

            var allParams = HartParameterDefinitions.All;
            var param1Name = GetComboParamNameWithUnit(_param1Combo, allParams);
            var param2Name = GetComboParamNameWithUnit(_param2Combo, allParams);

            // The left axis title follows the first combo and the right one the second, each with
            // its unit in brackets.
            area.AxisY.Title = param1Name;
            area.AxisY2.Title = param2Name;
        }

        private string GetComboParamName(ComboBox combo, System.Collections.Generic.IReadOnlyList<HartParameterInfo> allParams)
        {
            if (combo == null)
                return "Параметр";
            // SelectedIndex maps to All by position. The appended no-parameter entry and -1 both
            // fall outside the range and give the undefined name.
            var selectedIndex = combo.SelectedIndex;
            if (selectedIndex >= 0 && selectedIndex < allParams.Count)
                return allParams[selectedIndex].Name;
            return "Не определено";
        }

        private string GetComboParamNameWithUnit(ComboBox combo, IReadOnlyList<HartParameterInfo> allParams)
        {
            if (combo == null) return "Параметр";
            var idx = combo.SelectedIndex;
            if (idx < 0 || idx >= allParams.Count)
                return "Не определено";

            var param = allParams[idx];
            // Длинные параметры показываются в выбранной пользователем единице,
            // остальные - в их фиксированной единице из таблицы.
            string unit = param.IsLength && _getCurrentLengthUnit != null
                ? LengthUnitConverter.GetUnitString(_getCurrentLengthUnit())
                : param.FixedUnit;

            // A parameter with no unit (an empty FixedUnit, or an empty length unit string) shows
            // its name alone.
            if (!string.IsNullOrEmpty(unit))
                return $"{param.Name} ({unit})";
            return param.Name;
        }

        /// <summary>
        /// Возвращает список кодов выбранных параметров без дубликатов.
        /// </summary>
        private System.Collections.Generic.List<int> GetSelectedParamCodes()
        {
            // Codes come from the combo indexes by the same position mapping as the names, and
            // out-of-range indexes are skipped.
            var codes = new System.Collections.Generic.List<int>();
            var allParams = HartParameterDefinitions.All;

            int code1 = _param1Combo?.SelectedIndex ?? -1;
            if (code1 >= 0 && code1 < allParams.Count)
                codes.Add(allParams[code1].Code);

            int code2 = _param2Combo?.SelectedIndex ?? -1;
            // If both combos pick the same parameter, its code appears only once, so a single read
            // serves both and only Param1 is plotted.
            if (code2 >= 0 && code2 < allParams.Count && !codes.Contains(allParams[code2].Code))
                codes.Add(allParams[code2].Code);

            return codes;
        }

        // ====== Работа с файлом тренда (CSV) ======

        /// <summary>
        /// Инициализирует файл тренда перед стартом опроса: создаёт новый файл или
        /// открывает существующий для дозаписи.
        /// </summary>
        private bool TryInitCsvFile()
        {
            // Закрытие предыдущего потока
            CloseCsvWriter();

            // Путь по умолчанию - {Мои документы}\My Trends
            if (!System.IO.Directory.Exists(DefaultTrendFolder))
                System.IO.Directory.CreateDirectory(DefaultTrendFolder);

            // continueMode is also passed to StreamWriter as its append flag and decides whether
            // the header is written.
            bool continueMode;
            if (_continueFileRadio?.Checked == true)
            {
                // Продолжение выбранного файла
                if (!TrySelectExistingTrendFile(out var chosenPath)) return false;

                _trendFilePath = chosenPath;
                continueMode = true;

                // Чтение времени последней строки для возобновления оси X
                _elapsedOffsetSec = LoadCsvIntoChart(_trendFilePath);
                // When the continued file has history, the axes count as already active, so the
                // first poll does not move the X origin and the loaded points from 0 stay in view.
                // A file with no valid rows gives an offset of 0 and leaves the axes inactive.
                _axesActivated = _elapsedOffsetSec > 0;
                _firstPointSec = 0;
            }
            else
            {
                // Новый файл - выбор имени
                if (!TrySelectNewTrendFile(out var chosenPath)) return false;

                _trendFilePath = chosenPath;
                continueMode = false;
                // A new file starts its elapsed time from zero, and the chart is cleared so old
                // points do not mix with the new run.
                _elapsedOffsetSec = 0;

                // Полная очистка графика
                ClearChartData();
            }

            // Открытие потока
            try
            {
                // With append false the chosen file is truncated, after SaveFileDialog has already
                // confirmed any overwrite. With append true, new rows follow the existing ones.
                _csvWriter = new System.IO.StreamWriter(_trendFilePath, continueMode,
                    System.Text.Encoding.UTF8);
                if (!continueMode)
                {
                    // The header is written only for new files. Its column order is the one
                    // LoadCsvIntoChart expects: ElapsedSec at index 1 and the values at indexes 4
                    // and 7.
                    _csvWriter.WriteLine(
                        "Timestamp;ElapsedSec;Param1Code;Param1Name;Param1Value;Param2Code;Param2Name;Param2Value");
                }
                // AutoFlush pushes each row out of the writer's buffer as it is written, so the
                // file holds every sample even if the program ends without Stop.
                _csvWriter.AutoFlush = true;
                UpdateTrendFileLink();
                return true;
            }
            catch (System.Exception ex)
            {
                // With a null writer, WriteCsvLine does nothing. The false return also keeps
                // StartPolling from starting the run.
                _csvWriter = null;
                System.Windows.Forms.MessageBox.Show("Не удалось открыть файл тренда:\n" + _trendFilePath + "\n\n" + ex.Message,
                    "Ошибка файла тренда", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return false;
            }
        }

        private bool TrySelectNewTrendFile(out string filePath)
        {
            // OverwritePrompt asks before an existing file is chosen, and the default name
            // combines today's date with a fixed suffix.
            using (var dlg = new SaveFileDialog
            {
                Title = "Сохранить файл тренда",
                Filter = "CSV файлы (*.csv)|*.csv|Все файлы (*.*)|*.*",
                DefaultExt = "csv",
                AddExtension = true,
                OverwritePrompt = true,
                InitialDirectory = GetInitialTrendDirectory(),
                FileName = $"{DateTime.Now:yyyy-MM-dd}-New TDR.csv"
            })
            {
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    filePath = dlg.FileName;
                    return true;
                }
            }
            filePath = "";
            return false;
        }

        private bool TrySelectExistingTrendFile(out string filePath)
        {
            // CheckFileExists only accepts existing files, because the chosen file is read into
            // the chart and then appended to.
            using (var dlg = new OpenFileDialog
            {
                Title = "Выбрать файл тренда для продолжения",
                Filter = "CSV файлы (*.csv)|*.csv|Все файлы (*.*)|*.*",
                DefaultExt = "csv",
                CheckFileExists = true,
                InitialDirectory = GetInitialTrendDirectory()
            })
            {
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    filePath = dlg.FileName;
                    return true;
                }
            }
            filePath = "";
            return false;
        }

        private string GetInitialTrendDirectory()
        {
            // The dialogs open in the last trend file's folder while it still exists, and
            // otherwise in the default folder under My Documents.
            string dir = string.IsNullOrWhiteSpace(_trendFilePath)
                ? null : System.IO.Path.GetDirectoryName(_trendFilePath);
            if (!string.IsNullOrEmpty(dir) && System.IO.Directory.Exists(dir))
                return dir;
            return DefaultTrendFolder;
        }

        private void UpdateTrendFileLink()
        {
            if (_fileLinkLabel == null) return;
            _fileLinkLabel.Text = _trendFilePath;
            _fileLinkLabel.Links.Clear();
            if (!string.IsNullOrEmpty(_trendFilePath))
            {
                // The link covers the whole text. An empty path leaves the label with no active
                // link.
                _fileLinkLabel.Links.Add(0, _trendFilePath.Length);
            }
        }

        /// <summary>
        /// Записывает одну строку CSV. В строке сохраняются коды и имена выбранных
        /// параметров + их значения.
        /// </summary>
        private void WriteCsvLine(System.DateTime timestamp, HartVariableReadResult result,
            System.Collections.Generic.List<int> codes)
        {
            if (_csvWriter == null) return;

            // This uses the same offset and start time as the chart, so a continued file's
            // ElapsedSec column keeps rising from where it ended.
            double elapsedSec = _elapsedOffsetSec + (timestamp - _startTime).TotalSeconds;
            var allParams = HartParameterDefinitions.All;

            // Unused slots stay empty, so every row has exactly eight fields even when only one
            // parameter is polled.
            string param1Val = "", param2Val = "";
            string param1Code = "", param2Code = "";
            string param1Name = "", param2Name = "";

            if (codes.Count > 0)
            {
                var info1 = HartParameterDefinitions.GetByCode(codes[0]);
                param1Code = codes[0].ToString();
                param1Name = info1?.Name ?? "";
                // Values use three decimals with a dot as separator under the invariant culture,
                // so LoadCsvIntoChart can parse them back whatever the system locale.
                param1Val = result.Values.TryGetValue(codes[0], out var v1)
                    ? v1.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) : "";
            }
            if (codes.Count > 1)
            {
                var info2 = HartParameterDefinitions.GetByCode(codes[1]);
                param2Code = codes[1].ToString();
                param2Name = info2?.Name ?? "";
                param2Val = result.Values.TryGetValue(codes[1], out var v2)
                    ? v2.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) : "";
            }

            try
            {
                // The timestamp is local time to the millisecond, and the elapsed time has one
                // decimal. Write errors are swallowed so a file problem never stops polling.
                _csvWriter.WriteLine(
                    $"{timestamp:yyyy-MM-dd HH:mm:ss.fff};{elapsedSec.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)};" +
                    $"{param1Code};{param1Name};{param1Val};" +
                    $"{param2Code};{param2Name};{param2Val}");
            }
            catch { /* запись CSV необязательна */ }
        }

        /// <summary>
        /// Safe to call repeatedly: the writer is disposed once and then set to null, and errors
        /// during disposal are ignored.
        /// </summary>
        private void CloseCsvWriter()
        {
            try { _csvWriter?.Dispose(); } catch { }
            _csvWriter = null;
        }

        /// <summary>
        /// Загрузка ранее сохранённого файла тренда в график. Возвращает последнее
        /// значение elapsed-времени в секундах, с которого следует возобновить опрос.
        /// </summary>
        private double LoadCsvIntoChart(string filePath)
        {
            // If there is no chart or no file, nothing is loaded and the run resumes from an
            // elapsed time of 0.
            if (_chart == null || !System.IO.File.Exists(filePath)) return 0;

            try
            {
                var lines = System.IO.File.ReadAllLines(filePath);
                // A file holding only the header, or nothing at all, is left as it is and gives an
                // offset of 0.
                if (lines.Length < 2) return 0;

                // Очищаем существующие данные
                foreach (var series in _chart.Series)
                    series.Points.Clear();

                double maxElapsed = 0;
                // Row 0 is skipped as the header. Rows with fewer than eight fields or an
                // unparsable ElapsedSec are ignored.
                for (int i = 1; i < lines.Length; i++)
                {
                    var parts = lines[i].Split(';');
                    // Ожидаемый формат: Timestamp;ElapsedSec;Param1Code;Param1Name;Param1Value;Param2Code;Param2Name;Param2Value
                    if (parts.Length >= 8 &&
                        double.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out double elapsedSec))
                    {
                        // The largest elapsed value in the file becomes the offset, so new points
                        // continue to the right of the loaded ones.
                        maxElapsed = Math.Max(maxElapsed, elapsedSec);
                        // Значение Param1 во 5-й колонке (индекс 4)
                        if (double.TryParse(parts[4], System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out double v1) &&
                            _chart.Series.Count > 0)
                        {
                            _chart.Series[0].Points.AddXY(elapsedSec, v1);
                        }
                        // Index 7 is Param2Value. An empty field fails to parse, so rows written
                        // with one parameter add nothing to the second series.
                        if (double.TryParse(parts[7], System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out double v2) &&
                            _chart.Series.Count > 1)
                        {
                            _chart.Series[1].Points.AddXY(elapsedSec, v2);
                        }
                    }
                }

                return maxElapsed;
            }
            catch
            {
                // On any read or parse error the offset falls back to 0, and points added before
                // the error stay on the chart.
                return 0;
            }
        }

        // ====== Обновление состояния кнопок ======

        private void UpdateButtonsState()
        {
            // Start is enabled only when interaction is available and the tab is idle or paused.
            // Pause needs an active, unpaused run, and Stop needs any run. Parameter, interval and
            // file inputs stay locked during the whole run, including pauses.
            bool available = IsInteractionAvailable();

            if (_startButton != null)
                _startButton.Enabled = available && (!_isRunning || _isPaused);
            if (_pauseButton != null)
                _pauseButton.Enabled = _isRunning && !_isPaused;
            if (_stopButton != null)
                _stopButton.Enabled = _isRunning;
            if (_clearButton != null)
                _clearButton.Enabled = true;

            // Элементы ввода параметров (заблокировать во время опроса)
            if (_param1Combo != null)
                _param1Combo.Enabled = !_isRunning;
            if (_param2Combo != null)
                _param2Combo.Enabled = !_isRunning;
            if (_intervalNumeric != null)
                _intervalNumeric.Enabled = !_isRunning;
            if (_intervalUnitCombo != null)
                _intervalUnitCombo.Enabled = !_isRunning;
            if (_continueFileRadio != null)
                _continueFileRadio.Enabled = !_isRunning;
            if (_newFileRadio != null)
                _newFileRadio.Enabled = !_isRunning;
        }

        // ====== Освобождение ресурсов ======

        protected override void Dispose(bool disposing)
        {
            // StopPolling cancels the loop and closes the file before the reader is disposed. The
            // second CloseCsvWriter call then finds a null writer and does nothing.
            if (disposing)
            {
                StopPolling();
                _variableReader.Dispose();
                CloseCsvWriter();
            }
            base.Dispose(disposing);
        }
    }
}
