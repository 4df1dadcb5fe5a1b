namespace HartLevelMonitor.Core.Devices.Urm;

/// <summary>Описание одной ошибки прибора.</summary>
public sealed class UrmErrorDefinition
{
    /// <summary>Создаёт описание ошибки с её битом в слове состояния.</summary>
    public UrmErrorDefinition(
        string id, string name, string description,
        UrmErrorGroup group, uint bitMask, int bitOffset,
        UrmErrorKind kind, string codeName)
    {
        // Null strings throw; empty strings are accepted.
        Id = id ?? throw new ArgumentNullException(nameof(id));
        Name = name ?? throw new ArgumentNullException(nameof(name));
        Description = description ?? throw new ArgumentNullException(nameof(description));
        Group = group;
        // The mask and offset are stored as given. Nothing here checks that the mask equals 1 <<
        // offset, so callers must keep them in step.
        BitMask = bitMask;
        BitOffset = bitOffset;
        Kind = kind;
        CodeName = codeName ?? throw new ArgumentNullException(nameof(codeName));
    }

    /// <summary>Идентификатор ошибки.</summary>
    public string Id { get; }

    /// <summary>Имя ошибки.</summary>
    public string Name { get; }

    /// <summary>Описание ошибки.</summary>
    public string Description { get; }

    /// <summary>Группа ошибок.</summary>
    public UrmErrorGroup Group { get; }

    /// <summary>Маска бита ошибки в слове состояния.</summary>
    public uint BitMask { get; }

    /// <summary>Номер бита ошибки в слове состояния.</summary>
    public int BitOffset { get; }

    /// <summary>Вид ошибки.</summary>
    public UrmErrorKind Kind { get; }

    /// <summary>Кодовое имя ошибки.</summary>
    public string CodeName { get; }

    /// <summary>Показывается ли ошибка; резервные биты скрыты.</summary>
    public bool IsVisible => Kind != UrmErrorKind.Reserved;
}
