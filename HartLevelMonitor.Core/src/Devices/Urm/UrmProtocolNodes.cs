/*
 * Builds request payloads for the device's special protocol from fixed group, subgroup, action and
 * settings-cell bytes, and reads the signal-capture state out of replies. Each request starts with
 * a group byte written as a literal that matches MeasurementsGroup (01), SystemGroup (02) or
 * ServiceGroup (03). A subgroup and optional action, index or parameter bytes follow. Numeric
 * arguments are appended as four little-endian bytes. Every byte array returned here comes from
 * UrmSpecialProtocol.BuildPayload, so its length limit applies to all of them. StartSignalCapture
 * and ReadSignalCaptureState both use the 03 07 path, and TryReadSignalState refuses a reply on
 * that path that merely repeats the start command.
 */
using System.Buffers.Binary;

namespace HartLevelMonitor.Core.Devices.Urm;

/// <summary>
/// Формирование запросов спецпротокола УРМ-Профиль: номера групп, подгрупп, ячеек настроек и команд.
/// </summary>
public static class UrmProtocolNodes
{
    /// <summary>Группа 1: измерения.</summary>
    public const byte MeasurementsGroup = 0x01;

    /// <summary>Группа 2: система.</summary>
    public const byte SystemGroup = 0x02;

    /// <summary>Группа 3: сервисные команды.</summary>
    public const byte ServiceGroup = 0x03;

    /// <summary>
    /// Passed to Measurement, a constant like this becomes a two-byte request, for example
    /// Amplitude1 gives 01 09.
    /// </summary>
    public const byte Amplitude1 = 0x09;

    public const byte Amplitude2 = 0x0A;

    public const byte Amplitude3 = 0x0B;

    /// <summary>Число записей журнала измерений.</summary>
    public const byte MeasurementJournalCount = 0x0F;

    /// <summary>Число записей журнала ошибок.</summary>
    public const byte EventJournalCount = 0x10;

    public const byte FlowVelocityByChannel = 0x11;

    public const byte TimeDifferenceByChannel = 0x12;

    public const byte SoundVelocityByChannel = 0x13;

    public const byte TimeOfFlightUp = 0x14;

    public const byte TimeOfFlightDown = 0x15;
    public const byte Gain = 0x16;
    public const byte SnrUp = 0x17;
    public const byte SnrDown = 0x18;
    public const byte Threshold = 0x19;
    public const byte DcOffsetUp = 0x1C;
    public const byte DcOffsetDown = 0x1D;
    public const byte ReserveToNext = 0x1E;
    public const byte ReserveToPrevious = 0x1F;

    /// <summary>Смещение данных в ответе измерения.</summary>
    public const int MeasurementDataOffset = 3;

    /// <summary>Подгруппа 05 - запись ячейки настроек.</summary>
    private const byte WriteSettingsCellSubgroup = 0x05;

    /// <summary>Подгруппа 06 - чтение ячейки настроек.</summary>
    private const byte ReadSettingsCellSubgroup = 0x06;

    /// <summary>Подгруппа 07 - сохранение настроек.</summary>
    private const byte SaveSettingsSubgroup = 0x07;

    /// <summary>Подгруппа 0C - чтение записи журнала.</summary>
    private const byte JournalRecordSubgroup = 0x0C;

    /// <summary>Смещение значения ячейки настроек в ответе.</summary>
    public const int SettingsCellValueOffset = 4;

    /// <summary>
    /// Settings cell indexes go in the third byte of ReadSettingsCell (02 06 [index]) and of
    /// WriteSettingsUInt32 or WriteSettingsFloat (02 05 [index] [4 bytes]).
    /// </summary>
    public const byte InterfacesCell = 0x05;
    public const byte ServicesCell = 0x06;

    public const byte JournalDisplayCell = 0x07;

    /// <summary>Условный номинальный диаметр.</summary>
    public const byte NominalDiameterCell = 0x08;

    public const byte SensorDelayCell = 0x09;

