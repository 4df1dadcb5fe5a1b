/*
 * Constant table for the current firmware: it gives each of four variable slots a display name, a
 * unit and a DeviceVariable code, and it sets a 500 ms value update period.
 */
namespace HartLevelMonitor.Core.Devices.Urm;

public static class UrmDynamicVariableMap
{
    public static class CurrentFirmware
    {
        public const int ValueUpdatePeriodMs = 500;

        public const string PvName = "Расход";
        public const string PvUnit = "м³/ч";
        public const byte PvDeviceVariable = UrmDeviceVariableCodes.Flow;

        public const string SvName = "Скорость потока";
        public const string SvUnit = "м/с";
        public const byte SvDeviceVariable = UrmDeviceVariableCodes.AverageFlowVelocity;

        public const string TvName = "Скорость звука";
        public const string TvUnit = "м/с";
        public const byte TvDeviceVariable = UrmDeviceVariableCodes.AverageSoundVelocity;

        public const string QvName = "Общий счётчик";
        public const string QvUnit = "м³";
        /// <summary>
        /// The fourth slot reads the total volume counter (code 5), not the positive or negative
        /// volume counters.
        /// </summary>
        public const byte QvDeviceVariable = UrmDeviceVariableCodes.TotalVolume;
    }
}
