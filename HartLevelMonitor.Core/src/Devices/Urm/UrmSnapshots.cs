namespace HartLevelMonitor.Core.Devices.Urm;

/// <summary>Сопротивления каналов, упакованные прибором в одно слово.</summary>
public sealed record UrmChannelImpedance(
    int Channel1,
    int Channel2,
    int Channel3,
    int Total);

/// <summary>Параметры УЗ-сигнала вместе с сопротивлениями каналов и нулями, пс.</summary>
public sealed record UrmUltrasoundSignalReadout(
    UrmUltrasoundSignalSettings Settings,
    UrmChannelImpedance Impedance,
    float Zero1Picoseconds,
    float Zero2Picoseconds,
    float Zero3Picoseconds);

/// <summary>Коэффициенты калибровки токового выхода: a — усиление, b — смещение.</summary>
public sealed record UrmCurrentLoopCalibration(
    float A,
    float B)
{
    /// <summary>Причина, по которой прибор не примет коэффициенты, либо null.</summary>
    public string? RejectReason() =>
        UrmCurrentLoopCalibrationRules.RejectReason(A, B);
}