    public const byte AmplitudeMinCell = 0x0A;
    public const byte SoundSpeedCell = 0x0B;
    public const byte GkCell = 0x0C;
    public const byte Weight1Cell = 0x0D;
    public const byte Weight2Cell = 0x0E;
    public const byte Weight3Cell = 0x0F;
    public const byte FlowMinimumCell = 0x10;
    public const byte FlowMaximumCell = 0x11;
    public const byte FlowCutoffCell = 0x12;
    public const byte Zero1Cell = 0x13;
    public const byte Zero2Cell = 0x14;
    public const byte Zero3Cell = 0x15;
    public const byte Path1Cell = 0x16;
    public const byte Path2Cell = 0x17;
    public const byte Path3Cell = 0x18;
    public const byte FilterTypeCell = 0x19;
    public const byte FilterCoefficientCell = 0x1A;
    public const byte FlowDirectionCell = 0x29;

    public const byte CurrentLoopCalibrationCell = 0x2A;

    /// <summary>
    /// These cells are declared out of numeric order; only the byte values matter on the wire, not
    /// their position in this list.
    /// </summary>
    public const byte FrequencyMaxHzCell = 0x1B;
    public const byte FrequencyTimeConstantCell = 0x1E;
    public const byte FrequencyValueCell = 0x1F;
    public const byte FrequencyScaleMaxCell = 0x20;
    public const byte NegativeFlowModeCell = 0x1C;
    public const byte CurrentLoopTimeConstantCell = 0x26;
    public const byte CurrentLoopValueCell = 0x27;
    public const byte CurrentLoopScaleMaxCell = 0x28;
    public const byte PulseWidthCell = 0x21;
    public const byte PulsePauseCell = 0x22;
    public const byte PulseUpdateCell = 0x23;
    public const byte PulseWeightCell = 0x24;
    public const byte PulseValueCell = 0x25;

    /// <summary>Подгруппа 03 - строки паспорта.</summary>
    private const byte PassportStringSubgroup = 0x03;

    /// <summary>Подгруппа 04 - параметры ультразвука.</summary>
    private const byte UltrasoundSubgroup = 0x04;

    /// <summary>
    /// Reading and writing an ultrasound parameter both send 03 04 [action] [parameter]. The write
    /// adds the raw value as four little-endian bytes, making it 8 bytes instead of 4.
    /// </summary>
    private const byte UltrasoundReadAction = 0x00;
    private const byte UltrasoundWriteAction = 0x01;
    private const byte SignalShapeSubgroup = 0x07;
    private const byte SignalChunkSubgroup = 0x08;
    private const byte JournalResetSubgroup = 0x09;

    /// <summary>Подгруппа 0F - дата и время прибора (UNIX-время в секундах).</summary>
    private const byte DeviceTimeSubgroup = 0x0F;

    /// <summary>
    /// Device time read and write differ only in this action byte; the write also appends the
    /// seconds as a little-endian u32.
    /// </summary>
    private const byte DeviceTimeReadAction = 0x00;
    private const byte DeviceTimeWriteAction = 0x01;

    /// <summary>Подгруппа 10 - логический выход.</summary>
    private const byte LogicOutputSubgroup = 0x10;

    /// <summary>Подгруппа 11 - CRC32 прошивки.</summary>
    private const byte FirmwareCrcSubgroup = 0x11;

    /// <summary>
    /// The value 0x02 also serves as the search action in subgroup 04 and the refresh action in
    /// subgroup 07; only the subgroup byte before it tells them apart.
    /// </summary>
    public const byte LogicLevelReadAction = 0x02;
    private const byte SignalStatusAction = 0x00;
    /// <summary>
    /// Besides being sent in StartSignalCapture, this is the byte at SignalStateOffset that
    /// IsCaptureCommandEcho looks for in a reply.
    /// </summary>
    private const byte SignalCaptureAction = 0x07;
    private const byte UltrasoundTractRefreshAction = 0x02;

    /// <summary>Смещение данных в ответе группы 3.</summary>
    public const int ServiceDataOffset = 3;

    /// <summary>Параметры ультразвука подгруппы 4.</summary>
    public const byte UltrasoundSearchWindowParameter = 0x01;

    /// <summary>
    /// Parameter ids sit in the fourth byte of ReadUltrasoundParameter and WriteUltrasoundParameter
    /// requests.
    /// </summary>
    public const byte UltrasoundThresholdParameter = 0x02;
    public const byte UltrasoundWindowStartParameter = 0x03;
    public const byte UltrasoundFrequencyParameter = 0x04;
    public const byte UltrasoundPulseCountParameter = 0x05;
    public const byte UltrasoundGainParameter = 0x06;
    public const byte UltrasoundPeriodParameter = 0x08;

