/*
 * Reads one channel's echogram from the device through the shared tree exchange while background
 * polling is paused. ReadChannelAsync checks the channel and the exchange, starts a capture and
 * waits for it to become ready, then reads eleven float metrics. It then reads the forward and
 * reverse waves block by block into two TraceSamples buffers, recording each unanswered block as a
 * hole. After both waves, every hole gets one more attempt, and any failure messages that remain
 * become the frame's WaveGap text. BuildFrame combines the samples with the metrics and derives a
 * trigger level for each wave.
 */
using System.Collections.Generic;
using HartLevelMonitor.Core.Devices.Urm;

namespace HartLevelMonitor.UI.Modules.Urm.Services;

/// <summary>
/// Чтение эхограммы одного канала.
/// Последовательность:
///   1. <see cref="UrmProtocolNodes.StartSignalCapture"/> — запуск съёмки;
///   2. ожидание готовности съёмки (до 40 с);
///   3. метрики: подгруппы 25, 22, 18, 23, 24, 20, 21 и 28..31;
///   4. 80 блоков по 19 байт: сначала прямая волна (блоки 1–40),
///      затем обратная (блоки 41–80). Блоки без ответа перечитываются в конце.
/// </summary>
public sealed class UrmEchogramReader : IUrmEchogramReader
{
    /// <summary>
    /// Upper bound on the readiness wait, measured by a stopwatch started just before the first
    /// state poll.
    /// </summary>
    private const int CaptureReadyTimeoutMs = 40_000;

    /// <summary>Длина ответа на чтение блока: 3 байта заголовка + 16 байт. Чтобы не принять заглушку за сигнал.</summary>
    private const int SignalChunkLength = 19;

    /// <summary>Число блоков одной волны.</summary>
    private const int SignalChunksPerDirection = 40;

    /// <summary>Число точек в одном блоке.</summary>
    private const int PointsPerChunk = 8;

    /// <summary>Смещение первой точки в ответе на чтение блока.</summary>
    private const int SignalChunkHeaderLength = 3;

    /// <summary>Длина полной эхограммы канала: 40 блоков прямой и 40 обратной волны.</summary>
    private const int TotalChunksPerChannel = SignalChunksPerDirection * 2;

    /// <summary>
    /// Every request in this class goes through this exchange via UrmFrameRetry, which resends
    /// timed-out or mismatched frames.
    /// </summary>
    private readonly UrmTreeExchange _tree;

    /// <summary>Пауза фонового опроса на время чтения эхограммы.</summary>
    private readonly Func<CancellationToken, Task<IDisposable>> _pausePolling;

    public UrmEchogramReader(
        UrmTreeExchange tree,
        Func<CancellationToken, Task<IDisposable>> pausePolling)
    {
        _tree = tree ?? throw new ArgumentNullException(nameof(tree));
        _pausePolling = pausePolling ?? throw new ArgumentNullException(nameof(pausePolling));
    }

    /// <summary>
    /// Only UrmProtocolException raised during the sequence is caught and turned into a Fail
    /// result; other exceptions propagate. Bad input and an unavailable exchange fail before
    /// polling is paused.
    /// </summary>
    public async Task<UrmOperationResult<UrmEchogramFrame>> ReadChannelAsync(
        int channelNumber,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!UrmEchogram.IsValidChannel(channelNumber))
        {
            return UrmOperationResult<UrmEchogramFrame>.Fail(
                $"Канал {channelNumber} вне диапазона 1-3.");
        }
        if (!_tree.IsAvailable)
        {
            return UrmOperationResult<UrmEchogramFrame>.Fail("Сервис команд недоступен (сначала подключитесь).");
        }

