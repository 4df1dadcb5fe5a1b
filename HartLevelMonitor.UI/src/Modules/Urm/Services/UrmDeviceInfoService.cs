using System;
using System.Globalization;
using System.Threading.Tasks;
using HartLevelMonitor.Core;
using HartLevelMonitor.Core.Devices;
using HartLevelMonitor.Core.Devices.Urm;
using HartLevelMonitor.Drivers;
using HartLevelMonitor.UI.Helpers;
using HartLevelMonitor.UI.Shell;

namespace HartLevelMonitor.UI.Modules.Urm.Services;

/// <summary>
/// Чтение паспорта УРМ и вывод идентификации прибора в shell.
///
/// Источники: cmd 0 (версии прошивки и железа), cmd 128 (паспорт) и Long Tag,
/// если паспорт не прочитан. Без сервиса команд cmd 0 отправляется напрямую драйвером.
/// </summary>
public sealed class UrmDeviceInfoService
{
    /// <summary>
    /// Определение подключённой модели.
    /// </summary>
    private readonly UrmDeviceDefinition _definition;

    /// <summary>
    /// Поставщик актуального сервиса команд.
    /// </summary>
    private readonly Func<UrmCommandService> _getCommands;

    /// <summary>
    /// Поставщик драйвера, если сервис команд не создан.
    /// </summary>
    private readonly Func<HartSerialDriver> _getDriver;

    /// <summary>
    /// Адрес для fallback.
    /// </summary>
    private readonly Func<byte[]> _getAddress;

    /// <summary>
    /// Сервис прикладных запросов УРМ.
    /// </summary>
    private readonly UrmDeviceDataService _deviceData;

    /// <summary>
    /// Создаёт сервис вывода данных модели.
    /// </summary>
    /// <param name="definition">
    /// Определение подключённой модели.
    /// </param>
    /// <param name="getCommands">
    /// Поставщик актуального сервиса команд.
    /// </param>
    /// <param name="getDriver">
    /// Fallback-поставщик UART для HART.
    /// </param>
    /// <param name="getAddress">
    /// Fallback-поставщик адреса HART.
    /// </param>
    /// <param name="deviceData">
    /// Сервис прикладных запросов УРМ «Данные прибора».
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// Любой из аргументов не задан.
    /// </exception>
    public UrmDeviceInfoService(
        UrmDeviceDefinition definition,
        Func<UrmCommandService> getCommands,
        Func<HartSerialDriver> getDriver,
        Func<byte[]> getAddress,
        UrmDeviceDataService deviceData)
    {
        _definition = definition ?? throw new ArgumentNullException(nameof(definition));
        _getCommands = getCommands ?? throw new ArgumentNullException(nameof(getCommands));
        _getDriver = getDriver ?? throw new ArgumentNullException(nameof(getDriver));
        _getAddress = getAddress ?? throw new ArgumentNullException(nameof(getAddress));
        _deviceData = deviceData ?? throw new ArgumentNullException(nameof(deviceData));
    }

