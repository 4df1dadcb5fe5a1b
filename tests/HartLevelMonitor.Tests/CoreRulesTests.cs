/*
 * Checks core rules with no device on the line: a DCF file read into memory parameters and the
 * static address map, raw memory values formatted by type, HART frames built and parsed, URM
 * journal records, reset replies and error words decoded, URM request bytes built, and a
 * configuration snapshot saved and loaded as JSON. Each test builds its own input bytes or file
 * and compares exact results. The two file tests write under the temp directory and delete what
 * they wrote.
 */
using System.IO;
using HartLevelMonitor.Core;
using HartLevelMonitor.Core.Config;
using HartLevelMonitor.Core.Devices.Urm;
using Xunit;

namespace HartLevelMonitor.Tests;

public class CoreRulesTests
{
    [Fact]
    public void DcfParsesSectionsAndMemoryMap()
    {
        // The DCF goes to a real file because LoadFromDcfFile and LoadConfiguration read from a
        // path; the finally below removes it even when an assertion fails.
        var path = Path.GetTempFileName();
        // The last entry has too few fields and must be skipped, the float entry's 45 matches the
        // unit in [AllPVUnits], and code 7 appears in no section.
        File.WriteAllLines(path, new[]
        {
            "; comment",
            "[AllPVUnits]",
            "45,м",
            "[EeMap]",
            "12,Уровень|float|300|1.0|0|100|45|1",
            "Адрес HART|byte|5|0|0|15|251|0",
            "Broken|byte|6",
        });
        try
        {
            var config = new DeviceConfiguration();
            config.LoadFromDcfFile(path);

            var level = config.GetMemoryParameter("Уровень");
            // 300 is 0x012C, which fills the last two of the four address bytes; the entry gives
            // no size, so the 4 comes from the float type.
            Assert.Equal(new byte[] { 0x01, 0x00, 0x01, 0x2C }, level.Address);
            Assert.Equal(4, level.Size);
            Assert.Equal("м", level.Units);
            Assert.Equal(new[] { "Уровень" }, config.GetMemoryParametersByArea(3).Select(p => p.Name));
            // Area -1 yields both parsed entries, and the broken third line is not among them.
            Assert.Equal(2, config.GetMemoryParametersByArea(-1).Count);
            Assert.Null(config.GetMemoryParameter("Broken"));
            // A unit code missing from [AllPVUnits] falls back to the text «Код» and the number.
            Assert.Equal("Код 7", config.GetUnits(7));

            // LoadConfiguration fills the static DeviceMemoryMap, so a lookup by the same four
            // address bytes finds the parameter parsed above.
            ConfigurationManager.LoadConfiguration(path);
            Assert.Equal(level.Name, DeviceMemoryMap.GetParameterByAddress(new byte[] { 1, 0, 1, 0x2C })!.Name);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void MemoryValuesFormatByType()
    {
        // A word reads its two bytes big-endian: 0x01, 0x2C gives 300.
        Assert.Equal("300", new DeviceMemoryParameter { Type = "word", RawValue = new byte[] { 0x01, 0x2C } }.GetFormattedValue());
        // 21.75f is 0x41AE0000; the float type accepts it little-endian here and big-endian on the
        // next line, and prints it with six decimals.
        Assert.Equal(21.75f.ToString("F6"), new DeviceMemoryParameter { Type = "float", RawValue = new byte[] { 0, 0, 0xAE, 0x41 } }.GetFormattedValue());
        Assert.Equal(21.75f.ToString("F6"), new DeviceMemoryParameter { Type = "float", RawValue = new byte[] { 0x41, 0xAE, 0, 0 } }.GetFormattedValue());
        // For text12 the control byte 0x01 is dropped and the zero byte ends the text, so the
        // trailing C never shows.
        Assert.Equal("AB", new DeviceMemoryParameter { Type = "text12", RawValue = new byte[] { 0x41, 0x01, 0x42, 0x00, 0x43 } }.GetFormattedValue());
        Assert.Equal("-1", new DeviceMemoryParameter { Type = "sbyte", RawValue = new byte[] { 0xFF } }.GetFormattedValue());
        Assert.Equal("01 AB", new DeviceMemoryParameter { Type = "blob", RawValue = new byte[] { 0x01, 0xAB } }.GetFormattedValue());
    }

    [Fact]
    public void HartPacketFramesAndParsesLongAddress()
    {
        var packet = new HartPacket
        {
            StartDelimiter = 0x82,
            Address = new byte[] { 0xA6, 0x21, 1, 2, 3 },
            Command = 1,
            DataCount = 0,
        };
        var bytes = packet.ToByteArray();
        // The five 0xFF preamble bytes stay out of the checksum, which XORs the delimiter through
        // the byte count: 0x82^0xA6^0x21^1^2^3^1^0 = 0x04.
        Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x82, 0xA6, 0x21, 1, 2, 3, 1, 0, 0x82 ^ 0xA6 ^ 0x21 ^ 1 ^ 2 ^ 3 ^ 1 }, bytes);

        // Parsing accepts a two-byte preamble; the count byte 2 makes the next two bytes the data
        // and the byte after them the checksum.
        var parsed = HartPacket.FromByteArray(new byte[] { 0xFF, 0xFF, 0x86, 0xA6, 0x21, 1, 2, 3, 1, 2, 0, 0x40, 0x55 });
        Assert.Equal(0x86, parsed.StartDelimiter);
        Assert.Equal(new byte[] { 0, 0x40 }, parsed.Data);
        Assert.Equal(0x55, parsed.Checksum);
        // A frame that ends right after its delimiter is rejected.
        Assert.Throws<ArgumentException>(() => HartPacket.FromByteArray(new byte[] { 0xFF, 0xFF, 0x02 }));
    }