    /// <summary>Смещения действия, параметра и значения в ответе подгруппы 4.</summary>
    public const int UltrasoundActionOffset = 3;

    /// <summary>
    /// Reply offsets are one byte later than in the request, where the action is at index 2 and the
    /// parameter at index 3.
    /// </summary>
    public const int UltrasoundParameterOffset = 4;
    public const int UltrasoundValueOffset = 5;
    public const byte UltrasoundSettingsSection = 0x03;
    /// <summary>
    /// CalibrateZero sends this byte in the action position, giving 03 01 01.
    /// </summary>
    public const byte ZeroCalibrationKind = 0x01;

    /// <summary>Вид тестового выхода подгруппы 5.</summary>
    public const byte FrequencyTestOutput = 0x01;
    /// <summary>
    /// Output kinds go in the third byte of 03 05 [kind] [start/stop]; each Start and Stop pair
    /// below uses the same kind byte.
    /// </summary>
    public const byte PulseTestOutput = 0x02;
    public const byte CurrentTestOutput = 0x03;
    public const byte FlowTestOutput = 0x05;
    /// <summary>
    /// Subgroup numbers repeat across groups. 0x01 is reboot in group 02 and calibration in group
    /// 03. 0x03 is load-standard in group 02 and passport strings in group 03. 0x08 is
    /// save-as-standard in group 02 and a signal chunk in group 03.
    /// </summary>
    private const byte LoadStandardSubgroup = 0x03;
    private const byte RebootSubgroup = 0x01;
    private const byte SaveAsStandardSubgroup = 0x08;
    private const byte CalibrationSubgroup = 0x01;
    private const byte OutputTestSubgroup = 0x05;
    private const byte UltrasoundSearchAction = 0x02;

    /// <summary>Запуск и остановка теста выхода.</summary>
    private const byte OutputTestStart = 0x01;

    /// <summary>
    /// Stop requests carry only this byte after the kind, so they are 4 bytes long; start requests
    /// add four argument bytes, for 8 in all.
    /// </summary>
    private const byte OutputTestStop = 0x00;

    public const int SerialNumberLength = 16;

    /// <summary>
    /// Together with SamplesPerChunk, one trace holds 40 × 8 = 320 samples.
    /// </summary>
    public const int SignalChunksPerTrace = 40;

    public const int SamplesPerChunk = 8;

    /// <summary>
    /// Index of the state byte in a 03 07 reply, directly after the group and subgroup.
    /// </summary>
    public const int SignalStateOffset = 2;

    public static bool IsSignalReady(byte state)
    {
        // Only states 6 and 7 count as ready; every other value, including 0, does not.
        return state is 6 or 7;
    }

    /// <summary>
    /// Состояние захвата сигнала из ответа <c>03 07</c>. Эхо команды захвата состоянием не считается.
    /// </summary>
    public static bool TryReadSignalState(byte[] payload, out byte state)
    {
        // Cleared first, so every false return leaves state at 0.
        state = 0;

        // At least three bytes are needed for payload[2] to exist; a null or shorter reply carries
        // no state.
        if (payload is null || payload.Length <= SignalStateOffset) return false;
        if (payload[0] != ServiceGroup || payload[1] != SignalShapeSubgroup) return false;
        // A reply such as 03 07 07 N with a valid channel N repeats the start command. Reading
        // byte 2 from it would give 7, which IsSignalReady counts as ready, so the echo is
        // filtered out first.
        if (IsCaptureCommandEcho(payload)) return false;

        state = payload[SignalStateOffset];
        return true;
    }

