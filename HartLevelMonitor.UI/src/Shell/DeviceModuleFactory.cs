/*
 * Maps a device definition to its UI module; IsSupported lists the three device kinds it can
 * build, and Create rejects any other kind before constructing the matching module.
 */
using HartLevelMonitor.Core.Devices;
using HartLevelMonitor.UI.Shell;

namespace HartLevelMonitor.UI.Shell;

public static class DeviceModuleFactory
{
    public static bool IsSupported(DeviceKind kind) =>
        kind is DeviceKind.UltraFlex1300 or DeviceKind.Urm or DeviceKind.UltraBuoy;

    public static IDeviceModule Create(IDeviceDefinition device)
    {
        ArgumentNullException.ThrowIfNull(device);

        // Unsupported kinds are rejected up front; the switch's default arm throws the same
        // message should the two kind lists ever differ.
        if (!IsSupported(device.Kind))
        {
            throw new NotSupportedException($"Неизвестный тип устройства: {device.Kind}.");
        }

        return device.Kind switch
        {
            DeviceKind.UltraFlex1300 => new HartLevelMonitor.UI.Modules.UltraFlex1300.UltraFlex1300DeviceModule(device),
            DeviceKind.Urm => new HartLevelMonitor.UI.Modules.Urm.UrmDeviceModule(device),
            DeviceKind.UltraBuoy => new HartLevelMonitor.UI.Modules.UltraBuoy.UltraBuoyDeviceModule(device),
            _ => throw new NotSupportedException($"Неизвестный тип устройства: {device.Kind}."),
        };
    }
}
