namespace HartLevelMonitor.UI.Helpers
{
    /// <summary>
    /// Конвертор температурных единиц (Celsius/Fahrenheit) по индексу выбора
    /// и по коду единицы устройства.
    /// </summary>
    public static class TemperatureUnitConverter
    {
        public enum TemperatureUnit
        {
            Celsius = 0,
            Fahrenheit = 1
        }

        public static TemperatureUnitConverter.TemperatureUnit GetUnitByIndex(int index)
        {
            // Every index other than 1 maps to Celsius, including -1 for no selection.
            return index == 1 ? TemperatureUnit.Fahrenheit : TemperatureUnit.Celsius;
        }
        
        /// <summary>
        /// Проверка, является ли код единицы температурной единицей
        /// (32 = Celsius, 33 = Fahrenheit).
        /// </summary>
        public static bool IsTemperatureUnit(byte code)
        {
            return code == 32 || code == 33;
        }
        
        /// <summary>
        /// Получить единицу из кода единицы устройства (33 — Fahrenheit, иначе Celsius).
        /// </summary>
        public static TemperatureUnit GetUnitByCode(byte code)
        {
            switch (code)
            {
                case 33: return TemperatureUnit.Fahrenheit;
                // Every code except 33 maps to Celsius. Use IsTemperatureUnit first when a
                // non-temperature code must be told apart.
                default: return TemperatureUnit.Celsius;
            }
        }

        public static string GetUnitString(TemperatureUnit unit)
        {
            return unit == TemperatureUnit.Fahrenheit ? "°F" : "°C";
        }
    }
}