    [Fact]
    public void UrmJournalRecordsParseByKind()
    {
        var measurement = new byte[16];
        // The timestamp sits at offset 4 and the two words at offsets 8 and 12; the first four
        // bytes stay zero.
        BitConverter.GetBytes(1_700_000_000u).CopyTo(measurement, 4);
        BitConverter.GetBytes(1000u).CopyTo(measurement, 8);
        BitConverter.GetBytes(3000u).CopyTo(measurement, 12);
        var m = Assert.IsType<UrmMeasurementJournalRecord>(UrmDeviceJournalCodec.ParseRecord(UrmJournalKind.Measurements, 7, measurement));
        Assert.Equal(7, m.Index);
        Assert.Equal(-2.0f, m.TotalVolume);
        // The timestamp is Unix seconds shown as local time.
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1_700_000_000).LocalDateTime, m.Timestamp);

        // The first four bytes are a journal reply's header (path 2, 0x0C, journal 2, status 0);
        // the status word is at offsets 10 to 13, little-endian, so 04 03 02 01 reads as
        // 0x01020304.
        var error = new byte[] { 2, 0x0C, 2, 0, 0, 0, 0, 0, 2, 9, 0x04, 0x03, 0x02, 0x01, 5, 6 };
        var e = Assert.IsType<UrmErrorJournalRecord>(UrmDeviceJournalCodec.ParseRecord(UrmJournalKind.Errors, 1, error));
        Assert.Equal(0x01020304u, e.StatusWord);
        Assert.Contains(e.GetFields(), f => f.Name == "Роль" && f.Value == "сервис");

        // Ten bytes are too short for an error record and raise UrmProtocolException.
        Assert.Throws<UrmProtocolException>(() => UrmDeviceJournalCodec.ParseRecord(UrmJournalKind.Errors, 1, new byte[10]));
    }

    [Fact]
    public void UrmJournalResetStatusChecksTheJournal()
    {
        var code = UrmProtocolNodes.JournalResetCode(UrmJournalKind.Errors);
        // The reply is path 3, 9, a status byte and the journal's reset code: status 2 maps to
        // AccessDenied, and an unknown status such as 77 maps to Error.
        Assert.Equal(UrmJournalResetStatus.AccessDenied, UrmDeviceJournalCodec.ParseResetStatus(UrmJournalKind.Errors, new byte[] { 3, 9, 2, code }));
        Assert.Equal(UrmJournalResetStatus.Error, UrmDeviceJournalCodec.ParseResetStatus(UrmJournalKind.Errors, new byte[] { 3, 9, 77, code }));
        var other = UrmProtocolNodes.JournalResetCode(UrmJournalKind.Measurements);
        // A reply carrying the other journal's code is a protocol error, not a status.
        Assert.Throws<UrmProtocolException>(() => UrmDeviceJournalCodec.ParseResetStatus(UrmJournalKind.Errors, new byte[] { 3, 9, 0, other }));
    }

    [Fact]
    public void UrmErrorWordPacksParsesAndNamesBits()
    {
        var packed = UrmSpecialProtocol.PackErrorFlagsResponse(0xA1B2C3D4);
        // The packed reply is path 2, 0, a zero status byte, then the word little-endian:
        // 0xA1B2C3D4 becomes D4 C3 B2 A1.
        Assert.Equal(new byte[] { 2, 0, 0, 0xD4, 0xC3, 0xB2, 0xA1 }, packed);
        Assert.True(UrmSpecialProtocol.TryParseErrorFlagsResponse(packed, out var word, out _));
        Assert.Equal(0xA1B2C3D4u, word);
        // Three bytes are too few for a command 48 status.
        Assert.False(UrmErrorCatalog.TryParseCmd48Status(new byte[3], out _));

        // 0x80000001 has only bits 0 and 31 set, so exactly those two catalog entries are active.
        Assert.Equal(new[] { 0, 31 }, UrmErrorCatalog.GetActiveErrors(0x80000001).Select(e => e.BitOffset));
        // Across all groups the catalog holds 32 entries, as many as the error word has bits.
        Assert.Equal(32, Enum.GetValues(typeof(UrmErrorGroup)).Cast<UrmErrorGroup>().Sum(g => UrmErrorCatalog.GetByGroup(g).Count));
    }

    [Fact]
    public void UrmNodesBuildTheDocumentedBytes()
    {
        Assert.Equal(new byte[] { 3, 5, 3, 1, 0x00, 0x80, 0, 0 }, UrmProtocolNodes.StartCurrentTest(12f));
        Assert.Throws<ArgumentOutOfRangeException>(() => UrmProtocolNodes.StartCurrentTest(24f));
        // Writing the time sends path 3, 0x0F, the write selector 1, then the seconds
        // little-endian.
        Assert.Equal(new byte[] { 3, 0x0F, 1, 0x78, 0x56, 0x34, 0x12 }, UrmProtocolNodes.WriteDeviceTime(0x12345678));
        // The gain parameter is number 6, followed by the value 9 as four little-endian bytes.
        Assert.Equal(new byte[] { 3, 4, 1, 6, 9, 0, 0, 0 }, UrmProtocolNodes.WriteUltrasoundParameter(UrmProtocolNodes.UltrasoundGainParameter, 9));
        Assert.Equal(new byte[] { 3, 0x10, 1 }, UrmProtocolNodes.WriteLogicLevel(UrmLogicLevel.High));
        Assert.Throws<ArgumentOutOfRangeException>(() => UrmProtocolNodes.WriteLogicLevel(UrmLogicLevel.Undefined));
        Assert.Equal(120, UrmProtocolNodes.FirstSignalChunk(2, UrmEchogramDirection.Reverse));
        // WithMode stores DirectOnly as 2 in the low byte for the frequency output, while Mode
        // reads DirectOnly for the current loop from the same word 0x0201.
        Assert.Equal(2u, UrmNegativeFlowModeRules.WithMode(0x0201, UrmNegativeFlowOutput.Frequency, UrmNegativeFlowMode.DirectOnly) & 0xFF);
        Assert.Equal(UrmNegativeFlowMode.DirectOnly, UrmNegativeFlowModeRules.Mode(0x0201, UrmNegativeFlowOutput.CurrentLoop));
    }

    [Fact]
    public async Task ConfigSnapshotRoundTrips()
    {
        // The file sits in a new GUID-named directory, so SaveAsync has to create the folder; the
        // whole folder is deleted at the end.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "snapshot.json");
        var snapshot = new DeviceConfigSnapshot
        {
            DeviceName = "УРМ",
            Parameters = { new DeviceConfigParameter("Адрес HART", "byte", "3") },
        };
        await DeviceConfigSerializer.SaveAsync(snapshot, path);
        var loaded = await DeviceConfigSerializer.LoadAsync(path);
        Assert.Equal("УРМ", loaded!.DeviceName);
        // The lists are compared element by element, so every name, type and value must survive
        // the JSON round trip.
        Assert.Equal(snapshot.Parameters, loaded.Parameters);
        // A missing file loads as null rather than throwing.
        Assert.Null(await DeviceConfigSerializer.LoadAsync(path + ".missing"));
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }
}
