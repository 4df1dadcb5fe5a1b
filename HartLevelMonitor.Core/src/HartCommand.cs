/*
 * Gives names to the HART command numbers that go into the command byte, in three groups:
 * universal commands, common commands, and commands for one device family.
 */
namespace HartLevelMonitor.Core;

/// <summary>
/// Values are HART command numbers. The byte base keeps each code in one command byte (0–255).
/// Members are not in numeric order.
/// </summary>
public enum HartCommand : byte
{
    // Универсальные команды
    ReadUniqueIdentifier = 0,
    ReadPrimaryVariable = 1,
    ReadCurrentAndPercent = 2,
    ReadDynamicVariables = 3,
    WritePollingAddress = 6,
    ReadLoopConfiguration = 7,
    ReadDynamicVariableClassifications = 8,
    ReadDeviceVariables = 9,
    ReadUniqueIdentifierAssociatedWithTag = 11,
    ReadMessage = 12,
    ReadDeviceInfo = 13,
    ReadDeviceStatus = 14,
    ReadAlarmAndRange = 15,
    ReadOutputInfo = 16,
    WriteMessageField = 17,
    WriteTagDescriptorDate = 18,
    WriteFinalAssemblyNumber = 19,
    ReadLongTag = 20,
    ReadUniqueIdentifierAssociatedWithLongTag = 21,
    WriteLongTag = 22,

    // Общие команды
    WritePrimaryVariableDampingValue = 34,
    ResetConfigurationChangedFlag = 38,
    PerformSelfTest = 41,
    ReadAdditionalTransmitterStatus = 48,
    ReadAnalogAlarmValues = 140,
    ReadGraphCommand8D = 141,
    ReadGraphCommand90 = 144,
    ReadGraphCommand91 = 145,
    ReadGraphCommand93 = 147,
    ReadGraphParameters = 129,
    ReadGraphCommand99 = 153,
    WriteGraphThresholds = 152,
    WriteMessage = 248,
    /// <summary>
    /// ReadWriteDeviceMemory and ReadDeviceMemory further down both equal 251. They compare equal,
    /// and a switch cannot list both as separate case labels.
    /// </summary>
    ReadWriteDeviceMemory = 251,

    // UltraFlex 1300
    ReadDeviceMemory = 251,
    WriteDeviceMemory = 252,
    WriteLcdParameters = 155,
    ReadLcdParameters = 156,
    TrimNearZone = 154,
    /// <summary>
    /// FixedCurrentMode, TrimDACZero and TrimDACGain have the numbers 40, 45 and 46. These fall
    /// among the common-command numbers even though they are listed in this group.
    /// </summary>
    FixedCurrentMode = 40,
    TrimDACZero = 45,
    TrimDACGain = 46,
    /// <summary>
    /// Tank geometry and strapping commands come in write/read pairs on consecutive numbers, with
    /// write even and read odd: 130/131, 132/133 and 134/135.
    /// </summary>
    WriteTankGeometry = 130,
    ReadTankGeometry = 131,
    WriteStrappingRow = 132,
    ReadStrappingRow = 133,
    WriteStrappingTableSize = 134,
    ReadStrappingTableSize = 135
}
