namespace HartLevelMonitor.UI.Helpers
{
    /// <summary>
    /// Конвертер единиц измерения расстояния
    /// По умолчанию все значения хранятся в метрах
    /// </summary>
    public static class LengthUnitConverter
    {
        /// <summary>
        /// Поддерживаемые единицы измерения длины
        /// </summary>
        public enum LengthUnit
        {
            /// <summary>
            /// These numeric values are the indices that GetUnitByIndex maps for saved settings.
            /// Renumbering them changes which unit a stored setting loads as.
            /// </summary>
            Meters = 0,        // м
            Feet = 1,          // фут
            Inches = 2,        // дюйм (2.54 см)
            Centimeters = 3,   // см
            Millimeters = 4    // мм
        }

        /// <summary>
        /// Получение единицы измерения по индексу (для сохранения/загрузки настроек)
        /// </summary>
        public static LengthUnit GetUnitByIndex(int index)
        {
            // Any index outside 0..4 loads as meters.
            return index switch
            {
                0 => LengthUnit.Meters,           // м
                1 => LengthUnit.Feet,             // фут
                2 => LengthUnit.Inches,           // дюйм
                3 => LengthUnit.Centimeters,      // см
                4 => LengthUnit.Millimeters,      // мм
                _ => LengthUnit.Meters            // по умолчанию метры
            };
        }

        /// <summary>
        /// Проверка, является ли единица длиной (для параметров 1-5)
        /// </summary>
        public static bool IsLengthUnit(byte code)
        {
            // The HART unit codes accepted as lengths are 44 feet, 45 meters, 47 inches, 48
            // centimeters and 49 millimeters. Code 46 is not among them.
            return code == 44 || // Feet
                   code == 45 || // Meters
                   code == 47 || // Inches
                   code == 48 || // Centimeters
                   code == 49;   // Millimeters
        }

        /// <summary>
        /// Получение кода единицы по коду из HART команды (для параметров 1-5)
        /// </summary>
        public static LengthUnit GetUnitByCode(byte code)
        {
            // Unknown codes map to meters with no signal. Call IsLengthUnit first when a
            // non-length code must be told apart.
            return code switch
            {
                45 => LengthUnit.Meters,      // м
                44 => LengthUnit.Feet,        // фут
                47 => LengthUnit.Inches,      // дюйм
                48 => LengthUnit.Centimeters,  // см
                49 => LengthUnit.Millimeters,  // мм
                _ => LengthUnit.Meters         // по умолчанию метры (безопасное значение)
            };
        }

        /// <summary>
        /// Получение кода единицы для HART команды
        /// </summary>
        public static byte GetCodeByUnit(LengthUnit unit)
        {
            // This must stay the inverse of GetUnitByCode; for example Feet → 44 → Feet. An
            // out-of-range enum value gives 45.
            return unit switch
            {
                LengthUnit.Meters => 45,      // м
                LengthUnit.Feet => 44,        // фут
                LengthUnit.Inches => 47,      // дюйм
                LengthUnit.Centimeters => 48, // см
                LengthUnit.Millimeters => 49, // мм
                _ => 45
            };
        }

        /// <summary>
        /// Получение строки единицы измерения
        /// </summary>
        public static string GetUnitString(LengthUnit unit)
        {
            return unit switch
            {
                LengthUnit.Meters => "м",
                LengthUnit.Feet => "фут",
                LengthUnit.Inches => "дюйм",
                LengthUnit.Centimeters => "см",
                LengthUnit.Millimeters => "мм",
                _ => "м"
            };
        }

        /// <summary>
        /// Получение названия единицы для отображения
        /// </summary>
        public static string GetUnitDisplayName(LengthUnit unit)
        {
            return unit switch
            {
                LengthUnit.Meters => "метры",
                LengthUnit.Feet => "футы",
                LengthUnit.Inches => "дюймы",
                LengthUnit.Centimeters => "сантиметры",
                LengthUnit.Millimeters => "миллиметры",
                _ => "метры"
            };
        }

        /// <summary>
        /// Конвертация из метров в целевую единицу
        /// </summary>
        public static float ConvertFromMeters(float valueInMeters, LengthUnit targetUnit)
        {
            // For example, 2.5 m gives 8.2021 ft, 98.42525 in, 250 cm or 2500 mm. An out-of-range
            // enum value is returned as meters.
            return targetUnit switch
            {
                LengthUnit.Meters => valueInMeters,
                LengthUnit.Feet => valueInMeters * 3.28084f,
                LengthUnit.Inches => valueInMeters * 39.3701f,
                LengthUnit.Centimeters => valueInMeters * 100,
                LengthUnit.Millimeters => valueInMeters * 1000,
                _ => valueInMeters
            };
        }

        /// <summary>
        /// Конвертация из исходной единицы в метры
        /// </summary>
        public static float ConvertToMeters(float value, LengthUnit sourceUnit)
        {
            // Dividing by the same factors makes this the inverse of ConvertFromMeters. Because of
            // float rounding, a round trip may still differ in the last digits.
            return sourceUnit switch
            {
                LengthUnit.Meters => value,
                LengthUnit.Feet => value / 3.28084f,
                LengthUnit.Inches => value / 39.3701f,
                LengthUnit.Centimeters => value / 100,
                LengthUnit.Millimeters => value / 1000,
                _ => value
            };
        }
    }
}
