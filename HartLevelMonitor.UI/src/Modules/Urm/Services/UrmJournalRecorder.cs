using System.Collections.Generic;

using HartLevelMonitor.Core.Devices.Urm;

namespace HartLevelMonitor.UI.Modules.Urm.Services;

/// <summary>
/// Фоновая запись журнала УРМ для отображения.
/// </summary>
/// <remarks>
/// • Журнал измерений собирает снимки переменных процесса - при каждом успешном опросе
///   переменных вызывает событие обновления и архивирует атрибуты измерения с отметкой
///   времени.
/// • Журнал ошибок опрашивает команду 48 (статус-слово блока) примерно раз в две секунды,
///   дедуплицирует одинаковые значения и сохраняет только начальное состояние и изменения
///   с текстовым разбором битовой маски.
/// • Ёмкость "кольца" фиксирована наибольшим из допустимых вариантов числа записей.
/// </remarks>
public sealed class UrmJournalRecorder : IUrmJournalRecorder
{
    /// <summary>
    /// Период опроса команды общего статуса 48.
    /// </summary>
    public const int ErrorPollIntervalMs = 2000;

    // Одна ёмкость для обоих журналов: берётся как максимум допустимых вариантов
    // числа записей, поэтому любой выбранный размер окна отображения заполняется.
    private static readonly int Capacity = UrmJournal.RecordCountOptions.Max();
    /// <summary>
    /// The lock guards both queues, both record counters and _lastErrorWord. JournalChanged is
    /// always raised after the lock is released.
    /// </summary>
    private readonly object _sync = new();
    private readonly Dictionary<UrmJournalKind, Queue<UrmJournalRecord>> _records = new()
    {
        [UrmJournalKind.Measurements] = new(),
        [UrmJournalKind.Errors] = new()
    };

    private readonly UrmVariableReader _variableReader;
    private readonly Func<UrmCommandService?> _getCommands;

    private int _nextMeasurementIndex = 1;
    private int _nextErrorIndex = 1;
    /// <summary>
    /// Stays null until the first successful cmd 48 parse. While it is null, the next word is
    /// logged as "начальное состояние", and measurement records carry a null StatusWord.
    /// </summary>
    private uint? _lastErrorWord;
    /// <summary>
    /// Holds the text of the last reported poll failure so that repeats are suppressed. A
    /// successful poll resets it, so the same failure after a recovery is reported again.
    /// </summary>
    private string? _lastPollFailure;
    private CancellationTokenSource? _errorPollCts;
    private bool _subscribed;
    private bool _disposed;

    /// <summary>
    /// Создаёт писатель по уже существующему читателю переменных и фабрике команд.
    /// </summary>
    public UrmJournalRecorder(UrmVariableReader variableReader, Func<UrmCommandService?> getCommands)
    {
        _variableReader = variableReader ?? throw new ArgumentNullException(nameof(variableReader));
        _getCommands = getCommands ?? throw new ArgumentNullException(nameof(getCommands));
    }

    /// <summary>
    /// Запущен ли опрос.
    /// </summary>
    public bool IsRunning => _errorPollCts is not null;

    /// <inheritdoc />
    public event EventHandler<UrmJournalKind>? JournalChanged;

    /// <inheritdoc />
    public event EventHandler<string>? LogMessage;

    /// <inheritdoc />
    public void Start()
    {
        // A second Start while running, or any Start after Dispose, does nothing, so only one poll
        // loop and one handler exist.
        if (_disposed || IsRunning)
        {
            return;
        }

        // The flag keeps a single VariablesUpdated handler. A double subscription would write
        // every snapshot twice.
        if (!_subscribed)
        {
            _variableReader.VariablesUpdated += OnVariablesUpdated;
            _subscribed = true;
        }

        _errorPollCts = new CancellationTokenSource();
        // The loop is not awaited. It ends only through cancellation, because other poll errors
        // are caught inside PollErrorFlagsAsync.
        _ = PollErrorFlagsLoopAsync(_errorPollCts.Token);
    }

    /// <inheritdoc />
    public void Stop()
    {
        if (_subscribed)
        {
            _variableReader.VariablesUpdated -= OnVariablesUpdated;
            _subscribed = false;
        }

        // The field is cleared before Cancel so IsRunning turns false at once and a repeated Stop
        // returns early.
        var cts = _errorPollCts;
        _errorPollCts = null;
        if (cts is null)
        {
            return;
        }

        // Cancel wakes Task.Delay with OperationCanceledException, which the loop treats as a
        // normal end.
        cts.Cancel();
        cts.Dispose();
    }

    /// <inheritdoc />
    public void Clear()
    {
        lock (_sync)
        {
            foreach (var queue in _records.Values)
            {
                queue.Clear();
            }

            // Numbering restarts at 1. With the last word cleared, the next poll writes an
            // initial-state record even if the word has not changed.
            _nextMeasurementIndex = 1;
            _nextErrorIndex = 1;
            _lastErrorWord = default;
            _lastPollFailure = null;
        }

        JournalChanged?.Invoke(this, UrmJournalKind.Measurements);
        JournalChanged?.Invoke(this, UrmJournalKind.Errors);
    }

