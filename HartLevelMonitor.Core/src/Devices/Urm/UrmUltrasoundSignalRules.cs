namespace HartLevelMonitor.Core.Devices.Urm;

/// <summary>Пересчёт частоты и разбор сопротивлений каналов УЗ-тракта.</summary>
public static class UrmUltrasoundSignalRules
{
    public const uint HertzPerKilohertz = 1000u;

    /// <summary>Частота, Гц → кГц.</summary>
    public static uint Kilohertz(uint hertz) => hertz / HertzPerKilohertz;

    /// <summary>Частота, кГц → Гц.</summary>
    public static uint Hertz(uint kilohertz)
    {
        // The limit is checked before multiplying, because uint multiplication would wrap
        // silently. The largest accepted value is 4294967 kHz.
        if (kilohertz > uint.MaxValue / HertzPerKilohertz)
        {
            throw new ArgumentOutOfRangeException(nameof(kilohertz), kilohertz,
                "Частота не помещается в прибор.");
        }
        return kilohertz * HertzPerKilohertz;
    }

    /// <summary>Сопротивления каналов из слова прибора.</summary>
    public static UrmChannelImpedance Impedance(uint raw)
    {
        // Bits 0–7 of the word are not used. The byte at bits 8–15 holds channel 1 in its high
        // nibble and Total in its low nibble. For example, 0x00005A00 gives Channel1 = 5 and Total
        // = 10.
        int first = (int)(raw >> 8) & 0xFF;
        int second = (int)(raw >> 16) & 0xFF;
        int third = (int)(raw >> 24) & 0xFF;
        return new UrmChannelImpedance(
            first >> 4 & 0xF,
            second >> 4 & 0xF,
            third >> 4 & 0xF,
            first & 0xF);
    }

    /// <summary>Причина, по которой прибор не примет настройки сигнала, либо null.</summary>
    public static string? RejectReason(UrmUltrasoundSignalSettings value)
    {
        // This uses the same limit as Hertz, so settings accepted here convert without throwing.
        if (value.FrequencyKilohertz <= uint.MaxValue / HertzPerKilohertz)
        {
            return null;
        }
        return "частота сигнала не помещается в прибор";
    }
}
