/*
 * Reads the newest records of a chosen device journal and clears a journal through TREE requests.
 * Each public method first awaits the polling-pause delegate and holds the returned handle until
 * the method exits, so the pause covers the whole exchange and is released on success, failure or
 * exception. A device protocol error becomes a failed result prefixed with the journal title,
 * while cancellation and other exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using HartLevelMonitor.Core.Devices.Urm;

namespace HartLevelMonitor.UI.Modules.Urm.Services;

/// <summary>
/// Читающая и сбрасывающая сторона журнала на проводе: TREE-запросы и шаг чтения.
/// На время операций фоновый опрос приостанавливается.
/// </summary>
public sealed class UrmDeviceJournalReader : IUrmDeviceJournalReader
{
    /// <summary>
    /// Длина служебного эха в ответе на чтение записи журнала.
    /// </summary>
    private const int RecordEchoLength = 3;

    /// <summary>
    /// Исполнитель TREE-запросов текущей сессии.
    /// </summary>
    private readonly UrmTreeExchange _tree;

    /// <summary>
    /// Пауза опроса на время чтения журнала.
    /// </summary>
    private readonly Func<CancellationToken, Task<IDisposable>> _pausePolling;

    /// <summary>
    /// Создаёт читателя журнала.
    /// </summary>
    /// <param name="tree">
    /// Исполнитель TREE-запросов текущей сессии.
    /// </param>
    /// <param name="pausePolling">
    /// Пауза фонового опроса на время диалога.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// Пустая ссылка на любой из перечисленных компонентов.
    /// </exception>
    public UrmDeviceJournalReader(
        UrmTreeExchange tree,
        Func<CancellationToken, Task<IDisposable>> pausePolling)
    {
        _tree = tree ?? throw new ArgumentNullException(nameof(tree));
        _pausePolling = pausePolling ?? throw new ArgumentNullException(nameof(pausePolling));
    }

    /// <summary>
    /// <inheritdoc/>
    /// </summary>
    public async Task<UrmOperationResult<IReadOnlyList<UrmJournalRecord>>> ReadLastAsync(
        UrmJournalKind kind,
        int maxCount,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // This check runs before polling is paused, so a bad argument throws without any exchange
        // with the device.
        if (maxCount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxCount));
        }

        using IDisposable _ = await _pausePolling(cancellationToken).ConfigureAwait(false);
        try
        {
            progress?.Report("число записей…");
            // The count reply is read with an echo one byte shorter than a record reply, that is 2
            // bytes.
            byte[] countReply = await _tree.RequestAsync(
                    UrmProtocolNodes.ReadJournalCount(kind), cancellationToken,
                    /* serviceEchoLength */ RecordEchoLength - 1)
                .ConfigureAwait(false);
            long count = UrmDeviceJournalCodec.ParseRecordCount(countReply);
            // A count outside the uint range is treated as a protocol error, which keeps the
            // position arithmetic below within uint.
            if (count is < 0 or > uint.MaxValue)
            {
                throw new UrmProtocolException($"недопустимое число записей {count}");
            }

            // Only the newest records are taken. With count 10 and maxCount 4, number is 4 and
            // firstPosition is 6, so positions 6, 7, 8 and 9 are read. A count of 0 gives an empty
            // successful list.
            int number = (int)Math.Min(maxCount, count);
            long firstPosition = count - number;
            var records = new List<UrmJournalRecord>(number);
            for (int i = 0; i < number; i++)
            {
                progress?.Report($"запись {i + 1}/{number}");
                uint position = (uint)(firstPosition + i);
                // Records are requested one at a time in ascending position order, each through
                // UrmFrameRetry with the three-byte record echo.
                byte[] reply = await UrmFrameRetry.RequestAsync(
                        _tree, UrmProtocolNodes.ReadJournalRecord(kind, position),
                        cancellationToken, RecordEchoLength)
                    .ConfigureAwait(false);
                records.Add(UrmDeviceJournalCodec.ParseRecord(kind, (int)position, reply));
            }

            return UrmOperationResult<IReadOnlyList<UrmJournalRecord>>.Ok(records);
        }
        catch (UrmProtocolException exception)
        {
            // Only UrmProtocolException is caught here. Records already read are discarded, and
            // the message names the journal.
            return UrmOperationResult<IReadOnlyList<UrmJournalRecord>>.Fail(
                $"{UrmJournal.GetTitle(kind)}: {exception.Message}.");
        }
    }

    /// <summary>
    /// <inheritdoc/>
    /// </summary>
    public async Task<UrmOperationResult> ResetAsync(
        UrmJournalKind kind,
        CancellationToken cancellationToken = default)
    {
        // The title is taken before the pause, so every result message, whether success or
        // failure, names the journal.
        string title = UrmJournal.GetTitle(kind);
        using IDisposable _ = await _pausePolling(cancellationToken).ConfigureAwait(false);
        try
        {
            byte[] reply = await _tree.RequestAsync(
                    UrmProtocolNodes.ResetJournal(kind), cancellationToken,
                    /* serviceEchoLength */ 2)
                .ConfigureAwait(false);
            // The reply is mapped to a reset status. Any status other than Ok or AccessDenied is
            // reported as a generic reset error.
            UrmJournalResetStatus status =
                UrmDeviceJournalCodec.ParseResetStatus(kind, reply);
            return status switch
            {
                UrmJournalResetStatus.Ok =>
                    UrmOperationResult.Ok($"{title}: журнал в приборе очищен."),
                UrmJournalResetStatus.AccessDenied => UrmOperationResult.Fail(
                    $"{title}: прибор отказал в сбросе - нет прав у текущей роли."),
                _ => UrmOperationResult.Fail(
                    $"{title}: прибор сообщил об ошибке сброса.")
            };
        }
        catch (UrmProtocolException exception)
        {
            return UrmOperationResult.Fail($"{title}: {exception.Message}.");
        }
    }
}
