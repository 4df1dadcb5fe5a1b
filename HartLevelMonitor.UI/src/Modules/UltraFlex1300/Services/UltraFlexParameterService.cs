/*
 * Reads and writes values in the memory of a device reached through HartSerialDriver, mapping
 * parameter names to an address, size and type taken from the configuration loaded in
 * ConfigurationManager. ReadAsync and WriteAsync look a parameter up and build a request of three
 * fixed bytes, three address bytes and a length byte (plus the value when writing). They send it
 * with the device address returned by the constructor's delegate and convert the reply or the
 * value with the static ParseParameterValue and ConvertValueToBytes. The ReadMemory helpers take
 * raw addresses instead of names and return null on any failure without showing a dialog. Every
 * request needs a connected driver and a non-null device address, and the named operations also
 * need a loaded configuration.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using HartLevelMonitor.Core;
using HartLevelMonitor.Drivers;

namespace HartLevelMonitor.UI.Modules.UltraFlex1300.Services
{
    /// <summary>
    /// Сервис для чтения/записи параметров УльтраФлекс 1300
    /// Отвечает только за работу с протоколом и памятью прибора
    /// </summary>
    public sealed class UltraFlexParameterService
    {
        /// <summary>
        /// Must be non-null, which the constructor enforces; IsConnected is checked before every
        /// send.
        /// </summary>
        private readonly HartSerialDriver _driver;
        /// <summary>
        /// Invoked anew at the start of each read or write, so the address used is whatever the
        /// delegate returns at that moment; a null result makes the operation fail as if the device
        /// were not connected.
        /// </summary>
        private readonly Func<byte[]?> _getDeviceAddress;

        public UltraFlexParameterService(HartSerialDriver driver, Func<byte[]?> getDeviceAddress)
        {
            _driver = driver ?? throw new ArgumentNullException(nameof(driver));
            _getDeviceAddress = getDeviceAddress ?? throw new ArgumentNullException(nameof(getDeviceAddress));
        }

        /// <summary>
        /// Получает размер параметра из конфигурации
        /// </summary>
        public int? GetParameterMaxLength(string parameterName)
        {
            // Returns null both when no configuration is loaded and when the name is unknown
            // (param?.Size), so callers cannot tell the two cases apart; otherwise it returns the
            // configured Size.
            if (!ConfigurationManager.IsConfigurationLoaded)
                return null;

            var param = ConfigurationManager.CurrentConfiguration.GetMemoryParameter(parameterName);
            return param?.Size;
        }

        /// <summary>
        /// Читает параметр из памяти прибора по имени из конфигурации
        /// </summary>
        public async Task<object?> ReadAsync(string parameterName, bool showErrors = true)
        {
            // Checks run in a fixed order: connection and address, then configuration, then
            // parameter lookup; each failure returns null and shows a dialog only when showErrors
            // is true.
            var deviceAddress = _getDeviceAddress();
            if (!_driver.IsConnected || deviceAddress == null)
            {
                if (showErrors)
                    MessageBox.Show("Устройство не подключено", "Ошибка", 
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }

            if (!ConfigurationManager.IsConfigurationLoaded)
            {
                if (showErrors)
                    MessageBox.Show("Конфигурация не загружена", "Ошибка", 
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }

            try
            {
                var param = ConfigurationManager.CurrentConfiguration.GetMemoryParameter(parameterName);
                if (param == null)
                {
                    if (showErrors)
                        MessageBox.Show($"Параметр '{parameterName}' не найден в конфигурации", 
                            "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return null;
                }

                // Bytes 0, 2 and 3 of the configured Address become the high, middle and low
                // address bytes, and byte 1 is not sent; an Address too short for index 3 throws
                // inside the try and is reported as an exception.
                var addrHigh = param.Address[0];
                var addrMid = param.Address[2];
                var addrLow = param.Address[3];

                // The last byte is only the low eight bits of Size, so a size of 300 is requested
                // as 44.
                var cmdData = new byte[]
                {
                    0, 85, 20,
                    addrHigh,
                    addrMid,
                    addrLow,
                    (byte)(param.Size & 0xFF)
                };

                // Silent reads get the larger value (3000) and interactive ones 2000; it is passed
                // straight to SendCommandAsync as its timeout argument.
                int timeout = showErrors ? 2000 : 3000;
                var response = await _driver.SendCommandAsync(
                    (HartCommand)251,
                    deviceAddress,
                    cmdData,
                    timeout
                );

                // The value starts at offset 4 of the reply data; a reply of four bytes or fewer
                // carries no value and is treated as a failed read.
                if (response != null && response.IsSuccess && response.Data != null && response.Data.Length > 4)
                {
                    int dataLength = response.Data.Length - 4;
                    // Example: Size 4 with an 8-byte reply copies bytes 4 to 7, while a 6-byte
                    // reply copies only two bytes, and for a float or serial type
                    // ParseParameterValue then returns null.
                    int copyLength = Math.Min(param.Size, dataLength);
                    var rawValue = new byte[copyLength];
                    Array.Copy(response.Data, 4, rawValue, 0, copyLength);
                    return ParseParameterValue(rawValue, param.Type);
                }
                else
                {
                    // Reached on no reply, where the text "Нет ответа" is used, or on a reply that
                    // is unsuccessful or too short, where the description comes from the response
                    // itself.
                    if (showErrors)
                        MessageBox.Show($"Ошибка чтения параметра '{parameterName}': " + 
                            (response?.GetErrorDescription() ?? "Нет ответа"), 
                            "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return null;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the lookup, the address indexing or the driver ends here as
                // null, with a dialog only when showErrors is true.
                if (showErrors)
                    MessageBox.Show($"Исключение при чтении параметра '{parameterName}': " + ex.Message, 
                        "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
        }

        /// <summary>
        /// Читает параметр без показа ошибок через MessageBox
        /// </summary>
        public Task<object?> ReadSilentAsync(string parameterName)
        {
            // Same path as ReadAsync but with the longer timeout and no dialogs on any failure.
            return ReadAsync(parameterName, showErrors: false);
        }

        /// <summary>
        /// Записывает параметр в память прибора по имени из конфигурации
        /// </summary>
        public async Task<bool> WriteAsync(string parameterName, object value)
        {
            // Unlike ReadAsync, every failure path here shows a MessageBox; true is returned only
            // when the device reports success.
            var deviceAddress = _getDeviceAddress();
            if (!_driver.IsConnected || deviceAddress == null)
            {
                MessageBox.Show("Устройство не подключено", "Ошибка", 
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            if (!ConfigurationManager.IsConfigurationLoaded)
            {
                MessageBox.Show("Конфигурация не загружена", "Ошибка", 
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            try
            {
                var param = ConfigurationManager.CurrentConfiguration.GetMemoryParameter(parameterName);
                if (param == null)
                {
                    MessageBox.Show($"Параметр '{parameterName}' не найден в конфигурации", 
                        "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                // A null or empty result covers unparsable input, unknown types and a text
                // parameter whose Size is 0.
                byte[]? valueBytes = ConvertValueToBytes(value, param.Type, param.Size);

                if (valueBytes == null || valueBytes.Length == 0)
                {
                    MessageBox.Show($"Ошибка конвертации значения для параметра '{parameterName}'", 
                        "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                var addrHigh = param.Address[0];
                var addrMid = param.Address[2];
                var addrLow = param.Address[3];

                // Same layout as the read request followed by the value bytes; a word value of 300
                // gives 0, 85, 20, high, mid, low, 2, 0x01, 0x2C.
                var cmdData = new byte[7 + valueBytes.Length];
                cmdData[0] = 0;
                cmdData[1] = 85;
                cmdData[2] = 20;
                cmdData[3] = addrHigh;
                cmdData[4] = addrMid;
                cmdData[5] = addrLow;
                // Only the low eight bits of the value length are sent, so a 300-byte text value
                // is announced as 44 while all 300 bytes follow.
                cmdData[6] = (byte)(valueBytes.Length & 0xFF);
                Array.Copy(valueBytes, 0, cmdData, 7, valueBytes.Length);

                // Writes use the named WriteDeviceMemory command and a fixed 3000 timeout, whereas
                // every read here sends code 251.
                var response = await _driver.SendCommandAsync(
                    HartCommand.WriteDeviceMemory,
                    deviceAddress,
                    cmdData,
                    3000
                );

                // Success depends only on IsSuccess; the reply data is not examined.
                if (response != null && response.IsSuccess)
                {
                    return true;
                }
                else
                {
                    MessageBox.Show($"Ошибка записи параметра '{parameterName}': " + 
                        (response?.GetErrorDescription() ?? "Нет ответа"), 
                        "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Исключение при записи параметра '{parameterName}': " + ex.Message, 
                    "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Читает слово (ushort) из памяти прибора по адресу
        /// </summary>
        public async Task<ushort?> ReadMemoryWordAsync(byte addrHigh, byte addrMid, byte addrLow)
        {
            // Any failure, including an exception, yields null with no dialog.
            var deviceAddress = _getDeviceAddress();
            if (!_driver.IsConnected || deviceAddress == null)
                return null;

            try
            {
                var cmdData = new byte[]
                {
                    0, 85, 20,
                    addrHigh,
                    addrMid,
                    addrLow,
                    2  // 2 байта для слова
                };

                var response = await _driver.SendCommandAsync(
                    (HartCommand)251,
                    deviceAddress,
                    cmdData,
                    2000
                );

                // At least six bytes are needed so that offsets 4 and 5 both exist; the word is
                // big-endian, so Data[4]=0x01 and Data[5]=0x2C give 300.
                if (response != null && response.IsSuccess && response.Data != null && response.Data.Length >= 6)
                {
                    return (ushort)((response.Data[4] << 8) | response.Data[5]);
                }
            }
            catch
            {
                // Игнорируем ошибки
            }

            return null;
        }

        /// <summary>
        /// Читает текстовый параметр из памяти прибора по адресу
        /// </summary>
        public async Task<string?> ReadMemoryTextAsync(int address, int size)
        {
            var deviceAddress = _getDeviceAddress();
            if (!_driver.IsConnected || deviceAddress == null)
                return null;

            try
            {
                // The int address supplies only the middle and low bytes, so bits above 16 are
                // dropped: 0x10123 is sent as mid 0x01 and low 0x23. The size is cast to byte, so
                // 256 requests 0.
                var cmdData = new byte[]
                {
                    0, 85, 20,
                    0x01,  // Адрес Hi (всегда 1)
                    (byte)((address >> 8) & 0xFF),  // Адрес Mid
                    (byte)(address & 0xFF),         // Адрес Low
                    (byte)size                       // Размер
                };

                var response = await _driver.SendCommandAsync(
                    (HartCommand)251,
                    deviceAddress,
                    cmdData,
                    3000
                );

                if (response != null && response.IsSuccess && response.Data != null && response.Data.Length > 4)
                {
                    int dataLength = response.Data.Length - 4;
                    // At most size bytes from offset 4 are decoded as ASCII, then trailing NUL and
                    // space characters are stripped; a value that trims to nothing returns null,
                    // just like a failed read.
                    int copyLength = Math.Min(size, dataLength);
                    var rawValue = new byte[copyLength];
                    Array.Copy(response.Data, 4, rawValue, 0, copyLength);
                    
                    string result = Encoding.ASCII.GetString(rawValue).TrimEnd('\0', ' ');
                    return string.IsNullOrEmpty(result) ? null : result;
                }
            }
            catch
            {
                // Игнорируем ошибки
            }

            return null;
        }

        /// <summary>
        /// Читает байт (byte) из памяти прибора по адресу
        /// </summary>
        public async Task<byte?> ReadMemoryByteAsync(int address)
        {
            // Same address splitting and reply layout as ReadMemoryTextAsync, but it requests one
            // byte and returns the byte at offset 4.
            var deviceAddress = _getDeviceAddress();
            if (!_driver.IsConnected || deviceAddress == null)
                return null;

            try
            {
                var cmdData = new byte[]
                {
                    0, 85, 20,
                    0x01,  // Адрес Hi (всегда 1)
                    (byte)((address >> 8) & 0xFF),  // Адрес Mid
                    (byte)(address & 0xFF),         // Адрес Low
                    0x01  // 1 байт
                };

                var response = await _driver.SendCommandAsync(
                    (HartCommand)251,
                    deviceAddress,
                    cmdData,
                    3000
                );

                if (response != null && response.IsSuccess && response.Data != null && response.Data.Length > 4)
                {
                    return response.Data[4];
                }
            }
            catch
            {
                // Игнорируем ошибки
            }

            return null;
        }

        /// <summary>
        /// Парсит сырые байты параметра в объект нужного типа
        /// </summary>
        public static object? ParseParameterValue(byte[] rawValue, string type)
        {
            // The type name is matched case-insensitively; unknown types, too few bytes for the
            // type, and a null type (whose ToLower throws inside the try) all give null.
            if (rawValue == null || rawValue.Length == 0)
                return null;

            try
            {
                switch (type.ToLower())
                {
                    case "byte":
                        // Byte and sbyte use only the first byte and ignore the rest; sbyte keeps
                        // the bits, so 0xFF becomes -1.
                        return rawValue[0];

                    case "sbyte":
                        return (sbyte)rawValue[0];

                    case "word":
                        // Big-endian: bytes 0x01, 0x2C give 300; a single byte falls through to
                        // null.
                        if (rawValue.Length >= 2)
                            return (ushort)((rawValue[0] << 8) | rawValue[1]);
                        break;

                    // BitConverter uses machine byte order. NaN, infinity, a magnitude above 1e8 or
                    // a nonzero subnormal triggers a retry with the bytes reversed.
                    case "float":
                        // Example on a little-endian machine: bytes 41 20 00 00 read as bit
                        // pattern 0x00002041, which has a zero exponent and is nonzero, so the
                        // reversed pattern 0x41200000 is tried and 10.0 is returned. If the
                        // reversed value is NaN or infinite as well, the first value is returned
                        // unchanged.
                        if (rawValue.Length >= 4)
                        {
                            // Пробуем обычный порядок байт
                            var floatValue = BitConverter.ToSingle(rawValue, 0);
                            
                            // Если значение выглядит некорректно (NaN, Infinity или слишком большое), 
                            // пробуем обратный порядок байт (Big-Endian)
                            if (float.IsNaN(floatValue) || float.IsInfinity(floatValue) || 
                                Math.Abs(floatValue) > 100000000f ||
                                (floatValue != 0 && (BitConverter.ToInt32(rawValue, 0) & 0x7F800000) == 0))
                            {
                                var reversedBytes = new byte[4];
                                Array.Copy(rawValue, 0, reversedBytes, 0, 4);
                                Array.Reverse(reversedBytes);
                                var reversedValue = BitConverter.ToSingle(reversedBytes, 0);
                                
                                // Если обратный порядок дает корректное значение, используем его
                                if (!float.IsNaN(reversedValue) && !float.IsInfinity(reversedValue))
                                {
                                    return reversedValue;
                                }
                            }
                            
                            return floatValue;
                        }
                        break;

                    case "text":
                    case "text12":
                    case "text08":
                    case "text06":
                        // Only trailing NUL characters are removed here, and embedded NULs or
                        // trailing spaces stay in the string.
                        return Encoding.ASCII.GetString(rawValue).TrimEnd('\0');

                    case "serial":
                        // Big-endian unsigned 32-bit value from the first four bytes, so 00 00 01
                        // 2C gives 300; any further bytes are ignored.
                        if (rawValue.Length >= 4)
                            return ((uint)rawValue[0] << 24) | 
                                   ((uint)rawValue[1] << 16) | 
                                   ((uint)rawValue[2] << 8) | 
                                   rawValue[3];
                        break;
                }
            }
            catch
            {
                return null;
            }

            return null;
        }

        /// <summary>
        /// Конвертирует значение в массив байт для записи
        /// </summary>
        public static byte[]? ConvertValueToBytes(object value, string type, int size)
        {
            // Produces the bytes to send, or null when the value cannot be converted or the type
            // is unknown; a null value makes ToString throw, which the catch turns into null.
            try
            {
                switch (type.ToLower())
                {
                    case "byte":
                        // A byte is used as it is, and anything else goes through ToString and
                        // byte.TryParse in the current culture, so "256" or "-1" fail.
                        if (value is byte bv)
                            return new byte[] { bv };
                        else if (byte.TryParse(value.ToString(), out byte b))
                            return new byte[] { b };
                        break;

                    // Negative values keep their two's-complement bits, so -1 is sent as 0xFF.
                    case "sbyte":
                        if (value is sbyte sb)
                            return new byte[] { (byte)sb };
                        else if (sbyte.TryParse(value.ToString(), out sbyte s))
                            return new byte[] { (byte)s };
                        break;

                    case "word":
                        // Written big-endian like the read side: 300 becomes 0x01, 0x2C.
                        if (value is ushort wv || ushort.TryParse(value.ToString(), out wv))
                            return new byte[] { (byte)(wv >> 8), (byte)(wv & 0xFF) };
                        break;

                    // Commas are turned into dots before parsing with the invariant culture, so
                    // "1,5" and "1.5" both give 1.5; the bytes come from BitConverter in machine
                    // byte order with no reversal.
                    case "float":
                        if (value is float fv || float.TryParse(
                            value.ToString()?.Replace(',', '.'), 
                            System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out fv))
                        {
                            return BitConverter.GetBytes(fv);
                        }
                        break;

                    case "text":
                    case "text12":
                    case "text08":
                    case "text06":
                        // The result is always exactly size bytes: shorter text is padded with
                        // zeros and longer text is cut, so "ABC" with size 6 gives 41 42 43 00 00
                        // 00.
                        var str = value.ToString() ?? "";
                        var strBytes = new byte[size];
                        var encoded = Encoding.ASCII.GetBytes(str);
                        int copyLen = Math.Min(encoded.Length, size);
                        Array.Copy(encoded, strBytes, copyLen);
                        return strBytes;

                    case "serial":
                        // Big-endian, matching ParseParameterValue: 300 becomes 00 00 01 2C.
                        if (value is uint uv || uint.TryParse(value.ToString(), out uv))
                            return new byte[] { 
                                (byte)(uv >> 24), 
                                (byte)((uv >> 16) & 0xFF), 
                                (byte)((uv >> 8) & 0xFF), 
                                (byte)(uv & 0xFF) 
                            };
                        break;
                }
            }
            catch
            {
                return null;
            }

            return null;
        }
    }
}
