/*
 * Models journal entries as a numbered record with an optional timestamp, and each subclass
 * supplies its own display fields. GetFields lists the subclass's GetValueFields first and adds
 * the comment last, so values always come before any comment. The two static formatters show
 * floats in the current culture and status words as fixed-width hex. Measurement records list only
 * the readings that are set, while error records always list their status word.
 */
using System.Globalization;

namespace HartLevelMonitor.Core.Devices.Urm;

/// <summary>Запись журнала прибора или программы: номер, время и комментарий.</summary>
public abstract class UrmJournalRecord
{
    protected UrmJournalRecord(int index, DateTime? timestamp, string? comment = null)
    {
        Index = index;
        Timestamp = timestamp;
        Comment = comment;
    }

    public int Index { get; }

    public DateTime? Timestamp { get; }

    public string? Comment { get; init; }

    /// <summary>Поля записи для показа; пустые поля пропускаются.</summary>
    public IEnumerable<(string Name, string Value)> GetFields()
    {
        // Subclass fields are produced lazily, so GetValueFields runs again each time the result
        // of GetFields is enumerated.
        foreach (var field in GetValueFields())
        {
            yield return field;
        }

        // A null comment and an empty comment are both skipped, so a record without a comment
        // yields only its value fields.
        if (!string.IsNullOrEmpty(Comment))
        {
            yield return ("Комментарий", Comment!);
        }
    }

    protected abstract IEnumerable<(string Name, string Value)> GetValueFields();

    /// <summary>
    /// Shows at most three decimals, drops trailing zeros and uses the UI culture: 2.5f becomes
    /// "2.5" or "2,5" depending on the culture, and 1.23456f becomes "1.235".
    /// </summary>
    protected static string Format(float value) => value.ToString("0.###", CultureInfo.CurrentCulture);

    /// <summary>
    /// Always eight uppercase hex digits after the prefix, whatever the culture: 48 becomes
    /// "0x00000030".
    /// </summary>
    protected static string FormatWord(uint word) => "0x" + word.ToString("X8", CultureInfo.InvariantCulture);
}

/// <summary>Запись журнала измерений.</summary>
public sealed class UrmMeasurementJournalRecord : UrmJournalRecord
{
    public UrmMeasurementJournalRecord(int index, DateTime? timestamp, string? comment = null)
        : base(index, timestamp, comment)
    {
    }

    /// <summary>Объём прямого потока, м³.</summary>
    public float? PositiveVolume { get; init; }

    /// <summary>Объём обратного потока, м³.</summary>
    public float? NegativeVolume { get; init; }

    /// <summary>Суммарный объём, м³.</summary>
    public float? TotalVolume { get; init; }

    /// <summary>Расход, м³/ч.</summary>
    public float? Flow { get; init; }

    /// <summary>Ток петли, мА.</summary>
    public float? LoopCurrentMa { get; init; }

    /// <summary>Последнее слово ошибок команды 48.</summary>
    public uint? StatusWord { get; init; }

    /// <summary>
    /// Properties that are not set are left out, and flow is listed before the three volumes.
    /// </summary>
    protected override IEnumerable<(string Name, string Value)> GetValueFields()
    {
        if (Flow is { } flow) yield return ("Расход", Format(flow));
        if (PositiveVolume is { } positive) yield return ("V+", Format(positive));
        if (NegativeVolume is { } negative) yield return ("V-", Format(negative));
        if (TotalVolume is { } total) yield return ("V", Format(total));
        if (LoopCurrentMa is { } current) yield return ("Ток", Format(current));
        if (StatusWord is { } word) yield return ("Статус", FormatWord(word));
    }
}

/// <summary>Запись журнала ошибок.</summary>
public sealed class UrmErrorJournalRecord : UrmJournalRecord
{
    public UrmErrorJournalRecord(int index, DateTime? timestamp, string? comment = null)
        : base(index, timestamp, comment)
    {
    }

    /// <summary>Роль, под которой произошло событие.</summary>
    public byte? Role { get; init; }

    public byte? EventCode { get; init; }

    /// <summary>Слово ошибок на момент события.</summary>
    public uint StatusWord { get; init; }

    public byte? Argument1 { get; init; }

    public byte? Argument2 { get; init; }

    protected override IEnumerable<(string Name, string Value)> GetValueFields()
    {
        // The role is turned into text by UrmAccessLevels.Describe rather than shown as a raw
        // number.
        if (Role is { } role) yield return ("Роль", UrmAccessLevels.Describe(role));
        if (EventCode is { } code) yield return ("Событие", code.ToString(CultureInfo.InvariantCulture));
        // The status word is not nullable, so it is always listed, as 0x00000000 when no bit is
        // set.
        yield return ("Статус", FormatWord(StatusWord));
        if (Argument1 is { } first) yield return ("Арг1", first.ToString(CultureInfo.InvariantCulture));
        if (Argument2 is { } second) yield return ("Арг2", second.ToString(CultureInfo.InvariantCulture));
    }
}
