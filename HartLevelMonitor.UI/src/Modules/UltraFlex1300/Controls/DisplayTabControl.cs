/*
 * Lets the user see and change which measurement values the device's LCD shows, by reading and
 * writing a three-byte bit mask through the HART driver. CreateUI builds a two-column layout. Its
 * left side holds a checkable list of fourteen parameters, hidden behind a "perform a read"
 * placeholder until the first successful read. Read sends command 0x9C and maps the first three
 * response bytes onto the list. Write packs the checked items into the same three bytes, sends
 * 0x9B, waits, then re-reads so the list shows what the device now holds. An in-progress flag and
 * a has-read flag decide which buttons are enabled, and user edits tint the list until the next
 * read or write clears it.
 */
using HartLevelMonitor.Core;
using HartLevelMonitor.Drivers;
using HartLevelMonitor.UI.Controls;

namespace HartLevelMonitor.UI.Modules.UltraFlex1300.Controls
{
    /// <summary>
    /// Вкладка дисплея УльтраФлекс 1300: работа со светодиодным индикатором
    /// НЕФОРМАЛИЗОВАННЫЕ КОМАНДЫ ДЛЯ УПРАВЛЕНИЯ ЭЛЕМЕНТАМИ: чтение и запись
    /// </summary>
    public class DisplayTabControl : BaseTabControl
    {
        // === ШРИФТЫ ВКЛАДКИ ===
        private static readonly Font GroupBoxFont = HartLevelMonitor.UI.Helpers.AppTheme.GroupBoxTitle;    // Заголовки групп
        /// <summary>
        /// The fonts are static, so every instance of the tab shares the same theme Font objects;
        /// nothing here creates or disposes them.
        /// </summary>
        private static readonly Font LabelFont = HartLevelMonitor.UI.Helpers.AppTheme.Label;               // Обычные подписи
        private static readonly Font ButtonFont = HartLevelMonitor.UI.Helpers.AppTheme.Button;              // Кнопки
        private static readonly Font ListFont = HartLevelMonitor.UI.Helpers.AppTheme.GroupBoxContent;       // Элементы списков
        private static readonly Font HintFont = HartLevelMonitor.UI.Helpers.AppTheme.Hint;                 // Подсказки

        // === КОМПОНЕНТЫ ИНТЕРФЕЙСА ===
        private Button? _readButton;
        /// <summary>
        /// These controls stay null until the Build helpers run, which is why the methods below
        /// null-check them before use.
        /// </summary>
        private Button? _writeButton;
        private CheckedListBox? _parametersListBox;
        private PictureBox? _deviceImagePlaceholder;

        // === СОСТОЯНИЕ ===
        private bool _isOperationInProgress = false;
        /// <summary>
        /// _hasUnsavedChanges turns true on the first user check after a read or write and is
        /// cleared by ClearModifiedState; MarkAsModified uses it to tint and log only once per
        /// round of edits.
        /// </summary>
        private bool _hasUnsavedChanges = false;
        /// <summary>
        /// Only ReadLcdParametersAsync sets this, and nothing in this class resets it; it keeps
        /// Write disabled and the list hidden until a read has succeeded.
        /// </summary>
        private bool _hasDataRead = false; // Были ли данные прочитаны
        private Label? _emptyStateLabel; // Надпись "Выполните чтение"
        private Label? _parametersLabel; // Надпись "Выбрать параметры на дисплее:"

        // === ДАННЫЕ ПАРАМЕТРОВ ДИСПЛЕЯ ===
        private readonly List<LcdParameter> _availableParameters = new()
        {
            new LcdParameter { Code = 0x01, Name = "Уровень" },
            new LcdParameter { Code = 0x02, Name = "Дистанция" },
            new LcdParameter { Code = 0x03, Name = "Объем" },
            new LcdParameter { Code = 0x04, Name = "Температура электроники" },
            new LcdParameter { Code = 0x05, Name = "Дистанция раздела фаз" },
            new LcdParameter { Code = 0x06, Name = "Уровень раздела фаз" },
            new LcdParameter { Code = 0x07, Name = "Слой верхнего продукта" },
            new LcdParameter { Code = 0x08, Name = "Амплитуда пика ОИ" },
            new LcdParameter { Code = 0x09, Name = "Амплитуда пика ПС" },
            new LcdParameter { Code = 0x0A, Name = "Амплитуда пика ПРС" },
            new LcdParameter { Code = 0x0B, Name = "Процент диапазона" },
            new LcdParameter { Code = 0x0C, Name = "Токовый выход" },
            new LcdParameter { Code = 0x0D, Name = "Качество сигнала" },
            new LcdParameter { Code = 0x0E, Name = "Соотношение сигнал/шум" }
        };

