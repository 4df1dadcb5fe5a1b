using System.Buffers.Binary;
using System.Text;

namespace HartLevelMonitor.Core.Devices.Urm;

/// <summary>
/// Чтение значений из буфера ответа УРМ-Профиль.
/// Позиция - входной аргумент; выход за границы буфера - <see cref="UrmProtocolException"/>.
/// Все значения устройства - little-endian.
/// </summary>
public static class UrmPayloadReader
{
    /// <summary>
    /// Требует, чтобы ответ начинался с первых <paramref name="echoLength"/> байт запроса <paramref name="request"/>.
    /// </summary>
    public static void RequireEcho(byte[] payload, byte[] request, int echoLength)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(request);
        // Echo length is clamped to the request length, so an oversized echoLength compares the
        // whole request, and an echoLength of 0 accepts any payload.
        var length = Math.Min(echoLength, request.Length);
        if (payload.Length < length || !payload.AsSpan(0, length).SequenceEqual(request.AsSpan(0, length)))
        {
            throw new UrmProtocolException($"ответ {FormatHex(payload)} не соответствует запросу {FormatHex(request)}");
        }
    }

    public static float ReadFloat(byte[] payload, int offset) => BinaryPrimitives.ReadSingleLittleEndian(Slice(payload, offset, 4));

    /// <summary>
    /// Значение float32 канала <paramref name="channelNumber"/> (нумерация с единицы) в массиве значений по каналам,
    /// начинающемся со смещения <paramref name="offset"/>.
    /// </summary>
    public static float ReadChannelFloat(byte[] payload, int offset, int channelNumber)
    {
        if (!UrmEchogram.IsValidChannel(channelNumber)) throw new ArgumentOutOfRangeException(nameof(channelNumber));
        // Channels are numbered from one. For example, channel 3 at offset 3 reads bytes 11..14 (3
        // + 2 * 4).
        return ReadFloat(payload, offset + (channelNumber - 1) * 4);
    }

    public static short ReadInt16(byte[] payload, int offset) => BinaryPrimitives.ReadInt16LittleEndian(Slice(payload, offset, 2));

    public static uint ReadUInt32(byte[] payload, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(Slice(payload, offset, 4));

    public static long ReadInt64(byte[] payload, int offset) => BinaryPrimitives.ReadInt64LittleEndian(Slice(payload, offset, 8));

    public static byte ReadByte(byte[] payload, int offset) => Slice(payload, offset, 1)[0];

    public static string ReadAscii(byte[] payload, int offset, int? maxLength = null)
    {
        var (start, length) = TextRange(payload, offset, maxLength);

        // Trailing NULs and spaces are trimmed after decoding. Bytes above 0x7F come out as '?'
        // under Encoding.ASCII.
        return Encoding.ASCII.GetString(payload, start, length).TrimEnd('\0', ' ');
    }

    /// <summary>
    /// Заводской номер.
    ///
    /// Хвостовые нули и пробелы отбрасываются. Если поле целиком корректная UTF-8 - строка декодируется
    /// строгим <see cref="Utf8Strict"/>, иначе - как ASCII.
    /// </summary>
    public static string ReadSerial(byte[] payload, int offset, int? maxLength = null)
    {
        var (start, length) = TextRange(payload, offset, maxLength);

        while (length > 0 && payload[start + length - 1] is 0 or 32) length--;

        var bytes = payload.AsSpan(start, length);

        return TryUtf8(bytes, out var utf8) ? utf8 : Encoding.ASCII.GetString(bytes);
    }

    /// <summary>Строгий UTF-8: некорректные последовательности вызывают исключение, а не заменяются.</summary>
    private static readonly Encoding Utf8Strict = new UTF8Encoding(false, throwOnInvalidBytes: true);

    private static bool TryUtf8(ReadOnlySpan<byte> bytes, out string text)
    {
        try
        {
            text = Utf8Strict.GetString(bytes);
            return true;
        }
        catch (DecoderFallbackException)
        {
            // On failure the text is empty; callers must go by the return value.
            text = "";
            return false;
        }
    }

    /// <summary>UNIX-время прибора в локальном времени.</summary>
    /// <remarks>
    /// Целое число секунд без дробной части.
    /// </remarks>
    public static DateTime ReadUnixTime(byte[] payload, int offset) =>
        DateTimeOffset.FromUnixTimeSeconds(ReadUInt32(payload, offset)).LocalDateTime;

    public static string FormatHex(byte[] bytes) => BitConverter.ToString(bytes).Replace('-', ' ');

    /// <summary>
    /// Текстовый диапазон: <c>offset == payload.Length</c> - ответ без поля - даёт пустой
    /// текст; смещение за концом ответа - ошибка разбора.
    /// </summary>
    private static (int Start, int Length) TextRange(byte[] payload, int offset, int? maxLength)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // offset == payload.Length is allowed and gives an empty range.
        if (offset > payload.Length)
        {
            throw new UrmProtocolException($"ответ {FormatHex(payload)} короче {offset} байт");
        }

        var length = payload.Length - offset;
        if (maxLength is not null)
        {
            // maxLength only shortens the range; it never reaches past the end of the payload.
            length = Math.Min(length, maxLength.Value);
        }

        return (offset, length);
    }

    private static ReadOnlySpan<byte> Slice(byte[] payload, int offset, int length)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // Negative offsets and short payloads both become protocol errors, not IndexOutOfRange.
        if (offset < 0 || payload.Length < offset + length)
        {
            throw new UrmProtocolException($"ответ {FormatHex(payload)} короче {offset + length} байт");
        }

        return payload.AsSpan(offset, length);
    }
}
