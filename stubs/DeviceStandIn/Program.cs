// Stand-in for the HART field instrument (not part of the program). It plays one device on the
// device end of a socat pty pair: it keeps its own small HART frame codec (it does not reuse the
// program's HartPacket), keeps state, and answers from it. What is written is read back; measured
// values come from the command line. It answers only what the program sends.
//
//   mono DeviceStandIn.exe --port PATH --device UltraFlex1300|URM|UltraBuoy [--poll N]
//        [--pv V] [--pv-unit U] [--sv V] [--tv V] [--qv V] [--current MA] [--percent P]
//        [--status48 HEX] [--device-status HEX] [--errors HEX] [--serial TEXT] [--software N] [--eeprom N]
using System.Globalization;
using System.IO;
using System.Text;

namespace DeviceStandIn;

internal static class Program
{
    private static int Main(string[] args)
    {
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i + 1 < args.Length; i += 2)
            options[args[i].TrimStart('-')] = args[i + 1];

        if (!options.TryGetValue("port", out var port))
        {
            Console.Error.WriteLine("usage: DeviceStandIn --port PATH --device UltraFlex1300|URM|UltraBuoy [--poll N] ...");
            return 2;
        }

        var device = new Device(options);
        using var stream = new FileStream(port, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
        var link = new FrameLink(stream);
        Console.WriteLine($"stand-in: {device.Name} on {port}, polling address {device.PollingAddress}");
        while (true)
        {
            var request = link.ReadRequest();
            if (request is null)
                return 0;

            var reply = device.Answer(request);
            if (reply is not null)
                link.WriteReply(request, reply.Value.Code, device.DeviceStatus, reply.Value.Data);
        }
    }
}

/// <summary>One master request: the delimiter, its address (1 or 5 bytes), command and data.</summary>
internal sealed record Request(byte Delimiter, byte[] Address, byte Command, byte[] Data)
{
    public bool IsShort => Delimiter == 0x02;
}

/// <summary>HART framing: preamble, delimiter, address, command, byte count, data, XOR check byte.</summary>
internal sealed class FrameLink
{
    private readonly Stream _stream;

    public FrameLink(Stream stream) => _stream = stream;

    public Request? ReadRequest()
    {
        while (true)
        {
            int preamble = 0;
            int b;
            while ((b = _stream.ReadByte()) == 0xFF)
                preamble++;
            if (b < 0)
                return null;
            if (preamble < 2 || (b != 0x02 && b != 0x82))
                continue;

            var frame = new List<byte> { (byte)b };
            int addressLength = b == 0x82 ? 5 : 1;
            if (!ReadInto(frame, addressLength + 2))
                return null;
            int count = frame[frame.Count - 1];
            if (!ReadInto(frame, count + 1))
                return null;

            byte check = 0;
            for (int i = 0; i < frame.Count - 1; i++)
                check ^= frame[i];
            if (check != frame[frame.Count - 1])
            {
                Console.WriteLine("stand-in: check byte mismatch, frame dropped");
                continue;
            }

            var address = frame.GetRange(1, addressLength).ToArray();
            var data = frame.GetRange(addressLength + 3, count).ToArray();
            return new Request((byte)b, address, frame[addressLength + 1], data);
        }
    }

    public void WriteReply(Request request, byte code, byte status, byte[] data)
    {
        var frame = new List<byte> { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
        int start = frame.Count;
        frame.Add(request.IsShort ? (byte)0x06 : (byte)0x86);
        frame.AddRange(request.Address);
        frame.Add(request.Command);
        frame.Add((byte)(data.Length + 2));
        frame.Add(code);
        frame.Add(status);
        frame.AddRange(data);
        byte check = 0;
        for (int i = start; i < frame.Count; i++)
            check ^= frame[i];
        frame.Add(check);
        _stream.Write(frame.ToArray(), 0, frame.Count);
        _stream.Flush();
    }

    private bool ReadInto(List<byte> frame, int count)
    {
        for (int i = 0; i < count; i++)
        {
            int b = _stream.ReadByte();
            if (b < 0)
                return false;
            frame.Add((byte)b);
        }
        return true;
    }
}

/// <summary>The device's state and its answers to each command it knows.</summary>
internal sealed partial class Device
{
    private readonly byte _manufacturer;
    private readonly byte _deviceType;
    private readonly byte[] _deviceId = { 0x12, 0x34, 0x56 };
    private readonly Dictionary<int, byte> _memory = new();
    private readonly Dictionary<byte, (byte Unit, float Value)> _variables = new();
    private readonly float _current;
    private readonly float _percent;
    private readonly byte[] _status48;
    private byte[] _message = new byte[24];
    private byte[] _tagDescriptorDate = new byte[21];
    private byte[] _finalAssembly = new byte[3];
    private byte[] _longTag = new byte[32];
    private byte _alarmSelection = 1;
    private float? _fixedCurrent;
    private byte[] _tankGeometry = { 0, 45, 0x41, 0x20, 0, 0, 0x40, 0x40, 0, 0 };
    private byte _strappingSize = 2;
    private readonly Dictionary<byte, byte[]> _strappingRows = new();
    private byte[] _lcdMask = { 0x01, 0x00, 0x00 };

