/*
 * Runs the main window's connection and shell plumbing: it sets up the role selector, shows a busy
 * overlay, drives the HART serial connect and disconnect, turns status bytes into text, writes the
 * log and exposes tab lookup to the device module. ButtonConnect_Click opens the port, finds the
 * device, checks its identity and only then calls _deviceModule.OnConnected, followed by several
 * optional reads. _hartDriver, _deviceAddress, _deviceModule, _currentRole and the device status
 * fields are shared with the other parts of the form. ShowBusy disables the main regions until
 * HideBusy restores them, so the two are meant to be called as a pair.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using HartLevelMonitor.Core;
using HartLevelMonitor.Core.Devices;
using HartLevelMonitor.Drivers;
using HartLevelMonitor.UI.Helpers;

namespace HartLevelMonitor
{
    public partial class MainForm : Form, UI.Shell.IShellHost
    {
        /// <summary>
        /// Does nothing until both icons are assigned, so it is safe to call before the icons are
        /// loaded.
        /// </summary>
        private void UpdatePasswordToggleButtonIcon()
        {
            if (_passwordToggleIconHiddenState == null || _passwordToggleIconVisibleState == null)
                return;

            // A PasswordChar of '\0' means characters are shown as typed, so any other value
            // counts as masked.
            var isHidden = textBoxPassword.PasswordChar != '\0';
            btnTogglePassword.Image = isHidden ? _passwordToggleIconHiddenState : _passwordToggleIconVisibleState;
        }

        /// <summary>
        /// Fills the combo, selects the entry for the current role and applies that role, so the
        /// combo and the module's access state agree from the start.
        /// </summary>
        private void InitializeRoleUi()
        {
            comboBoxUser.Items.Clear();
            comboBoxUser.Items.AddRange(LeftPanelRoleItems());
            comboBoxUser.SelectedIndex = RoleToComboIndex(_currentRole);
            ApplyRoleAccessControl(_currentRole);
        }

        /// <summary>
        /// For UltraBuoy devices the list has a middle "Калибровка" entry with no role behind it;
        /// for other devices only two entries exist.
        /// </summary>
        private object[] LeftPanelRoleItems()
        {
            if (_deviceModule.Kind != DeviceKind.UltraBuoy)
                return new object[] { "Пользователь", "Сервис" };

            return new object[] { "Пользователь", "Калибровка", "Сервис" };
        }

        private int RoleToComboIndex(UI.Shell.UserRole role)
        {
            // For non-UltraBuoy devices the role's numeric value is used directly as the combo
            // index.
            if (_deviceModule.Kind != DeviceKind.UltraBuoy)
                return (int)role;

            // The UltraBuoy list has the calibration entry at index 1, so Service moves to index 2
            // and every other role falls back to index 0.
            return role switch
            {
                UI.Shell.UserRole.Service => 2,
                _ => 0
            };
        }

        /// <summary>
        /// Does the reverse of RoleToComboIndex, returning null for any index that has no role,
        /// such as UltraBuoy index 1 or -1 when nothing is selected; ApplySelectedRole treats null
        /// as the unavailable calibration mode.
        /// </summary>
        private UI.Shell.UserRole? ComboIndexToRole(int index)
        {
            if (_deviceModule.Kind != DeviceKind.UltraBuoy)
            {
                return index switch
                {
                    0 => UI.Shell.UserRole.User,
                    1 => UI.Shell.UserRole.Service,
                    _ => null
                };
            }

            return index switch
            {
                0 => UI.Shell.UserRole.User,
                2 => UI.Shell.UserRole.Service,
                _ => null
            };
        }

        /// <summary>
        /// Hides the graph info box and moves the user and date boxes up under the configuration
        /// box, keeping the gap that separated the graph box from the user box; a negative gap
        /// becomes 6 pixels.
        /// </summary>
        private void ApplyUltraBuoyLeftPanelVisual()
        {
            groupBoxGraphInfo.Visible = false;
            groupBoxConfigParams.Text = "Параметры конфигурации";
            groupBoxUser.Text = "Пользователь";
            // The gap is measured before groupBoxUser is moved, because the move on the next lines
            // changes its Top and would spoil the difference.
            var spacing = groupBoxUser.Top - groupBoxGraphInfo.Bottom;
            if (spacing < 0)
                spacing = 6;

            groupBoxUser.Top = groupBoxConfigParams.Bottom + spacing;
            groupBoxDate.Top = groupBoxUser.Bottom + spacing;
            groupBoxDate.Text = "Текущая дата";
            tableLayoutPanelDate.Visible = false;
            // The date table is hidden and the placeholder view is added alongside it, so both
            // stay in the group box.
            groupBoxDate.Controls.Add(CreateUltraBuoyDateView());
        }

        /// <summary>
        /// Two equal 50% rows hold the date and time placeholder labels, and the layout fills the
        /// date group box.
        /// </summary>
        private static Control CreateUltraBuoyDateView()
        {
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = Color.Transparent
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));

            layout.Controls.Add(CreateDatePlaceholder("XX.XX.XXXX"), 0, 0);
            layout.Controls.Add(CreateDatePlaceholder("XX:XX:XX"), 0, 1);
            return layout;
        }

        private static Label CreateDatePlaceholder(string text)
        {
            return new Label
            {
                Text = text,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.White,
                Font = AppTheme.DisplayPlaceholder
            };
        }

        /// <summary>
        /// The stored path is used only if it is non-blank and still exists; otherwise
        /// _lastConfigDirectory keeps its current value, and the directory is then created if
        /// missing.
        /// </summary>
        private void LoadLastConfigDirectory()
        {
            try
            {
                var storagePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LastConfigPathFile);
                if (File.Exists(storagePath))
                {
                    var storedPath = File.ReadAllText(storagePath).Trim();
                    if (!string.IsNullOrWhiteSpace(storedPath) && Directory.Exists(storedPath))
                        _lastConfigDirectory = storedPath;
                }

                // This also runs when nothing was stored, so the default directory gets created on
                // first start.
                if (!Directory.Exists(_lastConfigDirectory))
                    Directory.CreateDirectory(_lastConfigDirectory);
            }
            catch
            {
                // On any exception the path falls back to the Config folder beside the executable,
                // and this fallback is not created here.
                _lastConfigDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config");
            }
        }

        /// <summary>
        /// Blank input is ignored. The field is updated before the file is written, so the session
        /// uses the new directory even if persisting it fails.
        /// </summary>
        private void SaveLastConfigDirectory(string directory)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(directory))
                    return;

                if (!Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

                _lastConfigDirectory = directory;
                var storagePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LastConfigPathFile);
                // Creates the storage file's parent folder in case LastConfigPathFile includes a
                // subfolder.
                Directory.CreateDirectory(Path.GetDirectoryName(storagePath)!);
                File.WriteAllText(storagePath, directory);
            }
            catch
            {
                // Не блокируем работу программы, если не удалось сохранить путь.
            }
        }

        /// <summary>
        /// Builds the overlay only once, and later calls return at the first check. It is a black
        /// panel with alpha 140 covering the form, with a centered box that holds a title, a
        /// progress bar and a sub-label, all sized through Dpi.
        /// </summary>
        private void EnsureBusyOverlay()
        {
            if (_busyOverlay != null)
                return;

            _busyOverlay = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(140, 0, 0, 0),
                Visible = false
            };

            var container = new Panel
            {
                BackColor = SidePanelColor,
                Size = new Size(Dpi(380), Dpi(96)),
                Anchor = AnchorStyles.None,
                Padding = new Padding(Dpi(WorkAreaHeightMargin), Dpi(8), Dpi(WorkAreaHeightMargin), Dpi(8))
            };

            _busyLabel = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Top,
                Height = Dpi(32),
                ForeColor = Color.White,
                Font = AppTheme.HeaderMedium,
                TextAlign = ContentAlignment.MiddleCenter,
                Padding = new Padding(0, Dpi(6), 0, 0)
            };

            _busyProgressBar = new ProgressBar
            {
                Dock = DockStyle.Top,
                Height = Dpi(22),
                Minimum = 0,
                Maximum = 100,
                Value = 0
            };

            _busySubLabel = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Top,
                Height = Dpi(22),
                ForeColor = Color.LightGray,
                Font = AppTheme.Button,
                TextAlign = ContentAlignment.MiddleCenter
            };

            // Top-docked controls are laid out in reverse order of adding, so adding the sub-label
            // first puts it lowest: the title is on top, the bar in the middle and the sub-label
            // at the bottom.
            container.Controls.Add(_busySubLabel);
            container.Controls.Add(_busyProgressBar);
            container.Controls.Add(_busyLabel);
            // Keeps the box centered on every resize; the overlay only gets its real size once it
            // is docked into the form, so the first centering below may give a provisional
            // position.
            _busyOverlay.Resize += (_, _) =>
            {
                container.Left = (_busyOverlay.Width - container.Width) / 2;
                container.Top = (_busyOverlay.Height - container.Height) / 2;
            };
            container.Left = (_busyOverlay.Width - container.Width) / 2;
            container.Top = (_busyOverlay.Height - container.Height) / 2;
            _busyOverlay.Controls.Add(container);
            Controls.Add(_busyOverlay);
            // Puts the overlay above every other form control so it covers the whole window.
            _busyOverlay.BringToFront();
        }

        /// <summary>
        /// A totalParams above zero switches to a stepped bar, for example 40 gives Maximum 40 and
        /// "0 из 40 параметров"; zero or less shows a marquee with an empty sub-label. The tab
        /// control and both side panels stay disabled until HideBusy.
        /// </summary>
        private void ShowBusy(string message, int totalParams = 0)
        {
            EnsureBusyOverlay();
            if (_busyOverlay == null || _busyLabel == null || _busyProgressBar == null)
                return;

            _busyLabel.Text = message;

            if (totalParams > 0)
            {
                _busyProgressBar.Style = ProgressBarStyle.Blocks;
                _busyProgressBar.Maximum = totalParams;
                _busyProgressBar.Value = 0;
                if (_busySubLabel != null)
                    _busySubLabel.Text = $"0 из {totalParams} параметров";
            }
            else
            {
                _busyProgressBar.Style = ProgressBarStyle.Marquee;
                _busyProgressBar.MarqueeAnimationSpeed = 30;
                if (_busySubLabel != null)
                    _busySubLabel.Text = "";
            }

            _busyOverlay.Visible = true;
            _busyOverlay.BringToFront();
            tabControlMain.Enabled = false;
            panelLeft.Enabled = false;
            panelRight.Enabled = false;
        }

        /// <summary>
        /// The value is capped at total so a count above the Maximum set by ShowBusy is not passed
        /// to ProgressBar.Value; for example current 42 with total 40 sets 40 while the text still
        /// reads "42 из 40 параметров".
        /// </summary>
        private void UpdateBusyProgress(int current, int total, string tabName)
        {
            if (_busyProgressBar != null)
                _busyProgressBar.Value = Math.Min(current, total);
            if (_busyLabel != null)
                _busyLabel.Text = "Чтение: " + tabName;
            if (_busySubLabel != null)
                _busySubLabel.Text = $"{current} из {total} параметров";
        }

        /// <summary>
        /// Re-enables the three regions that ShowBusy disabled; the overlay is hidden but kept for
        /// reuse.
        /// </summary>
        private void HideBusy()
        {
            if (_busyOverlay == null)
                return;

            _busyOverlay.Visible = false;
            tabControlMain.Enabled = true;
            panelLeft.Enabled = true;
            panelRight.Enabled = true;
        }

        /// <summary>
        /// Ignores null and pages that are not currently in the top-level tab control; a disabled
        /// page, as left by role access, gets an information box instead of being selected.
        /// </summary>
        private void NavigateToTab(TabPage? tabPage)
        {
            if (tabPage == null || !tabControlMain.TabPages.Contains(tabPage))
                return;

            if (!tabPage.Enabled)
            {
                MessageBox.Show(
                    "Нет доступа к выбранной вкладке для текущей роли.",
                    "Ограничение доступа",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            tabControlMain.SelectedTab = tabPage;
        }

        /// <summary>
        /// The echogram lives either on a module tab or on the diagnostics echo subtab, depending
        /// on whether the module provides a tab name.
        /// </summary>
        private void NavigateToEchogram()
        {
            NavigateToModuleOrDiagnostics(_deviceModule.LeftPanelEchogramTabName, tabPageDiagnosticsEcho);
        }

        /// <summary>
        /// Same routing as the echogram, with the trend subtab as the diagnostics fallback.
        /// </summary>
        private void NavigateToTrend()
        {
            NavigateToModuleOrDiagnostics(_deviceModule.LeftPanelTrendTabName, tabPageTrend);
        }

        /// <summary>
        /// An empty module tab name means the view lives under the diagnostics graph tab, which is
        /// used only if that tab is present. Otherwise the page is found by Name across nested tabs
        /// but is opened only if it sits at the top level.
        /// </summary>
        private void NavigateToModuleOrDiagnostics(string? tabName, TabPage? diagnosticsSubTab)
        {
            if (string.IsNullOrEmpty(tabName))
            {
                if (tabControlMain.TabPages.Contains(tabPageGraph))
                    NavigateToDiagnosticsSubTab(diagnosticsSubTab);
                return;
            }

            var target = ((UI.Shell.IShellHost)this).FindTabPage(tabName);
            if (target != null && tabControlMain.TabPages.Contains(target))
                NavigateToTab(target);
        }

        /// <summary>
        /// The graph tab is selected first, and the subtab is chosen only if it is enabled.
        /// </summary>
        private void NavigateToDiagnosticsSubTab(TabPage? diagnosticsSubTab)
        {
            NavigateToTab(tabPageGraph);
            if (diagnosticsSubTab != null && diagnosticsSubTab.Enabled)
                tabControlDiagnostics.SelectedTab = diagnosticsSubTab;
        }

        /// <summary>
        /// When connected, the driver's own port wins, with "-" if it is null; otherwise the combo
        /// selection is used, and a blank entry or the "Нет портов" placeholder shows "-".
        /// </summary>
        private string GetDisplayedPort()
        {
            if (_hartDriver?.IsConnected == true)
                return _hartDriver.CurrentPort ?? "-";

            var selectedPort = comboBoxComPorts.SelectedItem?.ToString();
            if (string.IsNullOrWhiteSpace(selectedPort) || selectedPort.Equals("Нет портов", StringComparison.OrdinalIgnoreCase))
                return "-";

            return selectedPort;
        }

        /// <summary>
        /// Only stores the state; the status bar is not refreshed here, and SetDeviceStatusMessage
        /// does both.
        /// </summary>
        private void ResetDeviceStatus(string message = "Нет данных")
        {
            _lastDeviceStatusCode = null;
            _deviceStatusDescription = message;
        }

        private void SetDeviceStatusMessage(string message)
        {
            ResetDeviceStatus(message);
            UpdateStatusBar();
        }

        /// <summary>
        /// A null status, from a response without a status byte, leaves the previous status on
        /// screen.
        /// </summary>
        private void UpdateDeviceStatus(byte? statusCode)
        {
            if (statusCode == null)
                return;

            _lastDeviceStatusCode = statusCode;
            _deviceStatusDescription = FormatDeviceStatus(statusCode.Value);
            UpdateStatusBar();
        }

        /// <summary>
        /// Checks the four lowest bits and joins the matching labels with the hex code; for example
        /// 0x0A sets bits 0x02 and 0x08 and gives "Конфигурация изменена, Ток насыщен (0x0A)". A
        /// code with only higher bits set, such as 0x40, gives just "0x40".
        /// </summary>
        private static string FormatDeviceStatus(byte statusCode)
        {
            if (statusCode == 0x00)
                return "Ok";

            var notes = new System.Collections.Generic.List<string>();
            if ((statusCode & 0x01) != 0)
                notes.Add("Неисправность");
            if ((statusCode & 0x02) != 0)
                notes.Add("Конфигурация изменена");
            if ((statusCode & 0x04) != 0)
                notes.Add("Ток фиксирован");
            if ((statusCode & 0x08) != 0)
                notes.Add("Ток насыщен");

            if (notes.Count == 0)
                return $"0x{statusCode:X2}";

            return $"{string.Join(", ", notes)} (0x{statusCode:X2})";
        }

        /// <summary>
        /// A null role restores the combo to the current role and clears the password. Choosing
        /// Service needs the password checked by _authService; a wrong password clears the box but
        /// leaves the combo on Service without changing the role. User needs no password.
        /// </summary>
        private void ApplySelectedRole()
        {
            var desiredRole = ComboIndexToRole(comboBoxUser.SelectedIndex);

            if (desiredRole == null)
            {
                MessageBox.Show(
                    "Режим «Калибровка» ещё не задан.",
                    "Недоступно",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                comboBoxUser.SelectedIndex = RoleToComboIndex(_currentRole);
                textBoxPassword.Text = string.Empty;
                return;
            }

            if (desiredRole == UI.Shell.UserRole.Service && !_authService.VerifyPasswordForRole(
                    UI.Shell.UserRole.Service, textBoxPassword.Text))
            {
                MessageBox.Show("Неверный пароль", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                textBoxPassword.Text = string.Empty;
                return;
            }

            textBoxPassword.Text = string.Empty;
            ApplyRoleAccessControl(desiredRole.Value);
        }

        /// <summary>
        /// Restores the combo to the active role and clears the password without changing the role.
        /// </summary>
        private void ResetRoleSelection()
        {
            comboBoxUser.SelectedIndex = RoleToComboIndex(_currentRole);
            textBoxPassword.Text = string.Empty;
        }

        /// <summary>
        /// The role is stored before the module applies it, so _currentRole already holds the new
        /// value while the module updates access.
        /// </summary>
        private void ApplyRoleAccessControl(UI.Shell.UserRole role)
        {
            _currentRole = role;
            _deviceModule.ApplyRole(role);
        }

        /// <summary>
        /// Returns null when there is no driver. Every non-null response updates the device status
        /// from its status byte, so the status bar follows the last command sent through here. The
        /// default timeout is 3000 ms.
        /// </summary>
        private async Task<HartResponse?> SendHartCommandAsync(HartCommand command, byte[]? deviceAddress, byte[]? commandData = null, int timeoutMs = 3000)
        {
            if (_hartDriver == null)
                return null;

            var response = await _hartDriver.SendCommandAsync(command, deviceAddress, commandData, timeoutMs);
            if (response != null)
                UpdateDeviceStatus(response.DeviceStatus);
            return response;
        }

        private void LoadAndDisplayVersion()
        {
            // Добавляем префикс "v", так как метод GetVersion его не возвращает
            toolStripStatusLabelVersion.Text = "v" + AppInfo.GetVersion();
        }

        /// <summary>
        /// Loads the default DCF configuration and checks that it is loaded, then logs its path and
        /// the counts of memory parameters, command names and PV units. Any exception, including
        /// the one thrown when the load flag is false, shows an error box, logs it and calls
        /// Application.Exit.
        /// </summary>
        private void InitializeConfiguration()
        {
            try
            {
                // Принудительно устанавливаем базовый каталог
                ConfigurationManager.EnsureConfigDirectoryExists();

                // DCF обязателен - без него нельзя определить параметры памяти
                ConfigurationManager.LoadDefaultConfiguration();

                if (!ConfigurationManager.IsConfigurationLoaded)
                {
                    throw new InvalidOperationException(
                        "Ошибка загрузки конфигурации: DCF файл не был корректно загружен.\n\n" +
                        "Возможные причины:\n" +
                        "• DCF файл поврежден\n" +
                        "• Неверный формат DCF файла\n" +
                        "• Отсутствуют необходимые секции в DCF файле\n\n" +
                        "Проверьте содержимое DCF файла и убедитесь, что он соответствует стандарту.");
                }

                // "неизвестно" is logged when the manager reports no file path.
                var loadedFromPath = ConfigurationManager.CurrentConfigFilePath ?? "неизвестно";
                AppendLog("✅ Конфигурация устройства загружена успешно");
                AppendLog("📁 DCF файл: " + loadedFromPath);
                AppendLog($"📊 Параметров памяти: {ConfigurationManager.CurrentConfiguration.GetAllMemoryParameters().Count}");
                AppendLog($"🔧 Команд HART: {ConfigurationManager.CurrentConfiguration.GetSection("CommandNames").Count}");
                AppendLog($"📏 Единиц измерения: {ConfigurationManager.CurrentConfiguration.GetSection("AllPVUnits").Count}");
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.Message,
                    "Критическая ошибка конфигурации",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                AppendLog("❌ КРИТИЧЕСКАЯ ОШИБКА: " + ex.Message);
                AppendLog("🛑 Программа будет закрыта из-за отсутствия конфигурации");
                Application.Exit();
            }
        }

        /// <summary>
        /// Blocks the UI thread until the module's disconnect preparation finishes, so it completes
        /// before the form closes; its errors are swallowed so they cannot stop the close.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            try
            {
                _deviceModule.PrepareForDisconnectAsync().GetAwaiter().GetResult();
            }
            catch
            {
                // Игнорируем ошибки выключения порога.
            }

            base.OnFormClosing(e);
        }

        /// <summary>
        /// The image is taken off the button before the two icons are disposed, so the button no
        /// longer refers to a disposed bitmap.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _hartDriver?.Dispose();
            _deviceModule.Dispose();
            btnTogglePassword.Image = null;
            _passwordToggleIconHiddenState?.Dispose();
            _passwordToggleIconVisibleState?.Dispose();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Selects the first port found and keeps the combo disabled while connected. With no ports
        /// a placeholder item is selected and both the combo and the connect button are disabled.
        /// </summary>
        private void LoadAvailableComPorts()
        {
            comboBoxComPorts.Items.Clear();
            var ports = System.IO.Ports.SerialPort.GetPortNames();

            if (ports.Length > 0)
            {
                comboBoxComPorts.Items.AddRange(ports);
                comboBoxComPorts.SelectedIndex = 0;
                comboBoxComPorts.Enabled = _hartDriver?.IsConnected != true;
                buttonConnect.Enabled = true;
            }
            else
            {
                comboBoxComPorts.Items.Add("Нет портов");
                comboBoxComPorts.SelectedIndex = 0;
                comboBoxComPorts.Enabled = false;
                buttonConnect.Enabled = false;
            }

            AppendLog("Список COM-портов обновлен.");
            UpdateStatusBar();
        }

        private void ButtonRefreshPorts_Click(object? sender, EventArgs e)
        {
            LoadAvailableComPorts();
        }

        /// <summary>
        /// Connects when the driver is closed and disconnects when it is open. Connecting opens the
        /// port at DefaultHartBaudRate with odd parity, finds the device, checks identity, notifies
        /// the module, then reads the status log, the polling address and the primary variable.
        /// Each optional read has its own try, so a failure is logged without dropping the link,
        /// and finally always re-enables the button.
        /// </summary>
        private async void ButtonConnect_Click(object? sender, EventArgs e)
        {
            if (_hartDriver == null)
                return;

            if (!_hartDriver.IsConnected)
            {
                if (comboBoxComPorts.SelectedItem != null && comboBoxComPorts.SelectedItem.ToString() != "Нет портов")
                {
                    var selectedPort = comboBoxComPorts.SelectedItem.ToString() ?? "N/A";
                    buttonConnect.Enabled = false;
                    buttonConnect.Text = "Подключение...";
                    // Resets the baud rate to the default before each new connection.
                    _currentBaudRate = DefaultHartBaudRate;
                    SetDeviceStatusMessage("Подключение...");

                    try
                    {
                        // When ConnectAsync returns false none of the steps below run, and only
                        // the finally block updates the controls.
                        if (await _hartDriver.ConnectAsync(selectedPort, DefaultHartBaudRate, System.IO.Ports.Parity.Odd))
                        {
                            SetDeviceStatusMessage("Поиск устройства...");
                            AppendLog("Выполнение полной последовательности подключения HART...");

                            // The selected address is the starting point, and the scan flag
                            // chooses between polling that address only or trying addresses 0 to
                            // 15; the driver performs the scan itself.
                            var pollAddr = GetSelectedPollingAddress();
                            var scanAddresses = IsScanHartAddressesEnabled();
                            if (scanAddresses)
                            {
                                AppendLog(
                                    $"Опрос HART cmd 0 с перебором адресов 0-15 (старт с {pollAddr}, COM {selectedPort}, 1200 8O1)...");
                            }
                            else
                            {
                                AppendLog(
                                    $"Опрос HART cmd 0 на адресе {pollAddr} (COM {selectedPort}, 1200 8O1)...");
                            }

                            // Выполняем полную последовательность подключения (включая wake-up)
                            _deviceAddress =
                                await _hartDriver.PerformFullConnectionSequenceAsync(pollAddr, scanAddresses);

                            UpdateStatusBar();

                            // Проверяем результат подключения
                            if (_deviceAddress == null)
                            {
                                // No address means no device answered, so the port is closed and
                                // the handler returns; the finally block still runs.
                                AppendLog("❌ Устройство на линии не найдено (тишина или неразобранный ответ).");
                                ShowHartConnectionFailedHelp(selectedPort, pollAddr);
                                _hartDriver.Disconnect();
                                _deviceAddress = null;
                                SetDeviceStatusMessage("Нет связи с прибором");
                                UpdateInteractionButtonsState();
                                UpdateStatusBar();
                                return;
                            }

                            // Identity is validated before the module is told it is connected; if
                            // it throws, the port is closed, the outer catch reports a connection
                            // error and the later steps are skipped.
                            try
                            {
                                _deviceModule.ValidateDeviceIdentity(_deviceAddress);
                            }
                            catch
                            {
                                _hartDriver.Disconnect();
                                _deviceAddress = null;
                                throw;
                            }
                            // The module is notified only after ValidateDeviceIdentity succeeds,
                            // so it never works with a device that failed the check.
                            _deviceModule.OnConnected(_hartDriver, _deviceAddress);

                            // Успешное подключение
                            AppendLog("✅ HART подключение установлено успешно!");
                            AppendLog("📍 Адрес устройства: " + BitConverter.ToString(_deviceAddress).Replace("-", " "));

                            // Автоматически обновляем журнал статуса при подключении, чтобы чекбокс сразу отображил актуальный статус
                            AppendLog("Автоматическое чтение журнала статуса...");
                            try
                            {
                                await OnReadStatusLogClickAsync();
                                AppendLog("✅ Журнал статуса прочитан");
                            }
                            catch (Exception ex)
                            {
                                AppendLog("⚠️ Не удалось автоматически прочитать журнал статуса: " + ex.Message);
                            }

                            // Автоматически читаем адрес устройства для заполнения комбо-бокса
                            try
                            {
                                // The value is applied only when it is 0 to 15, since the combo
                                // index is the address itself; other values are ignored.
                                var deviceAddr = await ReadHartPollingAddressAsync();
                                if (deviceAddr.HasValue && _comboBoxHartAddress != null && deviceAddr.Value <= 15)
                                {
                                    _comboBoxHartAddress.SelectedIndex = deviceAddr.Value;
                                    AppendLog($"✅ Адрес HART прочитан: {deviceAddr.Value}");
                                }
                            }
                            catch (Exception ex)
                            {
                                AppendLog("⚠️ Не удалось прочитать адрес HART: " + ex.Message);
                            }

                            // Unlike the reads around it, this call has no inner try, so its
                            // exceptions reach the outer catch and are reported as a connection
                            // error.
                            await _deviceModule.OnAfterConnectedAsync();

                            AppendLog("🔧 Можно отправлять команды с расширенным адресом.");

                            UpdateInteractionButtonsState();

                            // Считываем первичную переменную (PV) после подключения
                            AppendLog("Считывание первичной переменной...");
                            try
                            {
                                var pvResponse = await this.SendHartCommandAsync(HartCommand.ReadPrimaryVariable,
                                    _deviceAddress, null);
                                // Requires a status byte plus four float bytes; for example data
                                // 00 42 C8 00 00 takes 42 C8 00 00, which read big-endian is
                                // 100.000.
                                if (pvResponse is { IsSuccess: true, Data.Length: >= 5 })
                                {
                                    AppendLog("Data: " + BitConverter.ToString(pvResponse.Data));
                                    // Формат ответа: [status][float32 big-endian]
                                    var floatBytes = new byte[4];
                                    Array.Copy(pvResponse.Data, 1, floatBytes, 0, 4);
                                    // The float arrives big-endian, so on little-endian machines
                                    // the bytes are reversed before BitConverter reads them.
                                    if (BitConverter.IsLittleEndian)
                                        Array.Reverse(floatBytes);

                                    var pv = BitConverter.ToSingle(floatBytes, 0);
                                    AppendLog($"Первичная переменная (PV) = {pv:F3}");
                                }
                                else
                                    AppendLog("Ответ слишком короткий для извлечения значения переменной");
                            }
                            catch (Exception ex)
                            {
                                AppendLog("Ошибка при чтении первичной переменной: " + ex.Message);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        SetDeviceStatusMessage("Ошибка подключения");
                        AppendLog("Ошибка подключения: " + ex.Message);
                    }
                    finally
                    {
                        // The command box and the port controls follow the new connection state.
                        UpdateUIState();
                        buttonConnect.Enabled = true;
                    }
                }
                else
                {
                    MessageBox.Show("Выберите COM-порт для подключения.", "Ошибка", MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }
            else
            {
                // The module prepares while the port is still open, so it can still send commands;
                // after that the address is cleared, the module is told, and the fields and status
                // are reset.
                await _deviceModule.PrepareForDisconnectAsync();
                _hartDriver.Disconnect();
                _deviceAddress = null;
                _deviceModule.OnDisconnected();
                ResetDeviceInfoFields();
                SetDeviceStatusMessage("Нет данных");
                UpdateInteractionButtonsState();
                UpdateStatusBar();
            }
        }

        /// <summary>
        /// Every connection-dependent control is derived from driver state; the command box and
        /// send button need both an open port and a known device address.
        /// </summary>
        private void UpdateUIState()
        {
            bool connected = _hartDriver?.IsConnected ?? false;
            buttonConnect.Text = connected ? "Отключить" : "Подключить";
            comboBoxComPorts.Enabled = !connected;
            buttonRefreshPorts.Enabled = !connected;
            textBoxCommand.Enabled = connected && _deviceAddress != null;
            buttonSendCommand.Enabled = connected && _deviceAddress != null;
            UpdateInteractionButtonsState();
            UpdateStatusBar();
        }

        /// <summary>
        /// Driver events may come from a worker thread, so the log write is marshalled to the UI
        /// thread.
        /// </summary>
        private void OnHartDataReceived(object? sender, string message)
        {
            if (InvokeRequired) Invoke(new Action(() => { AppendLog(message); }));
            else AppendLog(message);
        }

        /// <summary>
        /// Re-enters itself on the UI thread. A lost link clears the address and status and tells
        /// the module; a restored link notifies the module again only if a device address is still
        /// known.
        /// </summary>
        private void OnConnectionStatusChanged(object? sender, bool isConnected)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => OnConnectionStatusChanged(sender, isConnected)));
                return;
            }

            if (!isConnected)
            {
                _deviceAddress = null;
                ResetDeviceStatus("Нет данных");
                _deviceModule.OnDisconnected();
            }
            else if (_hartDriver != null && _deviceAddress != null)
            {
                _deviceModule.OnConnected(_hartDriver, _deviceAddress);
            }

            UpdateUIState();
            buttonConnect.Text = isConnected ? "Отключить" : "Подключить";

            if (!isConnected)
                AppendLog("⚠️ Соединение потеряно. Для повторного подключения нажмите «Подключить».");

            // The wizard button is updated only while it exists and is not disposed, and it is
            // only force-enabled on disconnect.
            if (_wizardConnectButton != null && !_wizardConnectButton.IsDisposed)
            {
                _wizardConnectButton.Text = isConnected ? "Отключить" : "Подключить";
                if (!isConnected)
                    _wizardConnectButton.Enabled = true;
            }
        }

        /// <summary>
        /// Marshals to the text box's thread; each line is stamped with local time as HH:mm:ss, and
        /// scrolling to the caret keeps the newest line visible.
        /// </summary>
        public void AppendLog(string message)
        {
            if (textBoxLog.InvokeRequired)
            {
                textBoxLog.Invoke(new Action<string>(AppendLog), message);
                return;
            }

            textBoxLog.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}");
            textBoxLog.ScrollToCaret();
        }

        /// <summary>
        /// Null or empty text hides the test label; any other text shows it as "Тест: " followed by
        /// the title.
        /// </summary>
        public void SetRunningTest(string? title)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => SetRunningTest(title)));
                return;
            }

            var any = !string.IsNullOrEmpty(title);
            toolStripStatusLabelTest.Text = any ? $"Тест: {title}" : "";
            toolStripStatusLabelTest.Visible = any;
        }

        // === IShellHost ===

        TabControl UI.Shell.IShellHost.MainTabControl => tabControlMain;

        Control UI.Shell.IShellHost.MeasuredValuesHost => groupBoxMeasurements;

        void UI.Shell.IShellHost.RequestUIUpdate() => UpdateInteractionButtonsState();

        /// <summary>
        /// Searches every nested page via EnumerateAllTabPages and returns the first exact,
        /// case-sensitive Name match, or null.
        /// </summary>
        TabPage? UI.Shell.IShellHost.FindTabPage(string name)
        {
            foreach (TabPage tabPage in EnumerateAllTabPages(tabControlMain))
            {
                if (tabPage.Name == name)
                    return tabPage;
            }

            return null;
        }

        /// <summary>
        /// SetLeftPanelButtonsEnabled is only called with true; when either check fails the buttons
        /// keep their current state.
        /// </summary>
        private void UpdateInteractionButtonsState()
        {
            // Ultra read buttons active only when connected and HART interaction available
            if (IsHartPassport() && IsInteractionAvailable())
                SetLeftPanelButtonsEnabled(true);
        }

        /// <summary>
        /// Returns the innermost selected page under the selected top tab, or null when no top tab
        /// is selected.
        /// </summary>
        private TabPage? GetActiveTabForBulkRead()
        {
            var topTab = tabControlMain.SelectedTab;
            if (topTab == null)
                return null;

            return GetDeepestSelectedTab(topTab);
        }

    }
}
