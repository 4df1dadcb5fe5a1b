/*
 * Reads and writes the device's HART polling address and fills the status text box from a device
 * status request. Address access is routed through the URM command service when IsHartPassport is
 * true, and through the basic "Адрес HART" parameter otherwise. Failures are logged with AppendLog
 * and returned as null or false rather than thrown. The status handler checks the driver, the
 * connection and the address, prints the decoded status byte, and then lets the current device
 * module add its own lines.
 */
using HartLevelMonitor.Core;
using HartLevelMonitor.UI.Modules.Urm;

namespace HartLevelMonitor;

public partial class MainForm
{
    #region УРМ: чтение и запись адреса HART-опроса

    /// <summary>
    /// Чтение адреса HART-опроса прибора. Для УРМ идёт через Command 7 (расширенный протокол),
    /// иначе через базовый параметр «Адрес HART».
    /// При неуспехе возвращает null.
    /// </summary>
    private async Task<byte?> ReadHartPollingAddressAsync()
    {
        // This check comes first, so a module without a parameter map never reaches either read
        // path.
        if (IsPlaceholderModule())
        {
            AppendLog($"ℹ️ {_selectedDevice.DisplayName}: карта параметров ещё не задана, адрес HART не читается.");
            return null;
        }

        if (IsHartPassport())
        {
            // The cast relies on IsHartPassport being true only when _deviceModule is a
            // UrmDeviceModule; any other module type would throw here.
            var cmd = ((UrmDeviceModule)_deviceModule).CommandService;
            if (cmd == null)
            {
                AppendLog("⚠️ УРМ: сервис команд недоступен (нет подключения).");
                return null;
            }
            var result = await cmd.ReadPollingAddressAsync();
            if (!result.Success)
            {
                AppendLog($"⚠️ УРМ cmd 7 (чтение адреса): {result.Message}");
                return null;
            }
            // Only the first reply byte is the address, so a successful reply with null or empty
            // RawData still yields null.
            return result.RawData is { Length: >= 1 } ? result.RawData[0] : (byte?)null;
        }

        var value = await ReadBasicParameterAsync("Адрес HART");
        // Only a value boxed as a byte counts; any other type, such as an int 5, gives null.
        return value is byte b ? b : null;
    }

    /// <summary>
    /// Запись адреса HART-опроса прибора. Для УРМ идёт через Command 6 (расширенный протокол),
    /// иначе через базовый параметр «Адрес HART».
    /// </summary>
    private async Task<bool> WriteHartPollingAddressAsync(byte address)
    {
        if (IsPlaceholderModule())
        {
            AppendLog($"ℹ️ {_selectedDevice.DisplayName}: карта параметров ещё не задана, адрес HART не записывается.");
            return false;
        }

        if (IsHartPassport())
        {
            var cmd = ((UrmDeviceModule)_deviceModule).CommandService;
            if (cmd == null)
            {
                AppendLog("⚠️ УРМ: сервис команд недоступен (нет подключения).");
                return false;
            }
            var result = await cmd.WritePollingAddressAsync(address);
            // A failure is logged here, but the caller gets the Success flag either way.
            if (!result.Success) AppendLog($"❌ УРМ cmd 6 (запись адреса): {result.Message}");
            return result.Success;
        }

        return await WriteBasicParameterAsync("Адрес HART", address);
    }

    #endregion

    #region Статус устройства и лог

    private async Task OnReadStatusLogClickAsync()
    {
        // The box is cleared and stamped before any check, so every press replaces the old output,
        // and a failed precondition leaves the header plus one warning line.
        textBoxStatusLog.Clear();
        textBoxStatusLog.AppendText($"Статус устройства - {DateTime.Now:dd.MM.yyyy HH:mm:ss}\r\n");
        textBoxStatusLog.AppendText("─────────────────────────────────────\r\n\r\n");

        if (_hartDriver == null)
        {
            textBoxStatusLog.AppendText("⚠️ Драйвер HART не инициализирован\r\n");
            AppendLog("OnReadStatusLog: _hartDriver == null");
            return;
        }

        if (!_hartDriver.IsConnected)
        {
            textBoxStatusLog.AppendText("⚠️ Устройство не подключено\r\n");
            AppendLog("OnReadStatusLog: _hartDriver.IsConnected == false");
            return;
        }

        if (_deviceAddress == null)
        {
            textBoxStatusLog.AppendText("⚠️ Адрес устройства не известен\r\n");
            AppendLog("OnReadStatusLog: _deviceAddress == null");
            return;
        }

        // The button stays disabled while the request runs; the finally block re-enables it after
        // success, the early return or an exception.
        btnReadStatusLog.Enabled = false;

        try
        {
            var response = await SendHartCommandAsync(HartCommand.ReadDeviceStatus, _deviceAddress, null, 3000);

            // A null response and an unsuccessful one both count as failure, but only a non-null
            // response has an error description to print.
            if (response == null || !response.IsSuccess)
            {
                textBoxStatusLog.AppendText("⚠️ Ошибка чтения статуса устройства\r\n");

                if (response != null)
                {
                    textBoxStatusLog.AppendText($"Ошибка: {response.GetErrorDescription()}\r\n");
                }

                return;
            }

            textBoxStatusLog.AppendText("✅ Устройство подключено\r\n");
            AppendHartDeviceStatusToLog(response.DeviceStatus);

            // Device-specific lines come after the generic flags, and each one gets its own line
            // ending.
            await _deviceModule.AppendDeviceSpecificStatusAsync(line => textBoxStatusLog.AppendText($"{line}\r\n"));
        }
        catch (Exception ex)
        {
            textBoxStatusLog.AppendText($"❌ Ошибка: {ex.Message}\r\n");
            AppendLog($"OnReadStatusLog: исключение {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            btnReadStatusLog.Enabled = true;
        }
    }

    /// <summary>Выводит байт статуса прибора HART построчными флагами в лог статуса.</summary>
    private void AppendHartDeviceStatusToLog(byte deviceStatus)
    {
        // A status of 5 prints as "0x05", followed by one bullet per flag that GetActiveBits
        // returns.
        textBoxStatusLog.AppendText($"Статус прибора: 0x{deviceStatus:X2}\r\n");
        var flags = HartDeviceStatusBits.GetActiveBits(deviceStatus);
        if (flags.Count == 0)
        {
            textBoxStatusLog.AppendText("  • Нет активных флагов\r\n\r\n");
            return;
        }
        foreach (var flag in flags)
        {
            textBoxStatusLog.AppendText($"  • {flag.DisplayName}\r\n");
        }
        textBoxStatusLog.AppendText("\r\n");
    }

    #endregion
        #region Освобождение ресурсов

    /// <summary>
    /// Освобождение ресурсов
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        // Designer components are disposed only when disposing is true; the base call runs in both
        // cases.
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #endregion
}
