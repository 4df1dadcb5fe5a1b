using System.Diagnostics;
using System.IO;
using HartLevelMonitor.Drivers;
using Xunit;

namespace HartLevelMonitor.Tests;

/// <summary>Starts the device stand-in on the pty link (stubs/hart-link.sh) and stops it on dispose.</summary>
public sealed class StandIn : IDisposable
{
    public const string Port = "/dev/ttyUSB_HART";

    private StandIn(string arguments) => Run("start " + arguments);

    /// <summary>
    /// Builds, for example, "--device URM --poll 0 " with a trailing space when extra is empty, and
    /// the script receives this text after "start".
    /// </summary>
    public static StandIn Start(string device, int poll = 0, string extra = "") =>
        new($"--device {device} --poll {poll} {extra}");

    public static void Stop() => Run("stop");

    public void Dispose() => Stop();

    /// <summary>A driver connected to the link and identified at the given polling address.</summary>
    public static async Task<(HartSerialDriver Driver, byte[]? Address)> ConnectAsync(byte poll = 0, bool scan = false)
    {
        var driver = new HartSerialDriver();
        Assert.True(await driver.ConnectAsync(Port));
        return (driver, await driver.PerformFullConnectionSequenceAsync(poll, scan));
    }

    private static void Run(string arguments)
    {
        var script = Path.Combine(RepositoryRoot, "stubs", "hart-link.sh");
        using var process = Process.Start(new ProcessStartInfo("bash", $"\"{script}\" {arguments}") { UseShellExecute = false })!;
        process.WaitForExit();
        // A nonzero exit fails the calling test at once, so a test does not go on against a link
        // whose start or stop failed.
        Assert.Equal(0, process.ExitCode);
    }

    private static string RepositoryRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the build output folder until it reaches the folder that holds the
            // solution file, where the stubs folder is looked up.
            while (!File.Exists(Path.Combine(dir.FullName, "HartLevelMonitor.sln")))
                dir = dir.Parent!;
            return dir.FullName;
        }
    }
}

[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class DeviceLinkCollection
{
    public const string Name = "device link";
}
