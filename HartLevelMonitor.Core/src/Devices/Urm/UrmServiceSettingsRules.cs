/*
 * Holds the URM service settings record, converts its raw instrument values to and from displayed
 * units, and checks a record before use. GainDb and GainRaw map the 32-bit gain counter to
 * decibels and back. FilterKind, UnpackFilter and PackFilter decode the filter type and its
 * coefficient. TimeConstantSeconds derives the averaging time from the filter and the measurement
 * period. RejectReason tests the fields in a fixed order and returns the first failing message, or
 * null when every rule passes.
 */
namespace HartLevelMonitor.Core.Devices.Urm;

/// <summary>
/// Values are held in displayed units (decibels, microseconds, millivolts), not as raw counters;
/// RejectReason should pass before GainRaw or PackFilter are applied to them.
/// </summary>
public sealed record UrmServiceSettings(
    float DelayMicroseconds,
    float AmplitudeMillivolts,
    float GainDecibels,
    UrmFilterKind? Filter,
    float FilterCoefficient,
    float FlowMinimum,
    float FlowMaximum,
    float FlowCutoff,
    uint MeasurementPeriodMilliseconds,
    float SoundSpeedMetersPerSecond,
    float Weight1,
    float Weight2,
    float Weight3,
    float Path1Millimeters,
    float Path2Millimeters,
    float Path3Millimeters,
    float Zero1Picoseconds,
    float Zero2Picoseconds,
    float Zero3Picoseconds,
    float DiameterMillimeters,
    float Gk
)
{
    public string? RejectReason() => UrmServiceSettingsRules.RejectReason(this);
}

public static class UrmServiceSettingsRules
{
    /// <summary>
    /// Together with GainOffsetDb this is the linear gain formula: decibels = counter × 0.001831 +
    /// 20.
    /// </summary>
    public const double GainPerCount = 0.001831;
    public const double GainOffsetDb = 20.0;

    /// <summary>A cell of the measuring circuit - a thousandth of one microsecond.</summary>
    public const float PicosecondsPerCell = 1000f;

    /// <summary>The stored length unit - a decimetre.</summary>
    public const float MillimetersPerDecimeter = 100f;

    /// <summary>
    /// A Kalman coefficient is stored as a fixed-point integer where 65536 stands for 1.0, so a raw
    /// 32768 unpacks to 0.5.
    /// </summary>
    public const float KalmanScale = 65536f;

    /// <summary>
    /// Example: a raw 10000 gives 10000 × 0.001831 + 20 = 38.31 dB.
    /// </summary>
    public static float GainDb(uint raw) => (float)(raw * GainPerCount + GainOffsetDb);

    /// <summary>
    /// The instrument's formula turned around: decibels back into the 32-bit counter.
    /// Refuses what does not fit - rather than setting it to one of its ends.
    /// </summary>
    public static uint GainRaw(float decibels)
    {
        // Example: 38.31 dB gives 18.31 / 0.001831 = 10000; anything below 20 dB goes negative and
        // throws.
        double raw = (decibels - GainOffsetDb) / GainPerCount;
        if (raw is < 0 or > uint.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(decibels), decibels,
                "Усиление вне диапазона прибора.");
        return (uint)Math.Round(raw);
    }

    /// <summary>
    /// Only 0 and 1 are known codes; any other raw value gives null, which RejectReason then
    /// refuses.
    /// </summary>
    public static UrmFilterKind? FilterKind(uint raw) => raw switch
    {
        0 => UrmFilterKind.Kalman,
        1 => UrmFilterKind.MovingAverage,
        _ => null,
    };

    /// <summary>
    /// A moving-average window, or a null kind, passes through unchanged as the whole number.
    /// </summary>
    public static float UnpackFilter(UrmFilterKind? kind, int raw) =>
        kind == UrmFilterKind.Kalman ? raw / KalmanScale : raw;

    /// <summary>
    /// Rounds to the nearest count, so 0.5 becomes 32768 for Kalman and a window of 10 stays 10.
    /// </summary>
    public static int PackFilter(UrmFilterKind kind, float displayed) =>
        (int)Math.Round(kind == UrmFilterKind.Kalman ? displayed * KalmanScale : displayed);

    /// <summary>
    /// The averaging term of the failure logic - a moving average averages half its window,
    /// a Kalman filter follows for a time of −period / ln(1 − k).
    /// </summary>
    public static float? TimeConstantSeconds(
        UrmFilterKind? kind, float coefficient, uint periodMilliseconds) =>
        kind == UrmFilterKind.MovingAverage
            ? MovingAverageTimeConstantSeconds(coefficient, periodMilliseconds)
            : KalmanTimeConstantSeconds(kind, coefficient, periodMilliseconds);

