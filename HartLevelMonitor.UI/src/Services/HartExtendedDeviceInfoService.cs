/*
 * Reads and writes extended HART identification (unique ID, tag, descriptor, date, message, long
 * tag, final assembly number) through a HartSerialDriver. Each public call first obtains the
 * device address from the supplied delegate and does nothing if the address is missing or shorter
 * than five bytes. ReadAllAsync sends five commands in turn and builds an immutable snapshot with
 * `with`; each reply is handled on its own, so a failed or short reply leaves only its fields at
 * defaults. The write methods pack their values into the byte layout the read side decodes, and
 * turn the reply into a success flag with a message.
 */
using System.Globalization;
using HartLevelMonitor.Core;
using HartLevelMonitor.Drivers;
using HartLevelMonitor.UI.Helpers;

namespace HartLevelMonitor.UI.Services;

/// <summary>Снимок дополнительных полей идентификации HART (команды 0/12/13/16/20).</summary>
public sealed record ExtendedDeviceInfoSnapshot
{
	public string UniqueIdHex { get; init; } = string.Empty;
	public string ManufacturerIdHex { get; init; } = string.Empty;
	public string DeviceTypeHex { get; init; } = string.Empty;
	public string SoftwareRevision { get; init; } = string.Empty;
	public string HardwareRevision { get; init; } = string.Empty;
	public string Tag { get; init; } = string.Empty;
	public string Descriptor { get; init; } = string.Empty;
	public string Message { get; init; } = string.Empty;
	public string LongTag { get; init; } = string.Empty;
	public string DateText { get; init; } = string.Empty;
	public byte Day { get; init; }
	public byte Month { get; init; }
	public byte Year { get; init; }
	public string FinalAssemblyNumber { get; init; } = string.Empty;
	public uint FinalAssemblyRaw { get; init; }
}

/// <summary>Сервис чтения/записи расширенной идентификации HART.</summary>
public sealed class HartExtendedDeviceInfoService
{
	private readonly HartSerialDriver _driver;
	/// <summary>
	/// Queried on every call rather than cached, so the service follows address changes made after
	/// construction.
	/// </summary>
	private readonly Func<byte[]?> _getDeviceAddress;

	public HartExtendedDeviceInfoService(HartSerialDriver driver, Func<byte[]?> getDeviceAddress)
	{
		_driver = driver ?? throw new ArgumentNullException(nameof(driver));
		_getDeviceAddress = getDeviceAddress ?? throw new ArgumentNullException(nameof(getDeviceAddress));
	}

	public async Task<ExtendedDeviceInfoSnapshot?> ReadAllAsync(CancellationToken ct = default)
	{
		var address = RequireAddress();
		if (address is null)
		{
			return null;
		}

		var snap = new ExtendedDeviceInfoSnapshot();

		// CMD0
		var r0 = await SendAsync(HartCommand.ReadUniqueIdentifier, address, null, ct).ConfigureAwait(false);
		// Byte 1 is read as manufacturer, byte 2 as device type, and bytes 6 and 7 as software and
		// hardware revisions.
		if (r0 is not null && r0.IsSuccess && r0.Data is { Length: >= 9 })
		{
			var mfr = r0.Data[1];
			var type = r0.Data[2];
			var sw = r0.Data.Length > 6 ? r0.Data[6] : (byte)0;
			var hw = r0.Data.Length > 7 ? r0.Data[7] : (byte)0;
			// With 12 or more bytes, e.g. manufacturer 0x1A, type 0x05 and bytes 9–11 0x01 0x02
			// 0x03, the ID reads "1A-05-010203"; shorter replies show the whole payload as
			// space-separated hex pairs.
			var idTail = r0.Data.Length >= 12
				? new[] { r0.Data[9], r0.Data[10], r0.Data[11] }
				: Array.Empty<byte>();
			// Unique ID = байты 9–11
			snap = snap with
			{
				ManufacturerIdHex = $"0x{mfr:X2}",
				DeviceTypeHex = $"0x{type:X2}",
				SoftwareRevision = sw.ToString(CultureInfo.InvariantCulture),
				HardwareRevision = hw.ToString(CultureInfo.InvariantCulture),
				UniqueIdHex = idTail.Length == 3
					? $"{mfr:X2}-{type:X2}-{idTail[0]:X2}{idTail[1]:X2}{idTail[2]:X2}"
					: BitConverter.ToString(r0.Data).Replace("-", " ")
			};
		}

		// CMD12 Message
		var r12 = await SendAsync(HartCommand.ReadMessage, address, null, ct).ConfigureAwait(false);
		if (r12 is not null && r12.IsSuccess && r12.Data is not null)
		{
			// Decodes at most the first 24 bytes, fewer if the reply is shorter.
			snap = snap with { Message = HartPackedAscii.Decode(r12.Data, 0, Math.Min(24, r12.Data.Length)) };
		}

		// CMD13 Tag + Descriptor + Date
		var r13 = await SendAsync(HartCommand.ReadDeviceInfo, address, null, ct).ConfigureAwait(false);
		// Layout: bytes 0–5 packed tag, 6–17 packed descriptor, 18–20 day, month and two-digit
		// year; WriteTagDescriptorDateAsync builds the same layout.
		if (r13 is not null && r13.IsSuccess && r13.Data is { Length: >= 21 })
		{
			var day = r13.Data[18];
			var month = r13.Data[19];
			var year = r13.Data[20];
			snap = snap with
			{
				Tag = HartPackedAscii.Decode(r13.Data, 0, 6),
				Descriptor = HartPackedAscii.Decode(r13.Data, 6, 12),
				Day = day,
				Month = month,
				Year = year,
				DateText = FormatHartDate(day, month, year)
			};
		}

		// CMD16 Final Assembly Number
		var r16 = await SendAsync(HartCommand.ReadOutputInfo, address, null, ct).ConfigureAwait(false);
		if (r16 is not null && r16.IsSuccess && r16.Data is { Length: >= 3 })
		{
			// Big-endian 24-bit value: bytes 0x01 0x02 0x03 give 66051.
			uint raw = ((uint)r16.Data[0] << 16) | ((uint)r16.Data[1] << 8) | r16.Data[2];
			snap = snap with { FinalAssemblyRaw = raw, FinalAssemblyNumber = raw.ToString(CultureInfo.InvariantCulture) };
		}

		// CMD20 Long Tag (32 байта Latin-1)
		var r20 = await SendAsync(HartCommand.ReadLongTag, address, null, ct).ConfigureAwait(false);
		if (r20 is not null && r20.IsSuccess && r20.Data is not null)
		{
			snap = snap with { LongTag = HartPackedAscii.DecodeLatin1(r20.Data, 32) };
		}

		return snap;
	}

