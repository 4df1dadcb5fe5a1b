/*
 * Enums that classify UltraBuoy device errors by group and by severity, from None to Failure.
 */
namespace HartLevelMonitor.Core.Devices.UltraBuoy;

public enum UltraBuoyErrorGroup
{
    EnteredRange = 0,
    Connection = 1,
    Configuration = 2,
    System = 3
}

public enum UltraBuoyErrorSeverity
{
    None = 0,
    Warning = 1,
    Failure = 2
}
