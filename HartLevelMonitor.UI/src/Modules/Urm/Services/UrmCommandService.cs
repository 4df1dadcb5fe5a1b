/*
 * Sends HART commands to the level meter through a shared HartSerialDriver and wraps each reply in
 * a UrmCommandResult. Every public read or write goes through SendAsync. SendAsync reads the
 * current long address from the supplied delegate, checks that the driver is connected and sends
 * with a 3000 ms timeout. It turns timeouts, error status and exceptions into failed results,
 * while cancellation is rethrown. Write methods check or size their payloads first, so bad input
 * returns a failure without any traffic. The special-protocol client is built over
 * SendSpecialProtocolFrameAsync, so its frames go out as command 128 through the same path, and
 * three reset methods only return stub results.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using HartLevelMonitor.Core;
using HartLevelMonitor.Drivers;
using HartLevelMonitor.Core.Devices.Urm;


namespace HartLevelMonitor.UI.Modules.Urm.Services
{
    /// <summary>Единая точка записи конфигурации УРМ через общий HartSerialDriver.</summary>
    public sealed class UrmCommandService
        : IDisposable
    {
        /// <summary>
        /// Appended to the text of each stub result, so the three reset methods report the same
        /// reason.
        /// </summary>
        private const string StubVendorMessage =
            "Команда не в перечне HART УРМ - ожидает карту вендора.";

        /// <summary>
        /// Command number for every special-protocol frame; replies to it skip response-code
        /// interpretation in SendAsync.
        /// </summary>
        private const byte SpecialProtocolCommand = 128;

        private readonly HartSerialDriver _driver;
        private readonly UrmSpecialProtocolClient _specialProtocol;
        /// <summary>
        /// Called on every send rather than captured once, so the address in effect at call time is
        /// used, for example after a reconnect.
        /// </summary>
        private readonly Func<byte[]> _getDeviceAddress;
        private bool _disposed;

        public UrmCommandService(HartSerialDriver driver, Func<byte[]> getDeviceAddress)
        {
            _driver = driver ?? throw new ArgumentNullException(nameof(driver));
            _getDeviceAddress = getDeviceAddress
                ?? throw new ArgumentNullException(nameof(getDeviceAddress));
            // The client receives this service's own frame sender, so its requests share the
            // address and connection checks, the timeout and the error mapping of SendAsync.
            _specialProtocol = new UrmSpecialProtocolClient(SendSpecialProtocolFrameAsync);
        }

        // --- Cmd 7: чтение адреса опроса (1 байт) ---

        public async Task<UrmCommandResult> ReadPollingAddressAsync(
            CancellationToken cancellationToken = default)
        {
            var result = await SendAsync(UrmHartCommands.Cmd7ReadPollingAddress, null, cancellationToken)
                .ConfigureAwait(false);
            // Failures from SendAsync are passed up unchanged, with their message.
            if (!result.Success)
                return result;

            // A successful status with no data byte still counts as a failure here, because the
            // caller needs the one polling-address byte.
            if (result.RawData == null || result.RawData.Length < 1)
                return UrmCommandResult.Fail("Cmd 7: пустой ответ (ожидался байт polling address).");

            return result;
        }

        // --- Cmd 6: запись адреса опроса (0-15) ---

        public Task<UrmCommandResult> WritePollingAddressAsync(
            byte pollingAddress,
            CancellationToken cancellationToken = default)
        {
            // Only 0-15 are accepted; 16 or higher returns a failed result without sending
            // anything.
            if (pollingAddress > 15)
                return Task.FromResult(
                    UrmCommandResult.Fail("Адрес опроса HART должен быть в диапазоне 0-15."));

            return SendAsync(
                UrmHartCommands.Cmd6WritePollingAddress,
                new[] { pollingAddress },
                cancellationToken);
        }

        // --- Cmd 0: unique identifier ---

        public Task<UrmCommandResult> ReadUniqueIdentifierAsync(
            CancellationToken cancellationToken = default)
        {
            return SendAsync(UrmHartCommands.Cmd0ReadUniqueIdentifier, null, cancellationToken);
        }

        // --- Cmd 12: сообщение ---

        public async Task<UrmCommandResult> ReadMessageAsync(
            CancellationToken cancellationToken = default)
        {
            return await SendAsync(UrmHartCommands.Cmd12ReadMessage, null, cancellationToken)
                .ConfigureAwait(false);
        }

        public Task<UrmCommandResult> WriteMessageAsync(
            byte[] message24,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(message24);
            // The message always goes out as exactly 24 bytes: shorter input is zero-padded and
            // longer input is cut (see PadOrTrim).
            return SendAsync(
                UrmHartCommands.Cmd17WriteMessage,
                PadOrTrim(message24, 24),
                cancellationToken);
        }

        // --- Cmd 13 / 18: метка, описатель, дата ---

        public Task<UrmCommandResult> ReadTagDescriptorDateAsync(
            CancellationToken cancellationToken = default)
        {
            return SendAsync(UrmHartCommands.Cmd13ReadTagDescriptorDate, null, cancellationToken);
        }

        public Task<UrmCommandResult> WriteTagDescriptorDateAsync(
            byte[] payload21,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(payload21);
            // The length is checked exactly rather than padded, because the payload holds three
            // fixed fields (6+12+3 bytes) whose boundaries would otherwise shift.
            if (payload21.Length != 21)
                return Task.FromResult(
                    UrmCommandResult.Fail("Ожидается ровно 21 байт (Tag6+Descriptor12+Date3)."));

            return SendAsync(
                UrmHartCommands.Cmd18WriteTagDescriptorDate,
                payload21,
                cancellationToken);
        }

        // --- Cmd 16 / 19: финальный заводской номер ---

        public Task<UrmCommandResult> ReadFinalAssemblyNumberAsync(
            CancellationToken cancellationToken = default)
        {
            return SendAsync(UrmHartCommands.Cmd16ReadFinalAssemblyNumber, null, cancellationToken);
        }

        public Task<UrmCommandResult> WriteFinalAssemblyNumberAsync(
            byte[] threeBytes,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(threeBytes);
            // Same exact-length rule: the three bytes are sent as given, with no padding or
            // trimming.
            if (threeBytes.Length != 3)
                return Task.FromResult(
                    UrmCommandResult.Fail("Ожидается ровно 3 байта номера финальной сборки."));

            return SendAsync(
                UrmHartCommands.Cmd19WriteFinalAssemblyNumber,
                threeBytes,
                cancellationToken);
        }

        // --- Cmd 20 / 22: длинная метка ---

        public Task<UrmCommandResult> ReadLongTagAsync(
            CancellationToken cancellationToken = default)
        {
            return SendAsync(UrmHartCommands.Cmd20ReadLongTag, null, cancellationToken);
        }

        public Task<UrmCommandResult> WriteLongTagAsync(
            string longTag,
            CancellationToken cancellationToken = default)
        {
            // A null tag is treated as empty, which sends 32 zero bytes.
            longTag ??= string.Empty;
            // Each character becomes one Latin-1 byte, so the byte count equals the string length
            // before PadOrTrim fits it to 32.
            var bytes = System.Text.Encoding.Latin1.GetBytes(longTag);
            return SendAsync(
                UrmHartCommands.Cmd22WriteLongTag,
                PadOrTrim(bytes, 32),
                cancellationToken);
        }

        public Task<UrmCommandResult> WriteLongTagAsync(
            byte[] longTag32,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(longTag32);
            // Byte overload for callers that already hold the encoded tag; it gets the same
            // 32-byte fit as the string overload.
            return SendAsync(
                UrmHartCommands.Cmd22WriteLongTag,
                PadOrTrim(longTag32, 32),
                cancellationToken);
        }

        public Task<UrmCommandResult> ResetConfigurationChangedFlagAsync(
            CancellationToken cancellationToken = default)
        {
            return SendAsync(
                UrmHartCommands.Cmd38ResetConfigurationChangedFlag,
                null,
                cancellationToken);
        }

        public Task<UrmCommandResult> ReadAdditionalTransmitterStatusAsync(
            CancellationToken cancellationToken = default)
        {
            return SendAsync(
                UrmHartCommands.Cmd48ReadAdditionalTransmitterStatus,
                null,
                cancellationToken);
        }

        /// <summary>
        /// The three special-protocol methods delegate to the client, which sends through
        /// SendSpecialProtocolFrameAsync.
        /// </summary>
        public Task<UrmSpecialProtocolResult> ExecuteSpecialProtocolAsync(
            byte[] requestPayload,
            CancellationToken cancellationToken = default)
        {
            return _specialProtocol.ExecuteAsync(requestPayload, cancellationToken);
        }

        public Task<UrmSpecialProtocolResult> InitiateSpecialProtocolAsync(
            byte[] requestPayload,
            CancellationToken cancellationToken = default)
        {
            return _specialProtocol.InitiateAsync(requestPayload, cancellationToken);
        }

        public Task<UrmSpecialProtocolResult> ReadSpecialProtocolErrorFlagsAsync(
            CancellationToken cancellationToken = default)
        {
            return _specialProtocol.ReadErrorFlagsAsync(cancellationToken);
        }

        // --- Кнопки «Настройка - Параметры» ---

        public Task<UrmCommandResult> WritePrimaryVariableDampingValueAsync(
            float dampingSeconds,
            CancellationToken cancellationToken = default)
        {
            // BitConverter yields host byte order; on little-endian machines the bytes are
            // reversed so the float goes out big-endian, e.g. 1.0f becomes 3F 80 00 00.
            var payload = BitConverter.GetBytes(dampingSeconds);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(payload);

            return SendAsync(UrmHartCommands.Cmd34WritePrimaryVariableDampingValue, payload, cancellationToken);
        }

        public Task<UrmCommandResult> ResetCurrentTotalizerAsync(
            CancellationToken cancellationToken = default)
        {
            // No frame is sent; the stub result is built at once.
            return Task.FromResult(UrmCommandResult.Stub(
                $"Сброс счётчика текущего расхода: {StubVendorMessage}"));
        }

        public Task<UrmCommandResult> ResetGrandTotalizerAsync(
            CancellationToken cancellationToken = default)
        {
            return Task.FromResult(UrmCommandResult.Stub(
                $"Сброс счётчика общего расхода: {StubVendorMessage}"));
        }

        public Task<UrmCommandResult> ResetErrorsAsync(
            CancellationToken cancellationToken = default)
        {
            return Task.FromResult(UrmCommandResult.Stub(
                $"Сброс ошибок: {StubVendorMessage}"));
        }

        private Task<UrmCommandResult> SendSpecialProtocolFrameAsync(byte[] data, CancellationToken cancellationToken)
        {
            // Passes false so that a non-success status in the reply does not become a failure
            // here; the special-protocol client gets the reply and decides.
            return SendAsync(SpecialProtocolCommand, data, cancellationToken, false);
        }

        private async Task<UrmCommandResult> SendAsync(
            byte command,
            byte[] data,
            CancellationToken cancellationToken,
            bool interpretResponseCode = true)
        {
            // Fewer than five bytes means no long address is known yet, so the command is refused
            // before the driver is touched.
            var address = _getDeviceAddress();
            if (address == null || address.Length < 5)
                return UrmCommandResult.Fail("Нет длинного адреса устройства (сначала подключитесь).");

            if (!_driver.IsConnected)
                return UrmCommandResult.Fail("HART-драйвер не подключён.");

            try
            {
                // The command byte is converted by UrmHartCommands.ToHartCommand, and the driver
                // waits up to 3000 ms for the reply.
                var response = await _driver.SendCommandAsync(
                    UrmHartCommands.ToHartCommand(command),
                    address,
                    data,
                    timeoutMs: 3000,
                    cancellationToken: cancellationToken).ConfigureAwait(false);

                // A null response is reported as a timeout for this command number.
                if (response == null)
                    return UrmCommandResult.Fail($"Таймаут ответа на команду {command}.");

                // With interpretation on, a reply that carries an error status becomes a failure
                // that still holds the response, so callers can inspect it.
                if (interpretResponseCode && !response.IsSuccess)
                {
                    return UrmCommandResult.Fail(
                        $"Команда {command}: {response.GetErrorDescription()}",
                        response);
                }

                return UrmCommandResult.Ok(
                    $"Команда {command} выполнена.",
                    response.Data,
                    response);
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates as an exception, so callers can tell it apart from a
                // device or transport failure.
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception from the driver becomes a failed result that holds only the
                // exception message.
                return UrmCommandResult.Fail(ex.Message);
            }
        }

        public void Dispose()
        {
            // Repeated calls do nothing; only the special-protocol client is disposed, and the
            // driver passed in is left as it is.
            if (_disposed)
                return;

            _disposed = true;
            _specialProtocol.Dispose();
        }

        private static byte[] PadOrTrim(byte[] source, int length)
        {
            // The new array is zero-filled, so missing trailing bytes stay 0. For example, 10
            // source bytes into 24 gives 10 copied bytes and 14 zeros, and 40 bytes into 32 keeps
            // the first 32.
            var result = new byte[length];
            var count = Math.Min(source.Length, length);
            Array.Copy(source, result, count);
            return result;
        }
    }
}
