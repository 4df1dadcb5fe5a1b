namespace HartLevelMonitor.Core.Devices.Urm;

/// <summary>
/// Коды DeviceVariable в параметризации УРМ-207 и банков динамических переменных DHF3.
/// Это не идентификаторы команд 9/11 «Read Device Variables».
/// </summary>
public static class UrmDeviceVariableCodes
{
    /// <summary>
    /// Codes 0–7 are measured quantities. Codes 244–249 refer to HART dynamic-variable slots,
    /// percent of range and loop current, so every code fits in a byte.
    /// </summary>
    public const byte Flow = 0;
    public const byte AverageFlowVelocity = 1;
    public const byte AverageSoundVelocity = 2;
    public const byte PositiveVolume = 3;
    public const byte NegativeVolume = 4;
    public const byte TotalVolume = 5;
    public const byte ElectronicsTemperature = 6;
    public const byte LoopCurrentSetpoint = 7;
    public const byte HartPrimaryVariable = 244;
    public const byte HartSecondaryVariable = 245;
    public const byte HartTertiaryVariable = 246;
    public const byte HartQuaternaryVariable = 247;
    public const byte HartPercentOfRange = 248;
    public const byte HartLoopCurrent = 249;
}
