namespace HartLevelMonitor.Core.Devices.Urm;

/// <summary>
/// Настройки импульсного выхода: вес импульса — <see cref="Weight"/>, период обновления в миллисекундах —
/// <see cref="UpdateMilliseconds"/>, длительность импульса и пауза между импульсами в микросекундах —
/// <see cref="PulseMicroseconds"/> и <see cref="PauseMicroseconds"/>, код единицы веса — <see cref="UnitCode"/>
/// и тумблер подачи выхода — <see cref="OutputEnabled"/>.
/// </summary>
public sealed record UrmPulseOutputSettings(
    uint Weight,
    uint UpdateMilliseconds,
    uint PulseMicroseconds,
    uint PauseMicroseconds,
    uint UnitCode,
    bool OutputEnabled)
{
    /// <summary>
    /// Подпись поля калькулятора по коду единицы: 0 — литры, 1 — кубометры, иначе подпись без единицы.
    /// </summary>
    public string WeightCaption => UnitCode switch
    {
        0 => "Вес импульса (л)",
        1 => "Вес импульса (м³)",
        _ => "Вес импульса"
    };
}
