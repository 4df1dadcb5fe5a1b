using System;
using System.Threading;
using System.Threading.Tasks;
using HartLevelMonitor.Core.Devices.Urm;

namespace HartLevelMonitor.UI.Modules.Urm.Services;

/// <summary>
/// Запросы группы «Данные прибора»: паспорт, время, параметры среды, интерфейсы.
/// Каждый метод - один пакет или короткая серия; все через <see cref="UrmTreeExchange"/>.
/// </summary>
public sealed class UrmDeviceDataService
{
    /// <summary>
    /// Длина служебного эха в ответах на запросы паспорта и времени.
    /// </summary>
    private const int ServiceEchoLength = 3;

    /// <summary>
    /// Субгруппы измерений с амплитудой эхо-сигнала трёх каналов.
    /// </summary>
    private static readonly byte[] AmplitudeSubgroups = { 9, 10, 11 };

    /// <summary>
    /// Исполнитель пакетов и таймаутов; не владеет состоянием сессии.
    /// </summary>
    private readonly UrmTreeExchange _tree;

    /// <summary>
    /// Создаёт сервис.
    /// </summary>
    /// <param name="tree">
    /// Исполнитель TREE-запросов текущей сессии.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// Исполнитель запросов не задан.
    /// </exception>
    public UrmDeviceDataService(UrmTreeExchange tree)
    {
        _tree = tree ?? throw new ArgumentNullException(nameof(tree));
    }

