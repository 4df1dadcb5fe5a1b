using System.Text.RegularExpressions;

namespace HartLevelMonitor.Core.Devices.Urm;

/// <summary>
/// Разбор и проверка ответов прибора: идентификация, время,
/// ячейки настроек, параметры УЗ-тракта и тест выходов.
/// </summary>
public static class UrmDeviceDataCodec
{
    /// <summary>
    /// This matches the first run of digits and dot-separated digit groups, e.g. "v1.2.3 (rc)"
    /// gives "1.2.3".
    /// </summary>
    static readonly Regex VersionNumber = new(@"\d+(?:\.\d+)*", RegexOptions.Compiled);

    const float AmplitudeToMv = 0.5f;
    const float SoundVelocityToMs = 1000f;
    /// <summary>Смещение КС встроенного ПО в теле ответа.</summary>
    const int FirmwareCrcOffset = 2;
    const byte UltrasoundReadAction = 0;
    const byte UltrasoundWriteAction = 1;
    const byte UltrasoundSearchAction = 2;
    const byte UltrasoundSubgroup = 4;
    const byte OutputTestSubgroup = 5;
    const int StatusOffset = 2;
    const int SectionEchoOffset = 3;
    const int OutputEchoOffset = 2;
    const int OutputStatusOffset = 3;

    // Идентификация прибора.
    /// <param name="payload">Тело ответа идентификации.</param>
    public static string ParseSerialNumber(byte[] payload) =>
        UrmPayloadReader.ReadSerial(payload, 3, 16);

    /// <param name="payload">Тело ответа идентификации.</param>
    public static string ParseRevision(byte[] payload)
    {
        // Ревизия — текст до закрывающей скобки включительно.
        string text = UrmPayloadReader.ReadAscii(payload, 3);
        int close = text.IndexOf(')');
        // The close + 1 keeps the bracket itself; without a bracket the whole text is returned.
        return close < 0 ? text : text[..(close + 1)];
    }

    /// <param name="payload">Тело ответа идентификации.</param>
    public static string ParseSoftwareVersion(byte[] payload)
    {
        // Версия — первое число вида «x.y.z»; если его нет, текст целиком.
        string text = UrmPayloadReader.ReadAscii(payload, 3);
        Match match = VersionNumber.Match(text);
        return match.Success ? match.Value : text;
    }

    /// <param name="payload">Тело ответа с КС встроенного ПО.</param>
    public static ushort ParseFirmwareCrc(byte[] payload)
    {
        // The two bytes are read as signed and then reinterpreted, so a read of −1 becomes 65535.
        return (ushort)UrmPayloadReader.ReadInt16(payload, FirmwareCrcOffset);
    }

    // Время устройства.
    /// <param name="payload">Тело ответа чтения времени.</param>
    public static System.DateTime ParseDeviceTime(byte[] payload) =>
        UrmPayloadReader.ReadUnixTime(payload, 3);

    // Ячейка настроек: номер ячейки — 3-й байт, значение — 4 байта с 4-го;
    // номер ответа должен совпасть с запрошенным.
    /// <param name="payload">Тело ответа чтения ячейки настроек.</param>
    public static uint ParseSettingsCell(byte index, byte[] payload)
    {
        // The echoed cell number stops a reply meant for another cell request from being taken as
        // this one.
        byte echoed = UrmPayloadReader.ReadByte(payload, 3);
        if (echoed != index)
        {
            throw new UrmProtocolException(
                $"получена ячейка {echoed} вместо {index}");
        }
        return UrmPayloadReader.ReadUInt32(payload, 4);
    }

    // Ячейка настроек как число с плавающей запятой.
    /// <param name="payload">Тело ответа чтения ячейки настроек.</param>
    public static float ParseSettingsFloat(byte index, byte[] payload) =>
        BitConverter.UInt32BitsToSingle(ParseSettingsCell(index, payload));

    /// <summary>Амплитуда отраженного сигнала, отсчет → мВ.</summary>
    public static float AmplitudeMv(float raw) => raw * AmplitudeToMv;

