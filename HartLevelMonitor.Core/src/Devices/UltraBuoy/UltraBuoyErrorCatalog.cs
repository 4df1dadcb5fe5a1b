/*
 * Holds a fixed, ordered table of ultrasonic buoy error conditions and exposes it either whole or
 * filtered by group. The table is a static array built once when the type is first used. Items
 * hands out that same array as a read-only list, and GetByGroup walks it lazily in declaration
 * order. Severity is kept as display text, so some entries carry a combined warning-or-failure
 * wording rather than a separate level.
 */
using System.Collections.Generic;

namespace HartLevelMonitor.Core.Devices.UltraBuoy;

public static class UltraBuoyErrorCatalog
{
    /// <summary>
    /// Declaration order here is the order that Items and GetByGroup return. Three entries are
    /// EnteredRange, two are Connection, one is Configuration and two are System.
    /// </summary>
    private static readonly UltraBuoyErrorDefinition[] All =
    {
        new(
            id: "level-below-range",
            name: "Уровень ниже нижней границы диапазона",
            description: "Рассчитанное значение уровня меньше установленного range_min.",
            group: UltraBuoyErrorGroup.EnteredRange,
            severityText: "Предупреждение"),

        new(
            id: "level-above-range",
            name: "Уровень выше верхней границы диапазона",
            description: "Рассчитанное значение уровня больше установленного range_max.",
            group: UltraBuoyErrorGroup.EnteredRange,
            severityText: "Предупреждение"),

        new(
            id: "range-invalid",
            name: "Некорректно задан диапазон измерения уровня",
            description: "Установленный пользователем range_min больше или равен range_max. Измерение уровня недоступно, измерение массы может продолжаться.",
            group: UltraBuoyErrorGroup.EnteredRange,
            severityText: "Отказ"),

        new(
            id: "loop-current",
            name: "Ошибка формирования тока петли",
            description: "По диагностике AD5421 обнаружено отклонение тока петли: ток ниже или выше нормы.",
            group: UltraBuoyErrorGroup.Connection,
            severityText: "Отказ"),

        new(
            id: "loop-voltage",
            name: "Низкое напряжение токовой петли",
            description: "Напряжение петли ниже допустимого. Ниже 12,6 В - предупреждение, ниже 6,3 В - отказ.",
            group: UltraBuoyErrorGroup.Connection,
            severityText: "Предупреждение или отказ"),

        new(
            id: "calibration-invalid",
            name: "Пользовательская калибровка отсутствует или невалидна",
            description: "Нет полной согласованной пользовательской калибровки либо её данные некорректны. Масса может отображаться по заводской характеристике, нормальный токовый выход запрещён.",
            group: UltraBuoyErrorGroup.Configuration,
            severityText: "Отказ"),

        new(
            id: "buoy-load",
            name: "Слишком малая нагрузка от буйка / вероятный обрыв буйка",
            description: "Измеренная нагрузка физически ниже допустимой с учётом модели буйка и калибровочной характеристики.",
            group: UltraBuoyErrorGroup.System,
            severityText: "Отказ"),

        new(
            id: "electronics-temperature",
            name: "Повышенная или критическая температура электроники",
            description: "Температура блока электроники выше предупредительного или критического порога. Числовые пороги будут заданы позднее.",
            group: UltraBuoyErrorGroup.System,
            severityText: "Предупреждение или отказ"),
    };

    /// <summary>
    /// Returns the backing array itself, so no copy is made on each call, and the list interface
    /// offers no setter.
    /// </summary>
    public static IReadOnlyList<UltraBuoyErrorDefinition> Items => All;

    /// <summary>
    /// This is an iterator: filtering runs only when the result is enumerated, and it runs again on
    /// each enumeration. A group with no entries yields an empty sequence, not null.
    /// </summary>
    public static IEnumerable<UltraBuoyErrorDefinition> GetByGroup(UltraBuoyErrorGroup group)
    {
        foreach (var error in All)
        {
            // Matches keep their array order, so for EnteredRange the below-range, above-range and
            // invalid-range entries come out in that order.
            if (error.Group == group)
                yield return error;
        }
    }
}
