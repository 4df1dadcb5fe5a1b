namespace HartLevelMonitor.UI.Helpers;

/// <summary>
/// Конвертер единиц объема
/// </summary>
public static class VolumeUnitConverter
{
    /// <summary>
    /// Единица объема
    /// </summary>
    public enum VolumeUnit
    {
        /// <summary>
        /// These values are the ComboBox indices that GetUnitByIndex maps from, not HART unit
        /// codes. Reordering members or list items breaks that mapping.
        /// </summary>
        CubicMeters = 0,    // м. куб (куб м)
        /// <summary>
        /// US gallons use the factor 264.172 both ways. For example, 2 m³ becomes 528.344 and
        /// dividing gives back 2 m³, up to float rounding.
        /// </summary>
        USGallons = 1,      // галлон США
        Liters = 2,         // литры
        ImperialGallons = 3, // галлон (имперский)
        Barrels = 4,        // баррель
        CubicYards = 5,     // ярд куб (куб ярдов)
        CubicFeet = 6,      // фут куб (куб футов)
        CubicInches = 7     // дюйм куб (куб дюймов)
    }

    /// <summary>
    /// Получает единицу по индексу в ComboBox
    /// </summary>
    public static VolumeUnit GetUnitByIndex(int index) => index switch
    {
        0 => VolumeUnit.CubicMeters,
        1 => VolumeUnit.USGallons,
        2 => VolumeUnit.Liters,
        3 => VolumeUnit.ImperialGallons,
        4 => VolumeUnit.Barrels,
        5 => VolumeUnit.CubicYards,
        6 => VolumeUnit.CubicFeet,
        7 => VolumeUnit.CubicInches,
        _ => VolumeUnit.CubicMeters
    };

    /// <summary>
    /// Проверяет, является ли код единицы объемной
    /// </summary>
    public static bool IsVolumeUnit(byte code) => code
        switch
    {
        // This must list exactly the eight codes that GetUnitByCode maps. A code accepted here but
        // missing there would be shown as cubic meters.
        40 or 41 or 42 or 43 or 46 or 76 or 77 or 47 => true,
        _ => false
    };

    /// <summary>
    /// Получает единицу по коду HART
    /// </summary>
    public static VolumeUnit GetUnitByCode(byte code) => code
        switch
    {
        // Unknown codes become cubic meters without any error. GetCodeByUnit(GetUnitByCode(c))
        // returns c only for the codes IsVolumeUnit accepts; any other code comes back as 43.
        43 => VolumeUnit.CubicMeters, // м. куб
        40 => VolumeUnit.USGallons, // галлон США
        41 => VolumeUnit.Liters, // литры
        42 => VolumeUnit.ImperialGallons, // галлон (имперский)
        46 => VolumeUnit.Barrels, // баррель
        76 => VolumeUnit.CubicYards, // ярд куб
        77 => VolumeUnit.CubicFeet, // фут куб
        47 => VolumeUnit.CubicInches, // дюйм куб
        _ => VolumeUnit.CubicMeters // По умолчанию м. куб
    };

    /// <summary>
    /// Получает код HART по единице
    /// </summary>
    public static byte GetCodeByUnit(VolumeUnit unit) => unit switch
    {
        VolumeUnit.CubicMeters => 43,
        VolumeUnit.USGallons => 40,
        VolumeUnit.Liters => 41,
        VolumeUnit.ImperialGallons => 42,
        VolumeUnit.Barrels => 46,
        VolumeUnit.CubicYards => 76,
        VolumeUnit.CubicFeet => 77,
        VolumeUnit.CubicInches => 47,
        _ => 43
    };

    /// <summary>
    /// Получает строковое представление единицы для отображения
    /// </summary>
    public static string GetUnitString(VolumeUnit unit) => unit switch
    {
        VolumeUnit.CubicMeters => "м³",
        VolumeUnit.USGallons => "галлон США",
        VolumeUnit.Liters => "л",
        VolumeUnit.ImperialGallons => "галлон",
        VolumeUnit.Barrels => "баррель",
        VolumeUnit.CubicYards => "ярд³",
        VolumeUnit.CubicFeet => "фут³",
        VolumeUnit.CubicInches => "дюйм³",
        _ => "м³"
    };

    /// <summary>Строка единицы без надстрочных символов (для консоли и текстового вывода).</summary>
    public static string GetPlainUnitString(VolumeUnit unit) => unit switch
    {
        VolumeUnit.CubicMeters => "м3",
        VolumeUnit.USGallons => "галлон США",
        VolumeUnit.Liters => "л",
        VolumeUnit.ImperialGallons => "галлон",
        VolumeUnit.Barrels => "баррель",
        VolumeUnit.CubicYards => "ярд3",
        VolumeUnit.CubicFeet => "фут3",
        VolumeUnit.CubicInches => "дюйм3",
        _ => "м3"
    };

    /// <summary>
    /// Конвертирует значение из кубических метров в другую единицу
    /// </summary>
    public static float ConvertFromCubicMeters(float valueInCubicMeters, VolumeUnit targetUnit) => targetUnit switch
    {
        VolumeUnit.CubicMeters => valueInCubicMeters,
        VolumeUnit.USGallons => valueInCubicMeters * 264.172f, // 1 м³ = 264.172 галлона США
        VolumeUnit.Liters => valueInCubicMeters * 1000f, // 1 м³ = 1000 литров
        VolumeUnit.ImperialGallons => valueInCubicMeters * 219.969f, // 1 м³ = 219.969 имп. галлона
        VolumeUnit.Barrels => valueInCubicMeters * 6.28981f, // 1 м³ = 6.28981 баррелей
        VolumeUnit.CubicYards => valueInCubicMeters * 1.30795f, // 1 м³ = 1.30795 ярда³
        VolumeUnit.CubicFeet => valueInCubicMeters * 35.3147f, // 1 м³ = 35.3147 фута³
        VolumeUnit.CubicInches => valueInCubicMeters * 61023.7f, // 1 м³ = 61023.7 дюйма³
        _ => valueInCubicMeters
    };

    /// <summary>
    /// Конвертирует значение из указанной единицы в кубические метры
    /// </summary>
    public static float ConvertToCubicMeters(float value, VolumeUnit sourceUnit) => sourceUnit switch
    {
        VolumeUnit.CubicMeters => value,
        VolumeUnit.USGallons => value / 264.172f, // 1 галлон США = 0.003785 м³
        VolumeUnit.Liters => value / 1000f, // 1 литр = 0.001 м³
        VolumeUnit.ImperialGallons => value / 219.969f, // 1 имп. галлон = 0.004546 м³
        VolumeUnit.Barrels => value / 6.28981f, // 1 баррель = 0.158987 м³
        VolumeUnit.CubicYards => value / 1.30795f, // 1 ярд³ = 0.764555 м³
        VolumeUnit.CubicFeet => value / 35.3147f, // 1 фут³ = 0.0283168 м³
        VolumeUnit.CubicInches => value / 61023.7f, // 1 дюйм³ = 0.0000163871 м³
        _ => value
    };
}
