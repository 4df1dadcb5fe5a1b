namespace HartLevelMonitor.Core.Devices.UltraBuoy;

/// <summary>
/// Конкретное условие ошибки ультразвукового буя. Код относится не ко всему устройству, а к выбранной группе:
/// одинаковые причины в разных группах представляются разными условиями без общего числового значения.
/// </summary>
public sealed class UltraBuoyErrorDefinition
{
    public UltraBuoyErrorDefinition(string id, string name, string description, UltraBuoyErrorGroup group, string severityText)
    {
        // Every string argument is required: null throws, while empty strings are accepted. The
        // group is not checked.
        Id = id ?? throw new ArgumentNullException(nameof(id));
        Name = name ?? throw new ArgumentNullException(nameof(name));
        Description = description ?? throw new ArgumentNullException(nameof(description));
        Group = group;
        SeverityText = severityText ?? throw new ArgumentNullException(nameof(severityText));
    }

    /// <summary>Стабильный внутренний идентификатор.</summary>
    public string Id { get; }

    public string Name { get; }

    public string Description { get; }

    public UltraBuoyErrorGroup Group { get; }

    /// <summary>Текстовая классификация условия (предупреждение или отказ).</summary>
    public string SeverityText { get; }
}
