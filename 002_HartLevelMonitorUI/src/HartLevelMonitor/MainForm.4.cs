using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Ports;
using System.Threading.Tasks;
using System.Windows.Forms;
using HartLevelMonitor.UI.Services;
using HartLevelMonitor.UI.Shell;

namespace HartLevelMonitor
{
    public partial class MainForm : Form, IShellHost
    {
        private static readonly Color SidePanelColor = HartLevelMonitor.UI.Helpers.AppTheme.BrandPrimary;
        private static readonly Color MainPanelButtonColor = SystemColors.Control;

        /// <summary>
        /// Local time in 24-hour form with seconds, for example "[14:05:09]"; every connection log
        /// line starts with it.
        /// </summary>
        internal static string TimeStamp() => $"[{DateTime.Now:HH:mm:ss}]";

        /// <summary>
        /// Matching ignores case, so names that differ only in letter case hit the same entry.
        /// </summary>
        private static readonly HashSet<string> ReadOnlyParameters = new(StringComparer.OrdinalIgnoreCase)
        {
            "Контрольная сумма - Специальное значение",
            "Контрольная сумма - Пользов. значение",
            "Контрольная сумма - Заводское значение",
            "CheckSum", "Checksum",
            "T1 - Порог ОИ", "T2 - Порог ПС", "T3 - Порог ПРФ", "T4 - Порог ОВ"
        };

        /// <summary>
        /// This is an async void event handler, so every exception has to be caught here. The
        /// button stays disabled while the read runs so it cannot start twice.
        /// </summary>
        private async void OnReadHartAddressClick(object? sender, EventArgs e)
        {
            if (IsPlaceholderModule())
            {
                ShowParameterMapNotReady();
                return;
            }

            buttonReadHartAddress.Enabled = false;
            try
            {
                byte? addr = await ReadHartPollingAddressAsync().ConfigureAwait(true);
                // A null result fails this pattern. Only addresses 0 to 15 reach the combo box,
                // whose index is the address itself.
                if (addr is < 0x10)
                {
                    comboBoxHartAddress.SelectedIndex = addr.Value;
                    AppendLog($"✅ Адрес HART прочитан: {addr.Value}");
                }
            }
            catch (Exception ex)
            {
                AppendLog($"❌ Ошибка чтения адреса HART: {ex.Message}");
            }
            finally { buttonReadHartAddress.Enabled = IsInteractionAvailable(); }
        }

