using HartLevelMonitor.Core.Devices.Urm;

namespace HartLevelMonitor.UI.Modules.Urm.Services;

/// <summary>
/// Повтор кадра обмена: при таймауте или ответе, не соответствующем запросу,
/// кадр отправляется повторно.
/// </summary>
internal static class UrmFrameRetry
{
    /// <summary>Число повторов кадра после ошибки.</summary>
    private const int Repeats = 2;

    /// <summary>
    /// Отправляет запрос, а при повторяемой ошибке отправляет его снова.
    /// После исчерпания повторов отдаёт последнюю ошибку наверх.
    /// </summary>
    /// <param name="request">Готовый запрос.</param>
    /// <param name="cancellationToken">Отмена чтения.</param>
    /// <param name="echoLength">Длина эха в ответе.</param>
    public static async Task<byte[]> RequestAsync(
        UrmTreeExchange tree,
        byte[] request,
        CancellationToken cancellationToken,
        int echoLength = 2,
        bool retryShortResponse = false,
        int minimumLength = 0)
    {
        // With Repeats = 2, a request is sent at most 3 times, with no pause between attempts.
        // When the filter rejects an error, including on the last attempt, that error propagates
        // unchanged.
        for (int repeat = 0; ; repeat++)
        {
            try
            {
                var response = await tree.RequestAsync(request, cancellationToken, echoLength).ConfigureAwait(false);
                // A short reply is raised as a protocol error so that it goes through the same
                // retry filter. It is retried only when retryShortResponse is set.
                if (minimumLength > 0 && response.Length < minimumLength)
                {
                    throw new UrmProtocolException($"ответ {UrmPayloadReader.FormatHex(response)} короче {minimumLength} байт");
                }

                return response;
            }
            catch (UrmProtocolException ex) when (IsRetryable(ex, retryShortResponse) && repeat < Repeats)
            {
                // Повторяем кадр.
            }
        }
    }

    /// <summary>
    /// The matching uses message text. "короче" must stay in sync with the message built above.
    /// </summary>
    private static bool IsRetryable(UrmProtocolException ex, bool retryShortResponse)
    {
        string text = ex.Message;
        if (text.Contains("таймаут", StringComparison.OrdinalIgnoreCase)
            || text.Contains("не соответствует запросу", StringComparison.Ordinal))
        {
            return true;
        }

        return retryShortResponse && text.Contains("короче", StringComparison.Ordinal);
    }
}
