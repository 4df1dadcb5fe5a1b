/*
 * Converts current-loop calibration coefficients to and from one 32-bit device word, and fits them
 * from measured points. Unpack reads a from the low 16 bits as an unsigned count of 1/32768 and b
 * from the high 16 bits as a signed count of 1/256. Pack and RejectReason both go through TryRaw,
 * so RejectReason returns a reason exactly when Pack would throw. TryCalculate returns b scaled by
 * OffsetDisplayScale, not in the measure Pack takes.
 */
namespace HartLevelMonitor.Core.Devices.Urm;

/// <summary>Упаковка, проверка и расчёт коэффициентов калибровки токового выхода.</summary>
public static class UrmCurrentLoopCalibrationRules
{
    /// <summary>
    /// Unpacks to a = 1.0 and b = 0, because the low half is 0x8000 / 32768 and the high half is
    /// zero.
    /// </summary>
    public const uint StandardRaw = 32768u;

    const double GainScale = 32768d;
    const double OffsetScale = 256d;
    /// <summary>b on the screen is b in the device's measure times this factor.</summary>
    public const double OffsetDisplayScale = 1000d;

    /// <summary>Коэффициенты из слова прибора: младшие 16 бит — a, старшие — b.</summary>
    public static UrmCurrentLoopCalibration Unpack(uint raw)
    {
        float gain = (raw & 0xFFFFu) / (float)GainScale;
        // The short cast makes the high half signed, so 0xFF00 becomes -256, which gives b = -1.0.
        float offset = (short)(raw >> 16) / (float)OffsetScale;
        return new UrmCurrentLoopCalibration(gain, offset);
    }

    /// <summary>Слово прибора из коэффициентов.</summary>
    public static uint Pack(float a, float b)
    {
        if (!TryRaw(a, b, out ushort gain, out short offset, out string? reason))
        {
            throw new ArgumentOutOfRangeException(nameof(a), reason);
        }
        // For example, a = 1, b = -1 gives gain 32768 and offset -256, so the word is 0xFF008000.
        return gain | (uint)(ushort)offset << 16;
    }

    /// <summary>
    /// Коэффициенты по методу наименьших квадратов из измеренных
    /// и номинальных значений; b — в отображаемой мере.
    /// </summary>
    public static bool TryCalculate(
        ReadOnlySpan<double> measured, ReadOnlySpan<double> nominal,
        out double a, out double b)
    {
        a = 0d;
        b = 0d;
        if (measured.Length != nominal.Length || measured.Length < 2)
        {
            return false;
        }
        double sumMeasured = 0d;
        double sumNominal = 0d;
        double sumProduct = 0d;
        double sumSquares = 0d;
        for (int i = 0; i < measured.Length; i++)
        {
            sumMeasured += measured[i];
            sumNominal += nominal[i];
            sumProduct += measured[i] * nominal[i];
            sumSquares += measured[i] * measured[i];
        }
        double count = measured.Length;
        // This is n² times the variance of the measured values, so it is zero when every measured
        // point is equal.
        double denominator = count * sumSquares - sumMeasured * sumMeasured;
        if (denominator == 0d)
        {
            return false;
        }
        // These are the least-squares slope and intercept of nominal against measured. For
        // measured {4, 20} and nominal {4, 20}, the denominator is 256, a = 1 and the intercept is
        // 0.
        a = (count * sumProduct - sumMeasured * sumNominal) / denominator;
        double intercept = (sumNominal - a * sumMeasured) / count;
        b = intercept * OffsetDisplayScale;
        // This rejects results that overflowed, for example from huge inputs.
        return !double.IsNaN(a) && !double.IsInfinity(a) && !double.IsNaN(b) && !double.IsInfinity(b);
    }

    /// <summary>Причина, по которой прибор не примет коэффициенты, либо null.</summary>
    public static string? RejectReason(float a, float b)
    {
        if (!TryRaw(a, b, out _, out _, out string? reason))
        {
            return reason;
        }
        return null;
    }

    static bool TryRaw(float a, float b, out ushort gain, out short offset, out string? reason)
    {
        gain = 0;
        offset = 0;
        if (!Finite(a) || !Finite(b))
        {
            reason = "коэффициенты a и b - числа";
            return false;
        }
        // A tiny negative a would truncate to 0 and pass the range check, so it is rejected here
        // first.
        if (a < 0f)
        {
            reason = "коэффициент a вне диапазона прибора";
            return false;
        }
        // The accepted range of a is [0, 2): 1.5 gives 49152, while 2.0 gives 65536 and fails.
        if (!TryTruncate(a * GainScale, 0L, 65535L, out long rawGain))
        {
            reason = "коэффициент a вне диапазона прибора";
            return false;
        }
        if (!TryTruncate(b * OffsetScale, -32768L, 32767L, out long rawOffset))
        {
            reason = "коэффициент b вне диапазона прибора";
            return false;
        }
        gain = (ushort)rawGain;
        offset = (short)rawOffset;
        reason = null;
        return true;
    }

    static bool TryTruncate(double value, long min, long max, out long truncated)
    {
        truncated = 0L;
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return false;
        }
        // The bound is checked before the cast to long, because casting an out-of-range double is
        // unreliable. Values that truncate into range still pass: 65535.9 gives 65535, and
        // -32768.5 gives -32768.
        double limit = value >= 0d ? max + 1d : min - 1d;
        if (value >= 0d ? value >= limit : value <= limit)
        {
            return false;
        }
        truncated = (long)value;
        return truncated >= min && truncated <= max;
    }

    static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
