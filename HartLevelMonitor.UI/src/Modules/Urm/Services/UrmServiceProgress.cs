namespace HartLevelMonitor.UI.Modules.Urm.Services;

using HartLevelMonitor.Core.Devices.Urm;

/// <summary>
/// Progress of the service settings exchange with the meter: how many steps
/// of the exchange have been done out of how many, and the value that just
/// arrived, already converted to its engineering unit.
/// </summary>
public readonly record struct UrmServiceProgress(
    int Completed,
    int Total,
    UrmServiceSlot? Slot,
    float? Number,
    uint? Whole,
    UrmFilterKind? Filter) : IUrmExchangeStep;
