using System;

namespace HartLevelMonitor.Core.Devices.Urm
{
    /// <summary>
    /// Паспортные данные прибора: серийный номер, версии, контрольная сумма
    /// прошивки и время прибора.
    /// </summary>
    public sealed record UrmDevicePassport(
        string SerialNumber,
        string FirmwareRevision,
        string SoftwareVersion,
        string TdcVersion,
        ushort FirmwareCrc,
        DateTime DeviceTime);
}
