/*
 * Reports progress through a multi-step settings exchange. A cursor counts each step it is told
 * about and, when a progress sink is present, publishes a step record with the running count, the
 * total, and an optional slot and value.
 */
using System;

namespace HartLevelMonitor.UI.Modules.Urm.Services;

public readonly record struct UrmSettingsStep<TSlot>(
    int Completed,
    int Total,
    TSlot? Slot = null,
    float? Number = null,
    uint? Whole = null,
    bool? Flag = null) : IUrmExchangeStep
    where TSlot : struct;

internal sealed class UrmStepCursor<TSlot>
    where TSlot : struct
{
    private readonly IProgress<UrmSettingsStep<TSlot>>? _progress;
    private readonly int _total;
    private int _done;

    public UrmStepCursor(IProgress<UrmSettingsStep<TSlot>>? progress, int total)
    {
        _progress = progress;
        _total = total;
    }

    public void Tick() => Report(slot: null, number: null, whole: null, flag: null);

    public void Show(TSlot slot, float? number = null, uint? whole = null, bool? flag = null) =>
        Report(slot, number, whole, flag);

    /// <summary>
    /// The count advances even when there is no progress sink, so Completed always matches the
    /// number of calls: two Tick calls and one Show give Completed 3.
    /// </summary>
    private void Report(TSlot? slot, float? number, uint? whole, bool? flag)
    {
        _done++;
        _progress?.Report(new UrmSettingsStep<TSlot>(_done, _total, slot, number, whole, flag));
    }
}
