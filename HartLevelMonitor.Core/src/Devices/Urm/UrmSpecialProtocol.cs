/*
 * Defines the status codes a special-protocol reply can carry and the low-level payload helpers
 * that the request builders go through. BuildPayload joins a command path (a group byte, then
 * optional subgroup and action bytes) with optional arguments into a new array of at most 22
 * bytes. The error-flags helpers place a four-byte status word after a 02 00 header and a
 * confirmation byte, leaving the word's byte layout to UrmErrorCatalog. A static constructor
 * checks that packing, parsing and the request builder agree before the type is first used.
 */
namespace HartLevelMonitor.Core.Devices.Urm;

/// <summary>
/// Коды статуса спецпротокола.
/// </summary>
public static class UrmSpecialProtocolStatus
{
    /// <summary>Успех: ответ на предыдущий запрос спецпротокола.</summary>
    public const byte Success = 0x00;

    /// <summary>Мало байт в запросе.</summary>
    public const byte TooFewBytes = 0x05;

    /// <summary>Выполнение запроса <b>инициировано.</b></summary>
    public const byte Initiated = 33;

    /// <summary>Выполнение запроса в процессе.</summary>
    public const byte InProgress = 34;

    /// <summary>Ожидание выполнения запроса превысило таймаут.</summary>
    public const byte Timeout = 35;

    /// <summary>Внутренняя ошибка при выполнении запроса.</summary>
    public const byte InternalError = 36;

    /// <summary>Запрос ещё выполняется (инициирован или в процессе).</summary>
    public static bool IsPending(byte responseCode) => responseCode == Initiated || responseCode == InProgress;

    /// <summary>
    /// Codes outside the list get a message with both decimal and hex forms, for example 7 becomes
    /// "7 (0x07)".
    /// </summary>
    public static string Describe(byte responseCode) => responseCode switch
    {
        Success => "Успех (ответ на предыдущий запрос спецпротокола).",
        TooFewBytes => "Неожиданно мало байт в запросе. Пустой запрос пришёл, когда у моста нет новых данных и активных задач.",
        Initiated => "Выполнение запроса инициировано.",
        InProgress => "Выполнение запроса в процессе, дождитесь завершения.",
        Timeout => "Ожидание выполнения запроса превысило таймаут. Возможно отключён или неисправен основной МК.",
        InternalError => "При выполнении запроса возникла внутренняя ошибка.",
        _ => $"Неизвестный код статуса спецпротокола: {responseCode} (0x{responseCode:X2}).",
    };
}

/// <summary>
/// Сборка полезной нагрузки спецпротокола и разбор ответа с флагами ошибок.
/// </summary>
public static class UrmSpecialProtocol
{
    /// <summary>
    /// Limit on path and arguments combined, checked by BuildPayload.
    /// </summary>
    public const int MaxPayloadLength = 22;
    public const int DefaultInterRequestDelayMs = 600;
    public const int DefaultMaxPolls = 10;
    public const byte ErrorFlagsGroup = 0x02;
    public const byte ErrorFlagsSubgroup = 0x00;
    public const byte ConfirmationOk = 0x00;
    /// <summary>
    /// Group, subgroup and confirmation come before the four status bytes, so a complete
    /// error-flags reply is 7 bytes.
    /// </summary>
    private const int ErrorFlagsHeaderLength = 3;

