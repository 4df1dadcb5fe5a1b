using System;
using System.Collections.Generic;

namespace HartLevelMonitor.Core
{
    /// <summary>
    /// Один разряд байта статуса устройства HART (Command 48).
    /// </summary>
    public sealed class HartDeviceStatusBit
    {
        /// <summary>Битовая маска (как в HART: 1, 2, 4, … 128).</summary>
        public byte Mask { get; }

        /// <summary>Текст для отображения (например «Первичная переменная вне диапазона»).</summary>
        public string DisplayName { get; }

        public HartDeviceStatusBit(byte mask, string displayName)
        {
            Mask = mask;
            DisplayName = displayName;
        }
    }

    /// <summary>
    /// Каталог битов Device Status (табл. HART): строки для UI и утилиты проверки статуса.
    /// </summary>
    public static class HartDeviceStatusBits
    {
        /// <summary>Биты Device Status (HART): в ответе Command 48 / 0x30.</summary>
        public static readonly IReadOnlyList<HartDeviceStatusBit> All = new[]
        {
            new HartDeviceStatusBit(0x01, "Первичная переменная вне диапазона"),
            new HartDeviceStatusBit(0x02, "Не-первичная переменная вне диапазона"),
            new HartDeviceStatusBit(0x04, "Ток в насыщении"),
            new HartDeviceStatusBit(0x08, "Ток зафиксирован"),
            new HartDeviceStatusBit(0x10, "Проверьте статус устройства"),
            new HartDeviceStatusBit(0x20, "Холодный старт"),
            new HartDeviceStatusBit(0x40, "Конфигурация изменена"),
            new HartDeviceStatusBit(0x80, "Передатчик неисправен"),
        };

        /// <summary>Маска бита «Проверьте статус устройства» — подробные статусы в команде 48.</summary>
        public const byte MoreStatusAvailableMask = 0x10;

        /// <summary>Извлечь есть ли доступная подробная статусная информация (команда 48).</summary>
        public static bool HasMoreStatus(byte deviceStatus) => (deviceStatus & MoreStatusAvailableMask) != 0;

        /// <summary>Только установленные разряды байта Device Status (без дополнительного байта команды 48).</summary>
        public static IReadOnlyList<HartDeviceStatusBit> GetActiveBits(byte deviceStatus)
        {
            // Zero returns an empty array without allocating a list.
            if (deviceStatus == 0)
                return Array.Empty<HartDeviceStatusBit>();

            var list = new List<HartDeviceStatusBit>();
            // All covers all eight masks, so every set bit maps to an entry. Results follow the
            // order of All, lowest mask first, so 0x50 yields the 0x10 and 0x40 entries.
            foreach (var bit in All)
            {
                if ((deviceStatus & bit.Mask) != 0)
                    list.Add(bit);
            }

            return list;
        }
    }
}
