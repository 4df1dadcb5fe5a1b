/*
 * Drives a HART modem over a serial port as the bus master. It opens and closes the port,
 * identifies a field device with the identification command in short and long frames, and sends
 * commands in extended-address frames, logging progress and hex dumps through DataReceived. A lock
 * guards the shared port reference and connected flag; each operation copies the port under the
 * lock and does its I/O outside. ConnectAsync must succeed first;
 * PerformFullConnectionSequenceAsync returns the five-byte address that SendCommandAsync places in
 * its 0x82 frame. Two receive loops poll BytesToRead every 10 ms: one waits for a quiet gap after
 * a complete slave frame, the other returns as soon as the counted bytes are in. Port-level
 * exceptions in the send, identify and receive paths close the connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using HartLevelMonitor.Core;

namespace HartLevelMonitor.Drivers
{
    public class HartSerialDriver : IDisposable
    {
        /// <summary>
        /// Guards _serialPort and _isConnected. Methods take a copy of the port reference under it
        /// and work on that copy; the receive loops re-read the field on each pass and return null
        /// once Disconnect has cleared it.
        /// </summary>
        private readonly object _lockObject = new object();
        /// <summary>
        /// Admits one SendCommandAsync exchange at a time. Only that method acquires it; the
        /// identification sequence does not use it.
        /// </summary>
        private readonly SemaphoreSlim _commandSemaphore = new SemaphoreSlim(1, 1);

        // Параметры последовательного порта для HART
        private const int SerialPortReadTimeoutMs = 5000;
        /// <summary>
        /// Write can block up to this long. The polling loops call Read only when BytesToRead is
        /// positive, so the read timeout rarely applies.
        /// </summary>
        private const int SerialPortWriteTimeoutMs = 5000;
        private const int ConnectionStabilizationDelayMs = 100;

        // Параметры работы с HART протоколом
        private const int PollingIntervalMs = 10;
        // Задержка PX22 после последнего байта перед анализом ответа.
        private const int CompleteResponseDelayMs = 400;
        // До полного кадра не выходить раньше (при пакетах без задержки от CompleteResponseDelayMs)
        private const int IncompleteFrameHoldMs = 1200;
        /// <summary>
        /// Default reply wait for SendCommandAsync; its loop returns earlier as soon as the counted
        /// bytes have arrived.
        /// </summary>
        private const int DefaultCommandTimeoutMs = 3000;
        // Cmd 0 иногда > 3 с; общий таймаут на один запрос при полном переборе адресов
        private const int IdentificationTimeoutMs = 5000;
        /// <summary>
        /// Per-attempt wait while scanning. Because it is below IncompleteFrameHoldMs, a reply with
        /// no slave delimiter is returned only when this timeout ends.
        /// </summary>
        private const int ScanIdentificationTimeoutMs = 1000;
        /// <summary>
        /// Besides the preamble count, 15 also serves as the highest short polling address in the
        /// range check and the scan loops.
        /// </summary>
        private const int HartPreambleLength = 15;
        // Пауза после сброса буферов, чтобы девайс закончил предыдущий обмен
        private const int PreIdentifySettleMs = 200;
        private const int ReadBufferSize = 256;
        /// <summary>
        /// IsCompletePacket rejects anything shorter than this before walking the header.
        /// </summary>
        private const int MinHartPacketLength = 10;
        /// <summary>
        /// An identification reply shorter than this is retried unless it contains a slave
        /// delimiter.
        /// </summary>
        private const int MinCmd0ResponseBytes = 20;

        // HART delimiter для расширенных адресов (0x82)
        private const byte HartExtendedAddressDelimiter = 0x82;
        // HART delimiter для ответов (0x06)
        private const byte HartResponseStartDelimiter = 0x06;

        // Дополнительные константы для парсинга
        private const byte HartLongResponseStartDelimiter = 0x86;
        private const byte HartCommand0DataCount = 0x0E; // 14 байт
        private const byte HartManufacturerIdMask = 0x80; // ← Маска для проверки HART 7
        /// <summary>
        /// Length of the long device address, and of the zero-filled address SendCommandAsync uses
        /// when none is given.
        /// </summary>
        private const int HartDeviceAddressLength = 5;

        private SerialPort _serialPort;
        /// <summary>
        /// Set true only after Open succeeds; cleared by Disconnect or by a failed ConnectAsync.
        /// </summary>
        private bool _isConnected;

        /// <summary>
        /// Carries human-readable log lines (status text, TX/RX hex dumps, errors), not parsed
        /// device data.
        /// </summary>
        public event EventHandler<string> DataReceived;
        /// <summary>
        /// Raised with true after a successful open and with false after Disconnect closes a
        /// connected port.
        /// </summary>
        public event EventHandler<bool> ConnectionStatusChanged;

        public bool IsConnected
        {
            get
            {
                lock (_lockObject)
                {
                    return _isConnected;
                }
            }
        }

        public string CurrentPort
        {
            get
            {
                lock (_lockObject)
                {
                    // Null before the first connect and after Disconnect.
                    return _serialPort?.PortName;
                }
            }
        }

        /// <summary>
        /// Кадр HART: N×0xFF, делимитер (0x02/0x82), byte count, данные. Поле «байты кадра … RX» в UI —
        /// первый байт делимитера до последнего байта счётного ответа (cmd 0 → 20).
        /// </summary>
        public async Task<bool> ConnectAsync(string portName, int baudRate = 1200,
                                             Parity parity = Parity.Odd, int dataBits = 8,
                                             StopBits stopBits = StopBits.One,
                                             CancellationToken cancellationToken = default)
        {
            // When already connected this returns true at once, without comparing portName or the
            // settings. Otherwise it opens the port inside the lock, raises the events outside it,
            // and waits 100 ms for the line to settle. If that wait is cancelled, Disconnect
            // closes the port and the cancellation is rethrown. Any other exception closes and
            // drops the port, clears the flag, logs the message and returns false; a failed Open
            // is one example.
            try
            {
                bool wasConnectedBeforeAttempt = false;
                lock (_lockObject)
                {
                    if (_isConnected)
                        return true;

                    _serialPort = new SerialPort(portName, baudRate, parity, dataBits, stopBits)
                    {
                        ReadTimeout = SerialPortReadTimeoutMs,
                        WriteTimeout = SerialPortWriteTimeoutMs,
                        DtrEnable = false,
                        RtsEnable = false
                    };
                    if (Type.GetType("Mono.Runtime") == null) // Mono's setter throws NotImplementedException
                        _serialPort.ParityReplace = 0; // не подменять байты при ошибке чётности на '?' (значение по умолчанию в .NET)

                    // If Open throws, _isConnected is still false, and the general catch below
                    // disposes the half-built port.
                    _serialPort.Open();

                    // Помечаем состояние как подключено до cancellationToken: при отмене задержки внутри lock код до Delay переходил в catch без Disconnect, флаг «подключено» оставался с закрытым портом
                    _isConnected = true;
                    wasConnectedBeforeAttempt = true;
                }

                // Оба вызова вне lock: Invoke/Invoke во время блокировки портов — частая причина зависаний/падений GUI
                if (wasConnectedBeforeAttempt)
                {
                    ConnectionStatusChanged?.Invoke(this, true);
                    DataReceived?.Invoke(this, $"Подключен к {portName} (HART 1200 8O1, DTR/RTS=off, ParityReplace=0)");
                }

                // This runs after the flag is set, so on cancellation Disconnect finds a connected
                // state and really closes the port.
                await Task.Delay(ConnectionStabilizationDelayMs, cancellationToken);

                return true;
            }
            catch (OperationCanceledException)
            {
                Disconnect();
                throw;
            }
            catch (Exception ex)
            {
                lock (_lockObject)
                {
                    if (_serialPort != null)
                    {
                        try { _serialPort.Close(); _serialPort.Dispose(); } catch { }
                        _serialPort = null;
                    }
                    _isConnected = false;
                }
                DataReceived?.Invoke(this, $"Ошибка подключения: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Closes and disposes the port under the lock, then raises the status and log events after
        /// releasing it. A repeated call, or a call on a driver that never connected, returns at
        /// once because the flag is already false.
        /// </summary>
        public void Disconnect()
        {
            bool wasConnected = false;

            lock (_lockObject)
            {
                if (!_isConnected)
                    return;

                try
                {
                    if (_serialPort != null)
                    {
                        _serialPort.Close();
                        _serialPort.Dispose();
                        _serialPort = null;
                    }

                    // This is reached only after Close and Dispose return, so the events below
                    // fire only when the port was actually closed.
                    wasConnected = _isConnected;
                    _isConnected = false;
                }
                catch (Exception ex)
                {
                    DataReceived?.Invoke(this, $"Ошибка отключения: {ex.Message}");
                }
            }

            if (wasConnected)
            {
                ConnectionStatusChanged?.Invoke(this, false);
                DataReceived?.Invoke(this, "Отключено");
            }
        }

        /// <summary>
        /// Sends one command in an extended-address frame and waits for the counted reply. It
        /// returns the parsed response, or null on timeout or on any error other than cancellation,
        /// which is rethrown. A port-level error also drops the connection through
        /// HandleConnectionLost, so later calls throw at the IsConnected check.
        /// </summary>
        public async Task<HartResponse> SendCommandAsync(HartCommand command, byte[] deviceAddress, byte[] commandData = null, int timeoutMs = DefaultCommandTimeoutMs, CancellationToken cancellationToken = default)
        {
            if (!IsConnected)
                throw new InvalidOperationException("Устройство не подключено");

            // The wait happens before the try block. If cancellation fires here, the semaphore was
            // never taken and the finally that releases it is not reached.
            await _commandSemaphore.WaitAsync(cancellationToken);
            // A null deviceAddress becomes five zero bytes and null commandData an empty array,
            // giving a byte count of 0.
            try
            {
                // Создаем и сразу конвертируем в массив
                byte[] requestBytes = new HartPacket
                {
                    StartDelimiter = HartExtendedAddressDelimiter,
                    Address = deviceAddress ?? new byte[HartDeviceAddressLength],
                    Command = (byte)command,
                    DataCount = (byte)(commandData?.Length ?? 0),
                    Data = commandData ?? Array.Empty<byte>()
                }.ToByteArray();

                SerialPort portSnapshot;
                lock (_lockObject)
                {
                    // A concurrent Disconnect between the IsConnected check and this read leaves
                    // the copy null. The next line then throws InvalidOperationException, which
                    // the catch below classes as a connection error.
                    portSnapshot = _serialPort;
                }

                if (portSnapshot == null)
                    throw new InvalidOperationException("Устройство не подключено");

                // Очищаем буфер ввода перед отправкой
                portSnapshot.DiscardInBuffer();
                // Clearing the output buffer too drops any earlier unsent frame, so only this
                // request goes out. Without clearing the input, stale bytes would be counted into
                // this reply by IsCompletePacket.
                portSnapshot.DiscardOutBuffer();

                DataReceived?.Invoke(this, $"📤 TX ({requestBytes.Length} байт): {FormatHex(requestBytes)}");
                portSnapshot.Write(requestBytes, 0, requestBytes.Length);

                // Ждем ответ
                byte[] response = await WaitForResponseAsync(timeoutMs, cancellationToken);
                // WaitForResponseAsync returns whatever partial bytes it has when time runs out,
                // so a truncated reply still reaches ParseResponse; only a silent line gives null
                // here.
                if (response != null)
                {
                    DataReceived?.Invoke(this, $"📥 RX ({response.Length} байт): {FormatHex(response)}");
                    var hartResponse = ParseResponse(response);
                    return hartResponse;
                }
                else
                {
                    DataReceived?.Invoke(this, "Таймаут ожидания ответа");
                    return null;
                }
            }
            catch (OperationCanceledException)
            {
                DataReceived?.Invoke(this, "Операция отменена");
                throw;
            }
            catch (Exception ex)
            {
                if (IsConnectionException(ex))
                    HandleConnectionLost(ex);
                else
                    DataReceived?.Invoke(this, $"Ошибка отправки команды: {ex.Message}");
                return null;
            }
            finally
            {
                _commandSemaphore.Release();
            }
        }

        /// <summary>
        /// Renders bytes as space-separated upper-case hex pairs, e.g. {0x02, 0x80, 0x00} → "02 80
        /// 00". Empty input gives an empty string. A list that is not an array is copied first,
        /// because BitConverter.ToString takes an array.
        /// </summary>
        private static string FormatHex(IReadOnlyList<byte> bytes)
        {
            if (bytes.Count == 0)
                return string.Empty;
            if (bytes is byte[] arr)
                return BitConverter.ToString(arr).Replace("-", " ");
            var copy = new byte[bytes.Count];
            for (int i = 0; i < bytes.Count; i++)
                copy[i] = bytes[i];
            return BitConverter.ToString(copy).Replace("-", " ");
        }

        /// <summary>
        /// Returns a list of length 0xFF bytes, with 16 spare slots of capacity for the delimiter,
        /// address, command, count and checksum that callers append.
        /// </summary>
        private static List<byte> BuildPreamble(int length)
        {
            var frame = new List<byte>(length + 16);
            for (int i = 0; i < length; i++)
                frame.Add(0xFF);

            return frame;
        }

        /// <summary>
        /// Builds the 20-byte short-frame identification request: 15 preamble bytes, delimiter
        /// 0x02, one address byte, the command, a zero byte count and the checksum. For
        /// shortAddress 0x80 the checksum is 0x02 ^ 0x80 ^ command ^ 0.
        /// </summary>
        private static byte[] BuildShortCommand0Frame(byte shortAddress)
        {
            var frame = BuildPreamble(HartPreambleLength);
            frame.Add(0x02);
            frame.Add(shortAddress);
            frame.Add((byte)HartCommand.ReadUniqueIdentifier);
            frame.Add(0);
            frame.Add(XorChecksum(frame, HartPreambleLength));

            return frame.ToArray();
        }

        /// <summary>
        /// XORs the bytes from startIndex to the end of the list. Callers pass the preamble length,
        /// so the 0xFF bytes are excluded and the sum covers the delimiter through the byte before
        /// the checksum. An empty range gives 0.
        /// </summary>
        private static byte XorChecksum(IReadOnlyList<byte> frame, int startIndex)
        {
            byte checksum = 0;
            for (int index = startIndex; index < frame.Count; index++)
                checksum ^= frame[index];

            return checksum;
        }

        /// <summary>
        /// Очистить буферы порта перед новой транзакцией (HART master).
        /// Удалённый порт или отмена сброса — не трогать FSM драйвера.
        /// </summary>
        private static void FlushSerialBuffers(SerialPort port)
        {
            // Discards both buffers only while the port reports open. Every exception is
            // swallowed, so a flush never aborts identification; a vanished port surfaces later in
            // the write or read instead.
            try
            {
                if (port.IsOpen)
                {
                    port.DiscardInBuffer();
                    port.DiscardOutBuffer();
                }
            }
            catch
            {
                // Port invalid/removed or I/O edge case — ignore; connection monitoring handles real loss.
            }
        }

        /// <summary>
        /// True when any byte equals 0x06 or 0x86, wherever it sits, so a matching data or checksum
        /// byte also counts. Callers use it as a cheap hint that a slave frame has started.
        /// </summary>
        private static bool ContainsHartSlaveDelimiter(IReadOnlyList<byte> response)
        {
            for (int i = 0; i < response.Count; i++)
            {
                byte b = response[i];
                if (b == HartResponseStartDelimiter || b == HartLongResponseStartDelimiter)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Полная длина кадра ответа с делимитером <see cref="HartResponseStartDelimiter"/> или <see cref="HartLongResponseStartDelimiter"/>.
        /// Формат сообщения cmd 0: 06 (или 86), байт с флагами, байт BC (≥0x0C), BC байт данных, XOR-CRC.
        /// </summary>
        private static bool TryGetCompleteSlaveFrameSpan(IReadOnlyList<byte> data, out int start, out int length)
        {
            // Only the first slave delimiter found decides the result. A short frame has a 4-byte
            // header (delimiter, address, command, count) and a long frame an 8-byte header
            // (delimiter, five address bytes, command, count). Example: 0x06 at index 2 with count
            // 0x0E needs 4 + 14 + 1 = 19 bytes, so the call succeeds once data holds 21 bytes and
            // returns start 2, length 19.
            start = -1;
            length = 0;

            // A delimiter in the last three positions is not examined, so such a buffer yields
            // false with start -1.
            for (int delimIndex = 0; delimIndex + 4 <= data.Count; delimIndex++)
            {
                byte b = data[delimIndex];
                bool shortSlave = b == HartResponseStartDelimiter;
                bool longSlave = b == HartLongResponseStartDelimiter;
                if (!shortSlave && !longSlave)
                    continue;

                int headerLen = shortSlave ? 4 : 8;
                // A delimiter whose header is not yet complete gives false with start set and
                // length 0. The search does not go on to later delimiters.
                if (delimIndex + headerLen > data.Count)
                {
                    start = delimIndex;
                    length = 0;
                    return false;
                }

                byte byteCount = data[delimIndex + headerLen - 1];
                int totalLen = headerLen + byteCount + 1; // header + data + XOR CRC
                if (delimIndex + totalLen > data.Count)
                {
                    start = delimIndex;
                    length = 0;
                    return false;
                }

                start = delimIndex;
                length = totalLen;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Retries the strict parse with each expected polling address from 0 to 15 and returns the
        /// first hit. A reply whose address nibble differs from the one polled is therefore still
        /// accepted.
        /// </summary>
        private byte[] ExtractDeviceAddressLoose(byte[] response)
        {
            for (byte pollingAddress = 0; pollingAddress <= HartPreambleLength; pollingAddress++)
            {
                var extracted = ExtractDeviceAddressFromResponse(response, pollingAddress, verbose: false);
                if (extracted != null)
                    return extracted;
            }

            return null;
        }

        /// <summary>
        /// Scans for a 0x06 short slave frame that answers the identification command at the
        /// expected polling address, and builds a five-byte long address from it. Returns null when
        /// no frame qualifies or on any exception. The verbose flag only controls the start and
        /// failure messages.
        /// </summary>
        private byte[] ExtractDeviceAddressFromResponse(byte[] response, byte expectedPollingAddress = 0, bool verbose = true)
        {
            try
            {
                if (verbose)
                {
                    DataReceived?.Invoke(this, $"🔍 Попытка извлечения адреса из {response.Length} байт");
                    DataReceived?.Invoke(this, $"📦 Данные: {BitConverter.ToString(response).Replace("-", " ")}");
                }

                // cmd 0 slave response:
                // [0x06] [PUA] [00] [0C] [status0] [status1] [00] [expanded device type id MSB] [LSB] [manufacturer-specific eq count] [function byte] [device id x5] [checksum]
                for (int index = 0; index + 14 < response.Length; index++)
                {
                    if (response[index] != HartResponseStartDelimiter)
                        continue;

                    // Used only in the log message; a missing preamble byte before the delimiter
                    // does not reject the frame.
                    bool hasPreamble = index > 0 && response[index - 1] == 0xFF;
                    byte pollingAddressField = response[index + 1];
                    // Frames with bit 0x40 of the address byte set count as burst frames and are
                    // skipped. Only the low nibble is compared, so 0x83 and 0x03 both match
                    // polling address 3.
                    bool burstFrame = (pollingAddressField & 0x40) != 0;
                    byte pollingAddress = (byte)(pollingAddressField & 0x0F);

                    if (burstFrame || pollingAddress != expectedPollingAddress)
                        continue;

                    byte commandId = response[index + 2];
                    byte byteCount = response[index + 3];

                    if (commandId != (byte)HartCommand.ReadUniqueIdentifier)
                        continue;
                    if (byteCount < 0x0C)
                        continue;
                    // Requires all counted data plus the checksum. With the delimiter at index 2
                    // and count 0x0E, the buffer must be longer than 20 bytes.
                    if (index + 4 + byteCount >= response.Length)
                        continue;

                    // Skips the delimiter, address, command and count bytes, then the two status
                    // bytes.
                    int dataStart = index + 6;
                    if (dataStart + 11 >= response.Length)
                        continue;

                    // Некоторые ответы содержат лидирующий 0xFE
                    int expandedTypeOffset = (response[dataStart] == 0xFE) ? dataStart + 1 : dataStart;
                    if (expandedTypeOffset + 10 >= response.Length)
                        continue;

                    // Короткий адрес HART 7 для cmd 1/2/3: старший нибл 8, далее срез от MSB расширенного типа.
                    byte shortMsb = (byte)(response[expandedTypeOffset] | 0x80);
                    byte shortMid = response[expandedTypeOffset + 1];
                    // With type bytes 0x26 0x5A at the offset, the address starts A6 5A and ends
                    // with the bytes 8, 9 and 10 positions past the offset. Shifting the offset by
                    // the 0xFE check therefore moves all five bytes together.
                    byte deviceIdByte0 = response[expandedTypeOffset + 8];
                    byte deviceIdByte1 = response[expandedTypeOffset + 9];
                    byte deviceIdByte2 = response[expandedTypeOffset + 10];

                    DataReceived?.Invoke(this, $"✓ Найден ответ cmd 0 (delim@{index}, addr=0x{pollingAddressField:X2}, BC=0x{byteCount:X2}{(hasPreamble ? "" : ", без полной преамбулы")}).");
                    DataReceived?.Invoke(this, $"✅ Извлечен адрес устройства: {shortMsb:X2} {shortMid:X2} {deviceIdByte0:X2} {deviceIdByte1:X2} {deviceIdByte2:X2}");

                    return new byte[] { shortMsb, shortMid, deviceIdByte0, deviceIdByte1, deviceIdByte2 };
                }

                if (verbose)
                    DataReceived?.Invoke(this, "❌ Адрес устройства не найден в ответе.");
                return null;
            }
            catch (Exception ex)
            {
                DataReceived?.Invoke(this, $"❌ Ошибка извлечения адреса: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Полная последовательность подключения HART как у Honeywell PX22:
        /// буфера, пауза, cmd 0 (короткий адрес 0-15), при успехе cmd 0 длинным кадром 0x82.
        /// </summary>
        public async Task<byte[]> PerformFullConnectionSequenceAsync(byte pollingAddress = 0, bool scanAddresses = false, CancellationToken cancellationToken = default)
        {
            // Checks the polling address, flushes the port and pauses 200 ms, then identifies with
            // short frames at one address or across all sixteen. On success it sends the
            // identification request again as a long 0x82 frame to the found address and reads the
            // reply only to drain it. It returns the address from the short exchange. The result
            // is null when there is no port, no reply or a non-cancellation error; cancellation is
            // logged and rethrown.
            try
            {
                if (pollingAddress > HartPreambleLength)
                    throw new ArgumentOutOfRangeException(nameof(pollingAddress), "Адрес опроса HART: 0-15.");

                SerialPort port;
                lock (_lockObject)
                {
                    port = _serialPort;
                }

                if (port == null)
                {
                    DataReceived?.Invoke(this, "❌ Устройство не подключено");
                    return null;
                }

                FlushSerialBuffers(port);
                await Task.Delay(PreIdentifySettleMs, cancellationToken).ConfigureAwait(false);

                byte[] deviceAddr = null;
                if (!scanAddresses)
                {
                    deviceAddr = await IdentifyAtPollingAddressAsync(port, pollingAddress, IdentificationTimeoutMs, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    DataReceived?.Invoke(this, "🔍 Перебор коротких адресов HART 0-15...");
                    // The requested address goes first, followed by the remaining fifteen in
                    // ascending order. For pollingAddress 5 the order is 5, 0, 1, 2, 3, 4, 6, …,
                    // 15.
                    var addressesToTry = new List<byte> { pollingAddress };
                    for (byte addr = 0; addr <= HartPreambleLength; addr++)
                    {
                        if (addr != pollingAddress)
                            addressesToTry.Add(addr);
                    }

                    foreach (byte addr in addressesToTry)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        DataReceived?.Invoke(this, $"🔍 Проверка адреса {addr}...");
                        // A silent address costs two 1 s waits as primary and two as secondary,
                        // plus a 200 ms pause, so a fully silent scan of sixteen addresses runs
                        // over a minute.
                        deviceAddr = await IdentifyAtPollingAddressAsync(port, addr, ScanIdentificationTimeoutMs, cancellationToken).ConfigureAwait(false);
                        if (deviceAddr != null)
                        {
                            DataReceived?.Invoke(this, $"✅ Ответ на коротком адресе {addr}");
                            break;
                        }
                    }
                }

                if (deviceAddr == null)
                {
                    string modeDesc = scanAddresses ? "адреса 0-15" : $"адрес {pollingAddress}";
                    DataReceived?.Invoke(this, $"❌ Тишина на линии: ни одного байта ответа на cmd 0 ({modeDesc}). Проверьте петлю 4-20 мА, модем на COM; без галки «Перебор адресов» выберите адрес вручную.");
                    return null;
                }

                // Same layout as the short frame but with delimiter 0x82 and five address bytes:
                // 15 + 1 + 5 + 1 + 1 + 1 = 24 bytes.
                var extIdentify = BuildPreamble(HartPreambleLength);
                extIdentify.Add(HartExtendedAddressDelimiter);
                extIdentify.AddRange(deviceAddr);
                extIdentify.Add((byte)HartCommand.ReadUniqueIdentifier);
                extIdentify.Add(0);
                extIdentify.Add(XorChecksum(extIdentify, HartPreambleLength));

                FlushSerialBuffers(port);
                await Task.Delay(PreIdentifySettleMs, cancellationToken).ConfigureAwait(false);
                DataReceived?.Invoke(this, $"📤 TX длинный cmd 0 ({extIdentify.Count} байт): {FormatHex(extIdentify)}");
                port.Write(extIdentify.ToArray(), 0, extIdentify.Count);

                // The reply is read and discarded without any checks.
                await WaitForCompleteResponseAsync(IdentificationTimeoutMs, cancellationToken).ConfigureAwait(false);

                return deviceAddr;
            }
            catch (OperationCanceledException)
            {
                DataReceived?.Invoke(this, "Операция подключения отменена");
                throw;
            }
            catch (Exception ex)
            {
                if (IsConnectionException(ex))
                    HandleConnectionLost(ex);
                else
                    DataReceived?.Invoke(this, $"Ошибка последовательности подключения: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Идентификация по короткому адресу кадром 0x02: сначала как primary master (0x80 | addr),
        /// при отсутствии ответа — как secondary master (addr).
        /// </summary>
        private async Task<byte[]> IdentifyAtPollingAddressAsync(SerialPort port, byte pollingAddress, int timeoutMs, CancellationToken cancellationToken)
        {
            // Tries the address as primary master first; only after a full failure does it pause
            // 200 ms and repeat as secondary master.
            byte[] deviceAddr = await TryIdentifyAtAddressAsync(port, pollingAddress, primaryMaster: true, timeoutMs, cancellationToken).ConfigureAwait(false);
            if (deviceAddr == null)
            {
                DataReceived?.Invoke(this, $"📡 Повтор как secondary master, адрес {pollingAddress}...");
                await Task.Delay(PreIdentifySettleMs, cancellationToken).ConfigureAwait(false);
                deviceAddr = await TryIdentifyAtAddressAsync(port, pollingAddress, primaryMaster: false, timeoutMs, cancellationToken).ConfigureAwait(false);
            }

            return deviceAddr;
        }

        /// <summary>
        /// Sends the same frame up to twice, flushing the port before each send. A try is repeated
        /// when nothing arrives, when the reply is under 20 bytes with no slave delimiter, or when
        /// neither the strict parse nor the loose 0–15 parse finds an identification frame. Returns
        /// the five-byte address, or null after the second try.
        /// </summary>
        private async Task<byte[]> TryIdentifyAtAddressAsync(SerialPort port, byte pollingAddress, bool primaryMaster, int timeoutMs, CancellationToken cancellationToken)
        {
            // Example: polling address 3 is sent as 0x83 in the primary pass and 0x03 in the
            // secondary pass.
            byte shortAddr = primaryMaster ? (byte)(0x80 | pollingAddress) : pollingAddress;
            byte[] frame = BuildShortCommand0Frame(shortAddr);
            DataReceived?.Invoke(this, $"📡 Идентификация HART cmd 0, адрес {pollingAddress}, {(primaryMaster ? "primary" : "secondary")} (delimiter 0x02, addr 0x{shortAddr:X2})");
            DataReceived?.Invoke(this, $"📤 TX ({frame.Length} байт): {FormatHex(frame)}");

            for (int attempt = 1; attempt <= 2; attempt++)
            {
                FlushSerialBuffers(port);

                if (attempt > 1)
                    DataReceived?.Invoke(this, $"📤 TX повтор {attempt}/2: {FormatHex(frame)}");

                port.Write(frame, 0, frame.Length);

                byte[] response = await WaitForCompleteResponseAsync(timeoutMs, cancellationToken).ConfigureAwait(false);
                if (response == null || response.Length == 0)
                {
                    DataReceived?.Invoke(this, $"📥 RX пусто (попытка {attempt}/2, таймаут {timeoutMs} мс)");
                    continue;
                }

                DataReceived?.Invoke(this, $"📥 RX ({response.Length} байт): {FormatHex(response)}");
                if (response.Length < MinCmd0ResponseBytes &&
                    !ContainsHartSlaveDelimiter(response))
                {
                    DataReceived?.Invoke(this, $"⚠️ Ответ слишком короткий / без делимитера 0x06/0x86 - повтор TX ({attempt}/2).");
                    continue;
                }

                byte[] deviceAddr = ExtractDeviceAddressFromResponse(response, expectedPollingAddress: pollingAddress, verbose: false);
                if (deviceAddr == null)
                    deviceAddr = ExtractDeviceAddressLoose(response);

                if (deviceAddr != null)
                    return deviceAddr;

                DataReceived?.Invoke(this, "❌ В ответе нет разборного cmd 0.");
            }

            return null;
        }

        /// <summary>
        /// Ждём завершения кадра с коротким тайм-аутом после последнего байта (типично ~10 мс между байтами — для ANALOG ~35 мс).
        /// </summary>
        private async Task<byte[]> WaitForCompleteResponseAsync(int timeoutMs, CancellationToken cancellationToken = default)
        {
            // Polls every 10 ms and decides from what has arrived. A complete slave frame returns
            // once 400 ms pass with no new byte. A delimiter without a complete frame keeps
            // waiting until the timeout. Bytes with no delimiter are held for 1200 ms (or the
            // whole timeout if shorter) and returned after 400 ms of quiet beyond that. At the
            // timeout any collected bytes are returned, else null. The whole buffer is returned,
            // not just the frame span; a 19-byte frame ending at 300 ms comes back near 700 ms.
            byte[] buffer = new byte[ReadBufferSize];
            var receivedBytes = new System.Collections.Generic.List<byte>();
            DateTime startTime = DateTime.Now;
            DateTime lastDataTime = DateTime.Now;

            while ((DateTime.Now - startTime).TotalMilliseconds < timeoutMs)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    SerialPort port;
                    lock (_lockObject)
                    {
                        port = _serialPort;
                    }
                    if (port == null)
                        return null;

                    if (port.BytesToRead > 0)
                    {
                        // Reads at most what is already buffered, capped at 256 bytes, so Read
                        // does not block waiting for more.
                        int bytesRead = port.Read(buffer, 0, Math.Min(buffer.Length, port.BytesToRead));
                        for (int i = 0; i < bytesRead; i++)
                            receivedBytes.Add(buffer[i]);
                        lastDataTime = DateTime.Now;
                    }

                    if (receivedBytes.Count == 0)
                    {
                        await Task.Delay(PollingIntervalMs, cancellationToken).ConfigureAwait(false);
                        continue;
                    }

                    bool frameComplete = TryGetCompleteSlaveFrameSpan(receivedBytes, out int frameStart, out int frameLength);
                    double msSinceLastByte = (DateTime.Now - lastDataTime).TotalMilliseconds;
                    double totalMs = (DateTime.Now - startTime).TotalMilliseconds;

                    // A complete frame still needs 400 ms of quiet, so any bytes trailing it are
                    // collected as well.
                    if (frameComplete && frameLength > 0 && msSinceLastByte >= CompleteResponseDelayMs)
                        return receivedBytes.ToArray();

                    bool hasDelim = ContainsHartSlaveDelimiter(receivedBytes);
                    if (!frameComplete && hasDelim)
                    {
                        // Кадр с делимитером ещё не получен полностью — ждём: не обрезаем как «нет ответа»
                        await Task.Delay(PollingIntervalMs, cancellationToken).ConfigureAwait(false);
                        continue;
                    }

                    if (!hasDelim && totalMs < Math.Min(timeoutMs, IncompleteFrameHoldMs))
                    {
                        await Task.Delay(PollingIntervalMs, cancellationToken).ConfigureAwait(false);
                        continue;
                    }

                    // With timeoutMs of 1000 this branch cannot fire, because totalMs stays below
                    // 1200 inside the loop; the return after the loop covers that case.
                    if (msSinceLastByte >= CompleteResponseDelayMs &&
                        totalMs >= IncompleteFrameHoldMs)
                    {
                        return receivedBytes.ToArray();
                    }
                }
                catch (Exception ex)
                {
                    // Other exceptions are swallowed, and the loop tries again after the delay.
                    if (IsConnectionException(ex))
                    {
                        HandleConnectionLost(ex);
                        return null;
                    }
                    // Transient I/O: port still open, targeted port resets — do not drop global connection state
                }

                await Task.Delay(PollingIntervalMs, cancellationToken).ConfigureAwait(false);
            }

            if (receivedBytes.Count > 0)
                return receivedBytes.ToArray();

            return null;
        }

        /// <summary>
        /// Polls every 10 ms and returns as soon as IsCompletePacket accepts the accumulated bytes,
        /// with no quiet gap. Completeness is checked only right after a read. At the timeout it
        /// returns partial bytes or null. A port-level error drops the connection and returns null;
        /// other errors are ignored.
        /// </summary>
        private async Task<byte[]> WaitForResponseAsync(int timeoutMs, CancellationToken cancellationToken = default)
        {
            byte[] buffer = new byte[ReadBufferSize];
            var receivedBytes = new System.Collections.Generic.List<byte>();
            DateTime startTime = DateTime.Now;

            while ((DateTime.Now - startTime).TotalMilliseconds < timeoutMs)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    SerialPort port;
                    lock (_lockObject)
                    {
                        port = _serialPort;
                    }
                    if (port == null)
                        return null;

                    if (port.BytesToRead > 0)
                    {
                        int bytesRead = port.Read(buffer, 0, Math.Min(buffer.Length, port.BytesToRead));
                        for (int i = 0; i < bytesRead; i++)
                            receivedBytes.Add(buffer[i]);

                        if (IsCompletePacket(receivedBytes.ToArray()))
                            return receivedBytes.ToArray();
                    }
                }
                catch (Exception ex)
                {
                    if (IsConnectionException(ex))
                    {
                        HandleConnectionLost(ex);
                        return null;
                    }
                }

                await Task.Delay(PollingIntervalMs, cancellationToken);
            }

            if (receivedBytes.Count > 0)
                return receivedBytes.ToArray();

            return null;
        }

        /// <summary>
        /// Walks the preamble, delimiter, address, command and count, then checks that the counted
        /// data and checksum are all present. Example: five 0xFF bytes, delimiter 0x86, five
        /// address bytes, a command and count 0x18 leave the index at 13 after the count, so 13 +
        /// 24 + 1 = 38 bytes are needed.
        /// </summary>
        private bool IsCompletePacket(byte[] data)
        {
            if (data.Length < MinHartPacketLength)
                return false;

            try
            {
                int index = 0;
                // Пропускаем предварительные 0xFF
                while (index < data.Length - 1 && data[index] == 0xFF)
                    index++;

                // Rejects a buffer whose delimiter lies within its last five bytes, too near the
                // end for any header.
                if (index >= data.Length - HartDeviceAddressLength)
                    return false;

                // Пропускаем delimiter
                index++;

                // Проверяем тип адресации (расширенный адрес 5 байт)
                byte deviceAddressByte = data[index - 1];
                // The high bit of the delimiter byte, as in 0x82 and 0x86, marks a five-byte
                // address; a short frame has a one-byte polling address.
                if ((deviceAddressByte & HartManufacturerIdMask) != 0)
                    index += HartDeviceAddressLength;
                else
                    index++;

                // Проверяем команду и длину данных
                if (index >= data.Length - 2)
                    return false;

                // The command byte is read only to move past it.
                byte command = data[index++];
                byte dataCount = data[index++];

                // Проверяем, достаточно ли данных в пакете
                return data.Length >= (index + dataCount + 1); // +1 для контрольной суммы
            }
            catch (Exception ex)
            {
                DataReceived?.Invoke(this, $"⚠️ Ошибка проверки полноты пакета: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Splits the frame's data field: the first byte becomes ResponseCode, the second
        /// DeviceStatus, and the rest Data. With fewer than two data bytes the HartResponse keeps
        /// its defaults. A parse exception is logged and gives ResponseCode 0xFF.
        /// </summary>
        private HartResponse ParseResponse(byte[] responseData)
        {
            try
            {
                var packet = HartPacket.FromByteArray(responseData);

                var response = new HartResponse();

                if (packet.Data.Length >= 2)
                {
                    response.ResponseCode = packet.Data[0];
                    response.DeviceStatus = packet.Data[1];

                    if (packet.Data.Length > 2)
                    {
                        response.Data = new byte[packet.Data.Length - 2];
                        Array.Copy(packet.Data, 2, response.Data, 0, response.Data.Length);
                    }
                }

                return response;
            }
            catch (Exception ex)
            {
                DataReceived?.Invoke(this, $"Ошибка парсинга ответа: {ex.Message}");
                return new HartResponse { ResponseCode = 0xFF };
            }
        }

        /// <summary>
        /// Logs and closes only while the driver is still flagged connected, so failures after the
        /// first one in sequence stay quiet. Disconnect then raises ConnectionStatusChanged with
        /// false.
        /// </summary>
        private void HandleConnectionLost(Exception ex)
        {
            bool wasConnected;
            lock (_lockObject)
            {
                wasConnected = _isConnected;
            }

            if (!wasConnected)
                return;

            DataReceived?.Invoke(this, $"⚠️ Соединение с устройством потеряно: {ex.Message}");
            Disconnect();
        }

        /// <summary>
        /// Только исключения уровня порта (физический разрыв). TimeoutException при обработке
        /// ответа HART НЕ должны приводить к разрыву подключения — сигнал подключения устойчив.
        /// </summary>
        private static bool IsConnectionException(Exception ex)
        {
            // Classes an exception as port-level, which drops the connection. That covers IO,
            // invalid-operation, disposed-object and access-denied exceptions, plus four native
            // Win32 codes. The invalid-operation case includes this class's own not-connected
            // error and operations on a closed SerialPort. TimeoutException and all other
            // exceptions return false, so callers log them and carry on.
            if (ex is IOException || ex is InvalidOperationException ||
                ex is ObjectDisposedException || ex is UnauthorizedAccessException)
                return true;

            if (ex is System.ComponentModel.Win32Exception win)
            {
                // ERROR_OPERATION_ABORTED, ERROR_IO_INCOMPLETE, ERROR_IO_PENDING, ERROR_DEVICE_NOT_CONNECTED
                int code = win.NativeErrorCode;
                if (code == 995 || code == 996 || code == 997 || code == 1167)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Disconnect runs first, so the status events are raised before the semaphore is disposed.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
            _commandSemaphore?.Dispose();
        }
    }
}
