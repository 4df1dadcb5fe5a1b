using System;

namespace HartLevelMonitor.Core.Devices.Urm;

/// <summary>
/// Поведение выхода DHF3 при отрицательном расходе.
/// </summary>
public enum UrmNegativeFlowOutput
{
    /// <summary>
    /// Each value is the byte index inside the mode cell: Frequency reads bits 0–7 and CurrentLoop
    /// reads bits 8–15. Renumbering these changes which byte is read and written.
    /// </summary>
    Frequency = 0,
    CurrentLoop = 1
}

public enum UrmFilterKind : byte
{
    Kalman = 0,
    MovingAverage = 1
}

public enum UrmPassportString : byte
{
    SerialNumber = 0,
    FirmwareRevision = 2,
    SoftwareVersion = 3,
    TdcVersion = 4
}

public enum UrmJournalResetStatus : byte
{
    Ok = 0,
    Error = 1,
    AccessDenied = 2
}

/// <summary>
/// Flags combine bitwise. Bits 5–7 have no name, so MBus | Hart gives 1 + 512 = 513.
/// </summary>
[Flags]
public enum UrmServices : uint
{
    None = 0,
    MBus = 1 << 0,
    LoRa = 1 << 1,
    CurrentLoop = 1 << 2,
    Modbus = 1 << 3,
    ServiceInterface = 1 << 4,
    Display = 1 << 8,
    Hart = 1 << 9
}

[Flags]
public enum UrmOutputInterface : uint
{
    /// <summary>
    /// Off is zero, so HasFlag(Off) is true for every value. Test for Off with equality.
    /// </summary>
    Off = 0,
    Frequency = 1 << 0,
    Pulse = 1 << 1,
    Logic = 1 << 2
}

public enum UrmLogicLevel : byte
{
    Low = 0,
    High = 1,
    Undefined = 2
}

public enum UrmEchogramDirection
{
    Forward = 0,
    Reverse = 1
}

public enum UrmJournalKind
{
    Measurements,
    Errors
}

/// <summary>
/// Numbering starts at 1, so default(UrmErrorGroup) is 0, which is not a named member.
/// </summary>
public enum UrmErrorGroup
{
    SignalQuality = 1,
    Sensors = 2,
    Medium = 3,
    Settings = 4,
    SystemHardware = 5
}

public enum UrmErrorKind
{
    Error,
    Warning,
    Reserved
}

public enum UrmParameterGroup
{
    MainMeasured = 0,
    Temperatures = 1,
    Medium = 2,
    OutputSignals = 3,
    Interfaces = 4,
    Units = 5
}

public enum UrmParameterValueType
{
    Float = 0,
    Integer = 1,
    Boolean = 2,
    String = 3,
    Enum = 4
}