    /// <summary>
    /// Паспорт прибора: серийный номер, версии прошивки, ПО и TDC, CRC и время.
    /// Сбой любого запроса возвращается как неуспешный результат.
    /// </summary>
    public async Task<UrmOperationResult<UrmDevicePassport>> ReadPassportAsync(
        CancellationToken cancellationToken = default)
    {
        // Reads run in a fixed order: serial, firmware, software, TDC, CRC, then time. The first
        // protocol error stops the chain, and no partial passport is returned.
        return await RunAsync(
            "Паспорт прибора",
            async ct =>
            {
                byte[] serialReply = await ReadPassportStringAsync(
                        UrmPassportString.SerialNumber, ct)
                    .ConfigureAwait(false);
                string serial = UrmDeviceDataCodec.ParseSerialNumber(serialReply);
                byte[] firmwareReply = await ReadPassportStringAsync(
                        UrmPassportString.FirmwareRevision, ct)
                    .ConfigureAwait(false);
                string firmware = UrmDeviceDataCodec.ParseRevision(firmwareReply);
                byte[] softwareReply = await ReadPassportStringAsync(
                        UrmPassportString.SoftwareVersion, ct)
                    .ConfigureAwait(false);
                string software = UrmDeviceDataCodec.ParseSoftwareVersion(softwareReply);
                string tdc = await ReadTdcVersionAsync(ct).ConfigureAwait(false);
                // The CRC reply carries a 2-byte service echo, unlike the 3 bytes of passport
                // strings, so ServiceEchoLength must not be used here.
                byte[] crcReply = await _tree.RequestAsync(
                        UrmProtocolNodes.ReadFirmwareCrc(), ct,
                        /* serviceEchoLength */ 2)
                    .ConfigureAwait(false);
                ushort crc = UrmDeviceDataCodec.ParseFirmwareCrc(crcReply);
                // The clock is read through the same path as SetDeviceTimeAsync, so the passport
                // time and the readback after setting are parsed the same way.
                DateTime time = await ReadDeviceTimeAsync(ct).ConfigureAwait(false);
                return new UrmDevicePassport(serial, firmware, software, tdc, crc, time);
            },
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Записывает локальное время в часы УРМ и возвращает время, прочитанное из прибора.
    /// </summary>
    public async Task<UrmOperationResult<DateTime>> SetDeviceTimeAsync(
        DateTime localTime,
        CancellationToken cancellationToken = default)
    {
        return await RunAsync(
            "Время прибора",
            async ct =>
            {
                // An out-of-range time throws UrmProtocolException before anything is sent.
                // RunAsync turns it into a failed result, and the device clock stays untouched.
                uint unix = ToUnixSeconds(localTime);
                await _tree.RequestAsync(
                        UrmProtocolNodes.WriteDeviceTime(unix), ct,
                        ServiceEchoLength)
                    .ConfigureAwait(false);
                // The result is the time read back from the device, not localTime, so the caller
                // sees what the clock actually holds after the write.
                return await ReadDeviceTimeAsync(ct).ConfigureAwait(false);
            },
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Параметры среды: амплитуда эхо-сигнала, скорость звука и температура по 3 каналам.
    /// </summary>
    public async Task<UrmOperationResult<UrmMediumSnapshot>> ReadMediumAsync(
        CancellationToken cancellationToken = default)
    {
        return await RunAsync(
            "Параметры среды",
            async ct =>
            {
                // The array size must match AmplitudeSubgroups.Length. Adding a subgroup without
                // resizing would overflow the array.
                var amplitudes = new float[3];
                for (int i = 0; i < AmplitudeSubgroups.Length; i++)
                {
                    // Each amplitude takes its own measurement request, one subgroup per channel.
                    // Sound velocity and temperature take one request for all three channels.
                    float raw = await _tree.ReadMeasurementAsync(AmplitudeSubgroups[i], ct)
                        .ConfigureAwait(false);
                    amplitudes[i] = UrmDeviceDataCodec.AmplitudeMv(raw);
                }

                float[] soundRaw = await ReadChannelTripleAsync(
                        19, ct)
                    .ConfigureAwait(false);
                float[] temperatureRaw = await ReadChannelTripleAsync(
                        17, ct)
                    .ConfigureAwait(false);
                // Only sound velocity is converted. Temperature is passed on as read.
                float[] sound = Array.ConvertAll(soundRaw, UrmDeviceDataCodec.SoundVelocityMs);
                return new UrmMediumSnapshot(amplitudes, sound, temperatureRaw);
            },
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Настроенные интерфейсы: выходной интерфейс и сервисы.
    /// </summary>
    public async Task<UrmOperationResult<UrmInterfaces>> ReadInterfacesAsync(
        CancellationToken cancellationToken = default)
    {
        return await RunAsync(
            "Интерфейсы",
            async ct =>
            {
                uint output = await ReadSettingsCellAsync(
                        5, ct)
                    .ConfigureAwait(false);
                uint services = await ReadSettingsCellAsync(
                        6, ct)
                    .ConfigureAwait(false);
                return new UrmInterfaces(
                    (UrmOutputInterface)output,
                    (UrmServices)services);
            },
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Текущие часы прибора как локальное время.
    /// </summary>
    private async Task<DateTime> ReadDeviceTimeAsync(CancellationToken ct)
    {
        // The literal 3 equals ServiceEchoLength.
        byte[] reply = await _tree.RequestAsync(
                UrmProtocolNodes.ReadDeviceTime(), ct,
                /* serviceEchoLength */ 3)
            .ConfigureAwait(false);
        return UrmDeviceDataCodec.ParseDeviceTime(reply);
    }

    /// <summary>
    /// Переводит локальное время в секунды Unix для записи в прибор.
    /// </summary>
    private static uint ToUnixSeconds(DateTime local)
    {
        // DateTimeOffset takes the local offset for Local and Unspecified kinds and a zero offset
        // for Utc. The same wall-clock value can therefore give different seconds depending on
        // Kind.
        long seconds = new DateTimeOffset(local).ToUnixTimeSeconds();
        // The device clock holds an unsigned 32-bit count. Moments before the Unix epoch, or
        // beyond 4294967295 seconds, are rejected rather than wrapped.
        if (seconds < 0 || seconds > uint.MaxValue)
        {
            throw new UrmProtocolException("время вне диапазона часов прибора");
        }
        return (uint)seconds;
    }

    /// <summary>
    /// Читает одну строку паспорта.
    /// </summary>
    private Task<byte[]> ReadPassportStringAsync(
        UrmPassportString item,
        CancellationToken ct)
    {
        return _tree.RequestAsync(
            UrmProtocolNodes.ReadPassportString(item), ct,
            ServiceEchoLength);
    }

    /// <summary>
    /// Версия TDC; при пустом ответе запрос повторяется один раз.
    /// </summary>
    private async Task<string> ReadTdcVersionAsync(CancellationToken ct)
    {
        // Both attempts read TdcVersionMain. An empty or whitespace reply triggers exactly one
        // repeat.
        string first = await ReadRevisionAsync(UrmPassportString.TdcVersion, ct)
            .ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(first))
        {
            return first;
        }

        // The second answer is returned as is, even if it is empty again.
        return await ReadRevisionAsync(UrmPassportString.TdcVersion, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Версия в <i>revision</i>-формате из строки паспорта.
    /// </summary>
    private async Task<string> ReadRevisionAsync(UrmPassportString item, CancellationToken ct)
    {
        byte[] reply = await ReadPassportStringAsync(item, ct).ConfigureAwait(false);
        return UrmDeviceDataCodec.ParseRevision(reply);
    }

    /// <summary>
    /// Одно uint32 из субгруппы настроек.
    /// </summary>
    private async Task<uint> ReadSettingsCellAsync(byte index, CancellationToken ct)
    {
        // The index goes both into the request and into the parser, so the parser can tell which
        // cell it decodes.
        byte[] reply = await _tree.RequestAsync(
                UrmProtocolNodes.ReadSettingsCell(index), ct,
                /* serviceEchoLength */ 2)
            .ConfigureAwait(false);
        return UrmDeviceDataCodec.ParseSettingsCell(index, reply);
    }

    /// <summary>
    /// Три float32 из субгруппы измерений, по одному на канал.
    /// </summary>
    private async Task<float[]> ReadChannelTripleAsync(byte subgroup, CancellationToken ct)
    {
        byte[] reply = await _tree.RequestAsync(
                UrmProtocolNodes.Measurement(subgroup), ct,
                /* serviceEchoLength */ 2)
            .ConfigureAwait(false);
        var channels = new float[3];
        for (int i = 0; i < channels.Length; i++)
        {
            // Channels are numbered from 1: i = 0..2 gives channels 1..3, all from the one reply.
            channels[i] = UrmPayloadReader.ReadChannelFloat(
                reply, 3,
                1 + i);
        }

        return channels;
    }

    /// <summary>
    /// Единое оформление запросов группы: протокольная ошибка прибора - в одну
    /// строку «что пошло не так», без вывода типов исключений оператору.
    /// </summary>
    private static async Task<UrmOperationResult<T>> RunAsync<T>(
        string what,
        Func<CancellationToken, Task<T>> read,
        CancellationToken cancellationToken)
    {
        // Only UrmProtocolException becomes a failed result. Cancellation and any other exception
        // reach the caller.
        try
        {
            T value = await read(cancellationToken).ConfigureAwait(false);
            return UrmOperationResult<T>.Ok(value);
        }
        catch (UrmProtocolException exception)
        {
            // For example: "Паспорт прибора: <message>." with the operation name, a colon and a
            // closing period.
            return UrmOperationResult<T>.Fail($"{what}: {exception.Message}.");
        }
    }
}
