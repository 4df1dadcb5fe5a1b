namespace HartLevelMonitor.Core;

/// <summary>
/// Бит одной ошибки устройства в поле MeasurementStatus (CMD 48) и код ошибки выводимый на дисплей. 
/// </summary>
public sealed class DeviceError
{
    public ushort BitMask { get; }
    public string Code { get; }
    public string Name { get; }

    public DeviceError(ushort bitMask, string code, string name)
    {
        BitMask = bitMask;
        Code = code;
        Name = name;
    }
}

/// <summary>
/// Справочник кодов ошибок устройства. Каждой ошибке соответствует свой
/// бит в поле MeasurementStatus (CMD 48). Значение <see cref="UnavailableMarker"/>
/// (FFFFh) означает, что данные недоступны.
/// </summary>
public static class DeviceErrorCodes
{
    /// <summary>Значение MeasurementStatus, означающее «единица данных недоступна».</summary>
    public const ushort UnavailableMarker = 0xFFFF;

    /// <summary>
    /// Активные ошибки по набору битов <paramref name="measStatus"/>.
    /// Пустой список — когда статус равен 0 (данных об ошибках нет) 
    /// или равен <see cref="UnavailableMarker"/>.
    /// </summary>
    public static IReadOnlyList<DeviceError> GetActiveErrors(ushort measStatus)
    {
        // 0xFFFF would match every mask, so it is handled before the loop and reports nothing
        // instead of all eight errors.
        if (measStatus == 0 || measStatus == UnavailableMarker)
            return Array.Empty<DeviceError>();

        var result = new List<DeviceError>();
        // Results follow the order of All, and bits with no entry are ignored. 0x8041 gives 00001,
        // 00006 and CNFIG.
        foreach (var e in All)
            if ((measStatus & e.BitMask) != 0)
                result.Add(e);
        return result;
    }

    /// <summary>
    /// Полный перечень кодов на дисплее прибора.
    /// </summary>
    public static readonly IReadOnlyList<DeviceError> All = new[]
    {
        new DeviceError(0x0001, "00001", "Ошибка ОЗУ"),
        new DeviceError(0x0002, "00002", "Ошибка КС ПЗУ"),
        new DeviceError(0x0040, "00006", "Ошибка приема"),
        new DeviceError(0x0080, "00007", "Ошибка зав. КС EEPROM"),
        new DeviceError(0x0100, "00008", "Ошибка польз. КС EEPROM"),
        new DeviceError(0x0400, "00010", "Ошибка программы"),
        new DeviceError(0x2000, "00013", "Ошибка передачи"),
        new DeviceError(0x8000, "CNFIG", "Ошибка конфигурации"),
    };
}