    /// <summary>Самопроверка упаковки и разбора флагов ошибок при первом обращении к типу.</summary>
    static UrmSpecialProtocol()
    {
        // A word with four distinct bytes makes any byte-order mistake visible in the comparison.
        const uint sampleWord = 0xA1B2C3D4;

        var packed = PackErrorFlagsResponse(sampleWord, ConfirmationOk);
        // Expected layout is the header 02 00 00 followed by the word, low byte first.
        var expected = new byte[] { ErrorFlagsGroup, ErrorFlagsSubgroup, ConfirmationOk, 0xD4, 0xC3, 0xB2, 0xA1 };
        // Throwing here makes the type fail to initialise, so every later use of
        // UrmSpecialProtocol throws TypeInitializationException.
        if (!packed.AsSpan().SequenceEqual(expected))
            throw new InvalidOperationException("УРМ cmd 128: неожиданная упаковка флагов ошибок.");

        if (!TryParseErrorFlagsResponse(packed, out var statusWord, out var confirmation)
            || statusWord != sampleWord
            || confirmation != ConfirmationOk)
            throw new InvalidOperationException("УРМ cmd 128: round-trip флагов ошибок не совпал.");

        var request = BuildErrorFlagsRequest();
        if (request.Length != 2 || request[0] != ErrorFlagsGroup || request[1] != ErrorFlagsSubgroup)
            throw new InvalidOperationException("УРМ cmd 128: неверный запрос флагов ошибок.");
    }

    public static byte[] BuildPayload(ReadOnlySpan<byte> commandPath, ReadOnlySpan<byte> arguments = default)
    {
        // An empty path has no group byte and is refused; empty arguments are allowed.
        if (commandPath.Length < 1)
            throw new ArgumentException("Спецпротокол: нужен хотя бы байт группы.", nameof(commandPath));

        var length = commandPath.Length + arguments.Length;
        // For example, a 4-byte path plus a 4-byte argument is 8 bytes. Anything over 22 throws
        // before the array is allocated.
        if (length > MaxPayloadLength)
            throw new ArgumentException(
                $"Спецпротокол: путь и аргументы не могут превышать {MaxPayloadLength} байт (сейчас {length}).",
                nameof(arguments));

        var payload = new byte[length];
        commandPath.CopyTo(payload);
        if (arguments.Length > 0)
            arguments.CopyTo(payload.AsSpan(commandPath.Length));

        return payload;
    }

    public static byte[] BuildErrorFlagsRequest()
    {
        ReadOnlySpan<byte> path = stackalloc byte[] { ErrorFlagsGroup, ErrorFlagsSubgroup };
        return BuildPayload(path);
    }

    public static bool TryParseErrorFlagsResponse(byte[] data, out uint statusWord, out byte confirmation)
    {
        statusWord = 0;
        confirmation = 0;

        // Replies shorter than 7 bytes, or not starting with 02 00, are refused.
        if (data is null || data.Length < ErrorFlagsHeaderLength + 4) return false;
        if (data[0] != ErrorFlagsGroup || data[1] != ErrorFlagsSubgroup) return false;

        // confirmation is assigned before the status parse, so it can hold a non-zero value even
        // when the method returns false.
        confirmation = data[2];
        return UrmErrorCatalog.TryParseCmd48Status(data, out statusWord, ErrorFlagsHeaderLength);
    }

    public static byte[] PackErrorFlagsResponse(uint statusWord, byte confirmation = ConfirmationOk)
    {
        // UrmErrorCatalog supplies the four status bytes, and the static constructor's self-test
        // requires them to be in little-endian order.
        var status = UrmErrorCatalog.PackCmd48Status(statusWord, 4);
        var response = new byte[ErrorFlagsHeaderLength + 4];
        response[0] = ErrorFlagsGroup;
        response[1] = ErrorFlagsSubgroup;
        response[2] = confirmation;
        Array.Copy(status, 0, response, ErrorFlagsHeaderLength, 4);
        return response;
    }

    /// <summary>Ответ повторяет группу и (если она есть в запросе) подгруппу запроса.</summary>
    public static bool ResponseEchoesCommandPath(byte[] responsePayload, byte[] requestPayload)
    {
        // Request 03 07 00 and reply 03 07 06 match, while reply 03 08 does not. A one-byte
        // request only needs the group to match. A one-byte reply to a longer request fails.
        if (responsePayload is null || requestPayload is null || requestPayload.Length < 1) return false;
        if (responsePayload.Length < 1 || responsePayload[0] != requestPayload[0]) return false;

        return requestPayload.Length < 2
            || (responsePayload.Length >= 2 && responsePayload[1] == requestPayload[1]);
    }
}
