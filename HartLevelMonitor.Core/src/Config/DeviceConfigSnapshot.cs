/*
 * Serializable device configuration snapshot; CreatedAtUtc defaults to construction time unless
 * loaded JSON supplies it.
 */
namespace HartLevelMonitor.Core.Config;

public class DeviceConfigSnapshot
{
    public string DeviceName { get; set; } = null!;
    public string? Version { get; set; }

    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

    public List<DeviceConfigParameter> Parameters { get; set; } = new();
}
