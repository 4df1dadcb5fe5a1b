/*
 * Keeps one smoothed millimetre value each for the level and distance parameter codes, and updates
 * it every time ApplyTo rewrites a snapshot in place. The first reading for a code only seeds that
 * state and passes through unchanged. Later readings are blended with the previous smoothed value
 * and returned in the device's own unit, so the smoothing does not depend on which unit the device
 * reports.
 */
using HartLevelMonitor.UI.Services;

namespace HartLevelMonitor.UI.Helpers;

/// <summary>
/// Адаптивный фильтр значений уровня и дистанции. Работает в миллиметрах независимо от единиц прибора:
/// значение переводится в миллиметры, фильтруется рекурсивным фильтром с адаптивным весом от скачка,
/// а результат переводится обратно в исходные единицы.
/// </summary>
public sealed class AdaptiveLengthFilter {
    public const int LevelParamCode = 1;
    public const int DistanceParamCode = 2;

    /// <summary>
    /// These are limits on the absolute jump between the new raw reading and the previous smoothed
    /// value: the bigger the jump, the more weight the new reading gets.
    /// </summary>
    private const float FilterThreshold1Mm = 3f;
    private const float FilterThreshold2Mm = 10f;
    private const float FilterThreshold3Mm = 100f;

    /// <summary>
    /// Consulted only when the snapshot's unit code is not a length unit; if it is null as well,
    /// metres are assumed.
    /// </summary>
    private readonly Func<LengthUnitConverter.LengthUnit>? _getCurrentLengthUnit;
    private float? _filteredLevelMm;
    private float? _filteredDistanceMm;

    public AdaptiveLengthFilter(Func<LengthUnitConverter.LengthUnit>? getCurrentLengthUnit = null) {
        _getCurrentLengthUnit = getCurrentLengthUnit;
    }

    /// <summary>Фильтрует уровень и дистанцию прочитанного снимка напрямую, перезаписывая значения в нём.</summary>
    public void ApplyTo(HartVariableReadResult result) {
        TryApplyTo(result, LevelParamCode, ref _filteredLevelMm);
        TryApplyTo(result, DistanceParamCode, ref _filteredDistanceMm);
    }

    private void TryApplyTo(HartVariableReadResult result, int paramCode, ref float? oldFilteredMm) {
        if (!result.Values.TryGetValue(paramCode, out var deviceValue)) {
            return;
        }
        // A parameter without a unit code falls back to code 0 and is then resolved in Apply like
        // any other code.
        var deviceUnitCode = result.UnitCodes.TryGetValue(paramCode, out var code) ? code : (byte)0;
        result.Values[paramCode] = Apply(deviceValue, deviceUnitCode, ref oldFilteredMm);
    }

    private float Apply(float deviceValue, byte deviceUnitCode, ref float? oldFilteredMm) {
        var deviceUnit = LengthUnitConverter.IsLengthUnit(deviceUnitCode)
            ? LengthUnitConverter.GetUnitByCode(deviceUnitCode)
            : _getCurrentLengthUnit?.Invoke() ?? LengthUnitConverter.LengthUnit.Meters;
        var rawMm = LengthUnitConverter.ConvertFromMeters(
            LengthUnitConverter.ConvertToMeters(deviceValue, deviceUnit),
            LengthUnitConverter.LengthUnit.Millimeters);
        // On the first reading the state is only seeded, and the device value comes back
        // untouched.
        if (oldFilteredMm is null) {
            oldFilteredMm = rawMm;
            return deviceValue;
        }
        var old = oldFilteredMm.Value;
        var delta = Math.Abs(rawMm - old);
        float filteredMm;
        // With old = 1000 mm and raw = 1200, delta = 200 > 100, giving (1000 + 3·1200)/4 = 1150;
        // raw = 1005 gives delta 5 > 3, so (7·1000 + 1005)/8 = 1000.625.
        if (delta == 0) {
            filteredMm = rawMm;
        } else if (delta > FilterThreshold3Mm) {
            filteredMm = (old + 3 * rawMm) / 4;
        } else if (delta > FilterThreshold2Mm) {
            filteredMm = (old + rawMm) / 2;
        } else if (delta > FilterThreshold1Mm) {
            filteredMm = (old * 7 + rawMm) / 8;
        } else {
            filteredMm = (old * 15 + rawMm) / 16;
        }
        // The stored state stays in millimetres, so a later change of device unit does not corrupt
        // the blend.
        oldFilteredMm = filteredMm;
        return LengthUnitConverter.ConvertFromMeters(
            LengthUnitConverter.ConvertToMeters(filteredMm, LengthUnitConverter.LengthUnit.Millimeters),
            deviceUnit);
    }
}
