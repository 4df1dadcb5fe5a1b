/*
 * Reads the device's identity from UltraFlex memory and reports measurement-status errors, both
 * through UltraFlexParameterService. ReadAndUpdateDeviceInfoAsync reads a text block for the
 * serial number and a single byte for each of the two revisions. It logs each value it read and
 * always ends by passing three strings to the host, with placeholders standing in for failed
 * reads. AppendDeviceErrorsToStatusLogAsync reads one status word with retries and writes one line
 * per active error to the supplied callback.
 */
using HartLevelMonitor.Core;
using HartLevelMonitor.UI.Shell;

namespace HartLevelMonitor.UI.Modules.UltraFlex1300.Services;

/// <summary>
/// Чтение полей «Информация об устройстве» (серийный номер, версии ПО) для UltraFlex: память прибора + лог диагностики.
/// </summary>
public sealed class UltraFlexDeviceInfoService
{
    /// <summary>
    /// The serial number is a 12-character text block starting at memory address 483, and the two
    /// revision fields are single bytes.
    /// </summary>
    private const int DescriptorAddress = 483;
    private const int DescriptorSize = 12;
    private const int SoftwareRevAddress = 8;
    private const int EepromRevAddress = 9;
    private const string SerialNumberPrefix = "R26 ";
    private const string VersionPrefix = "1.";
    private const string Placeholder = "XXXXXXXXXXXXXX";
    private const string PlaceholderShort = "XXXXXXXXXX";
    private const byte MeasStatusAddrHigh = 0x01;
    private const byte MeasStatusAddrMid = 0x05;
    private const byte MeasStatusAddrLow = 0x7D;
    private const int MeasStatusReadAttempts = 3;
    private const int MeasStatusRetryDelayMs = 250;

    private readonly UltraFlexParameterService _parameters;

    public UltraFlexDeviceInfoService(UltraFlexParameterService parameters)
    {
        _parameters = parameters ?? throw new ArgumentNullException(nameof(parameters));
    }

    /// <summary>Плейсхолдеры при отсутствии связи или неудачном чтении.</summary>
    public static (string Serial, string Firmware, string Eepe) Placeholders =>
        (Placeholder, PlaceholderShort, PlaceholderShort);

    public async Task ReadAndUpdateDeviceInfoAsync(IShellHost host)
    {
        ArgumentNullException.ThrowIfNull(host);

        // A null or empty result counts as a failed read, and only this field logs a warning when
        // it fails.
        var serialRaw = await _parameters.ReadMemoryTextAsync(DescriptorAddress, DescriptorSize);
        string serial;
        if (!string.IsNullOrEmpty(serialRaw))
        {
            // For example, raw text "123" is shown as "R26 123".
            serial = SerialNumberPrefix + serialRaw;
            host.AppendLog($"📋 Серийный номер: {serial}");
        }
        else
        {
            serial = Placeholder;
            host.AppendLog($"⚠️ Не удалось прочитать серийный номер (Descriptor, адрес {DescriptorAddress})");
        }

        var firmwareRaw = await _parameters.ReadMemoryByteAsync(SoftwareRevAddress);
        // A byte value of 7 gives "1.7". A failed read gives the short placeholder and writes
        // nothing to the log.
        string firmware = firmwareRaw.HasValue ? VersionPrefix + firmwareRaw.Value : PlaceholderShort;
        if (firmwareRaw.HasValue)
        {
            host.AppendLog($"📋 Версия ПО: {firmware}");
        }

        var eepeRaw = await _parameters.ReadMemoryByteAsync(EepromRevAddress);
        string eepe = eepeRaw.HasValue ? VersionPrefix + eepeRaw.Value : PlaceholderShort;
        if (eepeRaw.HasValue)
        {
            host.AppendLog($"📋 Версия АО: {eepe}");
        }

        host.SetDeviceInfoFields(serial, firmware, eepe);
    }

    /// <summary>
    /// Читает регистр статуса измерения (с повторами) и добавляет активные ошибки прибора в лог статус-бара.
    /// </summary>
    public async Task AppendDeviceErrorsToStatusLogAsync(Action<string> appendLine)
    {
        ArgumentNullException.ThrowIfNull(appendLine);

        ushort? measStatus = null;
        // The status word is read up to three times. The 250 ms pause runs only between attempts,
        // so a device that never answers costs two pauses (500 ms) plus three reads.
        for (var attempt = 1; attempt <= MeasStatusReadAttempts; attempt++)
        {
            measStatus = await _parameters.ReadMemoryWordAsync(
                MeasStatusAddrHigh,
                MeasStatusAddrMid,
                MeasStatusAddrLow);
            if (measStatus.HasValue)
            {
                break;
            }

            if (attempt < MeasStatusReadAttempts)
            {
                await Task.Delay(MeasStatusRetryDelayMs);
            }
        }

        if (!measStatus.HasValue)
        {
            appendLine("Статус: Не удалось прочитать регистр ошибок");
            return;
        }

        // Each active error becomes its own line, so a status word with no active errors appends
        // nothing.
        foreach (var err in DeviceErrorCodes.GetActiveErrors(measStatus.Value))
        {
            appendLine($"Статус: {err.Name}");
        }
    }
}