    /// <summary>Скорость звука, км/с → м/с.</summary>
    public static float SoundVelocityMs(float kilometersPerSecond) =>
        kilometersPerSecond * SoundVelocityToMs;

    /// <summary>Скорость звука, м/с → мм/мкс.</summary>
    public static float SoundVelocityMmPerUs(float metersPerSecond) =>
        metersPerSecond / SoundVelocityToMs;

    /// <param name="payload">Тело ответа чтения параметра УЗ-тракта.</param>
    public static uint ParseUltrasoundParameter(byte[] payload, byte parameter)
    {
        // The reply must echo group 3, subgroup 4, the read action and the parameter number; the
        // 32-bit value starts at byte 5.
        RequireUltrasound(payload, UltrasoundReadAction, parameter);
        return UrmPayloadReader.ReadUInt32(payload, 5);
    }

    /// <summary>Проверка ответа на запись параметра УЗ-тракта.</summary>
    public static void RequireUltrasoundWrite(byte[] payload, byte parameter) =>
        RequireUltrasound(payload, UltrasoundWriteAction, parameter);

    /// <summary>Проверка ответа на поиск сигнала.</summary>
    public static void RequireSignalSearch(byte[] payload)
    {
        // A search reply is recognised by group 3, subgroup 4 and the search action at byte 3.
        if (UrmPayloadReader.ReadByte(payload, 0) != 3
            || UrmPayloadReader.ReadByte(payload, 1) != UltrasoundSubgroup
            || UrmPayloadReader.ReadByte(payload, 3) != UltrasoundSearchAction)
        {
            throw new UrmProtocolException("ответ не о поиске сигнала");
        }
    }

    // Ответ: группа (0-й байт), подгруппа (1-й), статус (2-й).
    /// <param name="subgroup">Ожидаемая подгруппа.</param>
    public static void RequireStatus(byte[] payload, byte group, byte subgroup)
    {
        // Group and subgroup are checked before the status, so a reply to another command never
        // surfaces as a device status message.
        if (UrmPayloadReader.ReadByte(payload, 0) != group
            || UrmPayloadReader.ReadByte(payload, 1) != subgroup)
        {
            throw new UrmProtocolException("ответ не об этой команде");
        }
        byte status = UrmPayloadReader.ReadByte(payload, 2);
        if (status != 0)
        {
            throw new UrmProtocolException(StatusText(status));
        }
    }

    /// <summary>Ответ стандартных настроек: группа 2, подгруппа, статус и раздел (3-й байт тела).</summary>
    public static void RequireStandardSettings(
        byte[] payload, byte subgroup, byte section)
    {
        // For standard settings the group is always 2, and byte 3 must echo the requested section.
        if (UrmPayloadReader.ReadByte(payload, 0) != 2
            || UrmPayloadReader.ReadByte(payload, 1) != subgroup
            || UrmPayloadReader.ReadByte(payload, 3) != section)
        {
            throw new UrmProtocolException("ответ не о стандартных настройках");
        }
        byte status = UrmPayloadReader.ReadByte(payload, 2);
        if (status != 0)
        {
            throw new UrmProtocolException(StatusText(status));
        }
    }

    /// <summary>Проверка ответа на тест выхода; у выхода 5 статус не проверяется.</summary>
    public static void RequireOutputTest(byte[] payload, byte output)
    {
        // In output test replies, byte 2 echoes the output number, so the status moves to byte 3.
        if (UrmPayloadReader.ReadByte(payload, 0) != 3
            || UrmPayloadReader.ReadByte(payload, 1) != 5
            || UrmPayloadReader.ReadByte(payload, 2) != output)
        {
            throw new UrmProtocolException("ответ не об этом выходе");
        }
        // Replies for output 5 are accepted on group, subgroup and output match alone.
        if (output == 5)
        {
            return;
        }
        byte status = UrmPayloadReader.ReadByte(payload, 3);
        if (status != 0)
        {
            throw new UrmProtocolException(StatusText(status));
        }
    }

