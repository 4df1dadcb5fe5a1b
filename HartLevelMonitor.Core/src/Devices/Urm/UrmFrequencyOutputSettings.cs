namespace HartLevelMonitor.Core.Devices.Urm;

/// <summary>
/// Настройки частотного выхода: верхний предел частоты, демпфирование, полная шкала, параметр выхода,
/// тумблер подачи выхода и режим при отрицательном потоке.
/// </summary>
/// <param name="MaxFrequencyHz">Верхний предел частотного выхода в герцах.</param>
/// <param name="AveragingMilliseconds">Демпфирование в миллисекундах.</param>
/// <param name="Maximum">Полная шкала в выбранной единице величины.</param>
/// <param name="QuantityCode">Параметр, от которого идёт выход (<see cref="UrmOutputQuantity"/>).</param>
/// <param name="OutputEnabled">Тумблер подачи выхода.</param>
/// <param name="NegativeFlow">Режим выхода при отрицательном потоке; у части приборов отсутствует.</param>
public sealed record UrmFrequencyOutputSettings(
    uint MaxFrequencyHz,
    uint AveragingMilliseconds,
    float Maximum,
    uint QuantityCode,
    bool OutputEnabled,
    UrmNegativeFlowMode? NegativeFlow)
{
    /// <summary>Подпись поля калькулятора для выбранного параметра.</summary>
    public string ScaleCaption => UrmOutputQuantity.ScaleCaption(QuantityCode);
}
