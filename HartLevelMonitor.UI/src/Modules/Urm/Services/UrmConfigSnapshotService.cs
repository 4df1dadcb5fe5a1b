/*
 * Turns the device's passport fields into a DeviceConfigSnapshot and writes such a snapshot back.
 * Both directions go through a HartExtendedDeviceInfoService created per call from the current
 * driver and address. ReadAsync reads all extended info in one pass and stores nine named string
 * parameters. WriteAsync indexes the snapshot by name and counts unknown names as skipped. It then
 * writes Tag/Descriptor/Date, Message, LongTag and the final assembly number in that order.
 * Outcomes go to the log delegate and, for writes, into success, skipped and failed counts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using HartLevelMonitor.Core.Config;
using HartLevelMonitor.Drivers;
using HartLevelMonitor.UI.Services;

namespace HartLevelMonitor.UI.Modules.Urm.Services
{
    /// <summary>
    /// Чтение/запись паспортных параметров УРМ (Tag/Descriptor/Date, Message, LongTag, FAN)
    /// через HART в виде снимка конфигурации.
    /// </summary>
    public sealed class UrmConfigSnapshotService
    {
        /// <summary>
        /// These names are the parameter keys in the snapshot and are matched case-insensitively on
        /// write.
        /// </summary>
        public const string ParamTag = "Tag";
        public const string ParamDescriptor = "Descriptor";
        public const string ParamDate = "Date";
        public const string ParamDay = "DateDay";
        public const string ParamMonth = "DateMonth";
        public const string ParamYear = "DateYear";
        public const string ParamMessage = "Message";
        public const string ParamLongTag = "LongTag";
        public const string ParamFinalAssembly = "FinalAssemblyNumber";

        /// <summary>
        /// Driver and address are read through delegates on every call, so each operation sees the
        /// connection state at that moment.
        /// </summary>
        private readonly Func<HartSerialDriver?> _getDriver;
        private readonly Func<byte[]?> _getAddress;
        private readonly Action<string> _log;

        public UrmConfigSnapshotService(
            Func<HartSerialDriver?> getDriver,
            Func<byte[]?> getAddress,
            Action<string> log)
        {
            _getDriver = getDriver ?? throw new ArgumentNullException(nameof(getDriver));
            _getAddress = getAddress ?? throw new ArgumentNullException(nameof(getAddress));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        public async Task<DeviceConfigSnapshot?> ReadAsync(
            string deviceName,
            string version,
            CancellationToken ct = default)
        {
            // Null means there is no connected driver or no long address; nothing is read in that
            // case.
            var service = CreateExtendedService();
            if (service == null)
            {
                _log("⚠️ УРМ JSON: нет подключения для чтения паспорта.");
                return null;
            }

            var info = await service.ReadAllAsync(ct).ConfigureAwait(false);
            if (info == null)
            {
                _log("⚠️ УРМ JSON: не удалось прочитать расширенную информацию.");
                return null;
            }

            // The date is stored both as text and as separate day, month and year bytes; on write,
            // the separate bytes take priority (see TryGetDate).
            var snapshot = new DeviceConfigSnapshot
            {
                DeviceName = deviceName,
                Version = version,
                CreatedAtUtc = DateTime.UtcNow,
                Parameters =
                {
                    new DeviceConfigParameter(ParamTag, "string", info.Tag),
                    new DeviceConfigParameter(ParamDescriptor, "string", info.Descriptor),
                    new DeviceConfigParameter(ParamDate, "string", info.DateText),
                    new DeviceConfigParameter(ParamDay, "byte", info.Day.ToString(CultureInfo.InvariantCulture)),
                    new DeviceConfigParameter(ParamMonth, "byte", info.Month.ToString(CultureInfo.InvariantCulture)),
                    new DeviceConfigParameter(ParamYear, "byte", info.Year.ToString(CultureInfo.InvariantCulture)),
                    new DeviceConfigParameter(ParamMessage, "string", info.Message),
                    new DeviceConfigParameter(ParamLongTag, "string", info.LongTag),
                    new DeviceConfigParameter(ParamFinalAssembly, "uint", info.FinalAssemblyNumber)
                }
            };

            _log($"✅ УРМ JSON: прочитано параметров паспорта: {snapshot.Parameters.Count}.");
            return snapshot;
        }

        public async Task<(int success, int skipped, int failed)> WriteAsync(
            DeviceConfigSnapshot snapshot,
            CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(snapshot);

            var service = CreateExtendedService();
            if (service == null)
            {
                _log("⚠️ УРМ JSON: нет подключения для записи.");
                // Without a connection, every parameter in the snapshot, known or not, is counted
                // as failed.
                return (0, 0, snapshot.Parameters.Count);
            }

            // Case-insensitive map: when a name repeats, the last value wins, and blank names are
            // dropped.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var parameter in snapshot.Parameters)
            {
                if (string.IsNullOrWhiteSpace(parameter.Name))
                    continue;

                map[parameter.Name] = parameter.Value;
            }

            int success = 0;
            int skipped = 0;
            int failed = 0;

            // Unknown names only add to the skipped count and are logged; they are never sent.
            foreach (var name in map.Keys)
            {
                if (!KnownWritable.Contains(name))
                {
                    _log($"ℹ️ УРМ JSON: параметр «{name}» пропущен (нет в перечне записи УРМ).");
                    skipped++;
                }
            }

            // A missing Tag or Descriptor is written as empty text, because Tag, Descriptor and
            // Date always go out together in one command, even when the snapshot lacks them.
            var tag = Get(map, ParamTag) ?? string.Empty;
            var descriptor = Get(map, ParamDescriptor) ?? string.Empty;
            // When no usable date is found, the date defaults to day 1, month 1, year 0.
            if (!TryGetDate(map, out var day, out var month, out var year))
            {
                day = 1;
                month = 1;
                year = 0;
            }

            var tdd = await service.WriteTagDescriptorDateAsync(tag, descriptor, day, month, year, ct).ConfigureAwait(false);
            // The combined write counts as three parameters in either outcome, whether or not all
            // three were present in the snapshot.
            if (tdd.Item1)
            {
                success += 3;
                _log($"✅ УРМ: записаны Tag/Descriptor/Date ({tdd.Item2}).");
            }
            else
            {
                failed += 3;
                _log($"❌ УРМ: Tag/Descriptor/Date - {tdd.Item2}");
            }

            // Message, LongTag and the final assembly number are written only when their names
            // appear in the snapshot.
            if (map.ContainsKey(ParamMessage))
            {
                var (ok, message) = await service.WriteMessageAsync(Get(map, ParamMessage) ?? string.Empty, ct).ConfigureAwait(false);
                if (ok) { success++; _log($"✅ УРМ: Message - {message}"); }
                else { failed++; _log($"❌ УРМ: Message - {message}"); }
            }

            if (map.ContainsKey(ParamLongTag))
            {
                var (ok, message) = await service.WriteLongTagAsync(Get(map, ParamLongTag) ?? string.Empty, ct).ConfigureAwait(false);
                if (ok) { success++; _log($"✅ УРМ: LongTag - {message}"); }
                else { failed++; _log($"❌ УРМ: LongTag - {message}"); }
            }

            if (map.ContainsKey(ParamFinalAssembly))
            {
                // The final assembly number must parse as an unsigned 32-bit integer in invariant
                // format. For example, "12345" is sent, while "-1" or "12a" counts as failed
                // without any write.
                if (uint.TryParse(Get(map, ParamFinalAssembly), NumberStyles.Integer, CultureInfo.InvariantCulture, out var fan))
                {
                    var (ok, message) = await service.WriteFinalAssemblyNumberAsync(fan, ct).ConfigureAwait(false);
                    if (ok) { success++; _log($"✅ УРМ: FAN - {message}"); }
                    else { failed++; _log($"❌ УРМ: FAN - {message}"); }
                }
                else
                {
                    failed++;
                    _log("❌ УРМ: FinalAssemblyNumber - неверный формат.");
                }
            }

            return (success, skipped, failed);
        }

        /// <summary>
        /// Names accepted for writing; any other name in the snapshot is reported as skipped.
        /// </summary>
        private static readonly HashSet<string> KnownWritable = new(StringComparer.OrdinalIgnoreCase)
        {
            ParamTag,
            ParamDescriptor,
            ParamDate,
            ParamDay,
            ParamMonth,
            ParamYear,
            ParamMessage,
            ParamLongTag,
            ParamFinalAssembly
        };

        private HartExtendedDeviceInfoService? CreateExtendedService()
        {
            var driver = _getDriver();
            var address = _getAddress();
            // Requires a connected driver and an address of at least five bytes. The new service
            // still gets the address delegate, not the value read here.
            if (driver == null || !driver.IsConnected || address == null || address.Length < 5)
                return null;

            return new HartExtendedDeviceInfoService(driver, _getAddress);
        }

        private static string? Get(Dictionary<string, string> map, string key)
        {
            // A missing key gives null, so each caller can apply its own default.
            return map.TryGetValue(key, out var value) ? value : null;
        }

        private static bool TryGetDate(
            Dictionary<string, string> map,
            out byte day,
            out byte month,
            out byte year)
        {
            // Zeroed first because the out parameters must be set on every return path.
            day = month = year = 0;

            // All three separate fields must parse as bytes (0-255); if any is missing or out of
            // range, the combined Date text is tried instead.
            var hasParts =
                byte.TryParse(Get(map, ParamDay), NumberStyles.Integer, CultureInfo.InvariantCulture, out day) &&
                byte.TryParse(Get(map, ParamMonth), NumberStyles.Integer, CultureInfo.InvariantCulture, out month) &&
                byte.TryParse(Get(map, ParamYear), NumberStyles.Integer, CultureInfo.InvariantCulture, out year);

            if (hasParts)
                return true;

            var dateText = Get(map, ParamDate);
            if (string.IsNullOrWhiteSpace(dateText))
                return false;

            // The text may use dots, slashes or dashes, in day, month, year order. For example,
            // "15.06.24" gives day 15, month 6, year 24, while a four-digit year such as 2024
            // exceeds a byte and makes the parse fail.
            var parts = dateText.Split(new[] { '.', '/', '-' });
            if (parts.Length != 3)
                return false;

            return byte.TryParse(parts[0], out day) &&
                   byte.TryParse(parts[1], out month) &&
                   byte.TryParse(parts[2], out year);
        }
    }
}
