// Stand-in for the URM's special protocol (HART command 128), part of the device stand-in (not part
// of the program). A request is answered with rc 33 (initiated); the next empty command 128 polls
// for its result: rc 34 while the device is still busy, then rc 0 and the result, which begins with
// the request's path. An empty poll with nothing pending gets rc 5. All numbers are little-endian.
// The results come from state: settings cells, passport strings, the clock, ultrasound parameters,
// journals and the error word; what is written is read back.
using System.Text;

namespace DeviceStandIn;

internal sealed partial class Device
{
    private readonly Dictionary<byte, uint> _cells = new();
    private readonly Dictionary<byte, uint> _ultrasound = new() { [1] = 20, [2] = 30, [3] = 100, [4] = 1000, [5] = 4, [6] = 12, [8] = 50 };
    private Dictionary<byte, uint> _standardUltrasound = new();
    private readonly List<byte[]> _measurementJournal = new();
    private readonly List<byte[]> _errorJournal = new();
    private uint _clock = (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    private byte _logicLevel = 1;
    private int _captureChannel = 1;
    private int _capturePolls;
    private byte[]? _pending;
    private DateTime _pendingReady;

    private void StartUrm()
    {
        // Three measurement records and two error records, one hour apart.
        for (uint i = 0; i < 3; i++)
            _measurementJournal.Add(Concat(U32(_clock - 3600 * (3 - i)), U32(1000 * (i + 1)), U32(250 * i)));
        for (uint i = 0; i < 2; i++)
            _errorJournal.Add(Concat(U32(_clock - 1800 * (2 - i)), new byte[] { 1, (byte)(10 + i) }, U32(1u << (int)i), new byte[] { 0, 0 }));
        _standardUltrasound = new Dictionary<byte, uint>(_ultrasound);
    }

    private uint ErrorWord => BitConverter.ToUInt32(_status48, 0);

    private (byte, byte[]) SpecialProtocol(byte[] data)
    {
        if (data.Length == 0)
        {
            if (_pending is null)
                return (5, Array.Empty<byte>());
            if (DateTime.UtcNow < _pendingReady)
                return (34, Array.Empty<byte>());
            var result = _pending;
            _pending = null;
            return (0, result);
        }

        // Signal search and zero calibration keep the device busy for a while.
        bool slow = data.Length >= 3 && data[0] == 3 && (data[1] == 4 && data[2] == 2 || data[1] == 1);
        _pending = SpecialResult(data);
        _pendingReady = DateTime.UtcNow.AddMilliseconds(slow ? 1500 : 0);
        Console.WriteLine($"stand-in: 128 {BitConverter.ToString(data)} -> {BitConverter.ToString(_pending)}");
        return (33, Array.Empty<byte>());
    }

    private byte[] SpecialResult(byte[] r)
    {
        byte Arg(int i) => i < r.Length ? r[i] : (byte)0;
        uint Word(int offset) => r.Length >= offset + 4 ? BitConverter.ToUInt32(r, offset) : 0;
        var path2 = new[] { r[0], Arg(1) };
        switch (r[0], Arg(1))
        {
            case (1, 0x0F): return Concat(path2, new byte[] { 0 }, BitConverter.GetBytes((long)_measurementJournal.Count));
            case (1, 0x10): return Concat(path2, new byte[] { 0 }, BitConverter.GetBytes((long)_errorJournal.Count));
            case (1, var sub): return Concat(path2, new byte[] { 0 }, Measurement(sub, 1), Measurement(sub, 2), Measurement(sub, 3));
            case (2, 0x00): return Concat(path2, new byte[] { 0 }, U32(ErrorWord));
            case (2, 0x06): return Concat(path2, new byte[] { 0, Arg(2) }, U32(_cells.TryGetValue(Arg(2), out var cell) ? cell : 0));
            case (2, 0x05):
                _cells[Arg(2)] = Word(3);
                return Concat(path2, new byte[] { 0, Arg(2) });
            // The standard copy is of section 3, the ultrasound parameters.
            case (2, 0x03):
                _ultrasound.Clear();
                foreach (var pair in _standardUltrasound)
                    _ultrasound[pair.Key] = pair.Value;
                return Concat(path2, new byte[] { 0, Arg(2) });
            case (2, 0x08):
                _standardUltrasound = new Dictionary<byte, uint>(_ultrasound);
                return Concat(path2, new byte[] { 0, Arg(2) });
            case (2, 0x0C):
                var journal = Arg(2) == 1 ? _measurementJournal : _errorJournal;
                uint position = Word(3);
                return position < journal.Count
                    ? Concat(new[] { r[0], r[1], r[2], (byte)0 }, journal[(int)position])
                    : new[] { r[0], r[1], r[2], (byte)1 };
            case (2, _): return Concat(path2, new byte[] { 0 });
            case (3, 0x03): return Concat(new[] { r[0], r[1], Arg(2) }, Encoding.ASCII.GetBytes(PassportString(Arg(2))));
            case (3, 0x11): return Concat(path2, BitConverter.GetBytes((ushort)0x5A3C));
            case (3, 0x0F):
                if (Arg(2) == 1)
                    _clock = Word(3);
                return Concat(new[] { r[0], r[1], Arg(2) }, Arg(2) == 0 ? U32(_clock) : Array.Empty<byte>());
            case (3, 0x04):
                if (Arg(2) == 1)
                    _ultrasound[Arg(3)] = Word(4);
                return Concat(path2, new byte[] { 0, Arg(2), Arg(3) },
                    Arg(2) == 0 ? U32(_ultrasound.TryGetValue(Arg(3), out var value) ? value : 0) : Array.Empty<byte>());
            case (3, 0x05): return new[] { r[0], r[1], Arg(2), (byte)0 };
            case (3, 0x09):
                (Arg(2) == 2 ? _measurementJournal : _errorJournal).Clear();
                return new[] { r[0], r[1], (byte)0, Arg(2) };
            case (3, 0x10):
                if (Arg(2) != 2)
                    _logicLevel = Arg(2);
                return Arg(2) == 2 ? new[] { r[0], r[1], (byte)2, _logicLevel } : new[] { r[0], r[1], _logicLevel };
            case (3, 0x07):
                if (Arg(2) == 7)
                {
                    _captureChannel = Arg(3);
                    _capturePolls = 0;
                    return new[] { r[0], r[1], (byte)7, Arg(3) };
                }
                // The capture state: busy (1) on the first poll after a capture, then ready (6).
                return Arg(2) == 0 ? new[] { r[0], r[1], _capturePolls++ == 0 ? (byte)1 : (byte)6 } : new[] { r[0], r[1], Arg(2) };
            case (3, 0x08): return Concat(new[] { r[0], r[1], Arg(2) }, SignalChunk(Arg(2)));
            default: return Concat(path2, new byte[] { 0 });
        }
    }

    private string PassportString(byte item) => item switch
    {
        0 => _urmSerial,
        2 => "1.2 (b3)",
        3 => "PO 2.3.4",
        4 => "TDC 1.0 (a)",
        _ => "",
    };

    /// <summary>A measured value a channel: sound velocity 1.48 km/s, amplitudes 800, else sub + channel / 10.</summary>
    private static byte[] Measurement(byte sub, int channel) => BitConverter.GetBytes(sub switch
    {
        0x13 => 1.48f,
        >= 0x09 and <= 0x0B => 800f,
        _ => sub + channel / 10f,
    });

    /// <summary>Eight samples of a trace: a pulse around sample 150 of the channel's 320 a direction.</summary>
    private byte[] SignalChunk(byte chunk)
    {
        int first = chunk % 40 * 8;
        return Enumerable.Range(first, 8).SelectMany(i =>
            BitConverter.GetBytes((short)(100 * _captureChannel + 2000 * Math.Exp(-(i - 150) * (i - 150) / 200.0)))).ToArray();
    }

    private static byte[] U32(uint value) => BitConverter.GetBytes(value);
}
