/*
 * Holds a decoded HART reply and reads typed values from its data bytes. Each parser checks a
 * minimum length and returns null when the data is shorter. Otherwise it reads 4-byte big-endian
 * floats at fixed offsets through ReadBigEndianFloat. ParseDynamicVariables instead converts
 * through HartEndian and zeroes invalid values. GetUnitsString needs a configuration loaded in
 * ConfigurationManager.
 */
using System;
using System.Collections.Generic;

namespace HartLevelMonitor.Core
{
    /// <summary>
    /// Ответ прибора на HART-команду: код ответа, статус устройства и данные.
    /// </summary>
    public class HartResponse
    {
        public byte ResponseCode { get; set; }

        public byte DeviceStatus { get; set; }

        /// <summary>
        /// The empty default makes every parser on a fresh instance fail its length check and
        /// return null.
        /// </summary>
        public byte[] Data { get; set; } = Array.Empty<byte>();

        /// <summary>
        /// Only the response code decides success; DeviceStatus is not consulted.
        /// </summary>
        public bool IsSuccess => ResponseCode == 0;

        /// <summary>
        /// Codes that are not listed fall through to hex text; for example, 17 gives "Неизвестная
        /// ошибка: 0x11".
        /// </summary>
        public string GetErrorDescription() => ResponseCode switch
        {
            0 => "Успех",
            1 => "Неопределенная команда",
            2 => "Неверный выбор / неверные данные",
            3 => "Переданный параметр слишком большой",
            4 => "Переданный параметр слишком маленький",
            5 => "Получено слишком мало байт данных",
            6 => "Ошибка команды, специфичной для устройства",
            7 => "Устройство в режиме защиты от записи",
            8 => "Ошибка обновления (требуется сброс)",
            9 => "Ошибка нижнего предела диапазона",
            10 => "Ошибка верхнего предела диапазона",
            11 => "Ошибка обоих пределов диапазона",
            12 => "Единицы вне допустимых пределов",
            13 => "Диапазон слишком мал",
            14 => "Доступ ограничен",
            15 => "Недопустимый код единиц",
            16 => "Устройство занято",
            32 => "Команда не реализована",
            64 => "Команда не поддерживается устройством",
            96 => "Обновление не выполнено",
            128 => "Ошибка, связанная с процессом",
            _ => $"Неизвестная ошибка: 0x{ResponseCode:X2}",
        };

        /// <summary>
        /// Первичная переменная, приведённая к миллиметрам по коду единиц в первом байте.
        /// </summary>
        public float? ParsePrimaryVariable()
        {
            // Needs one unit byte plus a 4-byte float at offset 1.
            if (Data.Length < 5)
            {
                return null;
            }

            var unitCode = Data[0];
            var value = ReadBigEndianFloat(Data, 1);
            // Example: unit byte 45 with value 1.5 gives 1500. An unlisted unit code returns the
            // value unchanged.
            return unitCode switch
            {
                44 => value * 304.8f,
                45 => value * 1000f,
                47 => value * 25.4f,
                48 => value * 10f,
                _ => value,
            };
        }

        /// <summary>Ток петли и процент диапазона.</summary>
        public (float Current, float Percent)? ParseCurrentAndPercent()
        {
            if (Data.Length < 8)
            {
                return null;
            }

            // Bytes 0–3 hold the current and bytes 4–7 the percent, which is why eight bytes are
            // required.
            var current = ReadBigEndianFloat(Data, 0);
            var percent = ReadBigEndianFloat(Data, 4);
            return (current, percent);
        }

        /// <summary>
        /// Динамические переменные, начиная со второго байта. Недопустимые
        /// значения (NaN, бесконечность, слишком большие, HART-NaN 0x7FA0...)
        /// заменяются нулём.
        /// </summary>
        public float[]? ParseDynamicVariables()
        {
            if (Data.Length < 6)
            {
                return null;
            }

            var values = new List<float>();
            // Reading starts at offset 2 and stops when fewer than four bytes remain, so trailing
            // bytes are dropped. For example, 9 data bytes yield one value, taken from bytes 2–5.
            for (var offset = 2; offset + 4 <= Data.Length; offset += 4)
            {
                var value = BitConverter.ToSingle(HartEndian.ReverseIfNeeded(Data, offset, 4), 0);
                // The HART NaN test looks at the first two raw bytes in wire order, not at the
                // converted float.
                var isHartNaN = Data[offset] == 0x7F && Data[offset + 1] == 0xA0;
                var isValid = !float.IsNaN(value)
                    && !float.IsInfinity(value)
                    && Math.Abs(value) < 1e10f
                    && !isHartNaN;
                values.Add(isValid ? value : 0f);
            }

            return values.ToArray();
        }

        public (float, float, float, float)? ParseAnalogAlarmValues()
        {
            // Four floats are read at offsets 0, 4, 8 and 12.
            if (Data.Length < 16)
            {
                return null;
            }

            return (
                ReadBigEndianFloat(Data, 0),
                ReadBigEndianFloat(Data, 4),
                ReadBigEndianFloat(Data, 8),
                ReadBigEndianFloat(Data, 12));
        }

        public (byte, float, float, float)? ParseAlarmAndRange()
        {
            // Byte 0 is the alarm code and bytes 1–2 are skipped. Floats are read at offsets 3, 7
            // and 11, and the last one ends at byte 15, hence the minimum length.
            if (Data.Length < 15)
            {
                return null;
            }

            var alarmCode = Data[0];
            var first = ReadBigEndianFloat(Data, 3);
            var second = ReadBigEndianFloat(Data, 7);
            var third = ReadBigEndianFloat(Data, 11);
            return (alarmCode, first, second, third);
        }

        private static float ReadBigEndianFloat(byte[] data, int offset)
        {
            // Copying into a new array keeps Data untouched when the bytes are reversed for
            // little-endian hosts.
            var bytes = new byte[4];
            Array.Copy(data, offset, bytes, 0, 4);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }

            return BitConverter.ToSingle(bytes, 0);
        }

        /// <summary>
        /// Unlike ParseDynamicVariables, this reads from offset 0, returns null below four bytes,
        /// and keeps NaN or huge values as they are.
        /// </summary>
        public static float[]? ParseDynamicVariablesStatic(byte[] data)
        {
            if (data.Length < 4)
            {
                return null;
            }

            var values = new List<float>();
            for (var offset = 0; offset + 4 <= data.Length; offset += 4)
            {
                values.Add(ReadBigEndianFloat(data, offset));
            }

            return values.ToArray();
        }

        public string GetUnitsString()
        {
            // Empty data returns the fallback text before the configuration check, so the method
            // does not throw in that case.
            if (Data.Length < 1)
            {
                return "неизвестно";
            }

            // With data present and no configuration loaded, this throws rather than returning a
            // fallback. The unit text comes from CurrentConfiguration.GetUnits for byte 0.
            if (!ConfigurationManager.IsConfigurationLoaded)
            {
                throw new InvalidOperationException("DCF конфигурация не загружена. Программа не может работать без файла конфигурации.");
            }

            return ConfigurationManager.CurrentConfiguration.GetUnits(Data[0]);
        }
    }
}