	public async Task<(bool Success, string Message)> WriteTagDescriptorDateAsync(
		string tag, string descriptor, byte day, byte month, byte year, CancellationToken ct = default)
	{
		var address = RequireAddress();
		if (address is null)
		{
			return (false, "Нет адреса устройства.");
		}

		// Built in the same 21-byte layout that ReadAllAsync decodes from the CMD13 reply; the tag
		// and descriptor are encoded to 6 and 12 bytes.
		var payload = new byte[21];
		Array.Copy(HartPackedAscii.Encode(tag, 6), 0, payload, 0, 6);
		Array.Copy(HartPackedAscii.Encode(descriptor, 12), 0, payload, 6, 12);
		payload[18] = day;
		payload[19] = month;
		payload[20] = year;

		var resp = await SendAsync(HartCommand.WriteTagDescriptorDate, address, payload, ct).ConfigureAwait(false);
		return ResultOf(resp, "Tag/Descriptor/Date");
	}

	public async Task<(bool Success, string Message)> WriteMessageAsync(string message, CancellationToken ct = default)
	{
		var address = RequireAddress();
		if (address is null)
		{
			return (false, "Нет адреса устройства.");
		}

		var payload = HartPackedAscii.Encode(message, 24);
		var resp = await SendAsync(HartCommand.WriteMessage, address, payload, ct).ConfigureAwait(false);
		return ResultOf(resp, "Message");
	}

	public async Task<(bool Success, string Message)> WriteLongTagAsync(string longTag, CancellationToken ct = default)
	{
		var address = RequireAddress();
		if (address is null)
		{
			return (false, "Нет адреса устройства.");
		}

		var payload = HartPackedAscii.EncodeLatin1(longTag, 32);
		var resp = await SendAsync(HartCommand.WriteLongTag, address, payload, ct).ConfigureAwait(false);
		return ResultOf(resp, "Long Tag");
	}

	public async Task<(bool Success, string Message)> WriteFinalAssemblyNumberAsync(uint number, CancellationToken ct = default)
	{
		var address = RequireAddress();
		if (address is null)
		{
			return (false, "Нет адреса устройства.");
		}

		// 0xFFFFFF, i.e. 16777215, is the largest value three bytes can carry.
		if (number > 0xFFFFFF)
		{
			return (false, "Номер финальной сборки должен умещаться в 3 байта.");
		}

		// Most significant byte first, matching the decoding in ReadAllAsync.
		var payload = new byte[]
		{
			(byte)((number >> 16) & 0xFF),
			(byte)((number >> 8) & 0xFF),
			(byte)(number & 0xFF)
		};
		var resp = await SendAsync(HartCommand.WriteFinalAssemblyNumber, address, payload, ct).ConfigureAwait(false);
		return ResultOf(resp, "Final Assembly Number");
	}

	private byte[]? RequireAddress()
	{
		var a = _getDeviceAddress();
		// An address shorter than five bytes is treated as no address at all.
		if (a is null || a.Length < 5)
		{
			return null;
		}

		return a;
	}

	private async Task<HartResponse?> SendAsync(HartCommand command, byte[] address, byte[]? data, CancellationToken ct)
	{
		// A disconnected driver yields null, which ResultOf reports as no answer.
		if (!_driver.IsConnected)
		{
			return null;
		}

		// Every command uses the same fixed timeout argument of 3000.
		return await _driver.SendCommandAsync(command, address, data, 3000, ct)
			.ConfigureAwait(false);
	}

	/// <summary>
	/// Null means nothing was sent or no reply came; a reply with an error status carries the
	/// driver's description into the message.
	/// </summary>
	private static (bool Success, string Message) ResultOf(HartResponse? resp, string name)
	{
		if (resp is null)
		{
			return (false, name + ": нет ответа.");
		}

		if (!resp.IsSuccess)
		{
			return (false, name + ": " + resp.GetErrorDescription());
		}

		return (true, name + ": записано.");
	}

	/// <summary>
	/// Returns dd.MM.yyyy for plausible dates, e.g. day 5, month 3, year 24 gives "05.03.2024" and
	/// year 85 gives 1985.
	/// </summary>
	private static string FormatHartDate(byte day, byte month, byte year)
	{
		// HART year — две цифры, годы до 2070 = 20xx, выше — 19xx.
		var fullYear = year >= 70 ? 1900 + year : 2000 + year;
		// An impossible day or month keeps the raw two-digit year, so day 0, month 0, year 5 gives
		// "00.00.05".
		if (day is < 1 or > 31 || month is < 1 or > 12)
		{
			return $"{day:D2}.{month:D2}.{year:D2}";
		}

		return $"{day:D2}.{month:D2}.{fullYear}";
	}
}