    /// <summary>
    /// Читает идентификацию и паспорт прибора и обновляет поля устройства в shell.
    /// </summary>
    /// <param name="host">
    /// Shell для обновления полей и сообщений журнала.
    /// </param>
    /// <returns>
    /// Паспорт УРМ, если чтение прошло успешно; иначе null.
    /// </returns>
    /// <exception cref="ArgumentNullException">
    /// Shell не передан.
    /// </exception>
    public async Task<UrmDevicePassport> ReadAndUpdateAsync(IShellHost host)
    {
        ArgumentNullException.ThrowIfNull(host);
        // Manufacturer and type come from the model definition and are shown before any exchange,
        // so they appear even if every read fails.
        host.SetDeviceManufacturerAndType(_definition.ManufacturerName, _definition.FullDisplayName);

        // These placeholders reach the shell unchanged for any field whose read fails.
        string serial = "XXXXXXXXXXXXXX";
        string firmware = "XXXXXXXXXX";
        string hardware = "XXXXXXXXXX";
        UrmDevicePassport passport = null;
        // Without a command service, the driver path sends only cmd 0. The passport then stays
        // null and Long Tag is not read.
        UrmCommandService commands = _getCommands();
        if (commands != null)
        {
            // cmd 0: версии прошивки и железа из байтов 6 и 7.
            UrmCommandResult uid = await commands.ReadUniqueIdentifierAsync().ConfigureAwait(false);
            // Bytes 6 and 7 are indexed, so the reply needs at least 8 bytes.
            if (uid.Success && uid.RawData != null && uid.RawData.Length >= 8)
            {
                firmware = FormatRevision(uid.RawData[6]);
                hardware = FormatRevision(uid.RawData[7]);
            }

            UrmOperationResult<UrmDevicePassport> passportResult =
                await _deviceData.ReadPassportAsync().ConfigureAwait(false);
            if (passportResult.Success && passportResult.Value is { } loadedPassport)
            {
                passport = loadedPassport;
                // Empty passport fields keep the earlier value, whether placeholder or cmd 0. The
                // log line below still prints them as read.
                if (!string.IsNullOrWhiteSpace(passport.SerialNumber))
                {
                    serial = passport.SerialNumber;
                }

                // A non-empty software version from the passport replaces the firmware revision
                // taken from cmd 0.
                if (!string.IsNullOrWhiteSpace(passport.SoftwareVersion))
                {
                    firmware = passport.SoftwareVersion;
                }

                host.AppendLog(
                    $"📋 УРМ: серийный № {passport.SerialNumber}, ПО {passport.SoftwareVersion}, " +
                    $"прошивка {passport.FirmwareRevision}, TDC {passport.TdcVersion} (cmd 128)");
            }
            else
            {
                // Паспорт не прочитан: серийный номер берётся из Long Tag.
                host.AppendLog(
                    $"⚠️ УРМ: {passportResult.Message} " +
                    "Серийный № - из Long Tag, версия - из cmd 0.");
                // Long Tag is read only when the passport fails. A null result keeps the serial
                // placeholder.
                string longTag = await ReadLongTagAsync(commands).ConfigureAwait(false);
                serial = longTag ?? serial;
            }
        }
        else
        {
            HartSerialDriver driver = _getDriver();
            byte[] address = _getAddress();
            // With no connected driver or no address, all three fields stay placeholders.
            if (driver?.IsConnected == true && address != null)
            {
                HartResponse uidResponse = await driver.SendCommandAsync(
                        HartCommand.ReadUniqueIdentifier,
                        address,
                        null,
                        3000)
                    .ConfigureAwait(false);
                // The pattern requires success and at least 8 data bytes before bytes 6 and 7 are
                // indexed.
                if (uidResponse is { IsSuccess: true, Data: { Length: >= 8 } data })
                {
                    firmware = FormatRevision(data[6]);
                    hardware = FormatRevision(data[7]);
                }
            }
        }

        // The fields are always written, so values left from an earlier device are replaced even
        // by placeholders.
        host.SetDeviceInfoFields(serial, firmware, hardware);
        return passport;
    }

    /// <summary>
    /// Читает длинный тег прибора; при неудаче или пустом теге возвращает null.
    /// Сам в журнал не пишет.
    /// </summary>
    private static async Task<string> ReadLongTagAsync(UrmCommandService commands)
    {
        UrmCommandResult longTag = await commands.ReadLongTagAsync()
            .ConfigureAwait(false);
        if (!longTag.Success || longTag.RawData == null)
        {
            return null;
        }

        string tag = HartPackedAscii.DecodeLatin1(longTag.RawData, 32);
        // A whitespace-only tag counts as absent, the same as a failed read.
        return string.IsNullOrWhiteSpace(tag) ? null : tag;
    }

    /// <summary>
    /// Версия прошивки/железа в формате «1.N».
    /// </summary>
    private static string FormatRevision(byte revision)
    {
        // For example, revision 5 gives "1.5" and 12 gives "1.12".
        return "1." + revision.ToString(CultureInfo.InvariantCulture);
    }
}