        // === КЛАССЫ ДАННЫХ ===
        private class LcdParameter
        {
            /// <summary>
            /// The bit a parameter occupies follows from its position in _availableParameters and
            /// in the list box, not from Code, so reordering the list changes which mask bit each
            /// checkbox controls.
            /// </summary>
            public int Code { get; set; }
            /// <summary>
            /// Name is both the list box item text and the text written to the log for selected or
            /// displayed parameters.
            /// </summary>
            public string Name { get; set; } = string.Empty;
        }

        // === КОНСТРУКТОР ===

        /// <summary>Создаёт вкладку дисплея и сразу выстраивает интерфейс.</summary>
        public DisplayTabControl(HartSerialDriver hartDriver, byte[] deviceAddress)
        {
            // HartDriver and DeviceAddress, used by the read and write methods, are base-class
            // members; those methods still null-check them and only log when either is missing.
            Initialize(hartDriver, deviceAddress);
        }

        // === ПЕРЕОПРЕДЕЛЁННЫЕ МЕТОДЫ И СВОЙСТВА ===

        /// <summary>Обновляет доступность кнопок при смене состояния подключения.</summary>
        protected override void OnConnectionUpdated()
        {
            // The base class updates its connection state first, so IsInteractionAvailable inside
            // UpdateButtonsState sees the new value.
            base.OnConnectionUpdated();
            // Without this the buttons would keep their old enabled state after a connect or
            // disconnect until the next read or write finished.
            UpdateButtonsState();
        }

        // === ПОСТРОЕНИЕ ИНТЕРФЕЙСА ===

        /// <summary>
        /// Строит интерфейс по макету: параметры слева, сведения и изображение устройства справа.
        /// </summary>
        protected override void CreateUI()
        {
            // Layout is suspended while the whole control tree is added, so docking and
            // auto-sizing are worked out once instead of after each Add.
            SuspendLayout();
            Dock = DockStyle.Fill;

            // AutoScroll on the outer panel lets the auto-sized content scroll when the tab is
            // smaller than it.
            Panel mainPanel = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = SystemColors.Control,
                Padding = DpiPadding(8)
            };

            // Docked to the top with AutoSize, the table takes the height of its taller column
            // instead of stretching to the tab's full height.
            TableLayoutPanel contentLayout = new TableLayoutPanel
            {
                Dock             = DockStyle.Top,
                AutoSize         = true,
                AutoSizeMode     = AutoSizeMode.GrowAndShrink,
                ColumnCount      = 2,
                RowCount         = 1,
                // Зазор между колонками задаётся левым отступом правого контейнера.
                Padding          = new Padding(0)
            };