        private async void OnWriteHartAddressClick(object? sender, EventArgs e)
        {
            if (IsPlaceholderModule())
            {
                ShowParameterMapNotReady();
                return;
            }

            if (comboBoxHartAddress.SelectedIndex < 0)
            {
                MessageBox.Show("Выберите адрес HART", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The combo box index is the polling address, for example index 5 writes address 5.
            byte addr = (byte)comboBoxHartAddress.SelectedIndex;
            buttonWriteHartAddress.Enabled = false;
            try
            {
                // A false result logs nothing here.
                if (await WriteHartPollingAddressAsync(addr).ConfigureAwait(true))
                {
                    AppendLog($"✅ Адрес HART записан: {addr}");
                    MessageBox.Show($"Адрес HART успешно записан: {addr}", "Успешно",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                AppendLog($"❌ Ошибка записи адреса HART: {ex.Message}");
            }
            finally { buttonWriteHartAddress.Enabled = IsInteractionAvailable(); }
        }

        /// <summary>
        /// The same button connects or disconnects depending on the driver state. It stays disabled
        /// until the finally block so clicks cannot overlap.
        /// </summary>
        private async void OnConnectClick(object? sender, EventArgs e)
        {
            buttonConnect.Enabled = false;

            try
            {
                // Отключение от устройства
                if (_hartDriver?.IsConnected == true)
                {
                    // The module gets its chance to finish device traffic before the port closes,
                    // so this must run before Disconnect.
                    await _deviceModule.PrepareForDisconnectAsync().ConfigureAwait(true);
                    _hartDriver.Disconnect();
                    _deviceAddress = null;
                    _deviceModule.OnDisconnected();
                    AppendLog("🔌 Отключено");
                    buttonConnect.Text = "Подключить";
                    UpdateInteractionButtonsState();
                    // The finally block still runs after this return and re-enables the button.
                    return;
                }

                // Подключение к устройству
                if (comboBoxComPorts.SelectedItem == null)
                {
                    AppendLog("❌ Выберите COM порт");
                    return;
                }

                string portName = comboBoxComPorts.SelectedItem.ToString() ?? "N/A";
                AppendLog($"🔌 Попытка подключения к {portName}...");

                if (_hartDriver == null)
                {
                    AppendLog("❌ Драйвер не инициализирован");
                    return;
                }

                // HART framing uses odd parity. Whether the link is up is judged by IsConnected
                // just below.
                bool success = await _hartDriver.ConnectAsync(portName, baudRate: DefaultHartBaudRate, parity: Parity.Odd);

                if (!_hartDriver.IsConnected)
                {
                    return;
                }

                AppendLog("✅ Подключение установлено");
                AppendLog("🔍 Поиск HART устройства...");

                // DataReceived may be raised off the UI thread. AppendLog touches the text box, so
                // the call is marshalled, and Invoke blocks the sender until the line is appended.
                EventHandler<string> logHandler = (sender, message) =>
                {
                    if (textBoxConnectionLog.InvokeRequired)
                        textBoxConnectionLog.Invoke(new Action(() => AppendLog(message)));
                    else
                        AppendLog(message);
                };

                // The handler is attached only for the discovery sequence. The finally block
                // detaches it even on failure, so handlers do not pile up over repeated connects.
                _hartDriver.DataReceived += logHandler;
                try
                {
                    // With scanning enabled, other polling addresses are tried when the configured
                    // one does not answer.
                    _deviceAddress = await _hartDriver.PerformFullConnectionSequenceAsync(
                        GetSelectedPollingAddress(),
                        scanAllAddressesIfConfiguredMissing: IsScanHartAddressesEnabled()).ConfigureAwait(true);
                    if (_deviceAddress is not null)
                    {
                        // Identity is checked before the module is told about the connection. If
                        // the check throws, the outer catch closes the port.
                        _deviceModule.ValidateDeviceIdentity(_deviceAddress);
                        _deviceModule.OnConnected(_hartDriver, _deviceAddress);
                    }
                }
                finally
                {
                    _hartDriver.DataReceived -= logHandler;
                }

                if (_deviceAddress != null)
                {
                    AppendLog($"🎉 HART устройство найдено!");
                    // The address bytes are shown as spaced hex, for example 1A 2B 3C.
                    AppendLog($"📍 Адрес: {BitConverter.ToString(_deviceAddress).Replace("-", " ")}");

                    buttonConnect.Text = "Отключить";

                    // A failed polling-address read is only a warning; the connection stays up.
                    try
                    {
                        byte? addr = await ReadHartPollingAddressAsync().ConfigureAwait(true);
                        if (addr is not null && _comboBoxHartAddress is not null && addr.Value <= 15)
                        {
                            _comboBoxHartAddress.SelectedIndex = addr.Value;
                            AppendLog($"✅ Адрес HART прочитан: {addr.Value}");
                        }
                    }
                    catch (Exception addrEx)
                    {
                        AppendLog($"⚠️ Не удалось прочитать адрес HART: {addrEx.Message}");
                    }

                    // The module's post-connect step runs before the status log is read.
                    await _deviceModule.OnAfterConnectedAsync().ConfigureAwait(true);

                    AppendLog("📖 Автоматическое чтение журнала статуса...");
                    // Failure to read the status log is also non-fatal.
                    try
                    {
                        await OnReadStatusLogClickAsync().ConfigureAwait(true);
                        AppendLog("✅ Журнал статуса прочитан");
                    }
                    catch (Exception ex)
                    {
                        AppendLog($"⚠️ Не удалось прочитать журнал статуса: {ex.Message}");
                    }
                }
                else
                {
                    AppendLog("❌ Устройство не найдено.");
                    // The port is closed when no device answers, so the next click starts a fresh
                    // connect instead of a disconnect.
                    _hartDriver.Disconnect();
                    _deviceAddress = null;
                    _deviceModule.OnDisconnected();
                    buttonConnect.Text = "Подключить";
                }

                // ✅ Добавляем визуальный разделитель после подключения
                textBoxConnectionLog.AppendText("────────────────────────────────────────\r\n");

                UpdateInteractionButtonsState();
            }
            catch (Exception ex)
            {
                // Any failure during connect or discovery leaves the port closed and the button
                // back in its connect state.
                AppendLog($"❌ Ошибка: {ex.Message}");
                if (_hartDriver?.IsConnected == true)
                {
                    _hartDriver.Disconnect();
                }
                buttonConnect.Text = "Подключить";
            }
            finally
            {
                UpdateInteractionButtonsState();
                // The connect button is re-enabled on every path.
                buttonConnect.Enabled = true;
            }
        }


        private void OnRefreshComPortsClick(object? sender, EventArgs e)
        {
            RefreshComPorts();
        }

        /// <summary>
        /// If no ports are found the list stays empty with no selection, and connecting then asks
        /// for a port.
        /// </summary>
        private void RefreshComPorts()
        {
            comboBoxComPorts.Items.Clear();
            var portNames = SerialPort.GetPortNames();

            if (portNames.Length > 0)
            {
                comboBoxComPorts.Items.AddRange(portNames);
                comboBoxComPorts.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// This must run on the UI thread. TextBox needs CRLF for line breaks.
        /// </summary>
        private void AppendLog(string message)
        {
            textBoxConnectionLog.AppendText(TimeStamp() + " " + message + "\r\n");
            textBoxConnectionLog.ScrollToCaret();
        }

        /// <summary>
        /// Полноэкранная оверлейная панель, блокирующая интерактивную часть UI.
        /// </summary>
        private void ShowBusyOverlay(string message, bool showAbort)
        {
            // An overlay that already exists is reused, and only its message changes. The Resize
            // handler below is therefore attached once.
            if (_busyOverlay is { IsDisposed: false })
            {
                _busyOverlayLabel!.Text = message;
                _busyOverlay.Visible = true;
                _busyOverlay.BringToFront();
                return;
            }

            // Alpha 180 of 255 gives a dark, partly see-through cover. Dock Fill makes it follow
            // the form size.
            _busyOverlay = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(180, 0, 0, 0),
                Visible = true
            };

            var container = new Panel
            {
                Size = new Size(420, 160),
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };

            var icon = new Label
            {
                Text = "⏳",
                Font = new Font("Segoe UI Emoji", 36F, FontStyle.Regular),
                Location = new Point(20, 30),
                AutoSize = true,
                BackColor = Color.Transparent
            };

            _busyOverlayLabel = new Label
            {
                Text = message,
                Font = new Font("Segoe UI", 11F, FontStyle.Regular),
                Location = new Point(90, 45),
                Size = new Size(310, 80),
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.Transparent
            };

            container.Controls.Add(icon);
            container.Controls.Add(_busyOverlayLabel);

            _busyOverlay.Controls.Add(container);
            Controls.Add(_busyOverlay);
            // Brought to the front so it covers the controls added earlier.
            _busyOverlay.BringToFront();

            // For example, a 1000×700 overlay places the 420×160 box at left 290, top 270.
            void CenterBusyContainer()
            {
                if (_busyOverlay == null) return;
                container.Left = (_busyOverlay.Width - container.Width) / 2;
                container.Top = (_busyOverlay.Height - container.Height) / 2;
            }

            Resize += (_, __) => CenterBusyContainer();
            CenterBusyContainer();
        }

        private async void OnSendCommandClick(object? sender, EventArgs e)
        {
            // Commands need both an open port and a discovered device address.
            if (_hartDriver is null || !_hartDriver.IsConnected || _deviceAddress is null)
            {
                AppendLog("Устройство не подключено");
                return;
            }

            string commandText = textBoxCommand.Text.Trim();
            if (string.IsNullOrEmpty(commandText))
            {
                AppendLog("Введите номер команды для отправки");
                return;
            }

            try
            {
                // Only decimal 0 to 255 parses; "256" or "-1" is rejected.
                if (!byte.TryParse(commandText, out byte commandNumber))
                {
                    AppendLog("Некорректный номер команды. Введите число от 0 до 255");
                    return;
                }

                buttonSendCommand.Enabled = false;
                buttonSendCommand.Text = "Отправка...";

                // Any number is cast to the command enum, including values with no named member.
                var response = await SendHartCommandAsync(
                    (HartLevelMonitor.Core.HartCommand)commandNumber,
                    _deviceAddress);

                // A null response means the device did not answer.
                if (response is not null)
                {
                    if (response.IsSuccess)
                    {
                        AppendLog(
                            $"Команда #{commandNumber} выполнена успешно");

                        if (response.Data.Length > 0)
                        {
                            string dataStr =
                                BitConverter.ToString(response.Data)
                                    .Replace("-", " ");

                            AppendLog($"Данные ответа: {dataStr}");
                        }
                    }
                    else
                    {
                        AppendLog(
                            $"Команда #{commandNumber} завершилась с ошибкой: {response.GetErrorDescription()}");
                    }
                }
                else
                {
                    AppendLog(
                        $"Нет ответа на команду #{commandNumber}");
                }

                // The input is cleared only once a command was actually sent.
                textBoxCommand.Clear();
            }
            catch (Exception ex)
            {
                AppendLog(
                    $"Ошибка отправки команды: {ex.Message}");
            }
            finally
            {
                buttonSendCommand.Enabled = true;
                buttonSendCommand.Text = "Отправить";
            }
        }

        // ===== РАСШИРЕННАЯ ИНФОРМАЦИЯ =====
        // Логику запросов + парсинг + рендер держит HartExtendedDeviceInfoService.
        private async Task OnExtendedDeviceInfoClick()
        {
            if (_hartDriver is null || !_hartDriver.IsConnected || _deviceAddress is null)
            {
                MessageBox.Show("Сначала подключитесь к устройству.",
                    "Расширенная информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The address is read through a delegate, so the service sees the current value on
            // each call rather than a copy.
            var svc = new HartExtendedDeviceInfoService(_hartDriver, () => _deviceAddress);
            using var form = new HartLevelMonitor.UI.Forms.ExtendedDeviceInfoForm(svc, AppendLog);
            // This blocks until the dialog closes, and the using statement disposes it afterwards.
            form.ShowDialog(this);

            // Restore main-form state.
            await _deviceModule.OnAfterConnectedAsync().ConfigureAwait(true);
        }
    }
}
