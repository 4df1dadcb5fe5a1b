/*
 * Reads and writes raw device-memory parameters through a HART serial driver, and converts and
 * checks the text a user enters for them. Both I/O methods first check the driver and device
 * address. Each builds a payload of the parameter's first three address bytes plus a one-byte
 * length, with writes appending the value bytes, and sends it with a 3000 ms timeout. On success
 * the bytes and response code are stored back on the parameter. Every outcome is reported through
 * the caller's log callback, and exceptions become a false result. ConvertValueToBytes produces
 * the big-endian byte form that a write can send, and ValidateParameterValue checks the same text
 * against the parameter's type and Min/Max.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using HartLevelMonitor.Core;
using HartLevelMonitor.Drivers;

namespace HartLevelMonitor.UI.Services
{
    public class HartMemoryService : IHartMemoryService
    {
        private readonly HartSerialDriver _hartDriver;
        /// <summary>
        /// Passed as the target of every SendCommandAsync call; a null here makes both I/O methods
        /// refuse to send.
        /// </summary>
        private readonly byte[] _deviceAddress;

        /// <summary>
        /// Neither argument is checked here; a null driver or address is caught on each call, where
        /// it yields false and a log line.
        /// </summary>
        public HartMemoryService(HartSerialDriver hartDriver, byte[] deviceAddress)
        {
            _hartDriver = hartDriver;
            _deviceAddress = deviceAddress;
        }

        /// <summary>
        /// Returns true only when the device answers successfully with at least parameter.Size data
        /// bytes; the bytes read end up in parameter.RawValue, not in the return value.
        /// </summary>
        public async Task<bool> ReadMemoryParameterAsync(DeviceMemoryParameter parameter, Action<string> logAction)
        {
            // Checked before any per-parameter logging, so no command is sent while disconnected.
            if (_hartDriver == null || _deviceAddress == null || !_hartDriver.IsConnected)
            {
                logAction("❌ Нет подключения или адреса устройства");
                return false;
            }

            try
            {
                logAction($"🔍 Параметр: '{parameter.Name}'");
                logAction($"   Адрес: {BitConverter.ToString(parameter.Address).Replace("-", " ")}");
                logAction($"   Размер: {parameter.Size}");

                // Payload layout is three address bytes, then one length byte; e.g. address 00 10
                // 20 with Size 4 gives 00 10 20 04. Array.Copy throws if Address has fewer than
                // three bytes, and the catch turns that into false.
                var commandData = new byte[4];
                Array.Copy(parameter.Address, 0, commandData, 0, 3);
                // The cast keeps only the low 8 bits of Size, so the requested length fits in one
                // byte.
                commandData[3] = (byte)parameter.Size;

                logAction($"   Команда: {BitConverter.ToString(commandData).Replace("-", " ")}");

                // Reading goes through the ReadWriteDeviceMemory command.
                var response = await _hartDriver.SendCommandAsync(HartCommand.ReadWriteDeviceMemory, _deviceAddress, commandData, 3000);

                // Null-conditional access lets this diagnostic line run even when no response came
                // back.
                logAction($"   Ответ получен: Success={response?.IsSuccess}, ResponseCode=0x{response?.ResponseCode:X2}, Length={response?.Data?.Length ?? 0}");
                if (response?.Data != null)
                {
                    logAction($"   Данные ответа: {BitConverter.ToString(response.Data).Replace("-", " ")}");
                }

                // A reply shorter than Size is treated as a failure rather than partly stored.
                if (response != null && response.IsSuccess && response.Data != null && response.Data.Length >= parameter.Size)
                {
                    // Any bytes beyond Size are dropped.
                    parameter.RawValue = response.Data.Take(parameter.Size).ToArray();
                    parameter.ResponseCode = response.ResponseCode;
                    logAction($"   ✅ Успешно прочитано: {BitConverter.ToString(parameter.RawValue).Replace("-", " ")}");
                    return true;
                }
                else
                {
                    // The response code is still recorded on failure so the caller can show it;
                    // RawValue keeps its previous content.
                    if (response != null)
                    {
                        logAction($"   ❌ Ошибка: {response.GetErrorDescription()} (ResponseCode=0x{response.ResponseCode:X2})");
                        parameter.ResponseCode = response.ResponseCode;
                    }
                    else
                    {
                        logAction($"   ❌ Ответ не получен (null)");
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                logAction($"Исключение при чтении '{parameter.Name}': {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// valueBytes is sent as given, and its length, not parameter.Size, goes into the length
        /// byte. On success that same array instance becomes parameter.RawValue.
        /// </summary>
        public async Task<bool> WriteMemoryParameterAsync(DeviceMemoryParameter parameter, byte[] valueBytes, Action<string> logAction)
        {
            if (_hartDriver == null || _deviceAddress == null || !_hartDriver.IsConnected)
            {
                logAction("❌ Нет подключения или адреса устройства");
                return false;
            }

            try
            {
                // Payload is three address bytes, one length byte, then the value; e.g. value 01
                // 02 at address 00 10 20 gives 00 10 20 02 01 02. A null valueBytes throws here
                // and ends in the catch.
                byte[] commandData = new byte[4 + valueBytes.Length];
                Array.Copy(parameter.Address, 0, commandData, 0, 3);
                commandData[3] = (byte)valueBytes.Length;
                Array.Copy(valueBytes, 0, commandData, 4, valueBytes.Length);

                var response = await _hartDriver.SendCommandAsync(
                    HartCommand.WriteDeviceMemory,
                    _deviceAddress,
                    commandData,
                    3000);

                // Unlike reading, no reply data is required; IsSuccess alone decides.
                if (response != null && response.IsSuccess)
                {
                    logAction($"✅ Параметр '{parameter.Name}' успешно записан");
                    parameter.RawValue = valueBytes;
                    parameter.ResponseCode = response.ResponseCode;
                    return true;
                }
                else
                {
                    // A missing response is reported separately from a device error description.
                    string errorMsg = response?.GetErrorDescription() ?? "Нет ответа";
                    logAction($"❌ Ошибка записи '{parameter.Name}': {errorMsg}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                logAction($"Ошибка записи '{parameter.Name}': {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Returns null for an unknown or null type, unparseable text, an out-of-range value or any
        /// exception, so callers must check for null before writing. size is used only for
        /// ascii/string and hex; numeric types return their natural width.
        /// </summary>
        public byte[] ConvertValueToBytes(string valueStr, string type, int size)
        {
            try
            {
                // type is matched case-insensitively; a null type matches no case and falls
                // through to null.
                switch (type?.ToLower())
                {
                    case "float":
                    case "ieee754":
                        // Float text is parsed with the invariant culture, so '.' is the decimal
                        // separator whatever the system locale.
                        if (float.TryParse(valueStr, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out float floatVal))
                        {
                            byte[] bytes = BitConverter.GetBytes(floatVal);
                            // BitConverter follows host byte order. Reversing on little-endian
                            // hosts makes every multi-byte result big-endian, most significant
                            // byte first.
                            if (BitConverter.IsLittleEndian) Array.Reverse(bytes);
                            return bytes;
                        }
                        break;

                    case "uint16":
                    case "ushort":
                        // Integer types are parsed with the current culture, unlike float; e.g.
                        // "258" gives 01 02.
                        if (ushort.TryParse(valueStr, out ushort ushortVal))
                        {
                            byte[] bytes = BitConverter.GetBytes(ushortVal);
                            if (BitConverter.IsLittleEndian) Array.Reverse(bytes);
                            return bytes;
                        }
                        break;

                    case "uint8":
                    case "byte":
                        if (byte.TryParse(valueStr, out byte byteVal))
                        {
                            return new byte[] { byteVal };
                        }
                        break;

                    case "int16":
                    case "short":
                        if (short.TryParse(valueStr, out short shortVal))
                        {
                            byte[] bytes = BitConverter.GetBytes(shortVal);
                            if (BitConverter.IsLittleEndian) Array.Reverse(bytes);
                            return bytes;
                        }
                        break;

                    case "sbyte":
                    case "int8":
                        if (sbyte.TryParse(valueStr, out sbyte sbyteVal))
                        {
                            // The cast keeps the two's-complement bit pattern, e.g. -1 becomes FF.
                            return new byte[] { (byte)sbyteVal };
                        }
                        break;

                    case "uint24":
                        // Parsed as uint, bounded to 24 bits, then packed high byte first; e.g.
                        // 70000 (0x011170) gives 01 11 70, while 16777216 is rejected.
                        if (uint.TryParse(valueStr, out uint uint24Val) && uint24Val <= 16777215)
                        {
                            return new byte[]
                            {
                                (byte)((uint24Val >> 16) & 0xFF),
                                (byte)((uint24Val >> 8) & 0xFF),
                                (byte)(uint24Val & 0xFF)
                            };
                        }
                        break;

                    case "uint32":
                    case "uint":
                        if (uint.TryParse(valueStr, out uint uintVal))
                        {
                            byte[] bytes = BitConverter.GetBytes(uintVal);
                            if (BitConverter.IsLittleEndian) Array.Reverse(bytes);
                            return bytes;
                        }
                        break;

                    case "ascii":
                    case "string":
                        // Encoding.ASCII turns non-ASCII characters into '?'. A null valueStr
                        // throws here and the method returns null.
                        byte[] ascii = System.Text.Encoding.ASCII.GetBytes(valueStr);
                        // The encoded text is right-padded with zero bytes to exactly size, and
                        // text longer than size yields null; e.g. "AB" with size 4 gives 41 42 00
                        // 00.
                        if (ascii.Length <= size)
                        {
                            byte[] result = new byte[size];
                            Array.Copy(ascii, result, ascii.Length);
                            for (int i = ascii.Length; i < size; i++) result[i] = 0;
                            return result;
                        }
                        break;

                    case "hex":
                        // Spaces, dashes and lowercase "0x" are removed, then exactly two hex
                        // digits per byte are required; e.g. "0x12 0x34" with size 2 gives 12 34.
                        // An invalid digit throws from Convert.ToByte and yields null.
                        string hexStr = valueStr.Replace(" ", "").Replace("-", "").Replace("0x", "");
                        if (hexStr.Length == size * 2)
                        {
                            byte[] result = new byte[size];
                            for (int i = 0; i < size; i++)
                            {
                                result[i] = Convert.ToByte(hexStr.Substring(i * 2, 2), 16);
                            }
                            return result;
                        }
                        break;
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns false with errorMessage set for blank text, text that does not parse as the
        /// parameter's type, or a value outside Min/Max. Only float, uint16, uint8 and ascii/string
        /// are checked; any other type passes. errorMessage stays null on success.
        /// </summary>
        public bool ValidateParameterValue(DeviceMemoryParameter parameter, string valueStr, out string errorMessage)
        {
            errorMessage = null;

            if (string.IsNullOrWhiteSpace(valueStr))
            {
                errorMessage = "Значение не может быть пустым";
                return false;
            }

            string type = parameter.Type?.ToLower();

            try
            {
                switch (type)
                {
                    case "float":
                    case "ieee754":
                        if (!float.TryParse(valueStr, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out float floatVal))
                        {
                            errorMessage = "Некорректное значение для типа Float";
                            return false;
                        }
                        // Bounds are optional strings; a Min or Max that does not parse in the
                        // same type is ignored rather than reported.
                        if (!string.IsNullOrEmpty(parameter.Min) &&
                            float.TryParse(parameter.Min, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out float minFloat) &&
                            floatVal < minFloat)
                        {
                            errorMessage = $"Значение меньше минимума ({parameter.Min})";
                            return false;
                        }
                        if (!string.IsNullOrEmpty(parameter.Max) &&
                            float.TryParse(parameter.Max, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out float maxFloat) &&
                            floatVal > maxFloat)
                        {
                            errorMessage = $"Значение больше максимума ({parameter.Max})";
                            return false;
                        }
                        break;

                    case "uint16":
                    case "ushort":
                        if (!ushort.TryParse(valueStr, out ushort ushortVal))
                        {
                            errorMessage = "Некорректное значение для типа UInt16";
                            return false;
                        }
                        // E.g. Min "10" with value "5" fails here, while Min "abc" skips the
                        // check.
                        if (!string.IsNullOrEmpty(parameter.Min) &&
                            ushort.TryParse(parameter.Min, out ushort minUs) && ushortVal < minUs)
                        {
                            errorMessage = $"Значение меньше минимума ({parameter.Min})";
                            return false;
                        }
                        if (!string.IsNullOrEmpty(parameter.Max) &&
                            ushort.TryParse(parameter.Max, out ushort maxUs) && ushortVal > maxUs)
                        {
                            errorMessage = $"Значение больше максимума ({parameter.Max})";
                            return false;
                        }
                        break;

                    case "uint8":
                    case "byte":
                        if (!byte.TryParse(valueStr, out byte byteVal))
                        {
                            errorMessage = "Некорректное значение для типа Byte";
                            return false;
                        }
                        if (!string.IsNullOrEmpty(parameter.Min) &&
                            byte.TryParse(parameter.Min, out byte minB) && byteVal < minB)
                        {
                            errorMessage = $"Значение меньше минимума ({parameter.Min})";
                            return false;
                        }
                        if (!string.IsNullOrEmpty(parameter.Max) &&
                            byte.TryParse(parameter.Max, out byte maxB) && byteVal > maxB)
                        {
                            errorMessage = $"Значение больше максимума ({parameter.Max})";
                            return false;
                        }
                        break;

                    case "ascii":
                    case "string":
                        // Counts characters of the entered text against the parameter's Size.
                        if (valueStr.Length > parameter.Size)
                        {
                            errorMessage = $"Строка слишком длинная (макс. {parameter.Size} символов)";
                            return false;
                        }
                        break;
                }

                return true;
            }
            catch (Exception ex)
            {
                errorMessage = $"Ошибка валидации: {ex.Message}";
                return false;
            }
        }
    }
}
