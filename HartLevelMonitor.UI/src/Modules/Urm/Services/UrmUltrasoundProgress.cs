using HartLevelMonitor.Core.Devices.Urm;

namespace HartLevelMonitor.UI.Modules.Urm.Services;

/// <summary>
/// Ход операции вкладки «УЗ-сигнал»: число выполненных шагов из общего и, при чтении, прочитанное значение.
/// </summary>
public readonly record struct UrmUltrasoundProgress(
    int Completed,
    int Total,
    UrmUltrasoundSlot? Slot = null,
    uint? Whole = null,
    float? Number = null,
    UrmChannelImpedance? Impedance = null) : IUrmExchangeStep;