    public Device(Dictionary<string, string> options)
    {
        Name = Option(options, "device", "UltraFlex1300");
        (_manufacturer, _deviceType) = Name.ToLowerInvariant() switch
        {
            "ultraflex1300" => ((byte)0xA6, (byte)33),
            "urm" => ((byte)0x84, (byte)1),
            "ultrabuoy" => ((byte)0x90, (byte)7),
            _ => throw new ArgumentException($"unknown device {Name}"),
        };
        PollingAddress = byte.Parse(Option(options, "poll", "0"), CultureInfo.InvariantCulture);
        byte pvUnit = byte.Parse(Option(options, "pv-unit", "45"), CultureInfo.InvariantCulture);
        _variables[0] = (pvUnit, Number(options, "pv", "1.5"));
        _variables[1] = (pvUnit, Number(options, "sv", "2.5"));
        _variables[2] = (32, Number(options, "tv", "21.5"));
        _variables[3] = (41, Number(options, "qv", "3.25"));
        _current = Number(options, "current", "12");
        _percent = Number(options, "percent", "50");
        _status48 = HexBytes(Option(options, "status48", "00000000"));
        DeviceStatus = HexBytes(Option(options, "device-status", "00"))[0];
        // UltraFlex1300 keeps its serial number (12 characters at 483) and its software and
        // EEPROM revisions (bytes at 8 and 9) in memory area 1.
        var serial = Encoding.ASCII.GetBytes(Option(options, "serial", "0001").PadRight(12, '\0'));
        for (int i = 0; i < 12; i++)
            _memory[0x010000 + 483 + i] = serial[i];
        _memory[0x010008] = byte.Parse(Option(options, "software", "5"), CultureInfo.InvariantCulture);
        _memory[0x010009] = byte.Parse(Option(options, "eeprom", "2"), CultureInfo.InvariantCulture);
        // Its error word (DeviceErrorCodes bits) is a big-endian word at 0x057D.
        var errors = HexBytes(Option(options, "errors", "0000"));
        _memory[0x01057D] = errors[0];
        _memory[0x01057E] = errors[1];
        _urmSerial = Option(options, "serial", "URM0001");
        StartUrm();
    }

    private readonly string _urmSerial;

    public string Name { get; }

    /// <summary>The polling address, kept in the memory cell «Адрес HART» (area 1, 0x0002) as on a real device.</summary>
    public byte PollingAddress
    {
        get => _memory[0x010002];
        private set => _memory[0x010002] = value;
    }

    /// <summary>The device status byte that follows the response code in every reply.</summary>
    public byte DeviceStatus { get; }

    /// <summary>The loop current: the fixed current while command 40 holds one, else the given one.</summary>
    private float Current => _fixedCurrent ?? _current;