    /// <summary>
    /// Состояние захвата, только если оно означает готовую трассу.
    /// </summary>
    public static bool TryReadReadySignalState(byte[] payload, out byte state)
    {
        // A state that was read but is not 6 or 7 is reset to 0, so callers see 0 on any failed
        // return.
        if (!TryReadSignalState(payload, out state) || !IsSignalReady(state))
        {
            state = 0;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Эхо команды пуска захвата <c>03 07 07 N</c> с допустимым номером канала N.
    /// </summary>
    private static bool IsCaptureCommandEcho(byte[] payload)
    {
        // Four bytes are required, so a three-byte reply 03 07 07 is not treated as an echo and
        // reads as state 7.
        return payload.Length >= 4
            && payload[SignalStateOffset] == SignalCaptureAction
            && UrmEchogram.IsValidChannel(payload[3]);
    }

    /// <summary>
    /// Two-byte request 01 [subgroup]; ReadJournalCount reuses it for the journal counters.
    /// </summary>
    public static byte[] Measurement(byte subgroup) => Build(0x01, subgroup);

    /// <summary>Чтение ячейки настроек: <c>02 06 [index]</c>.</summary>
    public static byte[] ReadSettingsCell(byte index) => Build(0x02, ReadSettingsCellSubgroup, index);

    /// <summary>Запись ячейки настроек: <c>02 05 [index] [u32 LE]</c>.</summary>
    public static byte[] WriteSettingsUInt32(byte index, uint value)
    {
        // The path lives on the stack and BuildPayload copies it and the value into a new 7-byte
        // array. For example, cell 0x0B with value 1 gives 02 05 0B 01 00 00 00.
        Span<byte> path = stackalloc byte[] { 0x02, WriteSettingsCellSubgroup, index };
        Span<byte> value4 = stackalloc byte[sizeof(uint)];
        BinaryPrimitives.WriteUInt32LittleEndian(value4, value);
        return UrmSpecialProtocol.BuildPayload(path, value4);
    }

    /// <summary>Удобная обёртка: та же u32-запись настроек, но с <c>float</c>-аргументом (для ячеек,
    /// которые прошивка хранит как IEEE-754 float32).</summary>
    public static byte[] WriteSettingsFloat(byte index, float value) =>
        WriteSettingsUInt32(index, BitConverter.SingleToUInt32Bits(value));

    /// <summary>Сохранение настроек: команда подгруппы 0x07 без аргументов (<c>02 07</c>).</summary>
    public static byte[] SaveSettings() => Build(0x02, SaveSettingsSubgroup);

    /// <summary>Перезагрузка: <c>02 01</c>.</summary>
    public static byte[] Reboot() => Build(0x02, RebootSubgroup);

    /// <summary>Строковый параметр паспорта: <c>03 03 [item]</c>.</summary>
    public static byte[] ReadPassportString(UrmPassportString item) => Build(0x03, PassportStringSubgroup, (byte)item);

    public static byte[] ReadFirmwareCrc() => Build(0x03, FirmwareCrcSubgroup);

    public static byte[] ReadDeviceTime() => Build(0x03, DeviceTimeSubgroup, DeviceTimeReadAction);

    public static byte[] ReadUltrasoundParameter(byte parameter) => Build(0x03, UltrasoundSubgroup, UltrasoundReadAction, parameter);

    public static byte[] SearchUltrasoundSignal() => Build(0x03, UltrasoundSubgroup, UltrasoundSearchAction, 0x01);

    /// <summary>
    /// The section byte is passed through as given, so UltrasoundSettingsSection produces 02 03 03.
    /// </summary>
    public static byte[] LoadStandardSettings(byte section) => Build(0x02, LoadStandardSubgroup, section);

    public static byte[] SaveSettingsAsStandard(byte section) => Build(0x02, SaveAsStandardSubgroup, section);

    public static byte[] CalibrateZero() => Build(0x03, CalibrationSubgroup, ZeroCalibrationKind);

    public static byte[] StopFrequencyTest() => Build(0x03, OutputTestSubgroup, FrequencyTestOutput, OutputTestStop);

    public static byte[] StopPulseTest() => Build(0x03, OutputTestSubgroup, PulseTestOutput, OutputTestStop);

    /// <summary>
    /// Код тока тестового выхода: 24 мА соответствуют 65536; код должен помещаться в 16 бит.
    /// </summary>
    private static ushort EncodeLoopCurrent(float milliamps)
    {
        // NaN, infinities and negative values are refused before scaling; zero is allowed and
        // encodes as 0.
        if (float.IsNaN(milliamps) || float.IsInfinity(milliamps) || milliamps < 0)
            throw new ArgumentOutOfRangeException(nameof(milliamps), milliamps, "Ток теста должен быть числом от нуля.");

        // Scaling is done in double: 12 mA gives 32768 and 4 mA gives 10922.67.
        var code = (double)milliamps * 65536d / 24d;
        // 65536 itself does not fit, so exactly 24 mA throws. The largest accepted current is just
        // under it, about 65535 × 24 / 65536 ≈ 23.9996 mA.
        if (code > ushort.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(milliamps), milliamps, "Ток теста не помещается в команду прибора.");

        // The cast drops the fraction, so 4 mA is sent as 10922.
        return (ushort)code;
    }

    /// <summary>
    /// The 16-bit code is widened to u32. 12 mA therefore ends the request with 00 80 00 00, giving
    /// 03 05 03 01 00 80 00 00.
    /// </summary>
    public static byte[] StartCurrentTest(float milliamps) =>
        WithUInt32(stackalloc byte[] { 0x03, OutputTestSubgroup, CurrentTestOutput, OutputTestStart }, EncodeLoopCurrent(milliamps));

    /// <summary>
    /// Frequency and flow values go out as float32 bit patterns, while pulse count, time and raw
    /// ultrasound values go out as u32; all are little-endian.
    /// </summary>
    public static byte[] StartFrequencyTest(float hertz) =>
        WithFloat(stackalloc byte[] { 0x03, OutputTestSubgroup, FrequencyTestOutput, OutputTestStart }, hertz);

    public static byte[] StartPulseTest(uint count) =>
        WithUInt32(stackalloc byte[] { 0x03, OutputTestSubgroup, PulseTestOutput, OutputTestStart }, count);

    public static byte[] StartFlowSimulation(float metersPerSecond) =>
        WithFloat(stackalloc byte[] { 0x03, OutputTestSubgroup, FlowTestOutput, OutputTestStart }, metersPerSecond);

    /// <summary>
    /// The time is sent as a u32 count of seconds after the action byte: 03 0F 01 [4 bytes].
    /// </summary>
    public static byte[] WriteDeviceTime(uint unixSeconds) =>
        WithUInt32(stackalloc byte[] { 0x03, DeviceTimeSubgroup, DeviceTimeWriteAction }, unixSeconds);

    /// <summary>
    /// raw is sent unconverted as four little-endian bytes after the parameter id.
    /// </summary>
    public static byte[] WriteUltrasoundParameter(byte parameter, uint raw) =>
        WithUInt32(stackalloc byte[] { 0x03, UltrasoundSubgroup, UltrasoundWriteAction, parameter }, raw);

    public static byte[] StopCurrentTest() => Build(0x03, OutputTestSubgroup, CurrentTestOutput, OutputTestStop);

    public static byte[] StopFlowSimulation() => Build(0x03, OutputTestSubgroup, FlowTestOutput, OutputTestStop);

    /// <summary>
    /// WithFloat and WithUInt32 build the four argument bytes on the stack; BuildPayload allocates
    /// the returned array, so no stack memory escapes.
    /// </summary>
    private static byte[] WithFloat(ReadOnlySpan<byte> path, float value)
    {
        Span<byte> arguments = stackalloc byte[sizeof(float)];
        BinaryPrimitives.WriteSingleLittleEndian(arguments, value);
        return UrmSpecialProtocol.BuildPayload(path, arguments);
    }

    private static byte[] WithUInt32(ReadOnlySpan<byte> path, uint value)
    {
        Span<byte> arguments = stackalloc byte[sizeof(uint)];
        BinaryPrimitives.WriteUInt32LittleEndian(arguments, value);
        return UrmSpecialProtocol.BuildPayload(path, arguments);
    }

    public static byte[] ReadLogicLevel() => Build(0x03, LogicOutputSubgroup, LogicLevelReadAction);

    /// <summary>Запись уровня логического выхода: <c>03 10 [level]</c>.</summary>
    public static byte[] WriteLogicLevel(UrmLogicLevel level)
    {
        // Only Low and High are sent; any other value, including the default, throws.
        if (level is not (UrmLogicLevel.Low or UrmLogicLevel.High))
            throw new ArgumentOutOfRangeException(nameof(level), level, "Уровень логического выхода не задан.");

        // The enum value itself becomes the third byte of the request.
        return Build(0x03, LogicOutputSubgroup, (byte)level);
    }

    public static byte[] StartSignalCapture(int channelNumber)
    {
        // The channel is checked before the byte cast, so an out-of-range number cannot wrap into
        // a different channel byte.
        if (!UrmEchogram.IsValidChannel(channelNumber))
            throw new ArgumentOutOfRangeException(nameof(channelNumber));

        // Produces 03 07 07 N, the same bytes IsCaptureCommandEcho recognises when they come back
        // in a reply.
        return Build(0x03, SignalShapeSubgroup, SignalCaptureAction, (byte)channelNumber);
    }

    public static byte[] ReadSignalCaptureState()
    {
        // Request 03 07 00; its reply shares the 03 07 prefix that TryReadSignalState checks.
        return Build(0x03, SignalShapeSubgroup, SignalStatusAction);
    }

    /// <summary>
    /// Обновление буфера тракта ультразвука.
    /// </summary>
    public static byte[] RefreshUltrasoundTract() => Build(0x03, SignalShapeSubgroup, UltrasoundTractRefreshAction);

    /// <summary>Индекс первого фрагмента трассы: на канал приходится по <see cref="SignalChunksPerTrace"/>
    /// фрагментов на каждое из двух направлений.</summary>
    public static int FirstSignalChunk(int channelNumber, UrmEchogramDirection direction)
    {
        if (!UrmEchogram.IsValidChannel(channelNumber))
            throw new ArgumentOutOfRangeException(nameof(channelNumber));

        // Each channel takes 80 chunks, Forward first and then Reverse. For example, channel 2 Reverse starts
        // at 80 + 40 = 120.
        var channel = (channelNumber - 1) * SignalChunksPerTrace * 2;
        return channel + (direction == UrmEchogramDirection.Forward ? 0 : SignalChunksPerTrace);
    }

    public static byte[] ReadSignalChunk(int chunkIndex)
    {
        // The checked cast turns an index below 0 or above 255 into an OverflowException instead
        // of a wrapped byte.
        return Build(0x03, SignalChunkSubgroup, checked((byte)chunkIndex));
    }

    public static byte[] ReadJournalCount(UrmJournalKind kind)
    {
        // Any kind other than Measurements, not only Errors, is sent with the event count subgroup
        // 0x10.
        return Measurement(kind == UrmJournalKind.Measurements
            ? MeasurementJournalCount
            : EventJournalCount);
    }

    /// <summary>Чтение записи журнала: <c>02 0C [код вида] [u32 LE позиция]</c> (у измерений код 1, у ошибок 2).</summary>
    public static byte[] ReadJournalRecord(UrmJournalKind kind, uint position)
    {
        // Position 5 in the error journal gives 02 0C 02 05 00 00 00. An unknown kind throws from
        // JournalRecordCode before any payload is built.
        Span<byte> path = stackalloc byte[] { 0x02, JournalRecordSubgroup, JournalRecordCode(kind) };
        Span<byte> arguments = stackalloc byte[sizeof(uint)];
        BinaryPrimitives.WriteUInt32LittleEndian(arguments, position);
        return UrmSpecialProtocol.BuildPayload(path, arguments);
    }

    /// <summary>Сброс журнала: <c>03 09 [код вида]</c>.</summary>
    public static byte[] ResetJournal(UrmJournalKind kind) => Build(0x03, JournalResetSubgroup, JournalResetCode(kind));

    /// <summary>
    /// Record reads and resets use different codes for the same journal (1 and 2 here, 2 and 3 for
    /// reset), so the two switches are kept separate.
    /// </summary>
    public static byte JournalRecordCode(UrmJournalKind kind) => kind switch
    {
        UrmJournalKind.Measurements => 0x01,
        UrmJournalKind.Errors => 0x02,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Неизвестный вид журнала."),
    };

    public static byte JournalResetCode(UrmJournalKind kind) => kind switch
    {
        UrmJournalKind.Measurements => 0x02,
        UrmJournalKind.Errors => 0x03,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Неизвестный вид журнала."),
    };

    /// <summary>
    /// params lets callers list bytes inline; the resulting array converts to the ReadOnlySpan that
    /// BuildPayload takes.
    /// </summary>
    private static byte[] Build(params byte[] path) => UrmSpecialProtocol.BuildPayload(path);
}
