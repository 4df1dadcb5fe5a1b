namespace HartLevelMonitor.Core.Devices;

/// <summary>
/// Members have no explicit values, so reordering them changes the stored numbers.
/// </summary>
public enum DeviceKind
{
    UltraFlex1300,
    Urm,
    UltraBuoy
}
