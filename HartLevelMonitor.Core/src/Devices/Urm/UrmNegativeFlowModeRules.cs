namespace HartLevelMonitor.Core.Devices.Urm
{
    /// <summary>
    /// Решает, как поведут себя выход в «Частоту» и токовая петля при
    /// отрицательном расходе; каждому показателю отведён свой байт ячейки.
    /// </summary>
    public static class UrmNegativeFlowModeRules
    {
        /// <summary>
        /// The order must follow the UrmNegativeFlowMode values, because Caption and ListIndex
        /// index this array by the raw value.
        /// </summary>
        public static readonly string[] Captions =
        {
            "Выводит значение по модулю",
            "Выводит по модулю только для отрицательных величин",
            "Выводит только для положительных величин",
        };

        /// <summary>
        /// Индекс в <see cref="Captions"/> по сырому байту (0=модуль,
        /// 1=только отрицательные, 2=только положительные) или -1 при значении вне диапазона.
        /// </summary>
        public static int ListIndex(uint rawByte) => rawByte > 2 ? -1 : (int)rawByte;

        /// <summary>
        /// Example: for cell 0x0201 and CurrentLoop, (0x0201 &gt;&gt; 8) &amp; 0xFF = 2, which gives
        /// DirectOnly. A byte above 2 gives null.
        /// </summary>
        public static UrmNegativeFlowMode? Mode(uint cell, UrmNegativeFlowOutput output)
        {
            var raw = (cell >> (8 * (int)output)) & 0xFFu;
            return raw switch
            {
                0 => UrmNegativeFlowMode.Absolute,
                1 => UrmNegativeFlowMode.InverseOnly,
                2 => UrmNegativeFlowMode.DirectOnly,
                _ => null,
            };
        }

        public static uint WithMode(uint cell, UrmNegativeFlowOutput output, UrmNegativeFlowMode mode)
        {
            var shift = 8 * (int)output;
            // Only the selected byte is cleared and replaced, and the other bytes are kept.
            // Example: cell 0x0201 with Frequency set to DirectOnly gives 0x0202.
            return (cell & ~(0xFFu << shift)) | ((uint)mode << shift);
        }

        public static string Caption(UrmNegativeFlowMode mode) =>
            (byte)mode < Captions.Length ? Captions[(byte)mode] : "";
    }
}
