/*
 * Runs the main form's HART command buttons: reading and writing the device polling address,
 * sending a raw command by number, and opening the extended device info dialog. Each handler first
 * checks its preconditions (a placeholder module, or a connected driver plus a known device
 * address). It then disables its button while the awaited call runs and reports the outcome
 * through AppendLog. A finally block restores the button. Awaits use ConfigureAwait(true) so that
 * code after each await runs on the UI thread and may touch controls.
 */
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
        /// Lookups ignore case, so "CHECKSUM" matches the "Checksum" entry.
        /// </summary>
        private static readonly HashSet<string> ReadOnlyParameters = new(StringComparer.OrdinalIgnoreCase)
        {
            "Контрольная сумма - Специальное значение",
            "Контрольная сумма - Пользов. значение",
            "Контрольная сумма - Заводское значение",
            "CheckSum", "Checksum",
            "T1 - Порог ОИ", "T2 - Порог ПС", "T3 - Порог ПРФ", "T4 - Порог ОВ"
        };

        private async void OnReadHartAddressClick(object? sender, EventArgs e)
        {
            // Returns before touching the button or the driver, so nothing is left disabled.
            if (IsPlaceholderModule())
            {
                ShowParameterMapNotReady();
                return;
            }

            buttonReadHartAddress.Enabled = false;
            try
            {
                // The awaited call can take a while, so the button is disabled first to stop a
                // second read from starting alongside it.
                byte? addr = await ReadHartPollingAddressAsync().ConfigureAwait(true);
                // A null result, or any value of 16 or more, fails this pattern, and the combo box
                // and log are left unchanged; for example 0x12 is dropped silently. Otherwise the
                // value is used directly as the combo index, so item N stands for address N.
                if (addr is < 0x10)
                {
                    _comboBoxHartAddress.SelectedIndex = addr.Value;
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

            // An index of -1 (nothing selected) would otherwise be cast to byte 255.
            if (_comboBoxHartAddress.SelectedIndex < 0)
            {
                MessageBox.Show("Выберите адрес HART", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            byte addr = (byte)_comboBoxHartAddress.SelectedIndex;
            buttonWriteHartAddress.Enabled = false;
            try
            {
                // A false result shows nothing; only success is logged and confirmed to the user.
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

        private async void OnSendCommandClick(object? sender, EventArgs e)
        {
            // Both the connection and the cached device address are needed, because the address is
            // passed with every command.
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
                // Accepts only 0–255; "256", "-1" and "0x03" fail here, while "7" becomes command
                // 7.
                if (!byte.TryParse(commandText, out byte commandNumber))
                {
                    AppendLog("Некорректный номер команды. Введите число от 0 до 255");
                    return;
                }

                buttonSendCommand.Enabled = false;
                buttonSendCommand.Text = "Отправка...";

                // The cast accepts any byte, including values that match no named HartCommand
                // member.
                var response = await SendHartCommandAsync(
                    (HartLevelMonitor.Core.HartCommand)commandNumber,
                    _deviceAddress);

                // A null response means no reply, while a reply carrying an error code is reported
                // through GetErrorDescription.
                if (response is not null)
                {
                    if (response.IsSuccess)
                    {
                        AppendLog(
                            $"Команда #{commandNumber} выполнена успешно");

                        // The payload is shown as spaced hex, for example bytes 0x01 0xAB become
                        // "01 AB".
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

                // Reached only when no exception is thrown, so after a failure the typed number
                // stays for a retry.
                textBoxCommand.Clear();
            }
            catch (Exception ex)
            {
                AppendLog(
                    $"Ошибка отправки команды: {ex.Message}");
            }
            finally
            {
                // Unlike the address buttons, this one is re-enabled unconditionally rather than
                // through IsInteractionAvailable.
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

            // The lambda reads _deviceAddress each time it is called, so the service sees the
            // field's current value rather than a copy taken now.
            var svc = new HartExtendedDeviceInfoService(_hartDriver, () => _deviceAddress);
            using var form = new HartLevelMonitor.UI.Forms.ExtendedDeviceInfoForm(svc, AppendLog);
            // Modal; the module's after-connect refresh below runs only once the dialog has
            // closed.
            form.ShowDialog(this);

            // Restore main-form state.
            await _deviceModule.OnAfterConnectedAsync().ConfigureAwait(true);
        }
    }
}
