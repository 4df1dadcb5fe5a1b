namespace HartLevelMonitor.Core.Devices.Urm
{
    /// <summary>
    /// Снимок состояния среды по точкам измерительного тракта: амплитуда,
    /// скорость звука и скорость потока.
    /// </summary>
    public sealed record UrmMediumSnapshot(
        float[] AmplitudeMv,
        float[] SoundVelocityMs,
        float[] FlowVelocityMs);

    /// <summary>
    /// Поведение показателя при отрицательном расходе.
    /// </summary>
    public enum UrmNegativeFlowMode : byte
    {
        /// <summary>Выводит значение по модулю.</summary>
        Absolute = 0,

        /// <summary>Выводит по модулю только для отрицательных величин.</summary>
        InverseOnly = 1,

        /// <summary>Выводит только для положительных величин.</summary>
        DirectOnly = 2,
    }
}
