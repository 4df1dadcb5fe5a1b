/*
 * Writes a configuration snapshot to a JSON file and reads it back, using one indented options
 * instance for both directions. SaveAsync creates a missing parent directory and replaces any
 * existing file. LoadAsync returns null when the file is absent, and also when the JSON itself is
 * null.
 */
using System.IO;
using System.Text.Json;

namespace HartLevelMonitor.Core.Config;

public static class DeviceConfigSerializer
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true
    };

    public static async Task SaveAsync(DeviceConfigSnapshot snapshot, string path)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        using var stream = File.Create(path);
        await JsonSerializer.SerializeAsync(stream, snapshot, Options);
    }

    public static async Task<DeviceConfigSnapshot?> LoadAsync(string path)
    {
        if (!File.Exists(path))
            return null;

        using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<DeviceConfigSnapshot>(stream, Options);
    }
}
