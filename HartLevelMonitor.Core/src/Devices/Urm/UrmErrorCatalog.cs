using System.Buffers.Binary;

namespace HartLevelMonitor.Core.Devices.Urm;

/// <summary>
/// Ошибки слова состояния (команда 48 и флаги спецпротокола): по записи на каждый из 32 битов.
/// Назначение битов в коде не описано, поэтому запись называет только номер бита.
/// </summary>
public static class UrmErrorCatalog
{
    public const int StatusWordLength = 4;

    /// <summary>Все 32 бита по порядку; группы идут подряд по номерам битов.</summary>
    public static readonly IReadOnlyList<UrmErrorDefinition> All = Enumerable.Range(0, 32)
        .Select(bit => new UrmErrorDefinition(
            id: $"bit{bit}",
            name: $"Бит {bit}",
            description: $"Установлен бит {bit} слова состояния прибора.",
            group: (UrmErrorGroup)(1 + bit * 5 / 32),
            bitMask: 1u << bit,
            bitOffset: bit,
            kind: UrmErrorKind.Error,
            codeName: $"BIT{bit}"))
        .ToArray();

    /// <summary>Слово состояния: 4 байта little-endian с позиции <paramref name="offset"/>.</summary>
    public static bool TryParseCmd48Status(byte[]? data, out uint statusWord, int offset = 0)
    {
        statusWord = 0;
        if (data is null || offset < 0 || data.Length < offset + StatusWordLength)
            return false;

        statusWord = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset, StatusWordLength));
        return true;
    }

    /// <summary>Обратная к <see cref="TryParseCmd48Status"/> упаковка: слово в начале буфера длиной <paramref name="length"/>.</summary>
    public static byte[] PackCmd48Status(uint statusWord, int length = StatusWordLength)
    {
        if (length < StatusWordLength)
            throw new ArgumentOutOfRangeException(nameof(length), length, "Слово состояния занимает 4 байта.");

        var data = new byte[length];
        BinaryPrimitives.WriteUInt32LittleEndian(data, statusWord);
        return data;
    }

    /// <summary>Показываемые ошибки, чьи биты установлены в слове.</summary>
    public static IReadOnlyList<UrmErrorDefinition> GetActiveErrors(uint statusWord) =>
        All.Where(error => error.IsVisible && (statusWord & error.BitMask) != 0).ToArray();

    public static IReadOnlyList<UrmErrorDefinition> GetByGroup(UrmErrorGroup group) =>
        All.Where(error => error.Group == group).ToArray();
}
