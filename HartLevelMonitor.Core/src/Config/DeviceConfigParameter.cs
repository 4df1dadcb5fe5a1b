/*
 * Immutable record of one configuration entry: its name, type and value, all held as strings.
 */
namespace HartLevelMonitor.Core.Config;

public record DeviceConfigParameter(string Name, string Type, string Value);