    public (byte Code, byte[] Data)? Answer(Request request)
    {
        if (request.IsShort)
        {
            // Only command 0 is answered at a polling address.
            if (request.Command != 0 || (request.Address[0] & 0x0F) != PollingAddress)
                return null;
            return (0, Identity());
        }

        if ((request.Address[0] & 0x3F) != (_manufacturer & 0x3F) || request.Address[1] != _deviceType
            || request.Address[2] != _deviceId[0] || request.Address[3] != _deviceId[1] || request.Address[4] != _deviceId[2])
            return null;

        var data = request.Data;
        switch (request.Command)
        {
            case 0: return (0, Identity());
            case 1: return (0, Concat(new[] { _variables[0].Unit }, Float(_variables[0].Value)));
            case 2: return (0, Concat(Float(Current), Float(_percent)));
            case 3:
                return (0, Concat(Float(Current),
                    Slot(0).Skip(1).ToArray(), Slot(1).Skip(1).ToArray(), Slot(2).Skip(1).ToArray(), Slot(3).Skip(1).ToArray()));
            case 6:
                if (data.Length < 1 || data[0] > 15)
                    return (2, Array.Empty<byte>());
                PollingAddress = data[0];
                return (0, new[] { PollingAddress });
            case 7: return (0, new[] { PollingAddress, (byte)1 });
            // Each requested code is answered with only its code, unit and four value bytes. The
            // HART command 9 reply also carries an extended status byte, and a classification and
            // a status byte for each variable, so its offsets differ from this one.
            case 9:
                return (0, data.Length == 0 ? Array.Empty<byte>() : Concat(data.Select(Slot).ToArray()));
            case 12: return (0, _message);
            case 17:
            case 248: return Store(ref _message, data);
            case 13: return (0, _tagDescriptorDate);
            case 18: return Store(ref _tagDescriptorDate, data);
            case 16: return (0, _finalAssembly);
            case 19: return Store(ref _finalAssembly, data);
            case 20: return (0, _longTag);
            case 22: return Store(ref _longTag, data);
            // Command 14 gets an empty reply here. In HART it returns the primary variable's
            // transducer serial number, limit unit, upper and lower limits, and minimum span.
            case 14: return (0, Array.Empty<byte>());
            case 15:
                // The range is fixed at 0 to 10 and the damping at 1, and writes never change
                // them: commands such as 34 (damping) and 35 (range values) fall through to
                // response code 64. A HART instrument would report the values last written.
                return (0, Concat(new byte[] { _alarmSelection, 0, _variables[0].Unit },
                    Float(10f), Float(0f), Float(1f), new byte[] { 0, 250, 0 }));
            case 48: return (0, Concat(_status48, new byte[] { 0, 0 }));
            case 40:
                // Fixed-current mode: the loop current the device then reports; 0 leaves the mode.
                if (data.Length < 4)
                    return (5, Array.Empty<byte>());
                float fixedCurrent = ToFloat(data, 0);
                _fixedCurrent = fixedCurrent == 0 ? null : fixedCurrent;
                return (0, data.Take(4).ToArray());
            case 41: return (0, new byte[] { 0x0E });
            // Commands 45 and 46 only echo the first four bytes back and apply no trim, so later
            // current readings stay the same. In HART they trim the loop current zero and gain.
            case 45:
            case 46: return data.Length < 4 ? ((byte)5, Array.Empty<byte>()) : ((byte)0, data.Take(4).ToArray());
            case 130: return Store(ref _tankGeometry, data);
            case 131: return (0, _tankGeometry);
            case 132:
                if (data.Length != 11 || data[0] >= 10)
                    return (2, Array.Empty<byte>());
                _strappingRows[data[0]] = (byte[])data.Clone();
                return (0, data);
            case 133:
                if (data.Length < 1 || data[0] >= 10)
                    return (2, Array.Empty<byte>());
                return (0, _strappingRows.TryGetValue(data[0], out var row)
                    ? row : Concat(new byte[] { data[0], _tankGeometry[1] }, Float(0), new byte[] { 43 }, Float(0)));
            case 134:
                // The strapping table holds at most 10 rows.
                if (data.Length < 1 || data[0] > 10)
                    return (3, Array.Empty<byte>());
                _strappingSize = data[0];
                return (0, new[] { _strappingSize });
            case 135: return (0, new[] { _strappingSize });
            case 154: return data.Length == 1 && data[0] is 100 or 101 ? ((byte)0, data) : ((byte)2, Array.Empty<byte>());
            case 155: return Store(ref _lcdMask, data);
            case 156: return (0, _lcdMask);
            case 128: return SpecialProtocol(data);
            case 129: return (0, EchoHeader());
            case 141: return EchoPoints(data);
            case 251: return ReadMemory(data);
            case 252: return WriteMemory(data);
            default:
                Console.WriteLine($"stand-in: command {request.Command} not implemented");
                return (64, Array.Empty<byte>());
        }
    }

