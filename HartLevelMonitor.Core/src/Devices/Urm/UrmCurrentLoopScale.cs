using System;

namespace HartLevelMonitor.Core.Devices.Urm;

/// <summary>
/// Границы токовой петли: полная шкала тока и параметр, за которым ток следует.
/// </summary>
/// <param name="Maximum">
/// Полная шкала тока в отображаемом виде — миллиамперах; в устройстве хранится в сотых долях
/// (см. <see cref="UrmCurrentLoopScaleValue"/>).
/// </param>
/// <param name="QuantityCode">Код параметра, за которым ток следует.</param>
/// <param name="AveragingMilliseconds">Демпфирование в миллисекундах; 0 — без демпфирования.</param>
/// <param name="NegativeFlow">Режим петли при отрицательном потоке; у части приборов отсутствует.</param>
public sealed record UrmCurrentLoopScale(
    float Maximum,
    uint QuantityCode,
    uint AveragingMilliseconds,
    UrmNegativeFlowMode? NegativeFlow)
{
    /// <summary>Подпись поля калькулятора для параметра, за которым следует ток.</summary>
    public string Caption => UrmOutputQuantity.ScaleCaption(QuantityCode);
}

/// <summary>
/// Перевод полной шкалы токовой петли между отображаемым значением (миллиамперы) и значением в памяти
/// (сотые доли миллиампера): 20,5 мА в памяти — 2050.
/// </summary>
public static class UrmCurrentLoopScaleValue
{
    /// <summary>Сотых долей миллиампера в одном миллиампере — множитель масштабирования этого параметра.</summary>
    public const int Hundredths = 100;

    /// <summary>Возвращает полную шкалу тока в миллиамперах из значения, прочитанного из устройства.</summary>
    public static float FromCell(uint raw) => raw / (float)Hundredths;

    /// <summary>
    /// Возвращает полную шкалу тока в сотых долях миллиампера для записи в устройство и признак
    /// допустимости значения: результат должен быть положительным и умещаться в ячейку.
    /// NaN, бесконечность, ноль и отрицательное значение отвергаются.
    /// </summary>
    public static bool TryToCell(float displayed, out uint raw)
    {
        // On every rejected input the caller gets 0.
        raw = 0;
        if (float.IsNaN(displayed) || float.IsInfinity(displayed) || displayed <= 0) return false;
        // The multiplication runs in float precision and rounds half to even, so 20.5 mA gives
        // 2050 and 0.125 mA (12.5 hundredths) gives 12.
        double scaled = Math.Round(displayed * Hundredths, MidpointRounding.ToEven);
        // Small positive inputs can round to zero, such as 0.004 mA giving 0, so the check is on
        // the rounded value. The upper bound keeps the cast to uint in range.
        if (scaled < 1 || scaled > uint.MaxValue) return false;
        raw = (uint)scaled;
        return true;
    }
}
