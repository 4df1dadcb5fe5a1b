namespace HartLevelMonitor.UI.Modules.Urm.Services;

/// <summary>
/// The fields of the service form each progress report of page 2's exchange
/// fills: the filter slot takes the kind, the rest their number or the whole
/// value the meter keeps.
/// </summary>
public enum UrmServiceSlot
{
    /// <summary>
    /// The filter slot (selector or cell).
    /// </summary>
    Filter,

    /// <summary>
    /// The filter-coefficient slot.
    /// </summary>
    Coefficient,

    /// <summary>
    /// The first weight field.
    /// </summary>
    Weight1,

    /// <summary>
    /// The second weight field.
    /// </summary>
    Weight2,

    /// <summary>
    /// The third weight field.
    /// </summary>
    Weight3,

    /// <summary>
    /// The first path field.
    /// </summary>
    Path1,

    /// <summary>
    /// The second path field.
    /// </summary>
    Path2,

    /// <summary>
    /// The third path field.
    /// </summary>
    Path3,

    /// <summary>
    /// The first zero level.
    /// </summary>
    Zero1,

    /// <summary>
    /// The second zero level.
    /// </summary>
    Zero2,

    /// <summary>
    /// The third zero level.
    /// </summary>
    Zero3,

    /// <summary>
    /// The signal amplifier gain field.
    /// </summary>
    Gain,

    /// <summary>
    /// The measurement period field.
    /// </summary>
    Period,

    /// <summary>
    /// The delay field.
    /// </summary>
    Delay,

    /// <summary>
    /// The amplitude field.
    /// </summary>
    Amplitude,

    /// <summary>
    /// The lower flow boundary field.
    /// </summary>
    FlowMinimum,

    /// <summary>
    /// The upper flow boundary field.
    /// </summary>
    FlowMaximum,

    /// <summary>
    /// The flow cut-off field.
    /// </summary>
    FlowCutoff,

    /// <summary>
    /// The sound velocity field.
    /// </summary>
    Sound,

    /// <summary>
    /// The measuring line diameter field.
    /// </summary>
    Diameter,

    /// <summary>
    /// The flow coefficient field.
    /// </summary>
    Gk
}
