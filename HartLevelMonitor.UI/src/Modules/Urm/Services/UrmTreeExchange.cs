/*
 * Wraps the command service's special-protocol calls for URM tree requests and turns unsuccessful
 * results into UrmProtocolException, so callers get either data or an exception. The service is
 * fetched through the delegate on every call, so availability follows the current connection
 * without rebuilding this object. Measurement reads send the node request for a subgroup, pass the
 * reply through the echo check and read a float from offset 3.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using HartLevelMonitor.Core.Devices.Urm;

namespace HartLevelMonitor.UI.Modules.Urm.Services;

/// <summary>
/// Typed transport façade for URM workflows over <see cref="UrmCommandService.ExecuteSpecialProtocolAsync"/>.
/// </summary>
public sealed class UrmTreeExchange
{
    /// <summary>
    /// Expected length of the echo prefix for measurement-style replies.
    /// </summary>
    public const int DefaultEchoLength = 2;

    private readonly Func<UrmCommandService?> _getCommands;

    public UrmTreeExchange(Func<UrmCommandService?> getCommands)
    {
        _getCommands = getCommands ?? throw new ArgumentNullException(nameof(getCommands));
    }

    /// <summary>
    /// Calls the delegate each time, so the answer can change between reads.
    /// </summary>
    public bool IsAvailable => _getCommands() is not null;

    public async Task<byte[]?> RequestAsync(
        byte[] request,
        CancellationToken cancellationToken,
        int echoLength = DefaultEchoLength)
    {
        var commands = _getCommands()
            ?? throw new UrmProtocolException("сервис команд недоступен (сначала подключитесь)");

        var result = await commands.ExecuteSpecialProtocolAsync(request, cancellationToken).ConfigureAwait(false);
        // Success with an empty payload also throws, so despite the nullable return type callers
        // never receive null or empty data.
        if (!result.Success || result.Payload is not { Length: > 0 })
            throw new UrmProtocolException($"{UrmPayloadReader.FormatHex(request)}: {result.Message}");

        // RequireEcho receives the reply, the request and echoLength before the payload is
        // returned.
        UrmPayloadReader.RequireEcho(result.Payload, request, echoLength);
        return result.Payload;
    }

    public async Task InitiateAsync(
        byte[] request,
        CancellationToken cancellationToken)
    {
        var commands = _getCommands()
            ?? throw new UrmProtocolException("сервис команд недоступен (сначала подключитесь)");

        var result = await commands.InitiateSpecialProtocolAsync(request, cancellationToken).ConfigureAwait(false);
        // Only Success is checked, and nothing from the result is passed back.
        if (!result.Success)
            throw new UrmProtocolException($"{UrmPayloadReader.FormatHex(request)}: {result.Message}");
    }

    /// <summary>Measurement node (<paramref name="subgroup"/>): per-channel float at <paramref name="channelNumber"/>.</summary>
    public async Task<float> ReadChannelMeasurementAsync(byte subgroup, int channelNumber, CancellationToken cancellationToken)
    {
        var response = await RequestAsync(
                UrmProtocolNodes.Measurement(subgroup),
                cancellationToken)
            .ConfigureAwait(false);
        // Each channel read sends its own request for the whole node and passes offset 3 and the
        // channel number to ReadChannelFloat.
        return UrmPayloadReader.ReadChannelFloat(response, 3, channelNumber);
    }

    /// <summary>Measurement node (<paramref name="subgroup"/>): float at offset 3.</summary>
    public async Task<float> ReadMeasurementAsync(byte subgroup, CancellationToken cancellationToken)
    {
        var response = await RequestAsync(
                UrmProtocolNodes.Measurement(subgroup),
                cancellationToken)
            .ConfigureAwait(false);
        return UrmPayloadReader.ReadFloat(response, 3);
    }
}
