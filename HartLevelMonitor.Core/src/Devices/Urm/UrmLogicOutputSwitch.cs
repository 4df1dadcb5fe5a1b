namespace HartLevelMonitor.Core.Devices.Urm;

/// <summary>
/// Состояние логического выхода: тумблер «Выход» и уровень выхода —
/// <see cref="OutputEnabled"/> и <see cref="Level"/>.
/// </summary>
public sealed record UrmLogicOutputSwitch(
    bool OutputEnabled,
    UrmLogicLevel Level);

/// <summary>
/// Режим работы индикатора: включение экрана, включение токовой петли и время работы экрана
/// <see cref="OnTimeSeconds"/> в секундах.
/// </summary>
public sealed record UrmDisplaySwitch(bool DisplayEnabled, bool CurrentLoopEnabled, ushort OnTimeSeconds);
