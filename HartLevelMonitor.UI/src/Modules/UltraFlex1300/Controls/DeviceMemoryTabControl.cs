/*
 * Builds a tab that reads, edits, writes, exports and imports device memory parameters through a
 * grid. A full read takes parameter descriptions from DeviceMemoryMap and sends one
 * ReadWriteDeviceMemory request per parameter through the base HartDriver. PopulateMemoryGrid then
 * fills the grid and stores each parameter object in its row's Tag, where every later step finds
 * it. Rows checked in the check-box column drive selected reads and WriteDeviceMemory writes, and
 * ConvertValueToBytes turns cell text into bytes for validation, import and writing. Export writes
 * a tab-separated text file that ReadImportedValues can read back, matching rows by parameter
 * name. Writing is refused until HasBeenRead is set by a read or an import, and the filter combo
 * and the select-all box share the grid's visibility and check state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using HartLevelMonitor.UI.Helpers;
using HartLevelMonitor.UI.Controls;   // BaseTabControl
using HartLevelMonitor.UI.Services;   // IHartMemoryService
using HartLevelMonitor.Drivers;
using HartLevelMonitor.Core;

namespace HartLevelMonitor.UI.Modules.UltraFlex1300.Controls
{
    /// <summary>
    /// Вкладка для работы с памятью устройства (DownloadDeviceMemory)
    /// </summary>
    public class DeviceMemoryTabControl : BaseTabControl
    {
        private readonly IHartMemoryService _memoryService;

        // Контролы
        private System.Windows.Forms.DataGridView _dataGridView;
        /// <summary>
        /// These fields are created by the Create...Panel methods during CreateUI and stay null
        /// until then, which is why the handlers null-check them.
        /// </summary>
        private System.Windows.Forms.ProgressBar _progressBar;
        private System.Windows.Forms.Label _labelProgress;
        private System.Windows.Forms.ComboBox _comboBoxMemoryFilter;
        private System.Windows.Forms.CheckBox _checkBoxSelectAll;
        private System.Windows.Forms.Button _buttonReadMemory;
        private System.Windows.Forms.Button _buttonReadSelected;
        private System.Windows.Forms.Button _buttonWriteSelected;
        private System.Windows.Forms.Button _buttonImportMemory;
        private System.Windows.Forms.Button _buttonExportMemory;

        /// <summary>
        /// Set only while UpdateSelectAllCheckBox changes the select-all box, so that the
        /// CheckedChanged handler returns instead of pushing that programmatic state onto every
        /// visible row.
        /// </summary>
        private bool _suppressSelectAllHandler;

        /// <summary>
        /// Builds the control without a driver: the service gets null arguments, and
        /// InitializeComponent is called directly instead of the base Initialize used by the other
        /// constructor.
        /// </summary>
        public DeviceMemoryTabControl()
        {
            _memoryService = new HartMemoryService(null, null);
            InitializeComponent();
        }

        /// <summary>
        /// Hands the driver and address to the base Initialize; the request methods here send
        /// through the base HartDriver and DeviceAddress properties.
        /// </summary>
        public DeviceMemoryTabControl(HartSerialDriver hartDriver, byte[] deviceAddress)
        {
            _memoryService = new HartMemoryService(hartDriver, deviceAddress);
            Initialize(hartDriver, deviceAddress);
        }

        protected override void OnConnectionUpdated()
        {
            base.OnConnectionUpdated();
        }

        /// <summary>
        /// Lays out two rows: an auto-sized group holding the filter, buttons and progress line,
        /// and a grid group that takes the remaining height. Event handlers are attached last,
        /// after every control field exists, because SetupEventHandlers skips any control that is
        /// still null.
        /// </summary>
        protected override void CreateUI()
        {
            Dock = DockStyle.Fill;
            Padding = DpiPadding(10);

            var mainLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2
            };
            mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Row 0: панель управления (AutoSize)
            mainLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Row 1: таблица (занимает всё оставшееся пространство)
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            // Группа для всех кнопок
            var buttonsGroupBox = new GroupBox
            {
                Text = "Память устройства",
                Font = AppTheme.GroupBoxTitle,
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink
            };

            // Внутренний layout для многострочности
            var buttonsInnerLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Font = AppTheme.GroupBoxContent,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(Dpi(8), Dpi(4), Dpi(8), Dpi(8))
            };
            buttonsInnerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Row 0: Фильтр и Выбрать все (AutoSize)
            buttonsInnerLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Row 1: Кнопки (ФИКСИРОВАННАЯ высота для 5 кнопок в одну строку)
            buttonsInnerLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36 * DpiScale));
            // Row 2: Прогресс (AutoSize)
            buttonsInnerLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // Each Create method also assigns its control fields, so these calls must run before
            // SetupEventHandlers.
            buttonsInnerLayout.Controls.Add(CreateHeaderPanel(), 0, 0);
            buttonsInnerLayout.Controls.Add(CreateButtonsPanel(), 0, 1);
            buttonsInnerLayout.Controls.Add(CreateProgressPanel(), 0, 2);

            buttonsGroupBox.Controls.Add(buttonsInnerLayout);

            // DataGridView в GroupBox
            var dataGridVieeeGroupBox = new GroupBox
            {
                Text = "Регистры памяти",
                Font = AppTheme.GroupBoxTitle,
                Dock = DockStyle.Fill,
                Padding = new Padding(Dpi(8), Dpi(16), Dpi(8), Dpi(8))
            };

            // _dataGridView is assigned here, and the grid's DataError handler, set inside
            // CreateDataGridView, logs through AppendLog.
            _dataGridView = CreateDataGridView();
            dataGridVieeeGroupBox.Controls.Add(_dataGridView);

            mainLayout.Controls.Add(buttonsGroupBox, 0, 0);
            mainLayout.Controls.Add(dataGridVieeeGroupBox, 0, 1);

            Controls.Add(mainLayout);

            // Подключаем обработчики событий
            SetupEventHandlers();
        }

        /// <summary>
        /// Uses three columns: the label sizes to its text, the combo takes all spare width, and
        /// the select-all box gets a fixed 120 units multiplied by DpiScale.
        /// </summary>
        private TableLayoutPanel CreateHeaderPanel()
        {
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 3,
                RowCount = 1
            };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120 * DpiScale));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30 * DpiScale));

            var filterLabel = new System.Windows.Forms.Label
            {
                Text = "Фильтр:",
                Font = AppTheme.Label,
                Anchor = System.Windows.Forms.AnchorStyles.Left,
                AutoSize = true
            };

            // DropDownList prevents free typing, so SelectedValue is always one of the codes
            // below, or null when nothing is chosen.
            _comboBoxMemoryFilter = new ComboBox
            {
                Name = "comboBoxMemoryFilter",
                Dock = DockStyle.Fill,
                Font = AppTheme.Label,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Margin = DpiPadding(5, 0, 5, 0)
            };
            ParameterFieldHelper.ApplyInputBorder(_comboBoxMemoryFilter);
            // The values are filter codes, not always area numbers. ApplyMemoryFilter maps 1 to
            // areas 1 and 2, 3 to area 1 and 4 to area 2; -1 shows everything and 255 shows
            // checked rows. The same code is passed to DeviceMemoryMap.GetParametersByArea when
            // reading. Keys must be unique, because the dictionary initializer throws on a
            // duplicate.
            var filterOptions = new Dictionary<string, int>
            {
                { "Вся память", -1 },
                { "Пользователь/Специальная", 1 },
                { "Только заводская", 0 },
                { "Только пользовательская", 3 },
                { "Только специальная", 4 },
                { "Только ОЗУ", 254 },
                { "Только выбранное", 255 }
            };
            // Binding a list of pairs makes the combo display each Key and return the boxed int
            // Value from SelectedValue, which the handlers cast straight to int.
            _comboBoxMemoryFilter.DataSource = new BindingList<KeyValuePair<string, int>>(filterOptions.ToList());
            _comboBoxMemoryFilter.DisplayMember = "Key";
            _comboBoxMemoryFilter.ValueMember = "Value";

            // Acts on visible rows only, and its Checked state is also set by
            // UpdateSelectAllCheckBox whenever a row's check changes.
            _checkBoxSelectAll = new CheckBox
            {
                Name = "checkBoxSelectAll",
                Text = "Выбрать все",
                Font = AppTheme.Label,
                Anchor = System.Windows.Forms.AnchorStyles.Left,
                AutoSize = true
            };

            panel.Controls.Add(filterLabel, 0, 0);
            panel.Controls.Add(_comboBoxMemoryFilter, 1, 0);
            panel.Controls.Add(_checkBoxSelectAll, 2, 0);

            return panel;
        }

        /// <summary>
        /// Five columns of 20 percent each give the buttons equal width. The margins drop the left
        /// gap on the first button and the right gap on the last, so the row lines up with the
        /// group edges.
        /// </summary>
        private TableLayoutPanel CreateButtonsPanel()
        {
            // Кнопки ВСЕГДА в одну строку горизонтально
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 5,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };

            // Устанавливаем ширину колонок (равномерно)
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));

            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            // Создаем кнопки в горизонтальном ряд
            _buttonReadMemory = new Button
            {
                Name = "buttonReadMemory",
                Text = "Запросить всю память",
                Dock = DockStyle.Fill,
                Font = AppTheme.Button,
                Margin = DpiPadding(0, 3, 3, 3)
            };
            _buttonReadSelected = new Button
            {
                Name = "buttonReadSelected",
                Text = "Запросить выбранную",
                Dock = DockStyle.Fill,
                Font = AppTheme.Button,
                Margin = DpiPadding(3, 3, 3, 3)
            };
            _buttonWriteSelected = new Button
            {
                Name = "buttonWriteSelected",
                Text = "Записать выбранные",
                Dock = DockStyle.Fill,
                Font = AppTheme.Button,
                Margin = DpiPadding(3, 3, 3, 3)
            };
            _buttonImportMemory = new Button
            {
                Name = "buttonImportMemory",
                Text = "Импорт файла",
                Dock = DockStyle.Fill,
                Font = AppTheme.Button,
                Margin = DpiPadding(3, 3, 3, 3)
            };
            _buttonExportMemory = new Button
            {
                Name = "buttonExportMemory",
                Text = "Экспорт в файл",
                Dock = DockStyle.Fill,
                Font = AppTheme.Button,
                Margin = DpiPadding(3, 3, 0, 3)
            };

            // Добавляем кнопки в ряд
            panel.Controls.Add(_buttonReadMemory, 0, 0);
            panel.Controls.Add(_buttonReadSelected, 1, 0);
            panel.Controls.Add(_buttonWriteSelected, 2, 0);
            panel.Controls.Add(_buttonImportMemory, 3, 0);
            panel.Controls.Add(_buttonExportMemory, 4, 0);

            return panel;
        }

        /// <summary>
        /// The progress bar starts hidden; only the full read shows it, and it hides it again three
        /// seconds after finishing.
        /// </summary>
        private FlowLayoutPanel CreateProgressPanel()
        {
            var panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = DpiPadding(0, 2, 0, 0)
            };

            _progressBar = new ProgressBar
            {
                Name = "progressBarMemory",
                Width = Dpi(200),
                Height = Dpi(18),
                Visible = false,
                Margin = DpiPadding(0, 2, 8, 0)
            };

            _labelProgress = new System.Windows.Forms.Label
            {
                Name = "labelMemoryProgress",
                Text = "",
                Font = AppTheme.Small,
                AutoSize = true,
                Margin = DpiPadding(0, 4, 0, 0)
            };

            panel.Controls.Add(_progressBar);
            panel.Controls.Add(_labelProgress);

            return panel;
        }

        /// <summary>
        /// Creates an editable grid in which only the check-box column and the Value column accept
        /// input, with fixed row heights and no auto-sizing. Column Name values are the keys every
        /// other method uses to reach cells, so renaming a column needs matching changes wherever
        /// Cells[...] uses that name.
        /// </summary>
        private System.Windows.Forms.DataGridView CreateDataGridView()
        {
            var dataGridVieew = new System.Windows.Forms.DataGridView
            {
                Name = "dataGridViewMemory",
                Dock = DockStyle.Fill,
                Font = AppTheme.GroupBoxContent,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = true,
                ReadOnly = false,
                AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.None,
                ScrollBars = System.Windows.Forms.ScrollBars.Both,
                // Добавляем эти настройки для предотвращения растягивания
                ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                RowHeadersVisible = false,
                AutoSizeRowsMode = System.Windows.Forms.DataGridViewAutoSizeRowsMode.None,
                AllowUserToResizeRows = false,
                // Предотвращаем растягивание DataGridView
                EnableHeadersVisualStyles = false,
                BackgroundColor = SystemColors.Window,
                BorderStyle = BorderStyle.Fixed3D,
                VirtualMode = false,
                CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.Single,
                GridColor = Color.LightGray
            };
            
            // Используем рефлексию для установки DoubleBuffered
            var type = dataGridVieew.GetType();
            // DoubleBuffered is protected on Control, so it is reached by reflection with
            // NonPublic binding. Turning it on paints through an off-screen buffer, which reduces
            // flicker when many rows redraw. If the property is not found, the grid keeps its
            // default painting.
            var propertyInfo = type.GetProperty("DoubleBuffered", 
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (propertyInfo != null)
            {
                propertyInfo.SetValue(dataGridVieew, true, null);
            }

            // Колонки
            dataGridVieew.Columns.Add(new System.Windows.Forms.DataGridViewCheckBoxColumn
            {
                Name = "Selected", 
                HeaderText = "✓", 
                Width = 30, 
                ReadOnly = false, 
                DefaultCellStyle = new System.Windows.Forms.DataGridViewCellStyle 
                { 
                    Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter 
                }
            });

            // Holds the zero-based position written by PopulateMemoryGrid, so the first parameter
            // shows 0.
            dataGridVieew.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn
            {
                Name = "Number", 
                HeaderText = "#", 
                ReadOnly = true, 
                Width = 40, 
                DefaultCellStyle = new System.Windows.Forms.DataGridViewCellStyle 
                { 
                    Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter 
                }
            });
            // Both this cell and the import matching come from param.Name. Export writes this
            // cell's text, and import compares file names against the Tag's Name, not against this
            // cell.
            dataGridVieew.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn 
            { 
                Name = "Name", 
                HeaderText = "Параметр", 
                ReadOnly = true, 
                Width = 200 
            });
            // This is the only editable text column. A change raises CellValueChanged, which
            // checks the row for writing, and CellEndEdit, which colors the cell by whether
            // ConvertValueToBytes accepts the text.
            dataGridVieew.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn 
            { 
                Name = "Value", 
                HeaderText = "Значение", 
                ReadOnly = false, 
                Width = 150 
            });
            dataGridVieew.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn 
            { 
                Name = "Units", 
                HeaderText = "Ед. изм.", 
                ReadOnly = true, 
                Width = 80 
            });
            // Shows param.Type, the same string ConvertValueToBytes switches on after lower-casing
            // it.
            dataGridVieew.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn 
            { 
                Name = "Type", 
                HeaderText = "Тип", 
                ReadOnly = true, 
                Width = 80 
            });
            dataGridVieew.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn 
            { 
                Name = "Min", 
                HeaderText = "Мин", 
                ReadOnly = true, 
                Width = 80 
            });
            dataGridVieew.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn 
            { 
                Name = "Max", 
                HeaderText = "Макс", 
                ReadOnly = true, 
                Width = 80 
            });
            dataGridVieew.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn 
            { 
                Name = "Default", 
                HeaderText = "По умолч.", 
                ReadOnly = true, 
                Width = 100 
            });
            // Shows param.Area as a number. ApplyMemoryFilter reads the area from the row's Tag,
            // not from this text.
            dataGridVieew.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn 
            { 
                Name = "Area", 
                HeaderText = "Область", 
                ReadOnly = true, 
                Width = 60 
            });
            // Shows bytes as two-digit hex pairs separated by spaces, for example 03 E8. It holds
            // bytes read from the device or, after an import, bytes converted from the file.
            dataGridVieew.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn
            {
                Name = "RawHex",
                HeaderText = "HEX",
                ReadOnly = true,
                Width = 150
            });
            // Holds OK, a hex code, or a short status text written by reads, writes and imports. A
            // full read with no response stores 0xFF.
            dataGridVieew.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn
            {
                Name = "ResponseCode",
                HeaderText = "Ответ",
                ReadOnly = true,
                Width = 80
            });

            // These fixed heights pair with AutoSizeRowsMode None and disabled header resizing, so
            // rows never grow with their content.
            dataGridVieew.RowTemplate.Height = 22;
            dataGridVieew.ColumnHeadersHeight = 25;

            // Устанавливаем обработчик для способа отображения ошибок без выброса исключений
            dataGridVieew.DataError += (s, e) => 
            {
                // Просто игнорируем ошибку валидации и помечаем ячейку
                e.ThrowException = false;
                // Setting ThrowException to false stops the grid from raising the exception for a
                // bad cell value; the failure is only logged with its row and column.
                AppendLog($"DataGridView: ошибка в ячейке [{e.RowIndex},{e.ColumnIndex}]: {e.Exception?.Message}");
            };

            return dataGridVieew;
        }

        /// <summary>
        /// Attaches all combo, button, grid and check-box handlers once, relying on the control
        /// fields that CreateUI has just filled.
        /// </summary>
        private void SetupEventHandlers()
        {
            if (_comboBoxMemoryFilter != null && _dataGridView != null && _checkBoxSelectAll != null)
            {
                // Changing the filter re-evaluates visibility only when rows exist. The select-all
                // box is then recomputed, because the set of visible rows has changed.
                _comboBoxMemoryFilter.SelectedIndexChanged += (s, e) =>
                {
                    if (_dataGridView.Rows.Count > 0)
                    {
                        ApplyMemoryFilter();
                        UpdateSelectAllCheckBox(); // Обновляем состояние CheckBox
                    }
                };
            }

            // The async lambdas await the Task-returning handlers. Each of the three async
            // handlers disables its own button while it runs.
            if (_buttonReadMemory != null)
                _buttonReadMemory.Click += async (s, e) => await ButtonReadDeviceMemory_Click();
            if (_buttonReadSelected != null)
                _buttonReadSelected.Click += async (s, e) => await ButtonReadSelectedMemory_Click();
            if (_buttonWriteSelected != null)
                _buttonWriteSelected.Click += async (s, e) => await ButtonWriteSelectedMemory_Click();
            if (_buttonImportMemory != null)
                _buttonImportMemory.Click += (s, e) => ButtonImportMemory_Click();
            if (_buttonExportMemory != null)
                _buttonExportMemory.Click += (s, e) => ButtonExportMemory_Click();

            if (_dataGridView != null)
            {
                // Обработчик для завершения редактирования ячейки
                _dataGridView.CellEndEdit += (s, e) =>
                {
                    if (e.ColumnIndex >= 0 && e.RowIndex >= 0)
                    {
                        var valueColumn = _dataGridView.Columns["Value"];
                        if (valueColumn != null && e.ColumnIndex == valueColumn.Index)
                        {
                            // Валидируем и подсвечиваем только если редактирование завершилось успешно
                            ValidateAndHighlightCell(e.RowIndex, e.ColumnIndex);
                        }
                    }
                };

                // Обработчик для отслеживания изменения значения ячейки
                _dataGridView.CellValueChanged += (s, e) =>
                {
                    // Отслеживаем изменение значения в ячейке Value
                    if (e.RowIndex >= 0 && e.ColumnIndex >= 0)
                    {
                        // This handler fires for programmatic assignments as well as user edits,
                        // so any code that sets a Value cell also checks that row.
                        var valueColumn = _dataGridView.Columns["Value"];
                        if (valueColumn != null && e.ColumnIndex == valueColumn.Index)
                        {
                            // Если значение изменено, устанавливаем чекбокс для записи
                            var selectedCell = _dataGridView.Rows[e.RowIndex].Cells["Selected"];
                            if (selectedCell != null)
                            {
                                // Setting the check raises CellValueChanged again for the Selected
                                // column. That call reaches the second block below and refreshes
                                // the select-all box.
                                selectedCell.Value = true;
                            }
                        }
                    }
                    
                    // Отслеживаем изменение чекбокса
                    if (e.RowIndex >= 0 && e.ColumnIndex >= 0)
                    {
                        var selectedColumn = _dataGridView.Columns["Selected"];
                        if (selectedColumn != null && e.ColumnIndex == selectedColumn.Index)
                        {
                            // Keeps the select-all box in step with single-row clicks.
                            // UpdateSelectAllCheckBox suppresses the CheckedChanged handler, so
                            // unchecking one row does not clear every visible row.
                            UpdateSelectAllCheckBox();
                        }
                    }
                };
            }

            if (_checkBoxSelectAll != null)
            {
                _checkBoxSelectAll.CheckedChanged += (s, e) =>
                {
                    // Ignores changes made by UpdateSelectAllCheckBox, so only a user click pushes
                    // the box's state onto the visible rows.
                    if (_suppressSelectAllHandler)
                        return;

                    SelectAllVisibleRows(_checkBoxSelectAll.Checked);
                };
            }
        }

        #region Обработчики кнопок

        /// <summary>
        /// Reads every parameter that DeviceMemoryMap lists for the chosen filter code, one request
        /// each, and stores the response code and value bytes on the parameter objects. It then
        /// rebuilds the grid from them. The grid is filled only after the whole loop, so a failed
        /// parameter still gets a row showing its response code.
        /// </summary>
        private async Task ButtonReadDeviceMemory_Click()
        {
            if (!IsInteractionAvailable())
            {
                MessageBox.Show("Устройство не подключено", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Returns quietly when the UI has not been built, because the controls this method
            // updates do not exist yet.
            if (_dataGridView == null || _progressBar == null || _labelProgress == null || _buttonReadMemory == null || _comboBoxMemoryFilter == null)
                return;

            try
            {
                _buttonReadMemory.Enabled = false;
                _progressBar.Visible = true;
                _progressBar.Value = 0;
                _labelProgress.Text = "Чтение параметров...";

                // A missing selection falls back to -1, the code for all memory.
                var selectedFilterValue = _comboBoxMemoryFilter.SelectedValue != null
                    ? (int)_comboBoxMemoryFilter.SelectedValue
                    : -1;
                var selectedFilterName = _comboBoxMemoryFilter.Text;

                // Специальный случай: "Только выбранное" использует кнопку "Запросить выбранную"
                if (selectedFilterValue == 255)
                {
                    // Checked-rows mode has no parameter list of its own. The return still passes
                    // through finally, which re-enables the read button.
                    MessageBox.Show("Для режима 'Только выбранное' используйте кнопку 'Запросить выбранные'.", 
                        "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Получаем параметры по выбранной области
                var parameters = DeviceMemoryMap.GetParametersByArea(selectedFilterValue);
                
                // An empty list clears the grid, so rows from an earlier filter do not remain, and
                // the method stops before sending any request.
                if (parameters.Count == 0)
                {
                    _dataGridView.Rows.Clear();
                    _progressBar.Visible = false;
                    _labelProgress.Text = "";
                    AppendLog($"Фильтр '{selectedFilterName}' не содержит параметров для чтения.");
                    MessageBox.Show($"Для фильтра \"{selectedFilterName}\" нет доступных параметров памяти.",
                        "Нет данных", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Progress counts parameters, so the bar's value runs from 0 up to
                // parameters.Count.
                _progressBar.Maximum = parameters.Count;
                AppendLog($"Начало чтения {parameters.Count} параметров ({selectedFilterName}) из памяти устройства...");

                int successCount = 0, errorCount = 0;
                for (int i = 0; i < parameters.Count; i++)
                {
                    var memParam = parameters[i];
                    try
                    {
                        // The read request is seven bytes: three fixed leading bytes, the area
                        // from Address[0], the register high and low bytes from Address[2] and
                        // Address[3], and the size. Address[1] is not sent. Only the low byte of
                        // Size is kept, so a size of 4 gives 0x04.
                        byte[] payload = new byte[7];
                        payload[0] = 0x00; // Управляющий байт 1
                        payload[1] = 0x55; // Управляющий байт 2
                        payload[2] = 0x14; // Sub-command
                        payload[3] = memParam.Address[0]; // Номер области
                        payload[4] = memParam.Address[2]; // Регистр UPPER byte (старший байт)
                        payload[5] = memParam.Address[3]; // Регистр LOWER byte (младший байт)
                        payload[6] = (byte)(memParam.Size & 0xFF); // Размер параметра

                        // This is checked inside the loop. Returning here skips the grid refresh,
                        // but finally still restores the buttons.
                        if (HartDriver == null || DeviceAddress == null)
                        {
                            AppendLog("❌ Нет подключения или адреса устройства");
                            return;
                        }
                        
                        // Each request waits up to 2000 ms, and parameters are sent one after
                        // another, never in parallel.
                        var response = await HartDriver.SendCommandAsync(HartCommand.ReadWriteDeviceMemory, DeviceAddress, payload, 2000);

                        // A null response records 0xFF. PopulateMemoryGrid later shows code 0 as
                        // OK and any other code, such as this 0xFF, in hex.
                        memParam.ResponseCode = (byte)(response?.ResponseCode ?? 0xFF);
                        // Value bytes start at index 4 of the response data, so more than four
                        // data bytes are needed for any value at all.
                        if (response != null && response.IsSuccess && response.Data != null && response.Data.Length > 4)
                        {
                            // Copies no more than the parameter's size. With Size 4 and 10 data
                            // bytes, 6 are available and 4 are copied; with 6 data bytes, only 2
                            // are copied.
                            var valueData = response.Data.Length - 4;
                            var readLength = Math.Min(memParam.Size, valueData);
                            memParam.RawValue = new byte[readLength];
                            Array.Copy(response.Data, 4, memParam.RawValue, 0, readLength);
                            successCount++;
                        }
                        else
                        {
                            errorCount++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception for one parameter counts as an error, and the loop goes on
                        // with the next parameter.
                        errorCount++;
                        AppendLog($"Исключение при чтении '{memParam.Name}': {ex.Message}");
                    }

                    // Обновляем прогресс каждые 10 параметров
                    if (i % 10 == 0 || i == parameters.Count - 1)
                    {
                        // Updates happen at i = 0, 10, 20 and at the last index, so 25 parameters
                        // show 1, 11, 21 and 25 on the bar.
                        _progressBar.Value = i + 1;
                        _labelProgress.Text = $"Прочитано {i + 1} из {parameters.Count} ({successCount} успешно, {errorCount} ошибок)";
                    }
                    // Adds a 50 ms pause after every parameter, so 200 parameters spend at least
                    // 10 s in pauses alone, on top of their round trips.
                    await Task.Delay(50);
                }

                // ВАЖНО: Проверяем, что grid существует перед заполнением
                if (_dataGridView == null)
                {
                    AppendLog("❌ Ошибка: _dataGridView не инициализирован!");
                    return;
                }
                
                // Заполняем таблицу только прочитанными параметрами
                AppendLog($"Заполнение таблицы: {parameters.Count} параметров...");
                // Rebuilds the grid from the whole list, which drops earlier rows along with their
                // checks and colors.
                PopulateMemoryGrid(parameters);
                AppendLog($"✅ Таблица заполнена: {_dataGridView.Rows.Count} строк");

                _labelProgress.Text = $"Готово! Прочитано {successCount} параметров, ошибок: {errorCount}";
                AppendLog($"Чтение памяти завершено: {successCount} успешно, {errorCount} ошибок");
                // Setting HasBeenRead unlocks writing; the finally block enables the write button
                // from this flag.
                HasBeenRead = true;
                // Keeps the summary visible for three seconds before hiding the progress line. The
                // read button stays disabled during this wait, because finally runs only
                // afterwards.
                await Task.Delay(3000);
                _progressBar.Visible = false;
                _labelProgress.Text = "";
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при чтении памяти устройства: {ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                AppendLog($"Ошибка: {ex.Message}");
            }
            finally
            {
                if (_buttonReadMemory != null)
                    _buttonReadMemory.Enabled = true;
                // The write button stays disabled unless something has been read and the device is
                // still reachable.
                if (_buttonWriteSelected != null)
                    _buttonWriteSelected.Enabled = HasBeenRead && IsInteractionAvailable();
            }
        }

        /// <summary>
        /// Re-reads only rows whose check box is set, including rows the filter has hidden. Each
        /// row is updated in place instead of rebuilding the grid, so other rows keep their values
        /// and colors.
        /// </summary>
        private async Task ButtonReadSelectedMemory_Click()
        {
            if (!IsInteractionAvailable())
            {
                MessageBox.Show("Устройство не подключено", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (_dataGridView == null || _buttonReadSelected == null)
                return;

            // The (bool) cast relies on the Selected cells holding bool values, and bool values
            // are all this code writes there.
            var selectedRows = _dataGridView.Rows.Cast<DataGridViewRow>()
                .Where(r => r.Cells["Selected"].Value != null && (bool)r.Cells["Selected"].Value)
                .ToList();

            if (selectedRows.Count == 0)
            {
                MessageBox.Show("Выберите параметры для запроса (отметьте CheckBox)", "Нет выбранных параметров", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                _buttonReadSelected.Enabled = false;
                AppendLog($"Начало чтения {selectedRows.Count} выбранных параметров...");

                int successCount = 0;
                int errorCount = 0;

                foreach (var row in selectedRows)
                {
                    // Rows are tied to parameters through Tag. A row without one is skipped and
                    // counts as neither success nor error.
                    var param = row.Tag as DeviceMemoryParameter;
                    if (param == null) continue;

                    try
                    {
                        // Формируем команду для чтения параметра
                        byte[] payload = new byte[7];
                        payload[0] = 0x00; // Управляющий байт 1
                        payload[1] = 0x55; // Управляющий байт 2
                        payload[2] = 0x14; // Sub-command
                        payload[3] = param.Address[0]; // Номер области для регистра
                        payload[4] = param.Address[2]; // Регистр UPPER byte (старший байт)
                        payload[5] = param.Address[3]; // Регистр LOWER byte (младший байт)
                        payload[6] = (byte)(param.Size & 0xFF); // Размер параметра

                        // Отправляем команду для чтения параметра (Command#251)
                        var response = await HartDriver.SendCommandAsync(HartCommand.ReadWriteDeviceMemory, DeviceAddress, payload, 2000);

                        if (response != null && response.IsSuccess && response.Data != null && response.Data.Length > 4)
                        {
                            // Данные из памяти начинаются с 5-го байта (индекс 4)
                            var valueData = response.Data.Length - 4;
                            var readLength = Math.Min(param.Size, valueData);
                            param.RawValue = new byte[readLength];
                            Array.Copy(response.Data, 4, param.RawValue, 0, readLength);

                            // Обновляем строку в таблице
                            row.Cells["Value"].Value = param.GetFormattedValue();
                            row.Cells["RawHex"].Value = BitConverter.ToString(param.RawValue).Replace("-", " ");
                            row.Cells["ResponseCode"].Value = "OK";
                            // The Value assignment above raises CellValueChanged, which checks the
                            // row again; it was already checked, so the selection is unchanged.
                            // The white background and empty tooltip clear any yellow or coral
                            // marking left by an edit, import or write.
                            row.Cells["Value"].Style.BackColor = Color.White;
                            row.Cells["Value"].ToolTipText = "";
                            
                            successCount++;
                        }
                        else
                        {
                            // A null response shows here as text, not as the 0xFF code the full
                            // read stores.
                            var responseCode = response != null ? $"0x{response.ResponseCode:X2}" : "Нет ответа";
                            row.Cells["ResponseCode"].Value = responseCode;
                            errorCount++;
                        }
                    }
                    catch (Exception ex)
                    {
                        AppendLog($"Ошибка чтения '{param.Name}': {ex.Message}");
                        errorCount++;
                    }

                    // Небольшая задержка между запросами
                    await Task.Delay(50);
                }

                AppendLog($"Чтение выбранных параметров завершено: {successCount} успешно, {errorCount} ошибок");
                // HasBeenRead is set after the loop regardless of how many requests succeeded.
                HasBeenRead = true;
                
                // The summary dialog appears only when at least one request failed; a clean run is
                // only logged.
                if (errorCount > 0)
                {
                    MessageBox.Show($"Чтение завершено с ошибками.\nПрочитано: {successCount}\nОшибок: {errorCount}",
                        "Внимание", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при чтении выбранных параметров: {ex.Message}", "Ошибка",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                AppendLog($"Ошибка: {ex.Message}");
            }
            finally
            {
                if (_buttonReadSelected != null)
                    _buttonReadSelected.Enabled = true;
                if (_buttonWriteSelected != null)
                    _buttonWriteSelected.Enabled = HasBeenRead && IsInteractionAvailable();
            }
        }

        /// <summary>
        /// Writes the Value text of each checked row after converting it with ConvertValueToBytes,
        /// sending one WriteDeviceMemory request per row, and marks each Value cell green or coral
        /// by the outcome. It requires, in this order, a connection, a prior read or import, at
        /// least one checked row and a Yes in the confirmation dialog.
        /// </summary>
        private async Task ButtonWriteSelectedMemory_Click()
        {
            if (!IsInteractionAvailable())
            {
                MessageBox.Show("Устройство не подключено", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (!HasBeenRead)
            {
                MessageBox.Show("Сначала прочитайте данные с устройства.", "Запись недоступна",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (_dataGridView == null || _buttonWriteSelected == null)
                return;

            // Checked rows count even when the filter hides them, so the confirmation total can
            // exceed what is on screen.
            var selectedRows = _dataGridView.Rows.Cast<DataGridViewRow>()
                .Where(r => r.Cells["Selected"].Value != null && (bool)r.Cells["Selected"].Value)
                .ToList();

            if (selectedRows.Count == 0)
            {
                MessageBox.Show("Выберите параметры для записи (отметьте CheckBox)", "Нет выбранных параметров", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var result = MessageBox.Show(
                $"Вы собираетесь записать {selectedRows.Count} параметр(ов) в память устройства.\n\n" +
                "⚠️ ВНИМАНИЕ! Неправильные значения могут привести к неработоспособности устройства!\n\n" +
                "Продолжить запись?",
                "Подтверждение записи",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning
            );

            if (result != DialogResult.Yes)
                return;

            try
            {
                _buttonWriteSelected.Enabled = false;
                AppendLog($"Начало записи {selectedRows.Count} выбранных параметров...");

                int successCount = 0;
                int errorCount = 0;

                foreach (var row in selectedRows)
                {
                    var param = row.Tag as DeviceMemoryParameter;
                    if (param == null) continue;

                    try
                    {
                        // Получаем новое значение из ячейки
                        var valueStr = row.Cells["Value"].Value?.ToString() ?? "";
                        
                        // Конвертируем значение в байты согласно типу
                        var writeData = ConvertValueToBytes(valueStr, param.Type, param.Size);
                        // ConvertValueToBytes returns null for unparsable text or an unknown type.
                        // Such rows are logged, counted as errors and skipped without sending a
                        // request.
                        if (writeData == null || writeData.Length == 0)
                        {
                            AppendLog($"❌ Не удалось конвертировать значение '{valueStr}' для параметра '{param.Name}'");
                            errorCount++;
                            continue;
                        }

                        // Формируем полную команду для записи
                        // [0x00] Управляющий байт 1
                        // [0x55] Управляющий байт 2
                        // [0x14] Sub-command
                        // [Area] Номер области для регистра
                        // [Upper] Регистр UPPER byte
                        // [Lower] Регистр LOWER byte
                        // [Length] Длина записываемого значения
                        // [Data...] Само значение
                        byte[] payload = new byte[7 + writeData.Length];
                        payload[0] = 0x00; // Управляющий байт 1
                        payload[1] = 0x55; // Управляющий байт 2
                        payload[2] = 0x14; // Sub-command
                        payload[3] = param.Address[0]; // Номер области для регистра
                        payload[4] = param.Address[2]; // Регистр UPPER byte (старший байт)
                        payload[5] = param.Address[3]; // Регистр LOWER byte (младший байт)
                        // The length byte is the converted data length, not param.Size. For a word
                        // value of 1000, writeData is 03 E8, so the payload is nine bytes, with
                        // 0x02 at index 6 and the value at indexes 7 and 8.
                        payload[6] = (byte)(writeData.Length & 0xFF); // Размер данных

                        // Копируем данные для записи
                        Array.Copy(writeData, 0, payload, 7, writeData.Length);

                        AppendLog($"📝 Запись '{param.Name}': {valueStr} (hex: {BitConverter.ToString(writeData).Replace("-", " ")})");
                        
                        // Отправляем команду для записи параметра (Command#252)
                        var response = await HartDriver.SendCommandAsync(HartCommand.WriteDeviceMemory, DeviceAddress, payload, 3000);

                        // Each write waits up to 3000 ms. Success needs only IsSuccess, since the
                        // write path reads no value bytes from the response.
                        if (response != null && response.IsSuccess)
                        {
                            // Обновляем состояние ячейки
                            row.Cells["ResponseCode"].Value = "ОК (Запись)";
                            // Green marks a confirmed write. The row stays checked, so pressing
                            // write again sends it again.
                            row.Cells["Value"].Style.BackColor = Color.LightGreen;
                            row.Cells["Value"].ToolTipText = "Значение успешно записано в устройство";
                            successCount++;
                            
                            AppendLog($"✅ Параметр '{param.Name}' успешно записан");
                        }
                        else
                        {
                            var responseCode = response != null ? $"0x{response.ResponseCode:X2}" : "Нет ответа";
                            row.Cells["ResponseCode"].Value = $"Ошибка: {responseCode}";
                            row.Cells["Value"].Style.BackColor = Color.LightCoral;
                            errorCount++;
                            
                            AppendLog($"❌ Ошибка записи '{param.Name}': {responseCode}");
                        }
                    }
                    catch (Exception ex)
                    {
                        AppendLog($"Ошибка записи '{param.Name}': {ex.Message}");
                        // An exception colors the cell coral, like a rejected response, but leaves
                        // the ResponseCode cell as it was.
                        row.Cells["Value"].Style.BackColor = Color.LightCoral;
                        errorCount++;
                    }
                    
                    // Пауза между записями для стабильности
                    await Task.Delay(100);
                }

                AppendLog($"Запись выбранных параметров завершена: {successCount} успешно, {errorCount} ошибок");
                
                var infoMessage = $"Записано параметров: {successCount}\nОшибок: {errorCount}";
                // The restart advice is added only when at least one write succeeded, and the icon
                // becomes a warning when none did.
                if (successCount > 0)
                {
                    infoMessage += $"\n\n⚠️ Рекомендуется перезагрузить устройство для применения изменений.";
                }
                
                MessageBox.Show(infoMessage, "Запись завершена", MessageBoxButtons.OK, 
                    successCount > 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при записи выбранных параметров: {ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                AppendLog($"Ошибка: {ex.Message}");
            }
            finally
            {
                // Unlike the read handlers, this re-enables the write button without checking
                // HasBeenRead or the connection.
                if (_buttonWriteSelected != null)
                    _buttonWriteSelected.Enabled = true;
            }
        }

        /// <summary>
        /// Refuses to export an empty grid. Otherwise the default file name ends with the current
        /// date and time in yyyyMMdd_HHmmss form.
        /// </summary>
        private void ButtonExportMemory_Click()
        {
            if (_dataGridView == null || _dataGridView.Rows.Count == 0)
            {
                MessageBox.Show("Нет данных для экспорта. Сначала прочитайте память устройства.", "Нет данных",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            using (var saveFileDialog = new SaveFileDialog())
            {
                saveFileDialog.Filter = "Текстовые файлы (*.txt)|*.txt|CSV файлы (*.csv)|*.csv|Все файлы (*.*)|*.*";
                saveFileDialog.FilterIndex = 1;
                saveFileDialog.DefaultExt = "txt";
                saveFileDialog.FileName = $"DeviceMemory_Export_{DateTime.Now:yyyyMMdd_HHmmss}";

                if (saveFileDialog.ShowDialog() == DialogResult.OK)
                {
                    ExportDataGridViewToFile(_dataGridView, saveFileDialog.FileName);
                    MessageBox.Show($"Данные успешно экспортированы в файл:\n{saveFileDialog.FileName}", "Экспорт завершен", MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    AppendLog($"Экспорт данных в файл: {saveFileDialog.FileName}");
                }
            }
        }

        /// <summary>
        /// Writes a title block, a tab-separated row of column captions, a dash line, one
        /// tab-separated line per row and an end marker, overwriting any existing file. Every row
        /// is written, including rows hidden by the filter, and the check column comes out as True
        /// or False. ReadImportedValues depends on this layout: the caption row, the dash line and
        /// the end marker starting with ===.
        /// </summary>
        private void ExportDataGridViewToFile(DataGridView dataGridView, string fileName)
        {
            using (var writer = new StreamWriter(fileName, false, Encoding.UTF8))
            {
                // Заголовок
                writer.WriteLine("=== ЭКСПОРТ ПАМЯТИ УСТРОЙСТВА ===");
                writer.WriteLine($"Дата экспорта: {DateTime.Now:dd.MM.yyyy HH:mm:ss}");
                writer.WriteLine($"Всего параметров: {dataGridView.Rows.Count}");
                writer.WriteLine();

                // Заголовки колонок
                var headers = new List<string>();
                foreach (DataGridViewColumn column in dataGridView.Columns)
                {
                    headers.Add(column.HeaderText);
                }
                writer.WriteLine(string.Join("\t", headers));
                // The dash count is the caption lengths plus three per column. The twelve captions
                // total 60 characters, giving 60 + 36 = 96 dashes.
                writer.WriteLine(new string('-', headers.Sum(h => h.Length) + headers.Count * 3));

                // Данные строк
                foreach (DataGridViewRow row in dataGridView.Rows)
                {
                    if (!row.IsNewRow)
                    {
                        var values = new List<string>();
                        foreach (DataGridViewCell cell in row.Cells)
                        {
                            // Empty cells become empty strings, so every line keeps the same
                            // number of tab-separated fields.
                            values.Add(cell.Value?.ToString() ?? "");
                        }
                        writer.WriteLine(string.Join("\t", values));
                    }
                }

                writer.WriteLine();
                writer.WriteLine("=== КОНЕЦ ФАЙЛА ===");
            }
        }

        /// <summary>
        /// Lets the user pick a file, makes sure the grid has rows to match against and copies
        /// matching values in. It then switches the filter to checked rows, so only the imported
        /// parameters show. A successful import sets HasBeenRead, so writing becomes available
        /// without reading the device first.
        /// </summary>
        private void ButtonImportMemory_Click()
        {
            if (_dataGridView == null)
                return;

            using (var openFileDialog = new OpenFileDialog())
            {
                openFileDialog.Filter = "Текстовые файлы (*.txt)|*.txt|CSV файлы (*.csv)|*.csv|Все файлы (*.*)|*.*";
                openFileDialog.FilterIndex = 1;
                openFileDialog.Title = "Импорт памяти устройства";

                if (openFileDialog.ShowDialog() != DialogResult.OK)
                {
                    return;
                }

                try
                {
                    // Must run before the import, because values are matched only against rows
                    // already in the grid. A grid left from a filtered read therefore accepts only
                    // that filter's parameters.
                    if (!EnsureMemoryGridForImport())
                    {
                        MessageBox.Show("Не удалось подготовить список параметров памяти для импорта.",
                            "Импорт невозможен",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        return;
                    }

                    var importedCount = ImportDataGridViewFromFile(openFileDialog.FileName);
                    if (importedCount == 0)
                    {
                        MessageBox.Show("В файле не найдено параметров, совпадающих с текущей картой памяти.",
                            "Нет данных для импорта",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                        return;
                    }

                    // Set only after at least one value was imported; a file with no usable
                    // matches returns above and leaves the write state unchanged.
                    HasBeenRead = true;
                    ShowSelectedMemoryRows();
                    // The write button depends only on the connection here, since HasBeenRead was
                    // just set.
                    if (_buttonWriteSelected != null)
                        _buttonWriteSelected.Enabled = IsInteractionAvailable();

                    MessageBox.Show(
                        $"Импортировано параметров: {importedCount}\nИмпортированные значения выделены желтым и отмечены для записи.",
                        "Импорт завершен",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    AppendLog($"Импорт данных из файла: {openFileDialog.FileName}. Параметров: {importedCount}");
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Ошибка при импорте файла: {ex.Message}", "Ошибка импорта", 
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    AppendLog($"Ошибка импорта файла '{openFileDialog.FileName}': {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Keeps existing rows, so earlier reads stay in place; only an empty grid is filled with
        /// every parameter from DeviceMemoryMap.GetAllParameters. Returns false when there is no
        /// grid or the map has no parameters.
        /// </summary>
        private bool EnsureMemoryGridForImport()
        {
            if (_dataGridView == null)
                return false;

            var hasRows = _dataGridView.Rows.Cast<DataGridViewRow>().Any(row => !row.IsNewRow);
            if (hasRows)
                return true;

            var parameters = DeviceMemoryMap.GetAllParameters();
            if (parameters.Count == 0)
                return false;

            PopulateMemoryGrid(parameters);
            return true;
        }

        /// <summary>
        /// Replaces all rows with one row per parameter, in list order. It converts each
        /// parameter's fields to display strings and stores the parameter object itself in Tag,
        /// where reads, writes, imports, validation and filtering find it. An empty RawValue gives
        /// an empty HEX cell.
        /// </summary>
        private void PopulateMemoryGrid(IReadOnlyList<DeviceMemoryParameter> parameters)
        {
            if (_dataGridView == null)
                return;

            // Layout is suspended while every cell is set, and finally resumes it even if a cell
            // assignment throws.
            _dataGridView.SuspendLayout();
            try
            {
                _dataGridView.Rows.Clear();
                // Adds all blank rows in one call and then fills them by index, so row i always
                // belongs to parameters[i].
                _dataGridView.Rows.Add(parameters.Count);

                for (int i = 0; i < parameters.Count; i++)
                {
                    var param = parameters[i];
                    var rawHex = param.RawValue != null && param.RawValue.Length > 0
                        ? BitConverter.ToString(param.RawValue).Replace("-", " ")
                        : "";
                    var responseCode = param.ResponseCode == 0 ? "OK" : $"0x{param.ResponseCode:X2}";

                    var row = _dataGridView.Rows[i];
                    row.Cells["Number"].Value = i.ToString();
                    row.Cells["Name"].Value = param.Name ?? "";
                    row.Cells["Value"].Value = param.GetFormattedValue() ?? "";
                    // After Value, whose change handler checks the row for writing.
                    row.Cells["Selected"].Value = false;
                    row.Cells["Units"].Value = param.Units ?? "";
                    row.Cells["Type"].Value = param.Type ?? "";
                    row.Cells["Min"].Value = param.Min ?? "";
                    row.Cells["Max"].Value = param.Max ?? "";
                    row.Cells["Default"].Value = param.Default ?? "";
                    row.Cells["Area"].Value = param.Area.ToString();
                    row.Cells["RawHex"].Value = rawHex;
                    row.Cells["ResponseCode"].Value = responseCode;
                    row.Tag = param;
                }
            }
            finally
            {
                _dataGridView.ResumeLayout(true);
            }
        }

        /// <summary>
        /// Clears every check and row selection, then handles each row whose parameter name appears
        /// in the file: it sets the Value text, checks the row and converts the text using the
        /// parameter's type. Convertible values are stored as the parameter's RawValue and marked
        /// yellow. Values that fail conversion are marked coral, unchecked and left out of the
        /// returned count.
        /// </summary>
        private int ImportDataGridViewFromFile(string fileName)
        {
            if (_dataGridView == null)
                return 0;

            // The file is parsed before any row is touched, so a file without the expected caption
            // row throws before existing checks are cleared.
            var importedValues = ReadImportedValues(fileName);
            if (importedValues.Count == 0)
                return 0;

            int importedCount = 0;
            _dataGridView.SuspendLayout();
            try
            {
                foreach (DataGridViewRow row in _dataGridView.Rows)
                {
                    if (row.IsNewRow)
                        continue;

                    // The clearing pass covers all rows, visible or not, so only rows named in the
                    // file remain checked afterwards.
                    row.Cells["Selected"].Value = false;
                    row.Selected = false;
                }

                foreach (DataGridViewRow row in _dataGridView.Rows)
                {
                    if (row.IsNewRow)
                        continue;

                    var parameter = row.Tag as DeviceMemoryParameter;
                    // Names match case-insensitively, because the dictionary was built with
                    // OrdinalIgnoreCase. A row with no Tag or no entry in the file keeps its
                    // current value.
                    if (parameter == null || !importedValues.TryGetValue(parameter.Name, out var importedValue))
                        continue;

                    // Assigning Value raises CellValueChanged, which already checks the row. The
                    // explicit check below sets it either way, and the failure branch unchecks it
                    // again.
                    row.Cells["Value"].Value = importedValue;
                    row.Cells["Selected"].Value = true;
                    row.Selected = true;

                    var writeBytes = ConvertValueToBytes(importedValue, parameter.Type, parameter.Size);
                    if (writeBytes == null || writeBytes.Length == 0)
                    {
                        row.Cells["Selected"].Value = false;
                        row.Selected = false;
                        row.Cells["Value"].Style.BackColor = Color.LightCoral;
                        row.Cells["Value"].ToolTipText = "Некорректное значение из файла для данного типа";
                        row.Cells["ResponseCode"].Value = "Ошибка импорта";
                        continue;
                    }

                    // RawValue now holds the bytes that would be written, not bytes read from the
                    // device, and the HEX cell shows them.
                    parameter.RawValue = writeBytes;
                    row.Cells["RawHex"].Value = BitConverter.ToString(writeBytes).Replace("-", " ");
                    row.Cells["ResponseCode"].Value = "Импорт";
                    row.Cells["Value"].Style.BackColor = Color.LightYellow;
                    row.Cells["Value"].ToolTipText = "Значение загружено из файла, требуется запись в устройство";
                    importedCount++;
                }
            }
            finally
            {
                _dataGridView.ResumeLayout(true);
            }

            return importedCount;
        }

        /// <summary>
        /// Reads the whole file as UTF-8 and finds the first line whose tab-separated fields
        /// include both the Параметр and Значение captions, so the title lines of an exported file
        /// are skipped. From there it takes one name and value pair per line, up to the first line
        /// starting with ===. Blank lines, dash-only lines and lines too short to reach both
        /// columns are skipped, and a name repeated in the file keeps its last value.
        /// </summary>
        private Dictionary<string, string> ReadImportedValues(string fileName)
        {
            var lines = File.ReadAllLines(fileName, Encoding.UTF8);
            var headerIndex = Array.FindIndex(lines, line =>
            {
                var columns = line.Split('\t');
                return columns.Contains("Параметр") && columns.Contains("Значение");
            });

            // A file with no such caption row is rejected with InvalidDataException, which the
            // import button handler shows in a dialog.
            if (headerIndex < 0)
                throw new InvalidDataException("Файл не похож на экспорт памяти устройства.");

            var headers = lines[headerIndex].Split('\t');
            var nameIndex = Array.IndexOf(headers, "Параметр");
            var valueIndex = Array.IndexOf(headers, "Значение");
            // A data line needs more fields than this index. In the export layout Параметр is
            // field 2 and Значение is field 3, so a line needs at least four fields.
            var maxRequiredIndex = Math.Max(nameIndex, valueIndex);

            if (nameIndex < 0 || valueIndex < 0)
                throw new InvalidDataException("В файле отсутствуют колонки 'Параметр' или 'Значение'.");

            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = headerIndex + 1; i < lines.Length; i++)
            {
                var line = lines[i];
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                var trimmed = line.Trim();
                // The end marker stops reading, so anything after it is ignored.
                if (trimmed.StartsWith("===", StringComparison.Ordinal))
                    break;
                if (trimmed.All(c => c == '-'))
                    continue;

                var cells = line.Split('\t');
                if (cells.Length <= maxRequiredIndex)
                    continue;

                var name = cells[nameIndex].Trim();
                if (string.IsNullOrWhiteSpace(name))
                    continue;

                // Both name and value are trimmed, and an empty value is still kept. Numeric types
                // then fail conversion, while text types become all spaces.
                values[name] = cells[valueIndex].Trim();
            }

            return values;
        }

        /// <summary>
        /// Switches the filter to 255 so only checked rows show. Setting SelectedValue raises
        /// SelectedIndexChanged only when the index actually changes, so filtering and the
        /// select-all refresh are also called directly, which covers the case where that mode was
        /// already chosen.
        /// </summary>
        private void ShowSelectedMemoryRows()
        {
            if (_comboBoxMemoryFilter != null)
                _comboBoxMemoryFilter.SelectedValue = 255;

            ApplyMemoryFilter();
            UpdateSelectAllCheckBox();
        }

        #endregion

        #region Вспомогательные методы

        /// <summary>
        /// Sets each row's Visible flag from the chosen filter code and leaves checks and values
        /// untouched, so hidden rows still take part in selected reads, writes and export.
        /// </summary>
        private void ApplyMemoryFilter()
        {
            if (_dataGridView == null || _dataGridView.Rows.Count == 0 || _comboBoxMemoryFilter?.SelectedValue == null)
                return;

            var filterValue = (int)_comboBoxMemoryFilter.SelectedValue;

            if (filterValue == -1) // Вся память
            {
                foreach (DataGridViewRow row in _dataGridView.Rows)
                {
                    row.Visible = true;
                }
                return;
            }
            
            // Специальный режим: "Только выбранное" - показываем только отмеченные CheckBox
            if (filterValue == 255)
            {
                foreach (DataGridViewRow row in _dataGridView.Rows)
                {
                    // With code 255, the rows shown are exactly those checked at this moment.
                    // Later checks or unchecks do not re-filter until this method runs again.
                    var isChecked = row.Cells["Selected"].Value != null && (bool)row.Cells["Selected"].Value;
                    row.Visible = isChecked;
                }
                return;
            }

            // Обычный режим фильтрации по области памяти
            foreach (DataGridViewRow row in _dataGridView.Rows)
            {
                // Rows without a Tag keep their previous visibility.
                var param = row.Tag as DeviceMemoryParameter;
                if (param != null)
                {
                    // An unknown code hides every tagged row through the default arm.
                    var isVisible = filterValue switch
                    {
                        0 => param.Area == 0,    // Только заводская
                        1 => param.Area == 1 || param.Area == 2,   // Пользовательская + специальная
                        3 => param.Area == 1,    // Только пользовательская
                        4 => param.Area == 2,    // Только специальная
                        254 => param.Area == 254,  // Только ОЗУ
                        _ => false
                    };
                    row.Visible = isVisible;
                }
            }
        }


        /// <summary>
        /// Sets the check on every visible row to the given state and leaves hidden rows as they
        /// are. Each assignment raises CellValueChanged and so calls UpdateSelectAllCheckBox. When
        /// checking, the first rows still find unchecked rows, so the box is briefly set back to
        /// unchecked under the suppress flag; the last row restores it to checked.
        /// </summary>
        private void SelectAllVisibleRows(bool selectAll)
        {
            if (_dataGridView == null || _dataGridView.Rows.Count == 0)
                return;

            try
            {
                _dataGridView.SuspendLayout();
                int selectedCount = 0;
                
                foreach (DataGridViewRow row in _dataGridView.Rows)
                {
                    if (row.Visible && !row.IsNewRow)
                    {
                        var selectedCell = row.Cells["Selected"];
                        if (selectedCell != null)
                        {
                            selectedCell.Value = selectAll;
                            // The count is of visible rows touched, including rows that already
                            // had the requested state.
                            selectedCount++;
                        }
                    }
                }
                
                AppendLog($"{(selectAll ? "Выбрано" : "Снято выделение с")} {selectedCount} параметров");
            }
            finally
            {
                _dataGridView.ResumeLayout(true);
            }
        }

        // Метод для обновления состояния _checkBoxSelectAll в зависимости от выбранных строк
        private void UpdateSelectAllCheckBox()
        {
            // The box ends checked only when at least one row is visible and every visible row is
            // checked; hidden rows never count. Three visible rows with two checked give
            // unchecked, and so does a grid whose rows are all hidden. The scan stops at the first
            // visible unchecked row.
            if (_dataGridView == null || _dataGridView.Rows.Count == 0 || _checkBoxSelectAll == null)
                return;

            // Проверяем, все ли видимые строки выбраны
            bool allChecked = true;
            bool anyVisibleRow = false;
            
            foreach (DataGridViewRow row in _dataGridView.Rows)
            {
                if (row.Visible && !row.IsNewRow)
                {
                    anyVisibleRow = true;
                    var selectedCell = row.Cells["Selected"];
                    if (selectedCell == null || selectedCell.Value == null || !(bool)selectedCell.Value)
                    {
                        allChecked = false;
                        break;
                    }
                }
            }
            
            // Обновляем состояние CheckBox без вызова обработчика, чтобы избежать циклических вызовов
            _suppressSelectAllHandler = true;
            // The flag is cleared in finally, so an exception from the assignment cannot leave the
            // select-all handler disabled.
            try
            {
                _checkBoxSelectAll.Checked = anyVisibleRow && allChecked;
            }
            finally
            {
                _suppressSelectAllHandler = false;
            }
        }

        // Валидация и подсветка ячейки при редактировании
        private void ValidateAndHighlightCell(int rowIndex, int colIndex)
        {
            // Called after a Value edit ends. The text is converted only to test it, and nothing
            // is stored on the parameter. Convertible text turns the cell yellow as a pending
            // change; anything else turns it coral.
            if (_dataGridView == null || rowIndex < 0 || colIndex < 0)
                return;

            var row = _dataGridView.Rows[rowIndex];
            var param = row.Tag as DeviceMemoryParameter;
            if (param == null)
                return;

            var valueStr = row.Cells["Value"].Value?.ToString() ?? "";
            var rawValueBytes = ConvertValueToBytes(valueStr, param.Type, param.Size);
            
            // Устанавливаем фон ячейки в зависимости от корректности значения
            if (rawValueBytes != null && rawValueBytes.Length > 0)
            {
                // Значение корректно
                row.Cells["Value"].Style.BackColor = Color.LightYellow;
                row.Cells["Value"].ToolTipText = "Значение изменено, требуется запись в устройство";
            }
            else
            {
                // Значение некорректно
                row.Cells["Value"].Style.BackColor = Color.LightCoral;
                row.Cells["Value"].ToolTipText = "Некорректное значение для данного типа";
            }
        }

        /// <summary>
        /// Turns cell text into bytes for the parameter's type, chosen by the lower-cased type
        /// name. Unknown types, unparsable text and any exception give null, and callers treat null
        /// or an empty array as invalid. The integer types parse with the current culture.
        /// </summary>
        private byte[] ConvertValueToBytes(string valueStr, string type, int size)
        {
            try
            {
                // A null type throws here; the catch logs it and the method returns null.
                var lowerType = type.ToLower();
                switch (lowerType)
                {
                    case "byte":
                        // Accepts 0 to 255 as one byte; 256 fails to parse and falls through to
                        // null.
                        if (byte.TryParse(valueStr, out byte b))
                            return new byte[] { b };
                        break;
                    case "sbyte":
                        // Negative values keep their two's-complement bits, so -1 becomes 0xFF.
                        if (sbyte.TryParse(valueStr, out sbyte sb))
                            return new byte[] { (byte)sb };
                        break;
                    case "word":
                        // Stored high byte first: 1000 becomes 03 E8 and 65535 becomes FF FF.
                        if (ushort.TryParse(valueStr, out ushort w))
                            return new byte[] { (byte)(w >> 8), (byte)(w & 0xFF) };
                        break;
                    case "float":
                        // Commas become periods and parsing uses the invariant culture, so 3,5 and
                        // 3.5 both give 3.5. The four bytes come from BitConverter in the
                        // machine's byte order, unlike word and serial values, which are built
                        // high byte first.
                        if (float.TryParse(valueStr.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float f))
                            return BitConverter.GetBytes(f);
                        break;
                    case "text":
                    case "text06":
                    case "text08":
                    case "text0b":
                    case "text12":
                        // Text fills exactly size bytes. With size 8, ABC becomes 41 42 43
                        // followed by five 0x20 spaces, and longer text is cut to its first 8
                        // characters. Encoding.ASCII turns characters outside ASCII into question
                        // marks. A size of 0 gives an empty array, which callers reject.
                        var textBytes = new byte[size];
                        var text = valueStr.Length > size ? valueStr.Substring(0, size) : valueStr;
                        var actualBytes = Encoding.ASCII.GetBytes(text);
                        var copyLength = Math.Min(actualBytes.Length, size);
                        Array.Copy(actualBytes, textBytes, copyLength);
                        // Заполняем пробелом если нужно
                        for (int i = copyLength; i < size; i++)
                        {
                            textBytes[i] = 0x20; // Пробел
                        }
                        return textBytes;
                    case "serial":
                        // Produces four bytes, high byte first: 305419896 becomes 12 34 56 78.
                        if (uint.TryParse(valueStr, out uint u))
                            return new byte[] { (byte)(u >> 24), (byte)((u >> 16) & 0xFF), (byte)((u >> 8) & 0xFF), (byte)(u & 0xFF) };
                        break;
                }
            }
            catch (Exception ex)
            {
                AppendLog($"Ошибка конвертации значения '{valueStr}' типа '{type}': {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Sets the control's name and a size of 1000 by 700 passed through DpiSize.
        /// </summary>
        protected override void InitializeComponent()
        {
            base.InitializeComponent();
            Name = "DeviceMemoryTabControl";
            Size = DpiSize(1000, 700);
        }
        #endregion
    }
}
