namespace HartLevelMonitor.Core.Devices.Urm;

/// <summary>
/// The five parameters the instrument's own display calls «Параметры переднего фронта» -
/// what counts as an arrival of the ultrasound and where the search happens.
/// </summary>
public sealed record UrmUltrasoundSignalSettings(
    uint ThresholdPercent,
    uint SearchWindowMicroseconds,
    uint WindowStartMicroseconds,
    uint FrequencyKilohertz,
    uint PulseCount
)
{
    /// <summary>
    /// The record itself accepts any uint values; the limits come from UrmUltrasoundSignalRules.
    /// </summary>
    public string? RejectReason() => UrmUltrasoundSignalRules.RejectReason(this);
}