    public static float? KalmanTimeConstantSeconds(
        UrmFilterKind? kind, float coefficient, uint periodMilliseconds)
    {
        // Limiting k to the open interval (0, 1) keeps ln(1 − k) finite and negative, so the
        // result is a finite positive time; any kind other than Kalman, including null, gives
        // null.
        if (kind != UrmFilterKind.Kalman || coefficient <= 0f || coefficient >= 1f)
            return null;
        // Dividing the period by 1000 turns milliseconds into seconds; 1000 ms and k = 0.5 give −1
        // / ln 0.5 ≈ 1.44 s.
        float cycle = periodMilliseconds / PicosecondsPerCell;
        return -cycle / MathF.Log(1f - coefficient);
    }

    private static float? MovingAverageTimeConstantSeconds(
        float window, uint periodMilliseconds)
    {
        if (!Whole(window)) return null;
        float cycle = periodMilliseconds / PicosecondsPerCell;
        // Example: a window of 10 at 500 ms gives 10 × 0.5 / 2 = 2.5 s; a fractional window gives
        // null.
        return window * cycle / 2f;
    }

    /// <summary>
    /// Out-of-range coefficients are refused rather than rounded.
    /// </summary>
    public static string? RejectReason(UrmServiceSettings value)
    {
        if (!Finite(value.DelayMicroseconds) || value.DelayMicroseconds < 0)
            return "задержка - число от нуля";
        if (!Finite(value.AmplitudeMillivolts) || value.AmplitudeMillivolts < 0)
            return "амплитуда - число от нуля";
        // The upper bound matches the counter limit in GainRaw, so an accepted gain can be
        // converted without throwing.
        if (!Finite(value.GainDecibels) || value.GainDecibels < GainOffsetDb
            || (value.GainDecibels - GainOffsetDb) / GainPerCount > uint.MaxValue)
            return "коэффициент усиления - не меньше 20 дБ и в пределах прибора";
        if (value.Filter is not (UrmFilterKind.MovingAverage or UrmFilterKind.Kalman))
            return "выберите тип фильтра";
        if (value.Filter == UrmFilterKind.Kalman
            && (!Finite(value.FilterCoefficient) || value.FilterCoefficient <= 0
                || value.FilterCoefficient >= 1))
            return "коэффициент Калмана - число между 0 и 1";
        if (value.Filter == UrmFilterKind.MovingAverage && !Whole(value.FilterCoefficient))
            return "окно скользящего среднего - целое от нуля";
        // The minimum, maximum and cutoff are each checked on their own and not compared with one
        // another.
        if (!Finite(value.FlowMinimum) || value.FlowMinimum < 0)
            return "Q мин. - число от нуля";
        if (!Finite(value.FlowMaximum) || value.FlowMaximum <= 0)
            return "Q макс. - число больше нуля";
        if (!Finite(value.FlowCutoff) || value.FlowCutoff < 0)
            return "Q отсечки - число от нуля";
        if (!Finite(value.SoundSpeedMetersPerSecond) || value.SoundSpeedMetersPerSecond <= 0)
            return "скорость звука - число больше нуля";
        // A weight of zero is accepted, but the path lengths, diameter and Gk on the next lines
        // must be strictly positive.
        if (!NonNegative(value.Weight1) || !NonNegative(value.Weight2) || !NonNegative(value.Weight3))
            return "весовые коэффициенты - числа от нуля";
        if (!Positive(value.Path1Millimeters) || !Positive(value.Path2Millimeters) || !Positive(value.Path3Millimeters))
            return "пути каналов - числа больше нуля";
        // Zero offsets may take either sign as long as they are finite.
        if (!Finite(value.Zero1Picoseconds) || !Finite(value.Zero2Picoseconds) || !Finite(value.Zero3Picoseconds))
            return "смещения нуля - числа";
        if (!Positive(value.DiameterMillimeters))
            return "Ду - число больше нуля";
        if (!Positive(value.Gk))
            return "Gk - число больше нуля";
        return null;
    }

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    private static bool NonNegative(float value) => Finite(value) && value >= 0;
    private static bool Positive(float value) => Finite(value) && value > 0;
    /// <summary>
    /// The cap of half of uint.MaxValue keeps an accepted window inside the int range that
    /// PackFilter casts to.
    /// </summary>
    private static bool Whole(float value) =>
        Finite(value) && value >= 0 && value <= uint.MaxValue / 2 && value == MathF.Round(value);
}