    // Echogram, in the layout GraphTabControl defines: 129 → u16 point count, f32 metres per point,
    // u16 indices of P1 (reference pulse), P2 (surface at the distance SV) and P3 (probe end);
    // 141 with «u16 first, u8 count» → the same three bytes and one amplitude byte per point.
    private const int EchoPointCount = 200;
    private const float EchoStep = 0.02f;

    private int[] EchoPeaks() => new[] { 5, Math.Min(EchoPointCount - 10, (int)(_variables[1].Value / EchoStep)), EchoPointCount - 5 };

    private byte[] EchoHeader()
    {
        var peaks = EchoPeaks();
        return Concat(new[] { (byte)(EchoPointCount >> 8), (byte)EchoPointCount }, Float(EchoStep),
            peaks.SelectMany(p => new[] { (byte)(p >> 8), (byte)p }).ToArray());
    }

    private (byte, byte[]) EchoPoints(byte[] data)
    {
        if (data.Length < 3)
            return (5, Array.Empty<byte>());
        int first = (data[0] << 8) | data[1];
        int count = Math.Min(data[2], Math.Max(0, EchoPointCount - first));
        var peaks = EchoPeaks();
        var amplitudes = Enumerable.Range(first, count).Select(i =>
            (byte)Math.Min(255, 10 + peaks.Sum(p => 200 * Math.Exp(-(i - p) * (i - p) / 8.0))));
        return (0, data.Take(3).Concat(amplitudes).ToArray());
    }

    private byte[] Identity() => new byte[]
    {
        0xFE, _manufacturer, _deviceType, 5, 7, 1, 1, 1, 0,
        _deviceId[0], _deviceId[1], _deviceId[2],
    };

    /// <summary>A command 9 slot: code, unit, value; 7F A0 00 00 where the device has no such variable.</summary>
    private byte[] Slot(byte code) => _variables.TryGetValue(code, out var variable)
        ? Concat(new[] { code, variable.Unit }, Float(variable.Value))
        : new byte[] { code, 0, 0x7F, 0xA0, 0, 0 };

    private static (byte, byte[]) Store(ref byte[] field, byte[] data)
    {
        if (data.Length != field.Length)
            return (5, Array.Empty<byte>());
        field = (byte[])data.Clone();
        return (0, field);
    }

    /// <summary>Memory request: 00 55 14 area high low length [data].</summary>
    private (byte, byte[]) ReadMemory(byte[] data)
    {
        if (!IsMemoryRequest(data, out int address, out int length))
            return (5, Array.Empty<byte>());
        var reply = new byte[4 + length];
        Array.Copy(data, 3, reply, 0, 4);
        for (int i = 0; i < length; i++)
            reply[4 + i] = _memory.TryGetValue(address + i, out var value) ? value : (byte)0;
        return (0, reply);
    }

    private (byte, byte[]) WriteMemory(byte[] data)
    {
        if (!IsMemoryRequest(data, out int address, out int length) || data.Length < 7 + length)
            return (5, Array.Empty<byte>());
        for (int i = 0; i < length; i++)
            _memory[address + i] = data[7 + i];
        return (0, data.Take(7).ToArray());
    }

    private static bool IsMemoryRequest(byte[] data, out int address, out int length)
    {
        address = 0;
        length = 0;
        if (data.Length < 7 || data[0] != 0x00 || data[1] != 0x55 || data[2] != 0x14)
            return false;
        address = (data[3] << 16) | (data[4] << 8) | data[5];
        length = data[6];
        return true;
    }

    private static byte[] Float(float value)
    {
        var bytes = BitConverter.GetBytes(value);
        if (BitConverter.IsLittleEndian)
            Array.Reverse(bytes);
        return bytes;
    }

    private static float ToFloat(byte[] data, int offset)
    {
        var bytes = data.Skip(offset).Take(4).ToArray();
        if (BitConverter.IsLittleEndian)
            Array.Reverse(bytes);
        return BitConverter.ToSingle(bytes, 0);
    }

    private static byte[] Concat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();

    private static string Option(Dictionary<string, string> options, string name, string fallback) =>
        options.TryGetValue(name, out var value) ? value : fallback;

    private static float Number(Dictionary<string, string> options, string name, string fallback) =>
        float.Parse(Option(options, name, fallback), CultureInfo.InvariantCulture);

    private static byte[] HexBytes(string hex) =>
        Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
}