    static void RequireUltrasound(byte[] payload, byte action, byte parameter)
    {
        // The action is echoed at byte 3 and the parameter at byte 4; byte 2 is not compared here.
        if (UrmPayloadReader.ReadByte(payload, 0) != 3
            || UrmPayloadReader.ReadByte(payload, 1) != 4
            || UrmPayloadReader.ReadByte(payload, 3) != action
            || UrmPayloadReader.ReadByte(payload, 4) != parameter)
            throw new UrmProtocolException("ответ не о параметре УЗ-тракта");
    }

    /// <summary>
    /// Unknown codes still produce text carrying the number, so the reported status is never lost.
    /// </summary>
    static string StatusText(byte status) => status switch
    {
        1 => "прибор отказал",
        2 => "нет прав",
        _ => $"статус {status}",
    };
}

/// <summary>Кодек сообщений журналов измерений и ошибок.</summary>
public static class UrmDeviceJournalCodec
{
    const float VolumeScale = 1000f;
    const int TimeOffset = 4;
    const int PositiveVolumeOffset = 8;
    const int NegativeVolumeOffset = 12;
    const int RoleOffset = 8;
    const int EventCodeOffset = 9;
    const int ErrorFlagsOffset = 10;
    const int Argument1Offset = 14;
    const int Argument2Offset = 15;
    const int ResetStatusOffset = 2;
    const int ResetCodeOffset = 3;

    /// <param name="payload">Тело ответа на запрос числа записей журнала.</param>
    public static long ParseRecordCount(byte[] payload) =>
        UrmPayloadReader.ReadInt64(payload, 3);

    /// <summary>Запись журнала измерений или ошибок.</summary>
    /// <param name="payload">Тело ответа на чтение записи журнала.</param>
    public static UrmJournalRecord ParseRecord(
        UrmJournalKind kind, int position, byte[] payload)
    {
        // Both record kinds start with the time at byte 4; only the layout from byte 8 onward
        // depends on the kind.
        System.DateTime time = UrmPayloadReader.ReadUnixTime(payload, 4);
        if (kind == UrmJournalKind.Measurements)
        {
            // Volumes are device counts divided by 1000, so raw 12345 becomes 12.345.
            uint positiveValue = UrmPayloadReader.ReadUInt32(payload, 8);
            uint negativeValue = UrmPayloadReader.ReadUInt32(payload, 12);
            // The total is computed in long, so a negative volume larger than the positive one
            // gives a negative total instead of a wrapped uint. For example, raw 1000 and 3000
            // give −2.0.
            return new UrmMeasurementJournalRecord(position, time, null)
            {
                PositiveVolume = positiveValue / VolumeScale,
                NegativeVolume = negativeValue / VolumeScale,
                TotalVolume = ((long)positiveValue - negativeValue) / VolumeScale,
            };
        }
        // Every kind other than Measurements is parsed with the error-record layout.
        return new UrmErrorJournalRecord(position, time, null)
        {
            Role = UrmPayloadReader.ReadByte(payload, 8),
            EventCode = UrmPayloadReader.ReadByte(payload, 9),
            StatusWord = UrmPayloadReader.ReadUInt32(payload, 10),
            Argument1 = UrmPayloadReader.ReadByte(payload, 14),
            Argument2 = UrmPayloadReader.ReadByte(payload, 15),
        };
    }

    // Ответ сброса: статус во 2-м байте, код журнала в 3-м.
    /// <param name="kind">Журнал, который сбрасывался.</param>
    public static UrmJournalResetStatus ParseResetStatus(UrmJournalKind kind, byte[] payload)
    {
        // The journal code is checked before the status, so a reply about another journal throws
        // instead of reporting its status.
        byte target = UrmPayloadReader.ReadByte(payload, 3);
        if (target != UrmProtocolNodes.JournalResetCode(kind))
        {
            throw new UrmProtocolException($"ответ сброса относится к другому журналу (код {target})");
        }
        byte status = UrmPayloadReader.ReadByte(payload, 2);
        // Status bytes outside the enum are reported as Error rather than cast through.
        return Enum.IsDefined(typeof(UrmJournalResetStatus), status)
            ? (UrmJournalResetStatus)status
            : UrmJournalResetStatus.Error;
    }
}
