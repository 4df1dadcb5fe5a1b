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

    /// <summary>
    /// Какой показатель управляет правилом: графический дисплей или частотный выход.
    /// </summary>
    public enum UrmNegativeFlowOutput
    {
        /// <summary>
        /// Each value is the byte index inside the mode cell: Display reads bits 0–7 and Frequency
        /// reads bits 8–15. Renumbering these changes which byte is read and written.
        /// </summary>
        Display = 0,
        Frequency = 1,
    }
}
