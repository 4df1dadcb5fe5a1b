namespace HartLevelMonitor.Core.Devices.Urm;

/// <summary>Диапазон номеров каналов эхограммы.</summary>
public static class UrmEchogram
{
    /// <summary>
    /// Channels are numbered from 1. ChannelCount must stay equal to LastChannel − FirstChannel +
    /// 1.
    /// </summary>
    public const int FirstChannel = 1;
    public const int ChannelCount = 3;
    public const int LastChannel = 3;

    /// <summary>Входит ли номер канала в диапазон прибора.</summary>
    public static bool IsValidChannel(int channel) =>
        channel >= FirstChannel && channel <= LastChannel;
}

/// <summary>Отсчеты эхограммы одного луча.</summary>
public sealed class UrmEchogramTrace
{
    /// <summary>Создает луч с необязательной маской принятых отсчётов.</summary>
    public UrmEchogramTrace(
        UrmEchogramDirection direction, IReadOnlyList<short> samples,
        IReadOnlyList<bool>? received = null)
    {
        Direction = direction;
        // Samples may not be null; the mask is optional.
        Samples = samples ?? throw new ArgumentNullException(nameof(samples));
        // The mask must match the samples one to one, so that HasSample can index it with any
        // valid sample number.
        if (received is not null && received.Count != samples.Count)
        {
            throw new ArgumentException(
                "Маска отсчётов не совпадает с лучом.", nameof(received));
        }
        // A null mask means every sample counts as received.
        Received = received;
    }

    /// <summary>Направление посылки данного луча.</summary>
    public UrmEchogramDirection Direction { get; }

    /// <summary>Отсчеты в порядке возрастания номера.</summary>
    public IReadOnlyList<short> Samples { get; }

    /// <summary>Маска принятых отсчётов; null — приняты все.</summary>
    public IReadOnlyList<bool>? Received { get; }

    /// <summary>Принят ли отсчёт с данным номером.</summary>
    public bool HasSample(int index) => Received is null || Received[index];

    /// <summary>Отношение сигнал/шум, дБ, либо null.</summary>
    public float? SignalToNoiseDb { get; init; }

    /// <summary>Время прохода, мкс, либо null.</summary>
    public float? TimeOfFlightUs { get; init; }

    /// <summary>Уровень стробирования либо null.</summary>
    public float? TriggerLevel { get; init; }
}

/// <summary>Снимок эхограммы одного канала: оба луча и сведения о замере.</summary>
public sealed class UrmEchogramFrame
{
    /// <summary>Создает эхограмму канала из прямого и обратного лучей.</summary>
    /// <param name="channelNumber">Номер канала.</param>
    public UrmEchogramFrame(int channelNumber, UrmEchogramTrace forward, UrmEchogramTrace reverse)
    {
        // The channel is validated before anything is stored, so a frame never holds a number
        // outside 1–3.
        if (!UrmEchogram.IsValidChannel(channelNumber))
        {
            throw new ArgumentOutOfRangeException(nameof(channelNumber), channelNumber,
                $"Канал вне диапазона {UrmEchogram.FirstChannel}-{UrmEchogram.LastChannel}.");
        }
        ChannelNumber = channelNumber;
        Forward = forward;
        Reverse = reverse;
    }

    /// <summary>Номер канала.</summary>
    public int ChannelNumber { get; }

    /// <summary>Луч посылки в прямом направлении.</summary>
    public UrmEchogramTrace Forward { get; }

    /// <summary>Луч посылки в обратном направлении.</summary>
    public UrmEchogramTrace Reverse { get; }

    /// <summary>Уровень стробирования, %, либо null.</summary>
    public float? TriggerPercent { get; init; }
    /// <summary>Коэффициент усиления, дБ.</summary>
    public float? GainDb { get; init; }
    /// <summary>Разность времени, нс.</summary>
    public float? TimeDifferenceNs { get; init; }
    /// <summary>Запас на нижнем участке, дБ.</summary>
    public float? MarginLowDb { get; init; }
    /// <summary>Запас на верхнем участке, дБ.</summary>
    public float? MarginHighDb { get; init; }
    /// <summary>Интервал между отсчётами луча, мкс.</summary>
    public double? SampleIntervalUs { get; init; }
    /// <summary>Разрыв волны, как его передаёт прибор.</summary>
    public string? WaveGap { get; init; }

    /// <summary>Время снятия эхограммы.</summary>
    public DateTime Timestamp { get; init; } = DateTime.Now;
}
