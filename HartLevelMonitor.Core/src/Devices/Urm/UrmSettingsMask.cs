namespace HartLevelMonitor.Core.Devices.Urm
{
    /// <summary>
    /// Манипуляции над 32-битным регистром режимов УРМ.
    /// </summary>
    public static class UrmSettingsMask
    {
        /// <summary>
        /// With a multi-bit argument, every bit must be set. A zero argument always returns true.
        /// </summary>
        public static bool HasBit(uint mask, uint bit) => (mask & bit) == bit;

        public static uint WithBit(uint mask, uint bit, bool enabled) =>
            enabled ? mask | bit : mask & ~bit;

        /// <summary>
        /// Собирает 32-битное значение «Дополнительных сервисов»: младший байт —
        /// текущий, во втором байте бит 0 — признак включённого индикатора,
        /// бит 1 — сохранённый бит 0x200 текущего значения.
        /// </summary>
        public static uint PackDisplayServices(uint current, bool displayEnabled)
        {
            // Everything above the low byte of current is dropped except bit 0x200, which moves to
            // bit 9 of the result. Example: current 0x245 with the display on gives low 0x45 and
            // high 1|2 = 3, so the result is 0x0345.
            var low = current & 0xFFu;
            var high = (uint)((displayEnabled ? 1 : 0) | (HasBit(current, 0x200) ? 2 : 0));
            return low | (high << 8);
        }
    }
}