            // Пропорция 60:40
            contentLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60F));
            // Percent columns split the width; a 1000-pixel-wide table gives the parameter column
            // 600 and the right column 400, with the right container's DPI-scaled left margin
            // taken from its share.
            contentLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40F));
            // A single auto-sized row makes the row height follow its content.
            contentLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // Левый контейнер — группа параметров дисплея.
            Panel leftContainer = new Panel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0)
            };

            // The returned group is docked to the top of the left container, so it keeps its
            // natural height.
            GroupBox parametersGroupBox = BuildParametersGroupBox();
            leftContainer.Controls.Add(parametersGroupBox);

            Panel rightContainer = new Panel
            {
                Dock         = DockStyle.Fill,
                AutoSize     = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin       = new Padding(Dpi(8), 0, 0, 0)
            };

            // Группы правой колонки закреплены сверху: изображение устройства выше,
            // информация о дисплее — под ним.
            GroupBox infoGroupBox = BuildInfoGroupBox();
            // Both groups are built before adding so the info group's margin can be set first.
            GroupBox deviceImageGroupBox = BuildDeviceImageGroupBox();
            infoGroupBox.Margin = new Padding(0, Dpi(8), 0, 0);
            // Top-docked siblings are docked in reverse order of adding, so the one added last
            // ends up highest; swapping these two Add calls would put the info text above the
            // image.
            rightContainer.Controls.Add(infoGroupBox);
            rightContainer.Controls.Add(deviceImageGroupBox);

            // The left container goes into column 0 and the right container into column 1 of the
            // single row.
            contentLayout.Controls.Add(leftContainer, 0, 0);
            contentLayout.Controls.Add(rightContainer, 1, 0);
            mainPanel.Controls.Add(contentLayout);

            Controls.Add(mainPanel);
            // Passing false resumes layout without forcing an immediate layout pass; the pending
            // layout runs the next time the control is laid out.
            ResumeLayout(false);
        }
        // === БЛОК ВЫБОРА ПАРАМЕТРОВ ДИСПЛЕЯ ===

        /// <summary>
        /// Группа «Параметры дисплея»: подпись (появляется после чтения), список
        /// отмечаемых параметров (сначала заглушка «Выполните чтение»), подсказка и кнопки в
        /// нисходящем порядке.
        /// </summary>
        private GroupBox BuildParametersGroupBox()
        {
            GroupBox groupBox = new GroupBox
            {
                Text = "Параметры дисплея",
                Font = GroupBoxFont,
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink
            };

            Panel mainPanel = new Panel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = DpiPadding(6, 18, 6, 6)
            };

            // Hidden at first; ShowParametersList makes it visible after the first successful
            // read.
            _parametersLabel = new Label
            {
                Text = "Выбрать параметры на дисплее:",
                Dock = DockStyle.Top,
                AutoSize = true,
                Font = LabelFont,
                Visible = false,
                Padding = new Padding(0, 0, 0, Dpi(2))
            };

            // A fixed DPI-scaled height gives the list and the placeholder one shared area, both
            // filling it.
            Panel parametersPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = Dpi(400),
            };

            // IntegralHeight off lets the list fill the fixed panel exactly instead of snapping to
            // whole rows; CheckOnClick toggles a box with a single click; the list starts hidden.
            _parametersListBox = new CheckedListBox
            {
                Dock = DockStyle.Fill,
                Font = ListFont,
                CheckOnClick = true,
                IntegralHeight = false,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Visible = false
            };

            // Items are added in _availableParameters order, so item index i is parameter i; both
            // bit-mapping methods rely on this order.
            foreach (LcdParameter param in _availableParameters)
            {
                _parametersListBox.Items.Add(param.Name, false);
            }

            // The read and verify paths detach this handler around their own re-checking, so only
            // user clicks reach MarkAsModified.
            _parametersListBox.ItemCheck += OnParameterItemCheck;

            // Заглушка, видимая до чтения: накрывает список, пока тот скрыт.
            _emptyStateLabel = new Label
            {
                Text = "Выполните чтение",
                Dock = DockStyle.Fill,
                Font = HartLevelMonitor.UI.Helpers.AppTheme.DisplayPlaceholder,
                ForeColor = Color.Gray,
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };

            // Both children fill the same panel; Visible decides which one is seen: list hidden
            // and placeholder shown until ShowParametersList swaps them.
            parametersPanel.Controls.Add(_parametersListBox);
            parametersPanel.Controls.Add(_emptyStateLabel);

            Label hintLabel = new Label
            {
                Text = "Отметьте параметры, которые должны отображаться на экране устройства, затем нажмите «Записать».",
                Dock = DockStyle.Top,
                AutoSize = true,
                Font = HintFont,
                ForeColor = Color.Gray,
                Padding = new Padding(0, Dpi(4), 0, 0)
            };
            // Caps the label width to its parent so the long hint wraps instead of widening the
            // auto-sized panel.
            EnableWordWrap(hintLabel);

            FlowLayoutPanel buttonsPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(0, Dpi(6), 0, 0)
            };

            // Read starts enabled only when interaction is already available; Write starts
            // disabled because nothing has been read yet.
            _readButton = new Button
            {
                Text = "Читать",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Font = ButtonFont,
                UseVisualStyleBackColor = true,
                Cursor = Cursors.Hand,
                Enabled = IsInteractionAvailable(),
                Margin = new Padding(0, 0, Dpi(6), 0)
            };
            // Both click handlers are async void and catch everything themselves, so no exception
            // leaves them.
            _readButton.Click += OnReadButtonClick;

            _writeButton = new Button
            {
                Text = "Записать",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Font = ButtonFont,
                UseVisualStyleBackColor = true,
                Cursor = Cursors.Hand,
                Enabled = false,
                Margin = new Padding(0)
            };
            _writeButton.Click += OnWriteButtonClick;

            buttonsPanel.Controls.Add(_readButton);
            buttonsPanel.Controls.Add(_writeButton);

            // Added in reverse of their on-screen order: the last Top-docked control added is
            // docked first, so _parametersLabel ends up topmost and the buttons at the bottom.
            mainPanel.Controls.Add(buttonsPanel);
            mainPanel.Controls.Add(hintLabel);
            mainPanel.Controls.Add(parametersPanel);
            mainPanel.Controls.Add(_parametersLabel);
            groupBox.Controls.Add(mainPanel);

            return groupBox;
        }
        /// <summary>
        /// Группа «Устройство»: изображение дисплея вписывается в доступную ширину при фиксированной
        /// высоте; если файла нет, рисуется заглушка.
        /// </summary>
        private GroupBox BuildDeviceImageGroupBox()
        {
            GroupBox groupBox = new GroupBox
            {
                Text = "Устройство",
                Font = GroupBoxFont,
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink
            };

            // The height is fixed and Zoom scales the image to fit inside the docked width and
            // that height while keeping its proportions.
            _deviceImagePlaceholder = new PictureBox
            {
                Dock = DockStyle.Top,
                Height = Dpi(370), 
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White,
                SizeMode = PictureBoxSizeMode.Zoom,
                Margin = DpiPadding(6, 18, 6, 6)
            };

            // 1. Пытаемся загрузить файл
            Image? image = HartLevelMonitor.UI.Helpers.ImageHelper.LoadImage("display.png");

            // 2. Если файл найден, назначаем его
            if (image != null)
            {
                // A loaded file is used as is; the drawn placeholder below is only for the case
                // where the loader returns null.
                _deviceImagePlaceholder.Image = image;
            }
            else
            {
                // 3. Иначе создаём заглушку с фиксированным размером
                int placeholderSize = 370;
                // The placeholder bitmap is a fixed 370 pixels square, not DPI-scaled, and Zoom
                // stretches it to the box.
                Bitmap placeholderImage = new Bitmap(placeholderSize, placeholderSize);
                using (Graphics g = Graphics.FromImage(placeholderImage))
                {
                    g.Clear(Color.White);
                    using (Pen pen = new Pen(Color.LightGray, 2))
                    {
                        // A 10-pixel inset on each side gives a 350 by 350 frame inside the 370
                        // square.
                        g.DrawRectangle(pen, 10, 10, placeholderSize - 20, placeholderSize - 20);
                        // The newline splits the caption into two lines, which the StringFormat
                        // centers both ways.
                        string placeholderText = "Изображение\nустройства";
                        using var font = new Font(HartLevelMonitor.UI.Helpers.AppTheme.HeaderLarge.FontFamily, HartLevelMonitor.UI.Helpers.AppTheme.HeaderLarge.Size);
                        var format = new StringFormat
                        {
                            Alignment = StringAlignment.Center,
                            LineAlignment = StringAlignment.Center
                        };
                        using var brush = new SolidBrush(Color.Gray);
                        // The text box starts at 370 / 2 - 35 = 150 and is 70 high, spanning 150
                        // to 220 and so centered on the bitmap's middle at 185.
                        g.DrawString(placeholderText, font, brush,
                            new RectangleF(0, placeholderSize / 2 - 35, placeholderSize, 70), format);
                    }
                }
                // The PictureBox takes the finished bitmap only after the Graphics object has been
                // disposed.
                _deviceImagePlaceholder.Image = placeholderImage;
            }

            groupBox.Controls.Add(_deviceImagePlaceholder);

            return groupBox;
        }

        /// <summary>
        /// Группа «Информация о дисплее»: вводный текст, переносимый по ширине панели.
        /// </summary>
        private GroupBox BuildInfoGroupBox()
        {
            GroupBox groupBox = new GroupBox
            {
                Text = "Информация о дисплее",
                Font = GroupBoxFont,
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink
            };

            // The count of 14 in this text matches the number of entries in _availableParameters.
            Label infoLabel = new Label
            {
                Text = "Дисплей устройства может отображать до 14 различных параметров измерений. " +
                       "Используйте кнопку «Читать» для загрузки текущей конфигурации отображения. " +
                       "После изменения параметров используйте кнопку «Записать» для сохранения настроек в устройство.",
                Dock = DockStyle.Top,
                AutoSize = true,
                Font = LabelFont,
                ForeColor = Color.FromArgb(60, 60, 60),
                Padding = DpiPadding(6, 18, 6, 6)
            };
            // Called before the label is added to the group box, which is why EnableWordWrap hooks
            // ParentChanged rather than using the parent directly.
            EnableWordWrap(infoLabel);

            groupBox.Controls.Add(infoLabel);
            return groupBox;
        }

        // === ОБРАБОТЧИКИ СОБЫТИЙ ===

        /// <summary>Чтение параметров отображения с защитой от повторного запуска.</summary>
        private async void OnReadButtonClick(object? sender, EventArgs e)
        {
            // Ignores a click that arrives while a read or write is still running, for example one
            // queued before the buttons were greyed out.
            if (_isOperationInProgress) return;

            // The flag is set and the buttons refreshed before the first await, so both buttons
            // are disabled for the whole exchange.
            _isOperationInProgress = true;
            UpdateButtonsState();

            try
            {
                // ReadLcdParametersAsync logs and rethrows its exceptions, so a failure here is
                // logged twice and then shown in a message box.
                await ReadLcdParametersAsync();
            }
            catch (Exception ex)
            {
                AppendLog($"❌ Ошибка при считывании параметров дисплея: {ex.Message}");
                MessageBox.Show($"Ошибка при считывании параметров дисплея:\n{ex.Message}", "Ошибка",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs on every outcome, including the early returns for no response or short
                // data, so the buttons are never left disabled.
                _isOperationInProgress = false;
                UpdateButtonsState();
            }
        }

        /// <summary>Запись выбранных параметров с подтверждением и защитой от повторного запуска.</summary>
        private async void OnWriteButtonClick(object? sender, EventArgs e)
        {
            if (_isOperationInProgress) return;

            // Falls back to zero if the list has not been built.
            int checkedCount = _parametersListBox?.CheckedIndices.Count ?? 0;

            // The confirmation comes before the in-progress flag is set, so cancelling leaves the
            // buttons as they were.
            DialogResult result = MessageBox.Show(
            $"Вы действительно хотите записать параметры отображения в устройство?\n\n" +
            $"Отмечено параметров: {checkedCount}",
            "Подтверждение записи",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);

            // Any answer other than Yes, including closing the dialog, cancels the write.
            if (result != DialogResult.Yes) return;

            _isOperationInProgress = true;
            UpdateButtonsState();

            try
            {
                // Same pattern as reading: errors are logged in the write method, rethrown, logged
                // again and shown here.
                await WriteLcdParametersAsync();
            }
            catch (Exception ex)
            {
                AppendLog($"❌ Ошибка при записи параметров дисплея: {ex.Message}");
                MessageBox.Show($"Ошибка при записи параметров дисплея:\n{ex.Message}", "Ошибка",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _isOperationInProgress = false;
                UpdateButtonsState();
            }
        }

        // === СОСТОЯНИЕ БЛОКИРОВКИ ===

        /// <summary>
        /// Пересчитывает активность кнопок: обе недоступны без подключения и во время операции,
        /// запись — дополнительно до первого чтения.
        /// Вызывается также из <see cref="OnConnectionUpdated"/>, чтобы реагировать на смену
        /// соединения без явного запуска операции с устройством.
        /// </summary>
        private void UpdateButtonsState()
        {
            // Connected, idle and already read enables both buttons; connected and idle before any
            // read enables only Read; while an operation runs neither is enabled.
            bool available = IsInteractionAvailable() && !_isOperationInProgress;
            // The null checks let this run while the buttons are not yet created.
            if (_readButton is not null)
                _readButton.Enabled = available;
            if (_writeButton is not null)
                _writeButton.Enabled = available && _hasDataRead;
        }
        /// <summary>Помечает есть ли несохраненные изменения со стороны параметров</summary>
        private void OnParameterItemCheck(object? sender, ItemCheckEventArgs e)
        {
            // Задержанный вызов даёт ItemCheck отработать до пересчёта флага модификации
            if (_parametersListBox is not null)
                _parametersListBox.BeginInvoke(new Action(() => MarkAsModified()));
        }
        /// <summary>Помечает список параметров как изменённый</summary>
        private void MarkAsModified()
        {
            // Only the first change after a clear does anything; later checks find the flag
            // already set. Unchecking back to the read state still counts as modified, since no
            // comparison with the read values is made.
            if (_parametersListBox is not null && !_hasUnsavedChanges)
            {
                _hasUnsavedChanges = true;
                // The pale yellow tint is the visible marker of unsaved edits; ClearModifiedState
                // restores white.
                _parametersListBox.BackColor = Color.FromArgb(255, 255, 200);
                AppendLog("⚠️ Есть несохраненные изменения параметров дисплея");
            }
        }
        /// <summary>Снимает пометку об изменениях со списка параметров</summary>
        private void ClearModifiedState()
        {
            // Clears both the flag and the tint; it runs after a successful read and once the
            // device has accepted a write.
            if (_parametersListBox is not null)
            {
                _hasUnsavedChanges = false;
                _parametersListBox.BackColor = Color.White;
            }
        }
        /// <summary>Показывает список параметров вместо заглушки</summary>
        private void ShowParametersList()
        {
            // Swaps the placeholder for the caption and list; it is only called on the first
            // successful read.
            if (_emptyStateLabel is not null)
                _emptyStateLabel.Visible = false;

            if (_parametersLabel is not null)
                _parametersLabel.Visible = true;

            if (_parametersListBox is not null)
                _parametersListBox.Visible = true;
        }

        // === РАБОТА С ДИСПЛЕЕМ ===

        /// <summary>
        /// Отправляет команду 0x9C (чтение параметров LCD-дисплея) и отображает состояние
        /// первых трёх байтов ответа. Ошибка устройства выводится отдельно от отсутствия ответа.
        /// </summary>
        private async Task ReadLcdParametersAsync()
        {
            // Missing driver or address only logs and returns without throwing, so no error box is
            // shown and the buttons are simply re-enabled.
            if (HartDriver == null || DeviceAddress == null)
            {
                AppendLog("❌ Драйвер или адрес устройства не инициализированы");
                return;
            }

            AppendLog("=== СЧИТЫВАНИЕ ПАРАМЕТРОВ ДИСПЛЕЯ ===");
            AppendLog("Отправка команды 0x9C (чтение параметров дисплея)...");

            try
            {
                // The read command carries no payload, hence the null data argument.
                HartResponse? response = await HartDriver.SendCommandAsync(
                    HartLevelMonitor.Core.HartCommand.ReadLcdParameters,
                    DeviceAddress,
                    null,
                    3000);

                // No reply is only logged; the list and _hasDataRead stay as they were, so Write
                // stays disabled if nothing was read before.
                if (response == null)
                {
                    AppendLog("❌ Нет ответа на команду 0x9C");
                    return;
                }

                // Logs the raw outcome before any checks, which helps tell a device error apart
                // from a short payload.
                AppendLog($"Ответ 0x9C: Success={response.IsSuccess}, RC=0x{response.ResponseCode:X2}, Len={response.Data?.Length ?? 0}");

                // A device error is shown to the user and the list keeps its previous checks.
                if (!response.IsSuccess)
                {
                    AppendLog($"❌ Ошибка 0x9C: {response.GetErrorDescription()}");
                    MessageBox.Show($"Ошибка при чтении параметров дисплея:\n{response.GetErrorDescription()}",
                        "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Fewer than three bytes cannot fill the mask, so the list is left untouched.
                if (response.Data == null || response.Data.Length < 3)
                {
                    AppendLog($"❌ Недостаточно данных 0x9C (получено {response.Data?.Length ?? 0}, нужно >= 3)");
                    return;
                }

                // The whole payload is logged in hex, including any bytes after the third that the
                // mask ignores.
                string hex = BitConverter.ToString(response.Data).Replace("-", " ");
                AppendLog($"Данные дисплея (hex): {hex}");

                // Only the first three bytes form the display mask.
                byte[] lcdBytes = response.Data.Take(3).ToArray();

                // Detaching the handler keeps the SetItemChecked calls made while parsing from
                // scheduling MarkAsModified; it is attached again right after.
                if (_parametersListBox != null)
                    _parametersListBox.ItemCheck -= OnParameterItemCheck;

                ParseAndDisplayLcdParameters(lcdBytes);

                if (_parametersListBox != null)
                    _parametersListBox.ItemCheck += OnParameterItemCheck;

                // Сбрасываем подсветку и маркер модификации: только что прочитанные значения —
                // эталон для дальнейших сравнений, а не несохраненная правка.
                ClearModifiedState();

                // Only the first successful read sets the flag and reveals the list; later reads
                // just refresh the checks.
                if (!_hasDataRead)
                {
                    _hasDataRead = true;
                    ShowParametersList();
                }

                AppendLog("✅ Параметры дисплея успешно считаны");
                // The count reflects the checks just applied from the device mask.
                AppendLog($"📊 Отображаемых параметров: {_parametersListBox?.CheckedIndices.Count ?? 0}");
                AppendLog("");

                MessageBox.Show("Параметры дисплея успешно считаны из устройства.",
                    "Успех", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                AppendLog($"❌ Исключение при чтении параметров дисплея: {ex.Message}");
                // Rethrown so the click handler can show the error and reset the buttons.
                throw;
            }
        }

        /// <summary>
        /// Отправляет команду 0x9B (запись параметров LCD-дисплея), затем перечитывает
        /// значения через 0x9C и отображает результат как проверку. Если проверка не удалась,
        /// запись всё равно считается выполненной — устройство подтвердило её кодом 0x9B.
        /// </summary>
        private async Task WriteLcdParametersAsync()
        {
            if (HartDriver == null || DeviceAddress == null || _parametersListBox == null)
            {
                AppendLog("❌ Драйвер или адрес устройства не инициализированы");
                return;
            }

            // Write is normally disabled until a read has succeeded; this check also holds if the
            // method is reached any other way.
            if (!_hasDataRead)
            {
                MessageBox.Show(
                    "Сначала прочитайте параметры дисплея.",
                    "Запись недоступна",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);

                return;
            }

            AppendLog("=== ЗАПИСЬ ПАРАМЕТРОВ ДИСПЛЕЯ ===");

            var selectedParameters = new List<LcdParameter>();
            // CheckedIndices come in ascending order, so the log lists the selection in list
            // order.
            foreach (int index in _parametersListBox.CheckedIndices)
            {
                if (index < _availableParameters.Count)
                {
                    selectedParameters.Add(_availableParameters[index]);
                    AppendLog($"  • {_availableParameters[index].Name}");
                }
            }

            // This count is used again in the final success message.
            AppendLog($"Всего параметров для записи: {selectedParameters.Count}");

            try
            {
                // The mask is built from the same CheckedIndices as selectedParameters, so the
                // logged names match the bits sent.
                byte[] lcdData = CreateLcdParametersData();

                string hex = BitConverter.ToString(lcdData).Replace("-", " ");
                AppendLog($"Данные для записи (hex): {hex}");

                AppendLog("Отправка команды 0x9B (запись параметров дисплея)...");

                var response = await HartDriver.SendCommandAsync(
                    HartLevelMonitor.Core.HartCommand.WriteLcdParameters,
                    DeviceAddress,
                    lcdData,
                    3000);

                // Without a reply the write counts as not done and the modified tint stays on.
                if (response == null)
                {
                    AppendLog("❌ Нет ответа на команду 0x9B");
                    return;
                }

                AppendLog($"Ответ 0x9B: Success={response.IsSuccess}, RC=0x{response.ResponseCode:X2}");

                // A device error leaves the user's checks and tint in place so they can retry.
                if (!response.IsSuccess)
                {
                    AppendLog($"❌ Ошибка 0x9B: {response.GetErrorDescription()}");
                    MessageBox.Show($"Ошибка при записи параметров дисплея:\n{response.GetErrorDescription()}",
                        "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                AppendLog("✅ Параметры дисплея успешно записаны в устройство");
                AppendLog("");

                // Убираем сразу: устройство уже приняло запись, а если проверка ниже выбросит
                // исключение, список не должен остаться помеченным как «не записанные».
                ClearModifiedState();

                // The device has confirmed the write at this point; what follows only checks what
                // it now holds.
                AppendLog("🔄 Проверка записанных параметров...");
                AppendLog("");

                // Чуть-чуть подождем, чтобы устройство успело применить конфигурацию
                await Task.Delay(300);
                // VerifyWrittenParametersAsync catches its own exceptions, so the success box
                // below appears even when verification failed.
                await VerifyWrittenParametersAsync();

                MessageBox.Show(
                    $"Параметры дисплея успешно записаны в устройство.\n\n" +
                    $"Записано параметров: {selectedParameters.Count}\n\n" +
                    $"Выполнена автоматическая проверка записи.",
                    "Успех", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                AppendLog($"❌ Исключение при записи параметров дисплея: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Перечитывает параметры дисплея через 0x9C после записи и показывает их в списке
        /// как проверку результата. Любая ошибка здесь не перекрывает уже успешную запись
        /// — только сообщает о том, что проверку выполнить не удалось.
        /// </summary>
        private async Task VerifyWrittenParametersAsync()
        {
            try
            {
                AppendLog("--- ПРОВЕРКА ЗАПИСИ ---");
                AppendLog("Отправка команды 0x9C для проверки...");

                // The only caller, WriteLcdParametersAsync, has already checked HartDriver for
                // null.
                var response = await HartDriver!.SendCommandAsync(
                    HartLevelMonitor.Core.HartCommand.ReadLcdParameters,
                    DeviceAddress,
                    null,
                    3000);

                // A failed or missing reply is only a warning here, since the write itself has
                // already been confirmed.
                if (response == null || !response.IsSuccess)
                {
                    AppendLog("⚠️ Не удалось проверить записанные параметры");
                    return;
                }

                // With fewer than three bytes the list keeps the user's own checks.
                if (response.Data == null || response.Data.Length < 3)
                {
                    AppendLog("⚠️ Недостаточно данных для проверки");
                    return;
                }

                // Unlike the read path, only the three mask bytes are logged here.
                string hex = BitConverter.ToString(response.Data.Take(3).ToArray()).Replace("-", " ");
                AppendLog($"Считанные данные (hex): {hex}");

                // Parsing replaces the user's checks with the device's values, so the list shows
                // what was actually stored; the handler is detached so this does not count as an
                // edit.
                byte[] lcdBytes = response.Data.Take(3).ToArray();

                if (_parametersListBox != null)
                    _parametersListBox.ItemCheck -= OnParameterItemCheck;

                ParseAndDisplayLcdParameters(lcdBytes);

                if (_parametersListBox != null)
                    _parametersListBox.ItemCheck += OnParameterItemCheck;

                // Success here means the read-back worked, not that it matched the bits that were
                // sent; no comparison is made.
                AppendLog($"✅ Проверка выполнена успешно");
                AppendLog($"📊 Активных параметров: {_parametersListBox?.CheckedIndices.Count ?? 0}");
                AppendLog("");
            }
            catch (Exception ex)
            {
                AppendLog($"⚠️ Ошибка при проверке: {ex.Message}");
            }
        }

        /// <summary>
        /// Раскладывает 24 бита маски по списку так же, как формирует запись в <see cref="CreateLcdParametersData"/>,
        /// чтобы чтение и запись оставались зеркальными. Сначала снимает все отметки, потому что устройство
        /// указывает только показываемое подмножество, а прежние отметки становятся лишними.
        /// </summary>
        private void ParseAndDisplayLcdParameters(byte[] lcdBytes)
        {
            // A null list or a short array returns without changing any checks.
            if (_parametersListBox == null || lcdBytes.Length < 3)
                return;

            // All boxes are cleared first because the mask only marks the parameters to show; any
            // earlier check not in it must go.
            for (int i = 0; i < _parametersListBox.Items.Count; i++)
                _parametersListBox.SetItemChecked(i, false);

            // The cap of 24 matches the bits in three bytes; with 14 parameters the loop stops at
            // 14.
            for (int i = 0; i < _availableParameters.Count && i < 24; i++)
            {
                int byteIndex, bitPosition;

                // List indices 0 to 7 map to byte 1, 8 to 15 to byte 0 and 16 to 23 to byte 2,
                // with the low index at the low bit; CreateLcdParametersData uses the same
                // mapping.
                if (i < 8)
                {
                    byteIndex = 1;
                    bitPosition = i;
                }
                else if (i < 16)
                {
                    byteIndex = 0;
                    bitPosition = i - 8;
                }
                else
                {
                    byteIndex = 2;
                    bitPosition = i - 16;
                }

                // For bytes 3F FF 00: byte 1 is FF, so indices 0 to 7 are checked; byte 0 is 3F,
                // bits 0 to 5, so indices 8 to 13 are checked, which gives all 14. For 02 01 00
                // only indices 0 and 9 are set.
                bool isChecked = (lcdBytes[byteIndex] & (1 << bitPosition)) != 0;

                // Protects SetItemChecked if the list ever holds fewer items than
                // _availableParameters.
                if (i < _parametersListBox.Items.Count)
                {
                    _parametersListBox.SetItemChecked(i, isChecked);

                    if (isChecked)
                    {
                        // The log numbers parameters from 1, so index 0 appears as parameter 1.
                        AppendLog($"  ✓ Параметр {i + 1}: {_availableParameters[i].Name}");
                    }
                }
            }
        }

        /// <summary>Собирает 3-байтовую битовую маску выбранных параметров для записи в 0x9B.</summary>
        private byte[] CreateLcdParametersData()
        {
            // The array starts at zero; with nothing checked, 00 00 00 is sent and the display is
            // told to show no parameters.
            byte[] data = new byte[3];

            // Without a list the all-zero mask is returned.
            if (_parametersListBox == null)
                return data;

            foreach (int index in _parametersListBox.CheckedIndices)
            {
                // Only the 24 bits of the three bytes can be set; any higher index would be
                // skipped.
                if (index < 24)
                {
                    int byteIndex, bitPosition;

                    if (index < 8)
                    {
                        byteIndex = 1;
                        bitPosition = index;
                    }
                    else if (index < 16)
                    {
                        byteIndex = 0;
                        bitPosition = index - 8;
                    }
                    else
                    {
                        byteIndex = 2;
                        bitPosition = index - 16;
                    }

                    // OR adds bits without clearing others; checking items 0 and 9 sets byte 1 to
                    // 01 and byte 0 to 02, giving 02 01 00, which parses back to the same two
                    // checks.
                    data[byteIndex] |= (byte)(1 << bitPosition);
                }
            }

            return data;
        }

        /// <summary>
        /// Включает перенос текста по границе родительской панели, отслеживая изменение
        /// её размера.
        /// </summary>
        private static void EnableWordWrap(Label label)
        {
            // Held outside the lambdas so the ??= below creates the resize delegate once and
            // reuses that one instance on later parent changes.
            EventHandler? resizeHandler = null;

            void AdjustWidth()
            {
                // Does nothing once the label is disposed or has no parent.
                if (label.IsDisposed || label.Parent is null) return;
                // A parent client width of 300 with 12 pixels of horizontal padding and a 6-pixel
                // horizontal margin leaves 282 for the text.
                int width = label.Parent.ClientSize.Width
                          - label.Parent.Padding.Horizontal
                          - label.Margin.Horizontal;
                // A height of 0 in MaximumSize means no height limit, so the auto-sized label
                // grows taller and wraps at this width; setting it only on change avoids extra
                // layout passes.
                if (width > 0 && label.MaximumSize.Width != width)
                    label.MaximumSize = new Size(width, 0);
            }

            // The label has no parent yet when this is called, so the resize hookup waits until it
            // is added to a container.
            label.ParentChanged += (_, _) =>
            {
                if (label.Parent is null) return;

                // Subscribes to the new parent's Resize so the wrap width follows the panel.
                label.Parent.Resize += resizeHandler ??= (_, _) => AdjustWidth();
                // Sizes the label right away for the parent's current width instead of waiting for
                // the first resize.
                AdjustWidth();
            };
        }
    }
}