        // The handle is disposed on every exit from the method. Polling therefore stays paused for
        // the whole sequence, including the readiness wait and the hole retries.
        using var polling = await _pausePolling(cancellationToken).ConfigureAwait(false);
        try
        {
            progress?.Report("съёмка…");
            // A fixed 600 ms pause comes before the start command and honours cancellation.
            await Task.Delay(600, cancellationToken).ConfigureAwait(false);
            // The start reply is kept so that a not-ready state already present in it counts
            // toward the readiness wait.
            var startPayload = await UrmFrameRetry.RequestAsync(_tree, UrmProtocolNodes.StartSignalCapture(channelNumber),
                cancellationToken, echoLength: 2).ConfigureAwait(false);
            await WaitCaptureReadyAsync(startPayload, cancellationToken).ConfigureAwait(false);

            progress?.Report("метрики…");
            var metrics = await ReadMetricsAsync(channelNumber, cancellationToken).ConfigureAwait(false);

            // The chunksBefore values 0 and 40 make progress numbering run from 1 to 40 for the
            // forward wave and from 41 to 80 for the reverse wave.
            var forward = await ReadTraceSamplesAsync(channelNumber, UrmEchogramDirection.Forward, 0, progress, cancellationToken).ConfigureAwait(false);
            var reverse = await ReadTraceSamplesAsync(channelNumber, UrmEchogramDirection.Reverse, SignalChunksPerDirection, progress, cancellationToken).ConfigureAwait(false);
            // This is null when there were no holes, or when every hole was filled on the retry
            // pass.
            var waveGap = await RetryHolesAsync(forward, reverse, progress, cancellationToken).ConfigureAwait(false);
            return UrmOperationResult<UrmEchogramFrame>.Ok(BuildFrame(channelNumber, metrics, forward, reverse, waveGap));
        }
        catch (UrmProtocolException ex)
        {
            return UrmOperationResult<UrmEchogramFrame>.Fail($"Эхограмма, канал {channelNumber}: {ex.Message}.");
        }
    }

    /// <summary>
    /// Ждёт готовности данных эхограммы. Готовое состояние в ответе на запуск может
    /// остаться от прошлой съёмки, поэтому сначала ждём состояния «не готово»,
    /// затем — возврата готовности. Ошибки обмена, означающие, что съёмка ещё идёт,
    /// не прерывают ожидание.
    /// </summary>
    /// <exception cref="UrmProtocolException">Таймаут ожидания готовности.</exception>
    private async Task WaitCaptureReadyAsync(byte[] startPayload, CancellationToken cancellationToken)
    {
        // If the start reply already shows not-ready, the first ready poll ends the wait. If it
        // shows ready or cannot be parsed, the loop must first see not-ready, so a ready flag left
        // over from an earlier capture is not accepted.
        bool sawPendingState = UrmProtocolNodes.TryReadSignalState(startPayload, out var state)
            && !UrmProtocolNodes.IsSignalReady(state);

        var stateRequest = UrmProtocolNodes.ReadSignalCaptureState();
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Polls are sent back to back with no delay between them. The timeout is checked only
        // here, so a request already in flight can run past 40 s.
        while (clock.ElapsedMilliseconds < CaptureReadyTimeoutMs)
        {
            cancellationToken.ThrowIfCancellationRequested();
            byte[]? response;
            try
            {
                response = await UrmFrameRetry.RequestAsync(_tree, stateRequest, cancellationToken,
                    echoLength: 2).ConfigureAwait(false);
            }
            catch (UrmProtocolException ex) when (IsCaptureStillPending(ex))
            {
                // Съёмка ещё идёт — ждём дальше.
                continue;
            }

            // A response that cannot be parsed as a state is ignored, and polling continues.
            if (UrmProtocolNodes.TryReadSignalState(response, out state))
            {
                if (!UrmProtocolNodes.IsSignalReady(state))
                {
                    sawPendingState = true;
                }
                else if (sawPendingState)
                {
                    return;
                }
            }
        }

        throw new UrmProtocolException($"съёмка формы сигнала не завершилась за {CaptureReadyTimeoutMs / 1000} с");
    }

    /// <summary>
    /// Таймаут, несоответствие ответа запросу или отсутствие результата: съёмка
    /// ещё идёт, опрос состояния продолжается.
    /// </summary>
    private static bool IsCaptureStillPending(UrmProtocolException ex)
    {
        // Classification rests on message text, so it must match the texts produced by the
        // exchange and by UrmFrameRetry. Only the timeout match ignores case.
        string text = ex.Message;
        return text.Contains("таймаут", StringComparison.OrdinalIgnoreCase)
            || text.Contains("не соответствует запросу", StringComparison.Ordinal)
            || text.Contains("нет результата после", StringComparison.Ordinal);
    }

    /// <summary>Метрики канала: порог, коэффициент, смещения и запасы.</summary>
    private async Task<ChannelMetrics> ReadMetricsAsync(int channel, CancellationToken ct)
    {
        // Each subgroup is a separate request. The value for this channel is taken from the
        // payload starting at offset 3.
        async Task<float> Read(byte subgroup)
        {
            var payload = await UrmFrameRetry.RequestAsync(_tree, UrmProtocolNodes.Measurement(subgroup), ct, echoLength: 2).ConfigureAwait(false);
            return UrmPayloadReader.ReadChannelFloat(payload, 3, channel);
        }

        // The reads are sequential and follow the subgroup order listed in the class summary. Any
        // failure aborts the whole echogram.
        float threshold = await Read(25).ConfigureAwait(false);
        float gain = await Read(22).ConfigureAwait(false);
        float timeDifference = await Read(18).ConfigureAwait(false);
        float snrUp = await Read(23).ConfigureAwait(false);
        float snrDown = await Read(24).ConfigureAwait(false);
        float timeOfFlightUp = await Read(20).ConfigureAwait(false);
        float timeOfFlightDown = await Read(21).ConfigureAwait(false);
        float dcOffsetUp = await Read(28).ConfigureAwait(false);
        float dcOffsetDown = await Read(29).ConfigureAwait(false);
        float reserveToNext = await Read(30).ConfigureAwait(false);
        float reserveToPrevious = await Read(31).ConfigureAwait(false);

        return new ChannelMetrics(
            threshold, gain, timeDifference, snrUp, snrDown, timeOfFlightUp, timeOfFlightDown,
            dcOffsetUp, dcOffsetDown, reserveToNext, reserveToPrevious);
    }

    /// <summary>Забирает одну волну по 8 точек на блок; блоки без ответа помечает как пропуски.</summary>
    private async Task<TraceSamples> ReadTraceSamplesAsync(
        int channel,
        UrmEchogramDirection direction,
        int chunksBefore,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        // The 40 blocks of a wave are requested at consecutive indices, from firstChunk to
        // firstChunk + 39.
        int firstChunk = UrmProtocolNodes.FirstSignalChunk(channel, direction);
        var trace = new TraceSamples();
        for (int local = 0; local < SignalChunksPerDirection; local++)
        {
            // For example, the reverse wave has chunksBefore = 40, so local 0 is shown as block
            // 41.
            int displayNumber = chunksBefore + local + 1;
            progress?.Report($"сигнал {displayNumber}/{TotalChunksPerChannel}");
            // A non-null result is a failure message. It is dropped on this pass, because only the
            // retry's message is reported.
            if (await TryTakeChunkAsync(firstChunk + local, trace, local, ct).ConfigureAwait(false) is not null)
            {
                // The hole stores the absolute index for the new request, the local index for the
                // buffer slot, and the display number for progress.
                trace.Holes.Add(new SignalHole(firstChunk + local, local, displayNumber));
            }
        }

        return trace;
    }

    /// <summary>
    /// Forward holes are retried before reverse holes, and each hole gets one more attempt. The
    /// Holes lists are not cleared, and remaining failure messages are joined with spaces.
    /// </summary>
    private async Task<string?> RetryHolesAsync(
        TraceSamples forward,
        TraceSamples reverse,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        var reasons = new List<string>();
        foreach (var trace in new[] { forward, reverse })
        {
            foreach (var hole in trace.Holes)
            {
                progress?.Report($"повтор {hole.DisplayNumber}/{TotalChunksPerChannel}");
                // The retry writes into the same trace at the hole's original local index, so
                // recovered points land in their proper place.
                if (await TryTakeChunkAsync(hole.AbsoluteIndex, trace, hole.LocalIndex, ct).ConfigureAwait(false) is { } reason)
                {
                    reasons.Add(reason);
                }
            }
        }

        return reasons.Count == 0 ? null : string.Join(" ", reasons);
    }

    private async Task<string?> TryTakeChunkAsync(int absoluteIndex, TraceSamples trace, int localIndex, CancellationToken ct)
    {
        try
        {
            // Nineteen bytes means a 3-byte header plus 8 points of 2 bytes each. A shorter reply
            // counts as a retryable error, and once retries run out the block becomes a hole.
            var payload = await UrmFrameRetry.RequestAsync(_tree, UrmProtocolNodes.ReadSignalChunk(absoluteIndex), ct,
                echoLength: 3, retryShortResponse: true, minimumLength: SignalChunkLength).ConfigureAwait(false);
            trace.Take(localIndex, payload);
            return null;
        }
        catch (UrmProtocolException ex)
        {
            // Only the Received flags are cleared. Values in the slot keep whatever they held,
            // which is zero if no data ever arrived.
            trace.LeaveHole(localIndex);
            return ex.Message;
        }
    }

    private static UrmEchogramFrame BuildFrame(
        int channel, ChannelMetrics m, TraceSamples forwardSamples, TraceSamples reverseSamples, string? waveGap)
    {
        // Up metrics go to the forward wave and Down metrics to the reverse wave.
        var forward = new UrmEchogramTrace(
            UrmEchogramDirection.Forward,
            forwardSamples.Values,
            forwardSamples.Received)
        {
            SignalToNoiseDb = m.SnrUp,
            TimeOfFlightUs = m.TimeOfFlightUp,
            TriggerLevel = TriggerLevel(forwardSamples, m.DcOffsetUp, m.Threshold),
        };
        var reverse = new UrmEchogramTrace(
            UrmEchogramDirection.Reverse,
            reverseSamples.Values,
            reverseSamples.Received)
        {
            SignalToNoiseDb = m.SnrDown,
            TimeOfFlightUs = m.TimeOfFlightDown,
            TriggerLevel = TriggerLevel(reverseSamples, m.DcOffsetDown, m.Threshold),
        };
        // Threshold is a fraction, so 0.35 becomes TriggerPercent 35. ReserveToPrevious maps to
        // the low margin and ReserveToNext to the high margin.
        return new UrmEchogramFrame(channel, forward, reverse)
        {
            TriggerPercent = m.Threshold * 100f,
            GainDb = m.Gain,
            TimeDifferenceNs = m.TimeDifference,
            MarginLowDb = m.ReserveToPrevious,
            MarginHighDb = m.ReserveToNext,
            WaveGap = waveGap,
        };
    }

    /// <summary>
    /// Уровень запуска на данных волны:
    ///
    ///   h = (max(W) − DC) · i + DC,
    ///
    /// где W — полученные точки волны, i — порог срабатывания (доля размаха) и
    /// DC — смещение нуля. Если ни одной точки не получено, уровня нет.
    /// </summary>
    private static float? TriggerLevel(TraceSamples samples, float dcOffset, float threshold)
    {
        // The hasValue flag lets the first received point set the maximum. As a result, a wave
        // whose points are all −50 yields −50, not the initial 0.
        bool hasValue = false;
        short maximum = 0;
        for (int index = 0; index < samples.Values.Length; index++)
        {
            // Points not received are skipped, so zero values in holes never raise the maximum.
            if (samples.Received[index] && (!hasValue || samples.Values[index] > maximum))
            {
                hasValue = true;
                maximum = samples.Values[index];
            }
        }

        if (!hasValue)
        {
            return null;
        }

        // Example: a maximum of 1200, DC of 200 and threshold of 0.5 give (1200 − 200) · 0.5 + 200
        // = 700.
        return (maximum - dcOffset) * threshold + dcOffset;
    }

    /// <summary>Точки волны эхограммы, собранные из блоков.</summary>
    private sealed class TraceSamples
    {
        /// <summary>Одна волна — 40 блоков по 8 точек.</summary>
        public short[] Values { get; } = new short[PointsPerChunk * SignalChunksPerDirection];

        /// <summary>
        /// Runs parallel to Values with 320 entries; a point is valid only where its flag is true.
        /// </summary>
        public bool[] Received { get; } = new bool[PointsPerChunk * SignalChunksPerDirection];

        /// <summary>
        /// Filled only during the first pass over a wave and read during the retry pass.
        /// </summary>
        public List<SignalHole> Holes { get; } = new();

        public void Take(int localIndex, byte[] payload)
        {
            // Example: local block 5 fills points 40 to 47. The int16 values are read at payload
            // offsets 3, 5, … 17.
            int offset = localIndex * PointsPerChunk;
            for (int index = 0; index < PointsPerChunk; index++)
            {
                Values[offset + index] = UrmPayloadReader.ReadInt16(payload, SignalChunkHeaderLength + index * 2);
                Received[offset + index] = true;
            }
        }

        public void LeaveHole(int localIndex)
        {
            // This covers the same eight-point slot that Take fills for this block.
            int offset = localIndex * PointsPerChunk;
            for (int index = 0; index < PointsPerChunk; index++)
            {
                Received[offset + index] = false;
            }
        }
    }

    /// <summary>Блок, данные которого не получены, и его номер для отображения.</summary>
    private readonly record struct SignalHole(int AbsoluteIndex, int LocalIndex, int DisplayNumber);

    /// <summary>Метрики одного канала.</summary>
    private readonly record struct ChannelMetrics(
        float Threshold,
        float Gain,
        float TimeDifference,
        float SnrUp,
        float SnrDown,
        float TimeOfFlightUp,
        float TimeOfFlightDown,
        float DcOffsetUp,
        float DcOffsetDown,
        float ReserveToNext,
        float ReserveToPrevious);
}