    /// <inheritdoc />
    public IReadOnlyList<UrmJournalRecord> GetRecords(UrmJournalKind kind, int maxCount)
    {
        if (maxCount <= 0)
        {
            return Array.Empty<UrmJournalRecord>();
        }

        lock (_sync)
        {
            var queue = _records[kind];
            // Returns the newest maxCount records in queue order. For example, with 500 records
            // and maxCount 100, skip is 400. ToArray copies under the lock, so later enqueues do
            // not affect the result.
            var skip = Math.Max(0, queue.Count - maxCount);
            return queue.Skip(skip).ToArray();
        }
    }

    /// <summary>
    /// Писатель всегда корректно останавливается при выгрузке.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before Stop so that Start after Dispose stays a no-op.
        _disposed = true;
        Stop();
    }

    // ---------------------- журнал измерений ----------------------

    private void OnVariablesUpdated(object? sender, UrmVariableSnapshot snapshot)
    {
        lock (_sync)
        {
            // The index is taken and incremented under the lock, so indices are unique and
            // increasing. StatusWord is the last cmd 48 word, not one read with this snapshot.
            var record = new UrmMeasurementJournalRecord(
                _nextMeasurementIndex++,
                snapshot.UtcTimestamp.ToLocalTime())
            {
                Flow = snapshot.PrimaryVariable,
                TotalVolume = snapshot.QuaternaryVariable,
                LoopCurrentMa = snapshot.LoopCurrentMa,
                StatusWord = _lastErrorWord
            };
            Enqueue(UrmJournalKind.Measurements, record);
        }

        JournalChanged?.Invoke(this, UrmJournalKind.Measurements);
    }

    // ---------------------- журнал ошибок по команде 48 ----------------------

    private async Task PollErrorFlagsLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // The poll runs first, so the first cmd 48 request goes out right after Start. The
                // delay follows the poll, so the real period is 2 s plus the exchange time.
                await PollErrorFlagsAsync(cancellationToken).ConfigureAwait(false);
                await Task.Delay(ErrorPollIntervalMs, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Остановка журнала ошибок штатна.
        }
    }

    private async Task PollErrorFlagsAsync(CancellationToken cancellationToken)
    {
        var commands = _getCommands();
        if (commands is null)
        {
            // A null command service skips this round silently; the loop keeps running.
            return;
        }

        UrmCommandResult result;
        try
        {
            result = await commands.ReadAdditionalTransmitterStatusAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown to end the loop. Any other exception becomes a log message
            // and polling continues.
            throw;
        }
        catch (Exception ex)
        {
            ReportPollFailure(ex.Message);
            return;
        }

        if (!result.Success || result.RawData is null)
        {
            ReportPollFailure(result.Message ?? "нет ответа на cmd 48");
            return;
        }

        if (!UrmErrorCatalog.TryParseCmd48Status(result.RawData, out var word))
        {
            ReportPollFailure("ответ cmd 48 короче 4 байт - битовое поле недоступно");
            return;
        }

        _lastPollFailure = null;
        AppendErrorRecordIfChanged(word);
    }

    private void AppendErrorRecordIfChanged(uint word)
    {
        lock (_sync)
        {
            // A nullable compared with a value is false while _lastErrorWord is null, so the first
            // word is always recorded.
            if (_lastErrorWord == word)
            {
                // Регулярный опрос и отсутствие изменений - в журнал ничего не добавляем.
                return;
            }

            var comment = _lastErrorWord is { } previous
                ? DescribeChanges(previous, word)
                : "начальное состояние";
            _lastErrorWord = word;

            // Error records are stamped with local time at the poll, while measurement records use
            // the snapshot's own time.
            var record = new UrmErrorJournalRecord(_nextErrorIndex++, DateTime.Now)
            {
                StatusWord = word,
                Comment = comment
            };
            Enqueue(UrmJournalKind.Errors, record);
        }

        JournalChanged?.Invoke(this, UrmJournalKind.Errors);
    }

    /// <summary>
    /// Текстовый разбор отличий двух битовых слов: что возникло и что снялось.
    /// </summary>
    private static string DescribeChanges(uint previous, uint current)
    {
        var parts = new List<string>(2);
        // Example: previous 0b0101 and current 0b0110 give raised 0b0010 and cleared 0b0001.
        var raised = current & ~previous;
        var cleared = previous & ~current;
        if (NamesOf(raised) is { Length: > 0 } raisedNames)
        {
            parts.Add("появились: " + raisedNames);
        }

        if (NamesOf(cleared) is { Length: > 0 } clearedNames)
        {
            parts.Add("снялись: " + clearedNames);
        }

        // This is the fallback when the changed bits have no names in the catalog.
        return parts.Count > 0 ? string.Join("; ", parts) : "статус-слово изменилось";
    }

    private static string NamesOf(uint mask) =>
        string.Join(", ", UrmErrorCatalog.GetActiveErrors(mask).Select(e => e.Name));

    /// <summary>
    /// Ошибка опроса не прерывает фоновый цикл: сообщение показывается один раз,
    /// повторы того же сообщения подавляются.
    /// </summary>
    private void ReportPollFailure(string message)
    {
        if (_lastPollFailure == message)
        {
            return;
        }

        _lastPollFailure = message;
        LogMessage?.Invoke(this, $"⚠️ Журнал ошибок: опрос cmd 48 - {message}");
    }

    // ---------------------- вспомогательное ----------------------

    private void Enqueue(UrmJournalKind kind, UrmJournalRecord record)
    {
        var queue = _records[kind];
        queue.Enqueue(record);
        // The oldest records are dropped first. Callers already hold _sync.
        while (queue.Count > Capacity)
        {
            queue.Dequeue();
        }
    }
}
