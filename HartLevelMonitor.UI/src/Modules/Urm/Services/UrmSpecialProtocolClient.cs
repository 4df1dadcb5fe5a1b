/*
 * Runs command 128 special-protocol sessions over a frame sender supplied by the caller: it sends
 * the request frame, waits, then polls with frames that carry a null body. One semaphore lets only
 * one session use the sender at a time, and full sessions, single-poll initiations and error-flag
 * reads all share it. The response code decides the next step: OkCode ends the session with the
 * frame's data, a pending code keeps polling, and other codes fail. When polling fails or runs
 * out, a short drain reads late frames, so a reply that arrives after the budget can still be
 * returned.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using HartLevelMonitor.Core.Devices.Urm;

namespace HartLevelMonitor.UI.Modules.Urm.Services;

public sealed class UrmSpecialProtocolResult
{
    private UrmSpecialProtocolResult(
        bool success,
        byte statusCode,
        string message,
        byte[]? payload,
        Core.HartResponse? response,
        uint? errorFlags)
    {
        Success = success;
        StatusCode = statusCode;
        Message = message;
        Payload = payload;
        Response = response;
        ErrorFlags = errorFlags;
    }

    public bool Success { get; }
    public byte StatusCode { get; }
    public string Message { get; }
    public byte[]? Payload { get; }
    public Core.HartResponse? Response { get; }
    public uint? ErrorFlags { get; }

    /// <summary>
    /// StatusCode and Message come from the response, so a success still records which code ended
    /// the session; only the error-flag read fills errorFlags.
    /// </summary>
    public static UrmSpecialProtocolResult Ok(
        byte[]? payload,
        Core.HartResponse response,
        uint? errorFlags = null) =>
        new(true, response.ResponseCode, UrmSpecialProtocolStatus.Describe(response.ResponseCode), payload, response, errorFlags);

    /// <summary>
    /// When no payload is given the response data is kept, so a failed session still exposes what
    /// the device sent; ErrorFlags is always null here.
    /// </summary>
    public static UrmSpecialProtocolResult Fail(
        byte statusCode,
        string message,
        Core.HartResponse? response = null,
        byte[]? payload = null) =>
        new(false, statusCode, message, payload ?? response?.Data, response, null);
}

/// <summary>
/// Сессия спецпротокола URM (команда 128): инициация → задержка → опросы до результата.
/// </summary>
public sealed class UrmSpecialProtocolClient : IDisposable
{
    /// <summary>
    /// Status reported for a missing response or a closed session, where no device code is
    /// available.
    /// </summary>
    private const byte TransportFailureCode = 0xFF;
    private const byte OkCode = 0;
    private const byte TooFewDataBytesCode = 5;
    private const byte RequestTooLongCode = 36;
    /// <summary>
    /// A request body must be 1 to 22 bytes; only the full-session path checks this.
    /// </summary>
    private const int MaxRequestBodyLength = 22;

    /// <summary>
    /// Sends one frame and returns its result; a null body is used for polls, and a result with no
    /// Response is treated as a transport failure.
    /// </summary>
    private readonly Func<byte[]?, CancellationToken, Task<UrmCommandResult>> _sendFrame;
    /// <summary>
    /// Keeps one session's request and polls from interleaving with another caller's frames.
    /// </summary>
    private readonly SemaphoreSlim _session = new(1, 1);
    private bool _disposed;

    public UrmSpecialProtocolClient(
        Func<byte[]?, CancellationToken, Task<UrmCommandResult>> sendFrame)
    {
        _sendFrame = sendFrame ?? throw new ArgumentNullException(nameof(sendFrame));
    }

    /// <summary>
    /// Полная сессия спецпротокола: инициация запроса → задержка 600 мс → до 10 опросов
    /// (до 20, если на последнем из них ответ всё ещё в ожидании).
    /// </summary>
    public Task<UrmSpecialProtocolResult> ExecuteAsync(
        byte[] requestPayload,
        CancellationToken cancellationToken = default) =>
        ExecuteAsync(requestPayload, interRequestDelayMs: 600, maxPolls: 10, cancellationToken);

    /// <summary>
    /// Инициация запроса и один опрос после задержки, без ожидания окончательного результата.
    /// </summary>
    public async Task<UrmSpecialProtocolResult> InitiateAsync(
        byte[] requestPayload,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(requestPayload);
        // The flag is checked both before and after taking the semaphore, because Dispose can run
        // while this call waits.
        if (_disposed)
            return SessionClosed();

        try
        {
            // A cancelled wait throws before the semaphore is taken, so the finally block is never
            // reached and nothing is released.
            await _session.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (ObjectDisposedException)
        {
            return SessionClosed();
        }

        try
        {
            if (_disposed)
                return SessionClosed();

            return await InitiateLockedAsync(requestPayload, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            try
            {
                _session.Release();
            }
            catch (ObjectDisposedException)
            {
                // Клиент уже освобождён.
            }
        }
    }

    /// <summary>
    /// Чтение флагов ошибок вычислителя: cmd 128, подтверждение 0x00 и 4 байта флагов ошибок LE.
    /// Та же сессия «инициация → задержка → опрос».
    /// </summary>
    public async Task<UrmSpecialProtocolResult> ReadErrorFlagsAsync(
        CancellationToken cancellationToken = default)
    {
        // Uses the full session with its default delay and poll budget; a failed session is
        // returned unchanged.
        var result = await ExecuteAsync(
            UrmSpecialProtocol.BuildErrorFlagsRequest(),
            cancellationToken).ConfigureAwait(false);

        if (!result.Success)
            return result;

        // Parsing and the confirmation byte are checked separately, so the message tells a
        // malformed reply from a refused one; both failures keep the response and payload.
        if (!UrmSpecialProtocol.TryParseErrorFlagsResponse(result.Payload, out var flags, out var confirmation))
        {
            return UrmSpecialProtocolResult.Fail(
                result.StatusCode,
                "Cmd 128: ответ не разобран как флаги ошибок (ожидались группа 0x02, подгруппа 0x00, подтверждение и 4 байта LE).",
                result.Response,
                result.Payload);
        }

        if (confirmation != 0x00)
        {
            return UrmSpecialProtocolResult.Fail(
                result.StatusCode,
                $"Cmd 128: чтение флагов ошибок, подтверждение 0x{confirmation:X2} (ожидалось 0x00).",
                result.Response,
                result.Payload);
        }

        // Response is non-null here because every successful result is built by Ok from a
        // response.
        return UrmSpecialProtocolResult.Ok(result.Payload, result.Response!, flags);
    }

    /// <summary>
    /// Bad body lengths return failures with protocol status codes, while a bad delay or poll count
    /// throws; the public overloads only pass 600 ms and 10 polls.
    /// </summary>
    private async Task<UrmSpecialProtocolResult> ExecuteAsync(
        byte[] requestPayload,
        int interRequestDelayMs,
        int maxPolls,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(requestPayload);
        // An empty body fails with TooFewDataBytesCode and a 23-byte body with RequestTooLongCode,
        // both before any frame is sent.
        if (requestPayload.Length < 1)
        {
            return UrmSpecialProtocolResult.Fail(
                TooFewDataBytesCode,
                "Спецпротокол: пустой путь команды.");
        }

        if (requestPayload.Length > MaxRequestBodyLength)
        {
            return UrmSpecialProtocolResult.Fail(
                RequestTooLongCode,
                $"Спецпротокол: тело запроса {requestPayload.Length} байт, максимум {MaxRequestBodyLength}.");
        }

        if (interRequestDelayMs < 0)
            throw new ArgumentOutOfRangeException(nameof(interRequestDelayMs));
        if (maxPolls < 1)
            throw new ArgumentOutOfRangeException(nameof(maxPolls));

        if (_disposed)
            return SessionClosed();

        try
        {
            await _session.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (ObjectDisposedException)
        {
            return SessionClosed();
        }

        try
        {
            if (_disposed)
                return SessionClosed();

            return await ExecuteLockedAsync(
                requestPayload,
                interRequestDelayMs,
                maxPolls,
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            try
            {
                _session.Release();
            }
            catch (ObjectDisposedException)
            {
                // Клиент уже освобождён.
            }
        }
    }

    private async Task<UrmSpecialProtocolResult> InitiateLockedAsync(
        byte[] requestPayload,
        CancellationToken cancellationToken)
    {
        var first = await _sendFrame(requestPayload, cancellationToken).ConfigureAwait(false);
        if (first.Response is null)
            return TransportFail(first.Message);

        var code = first.Response.ResponseCode;
        // Only OkCode or a pending code lets the session continue; any other code on the request
        // frame ends it at once.
        if (code != OkCode && !UrmSpecialProtocolStatus.IsPending(code))
            return FailStatus(first.Response);

        // The delay here is fixed at 600 ms and does not depend on any caller value.
        await DelayAsync(600, cancellationToken).ConfigureAwait(false);

        var poll = await _sendFrame(null, cancellationToken).ConfigureAwait(false);
        // If the poll gets no response, the request's own response is used instead, so a lost poll
        // still yields success.
        var pollResponse = poll.Response ?? first.Response;
        // The poll fails only on a definite code other than OkCode and TooFewDataBytesCode; this
        // call does not wait for the final result, so pending also counts as success.
        if (poll.Response is not null
            && !UrmSpecialProtocolStatus.IsPending(poll.Response.ResponseCode)
            && poll.Response.ResponseCode is not OkCode
                                          and not TooFewDataBytesCode)
        {
            return FailStatus(poll.Response);
        }

        // Null or empty data becomes an empty array, so Payload is never null on this path.
        var payload = pollResponse.Data is { Length: > 0 } ? pollResponse.Data : [];
        return UrmSpecialProtocolResult.Ok(payload, pollResponse);
    }

    private async Task<UrmSpecialProtocolResult> ExecuteLockedAsync(
        byte[] requestPayload,
        int interRequestDelayMs,
        int maxPolls,
        CancellationToken cancellationToken)
    {
        var first = await _sendFrame(requestPayload, cancellationToken).ConfigureAwait(false);
        if (first.Response is null)
            return TransportFail(first.Message);

        var firstResponse = first.Response;
        var code = firstResponse.ResponseCode;
        // Data that came with the request response is kept. It becomes the result if a later poll
        // reports TooFewDataBytesCode, or the drain finds no newer matching data, but only if it
        // echoes the command path.
        byte[]? immediateOrLeftover = firstResponse.Data is { Length: > 0 } ? firstResponse.Data : null;

        if (code != OkCode && !UrmSpecialProtocolStatus.IsPending(code))
            return FailStatus(firstResponse);

        await DelayAsync(interRequestDelayMs, cancellationToken).ConfigureAwait(false);

        HartLevelMonitor.Core.HartResponse lastResponse = firstResponse;
        // Если на последнем из базовых опросов ответ всё ещё в ожидании, бюджет опросов удваивается.
        int pendingPollsBudget = maxPolls;
        for (var poll = 0; poll < pendingPollsBudget; poll++)
        {
            var poll_result = await _sendFrame(null, cancellationToken).ConfigureAwait(false);
            // A lost poll frame does not fail at once; the drain first gets up to three more
            // reads.
            if (poll_result.Response is null)
            {
                return await FailAfterDrainAsync(
                    requestPayload,
                    immediateOrLeftover,
                    firstResponse,
                    interRequestDelayMs,
                    TransportFail(poll_result.Message),
                    cancellationToken).ConfigureAwait(false);
            }

            lastResponse = poll_result.Response;
            var pollCode = lastResponse.ResponseCode;

            // OkCode returns the poll's data as it is, which may be null or empty, unlike the
            // initiate path.
            if (pollCode == OkCode)
                return UrmSpecialProtocolResult.Ok(lastResponse.Data, lastResponse);

            if (UrmSpecialProtocolStatus.IsPending(pollCode))
            {
                // With maxPolls 10, a pending reply at poll index 9 raises the budget to 20 and
                // polling runs to index 19. A pending reply at index 19 does not raise it again,
                // because the check compares with maxPolls rather than the budget.
                if (poll == maxPolls - 1)
                    pendingPollsBudget = maxPolls + maxPolls;
                await DelayAsync(interRequestDelayMs, cancellationToken).ConfigureAwait(false);
                continue;
            }

            // TooFewDataBytesCode on a poll counts as success only when the request response
            // already carried data echoing the command path; that earlier data and response then
            // form the result.
            if (pollCode == TooFewDataBytesCode
                && immediateOrLeftover is not null
                && UrmSpecialProtocol.ResponseEchoesCommandPath(immediateOrLeftover, requestPayload))
            {
                return UrmSpecialProtocolResult.Ok(immediateOrLeftover, firstResponse);
            }

            // Any other code, including TooFewDataBytesCode without usable early data, ends the
            // session without draining.
            return FailStatus(lastResponse);
        }

        // Reached only when every poll in the budget was pending; the last pending code becomes
        // the status.
        var timeout = UrmSpecialProtocolResult.Fail(
            lastResponse.ResponseCode,
            $"Cmd 128: нет результата после {maxPolls} опросов ({UrmSpecialProtocolStatus.Describe(lastResponse.ResponseCode)}).",
            lastResponse);

        return await FailAfterDrainAsync(
            requestPayload,
            immediateOrLeftover,
            firstResponse,
            interRequestDelayMs,
            timeout,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// После отказа или таймаута дочитывает запоздалые кадры: до трёх опросов в ожидании.
    /// Кадр с эхом пути запроса становится результатом, иначе возвращается исходный отказ.
    /// </summary>
    private async Task<UrmSpecialProtocolResult> FailAfterDrainAsync(
        byte[] requestPayload,
        byte[]? immediateOrLeftover,
        Core.HartResponse firstResponse,
        int interRequestDelayMs,
        UrmSpecialProtocolResult failure,
        CancellationToken cancellationToken)
    {
        // Only pending replies count toward the limit; OkCode, TooFewDataBytesCode, a final code
        // or a lost frame ends the drain at once.
        const int maxEmptyPolls = 3;
        var emptyPolls = 0;

        while (emptyPolls < maxEmptyPolls)
        {
            // A token that is already cancelled returns the original failure; cancellation during
            // the delay instead throws from Task.Delay.
            if (cancellationToken.IsCancellationRequested)
                return failure;

            await DelayAsync(interRequestDelayMs, cancellationToken).ConfigureAwait(false);
            var late = await _sendFrame(null, cancellationToken).ConfigureAwait(false);
            if (late.Response is null)
                return failure;

            var lateCode = late.Response.ResponseCode;
            if (lateCode == OkCode)
            {
                // Запоздалый кадр: его данные, если они повторяют наш путь, иначе данные
                // исходного ответа (как при мгновенном ответе).
                var fragment = late.Response.Data is { Length: > 0 } ? late.Response.Data : null;
                // Late data is returned only if it echoes this request's path, then early request
                // data is tried, so data that does not echo the path is never returned.
                if (fragment is not null
                    && UrmSpecialProtocol.ResponseEchoesCommandPath(fragment, requestPayload))
                {
                    return UrmSpecialProtocolResult.Ok(fragment, late.Response);
                }

                if (immediateOrLeftover is not null
                    && UrmSpecialProtocol.ResponseEchoesCommandPath(immediateOrLeftover, requestPayload))
                {
                    return UrmSpecialProtocolResult.Ok(immediateOrLeftover, firstResponse);
                }

                return failure;
            }

            if (lateCode == TooFewDataBytesCode
                || !UrmSpecialProtocolStatus.IsPending(lateCode))
            {
                // Код 5 или окончательный отказ — дальше не опрашиваем.
                return failure;
            }

            emptyPolls++;
        }

        return failure;
    }

    /// <summary>
    /// A zero delay skips Task.Delay entirely.
    /// </summary>
    private static Task DelayAsync(int delayMs, CancellationToken cancellationToken) =>
        delayMs > 0 ? Task.Delay(delayMs, cancellationToken) : Task.CompletedTask;

    private static UrmSpecialProtocolResult FailStatus(Core.HartResponse response) =>
        UrmSpecialProtocolResult.Fail(
            response.ResponseCode,
            $"Cmd 128: {UrmSpecialProtocolStatus.Describe(response.ResponseCode)}",
            response);

    private static UrmSpecialProtocolResult TransportFail(string? message) =>
        UrmSpecialProtocolResult.Fail(
            TransportFailureCode,
            message ?? "Нет ответа на cmd 128.");

    private static UrmSpecialProtocolResult SessionClosed() =>
        UrmSpecialProtocolResult.Fail(TransportFailureCode, "Сессия спецпротокола закрыта.");

    /// <summary>
    /// The flag is set first so that later callers return a closed session. While a session
    /// runs the semaphore is left undisposed: its Release lets a waiting caller in to find the
    /// session closed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        // If a session holds the semaphore, Wait(0) fails and this client never disposes it.
        if (_session.Wait(0))
            _session.Dispose();
    }
}
