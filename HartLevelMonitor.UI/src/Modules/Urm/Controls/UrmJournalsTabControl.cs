using HartLevelMonitor.Core.Devices.Urm;
using HartLevelMonitor.UI.Controls;
using HartLevelMonitor.UI.Helpers;
using HartLevelMonitor.UI.Modules.Urm.Services;
using HartLevelMonitor.UI.Shell;

namespace HartLevelMonitor.UI.Modules.Urm.Controls;

/// <summary>
/// Вкладка «Журналы» УРМ-200: две таблицы — измерения и ошибки.
/// Записи либо накапливаются программой во время работы с прибором (после «Старт»),
/// либо читаются разово из архива прибора кнопками «Считать …».
/// </summary>
public sealed class UrmJournalsTabControl : BaseTabControl
{
    /// <summary>
    /// The order of this array sets the column order of the tables and the order of the read and
    /// erase buttons. Every kind listed here needs a case in DeviceReadCaption, DeviceReadHint and
    /// DeviceEraseCaption, which throw for any other kind.
    /// </summary>
    private static readonly UrmJournalKind[] Journals =
    [
        UrmJournalKind.Measurements,
        UrmJournalKind.Errors
    ];

    private readonly IUrmJournalRecorder _recorder;
    private readonly IUrmDeviceJournalReader _archiveReader;

    private readonly Dictionary<UrmJournalKind, UrmJournalView> _views = new();
    /// <summary>
    /// A kind missing from this map has not been read yet. A kind present with an empty list means
    /// the device returned no records, and EmptyStatus relies on that difference.
    /// </summary>
    private readonly Dictionary<UrmJournalKind, IReadOnlyList<UrmJournalRecord>> _archiveRecords = new();
    /// <summary>
    /// Holds an error text per kind after a failed read. EmptyStatus checks it before the records.
    /// </summary>
    private readonly Dictionary<UrmJournalKind, string> _archiveStatus = new();
    /// <summary>Кнопки «Стереть на приборе» — видны только сервисной роли и только для архива прибора.</summary>
    private readonly List<Button> _resetButtons = new(Journals.Length);
    /// <summary>Разовые чтения всех видов журналов из прибора. В режиме накопления
    /// программой эти кнопки скрыты, накопление программы работает само.</summary>
    private readonly Dictionary<UrmJournalKind, Button> _readButtons = new();
    private ComboBox _sourceCombo = null!;
    private ComboBox _recordCountCombo = null!;
    private Button _startButton = null!;
    private Button _stopButton = null!;
    private Button _clearButton = null!;
    /// <summary>
    /// Non-null only while ReadArchiveAsync runs, so it also serves as the reading flag and limits
    /// archive reads to one at a time.
    /// </summary>
    private CancellationTokenSource? _archiveCts;
    /// <summary>
    /// Starts as Operator, so the erase buttons stay hidden until SetRole passes Service.
    /// </summary>
    private UserRole _role = UserRole.User;

    /// <param name="recorder">Накопитель журналов — программная часть УРМ-200.</param>
    /// <param name="archiveReader">Чтение и стирание журналов прибора по кабелю.</param>
    public UrmJournalsTabControl(IUrmJournalRecorder recorder, IUrmDeviceJournalReader archiveReader)
    {
        _recorder = recorder ?? throw new ArgumentNullException(nameof(recorder));
        _archiveReader = archiveReader ?? throw new ArgumentNullException(nameof(archiveReader));
        BuildUi();
        // Subscribed only after BuildUi, because the handlers refresh the views and read the
        // source combo, which exist only after it.
        _recorder.JournalChanged += OnJournalChanged;
        _recorder.LogMessage += OnRecorderLogMessage;
    }

    public void SetRole(UserRole role)
    {
        _role = role;
        RefreshToolbarState();
    }

    protected override void OnConnectionUpdated()
    {
        base.OnConnectionUpdated();
        // Losing the connection ends both the archive read and accumulation before the views show
        // "нет связи".
        if (!IsInteractionAvailable())
            StopActivity();
        RefreshAllViews();
        RefreshToolbarState();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Unsubscribing first keeps new recorder events away from a control being torn down.
            // Handlers also check IsDisposed for calls already queued.
            _recorder.JournalChanged -= OnJournalChanged;
            _recorder.LogMessage -= OnRecorderLogMessage;
            StopActivity();
        }

        base.Dispose(disposing);
    }

    /// <summary>Источник данных для таблиц, выбранный в списке «Источник».</summary>
    private JournalSource Source => _sourceCombo.SelectedIndex == (int)JournalSource.Accumulation
        ? JournalSource.Accumulation
        : JournalSource.DeviceArchive;

    /// <summary>Выполняется разовое чтение архива прибора (<see cref="ReadArchiveAsync"/>).</summary>
    private bool IsArchiveReading => _archiveCts is not null;

    /// <summary>Разовое чтение одного вида журнала из прибора. Никаких диалогов: прочитанное
    /// сразу становится текущими данными в таблице вида.</summary>
    private async void OnReadArchiveClick(UrmJournalKind kind)
    {
        if (!IsInteractionAvailable())
        {
            AppendLog("⚠\uFE0F Журналы: нет подключения к прибору.");
            return;
        }

        // ConfigureAwait(true) keeps the continuation on the UI thread, where the tables and
        // buttons are updated.
        await ReadArchiveAsync(kind).ConfigureAwait(true);
    }

    private void OnStartClick(object? sender, EventArgs e)
    {
        if (!IsInteractionAvailable())
        {
            AppendLog("⚠\uFE0F Журналы: нет подключения к прибору.");
            return;
        }

        _recorder.Start();
        AppendLog("▶ Журналы: накопление запущено " +
                  "(измерения - опрос cmd 3, ошибки - cmd 48 каждые 2 с).");
        RefreshAllViews();
        RefreshToolbarState();
    }

    private void OnStopClick(object? sender, EventArgs e)
    {
        StopActivity();
        AppendLog(Source == JournalSource.DeviceArchive
            ? "⏹ Журналы: чтение архива прибора прервано."
            : "⏹ Журналы: накопление остановлено.");
        RefreshAllViews();
        RefreshToolbarState();
    }

    private void OnClearClick(object? sender, EventArgs e)
    {
        if (Source == JournalSource.DeviceArchive)
        {
            _archiveRecords.Clear();
            _archiveStatus.Clear();
            RefreshAllViews();
            AppendLog("🧹 Журналы: записи убраны с экрана. " +
                      "В приборе архив не стирается.");
            return;
        }

        _recorder.Clear();
        AppendLog("🧹 Журналы: накопленные программой записи очищены " +
                  "(в приборе ничего не стирается).");
    }

    private void OnSourceChanged(object? sender, EventArgs e)
    {
        // Чтение архива прибора и накопление - взаимоисключающие режимы: переключение
        // останавливает обе задачи, чтобы не перепутать, из какого источника данные в таблицах.
        StopActivity();
        RefreshAllViews();
        RefreshToolbarState();
    }

    /// <summary>
    /// This only re-slices records already held and does not re-read the device. A larger count
    /// cannot show more than the last archive read returned.
    /// </summary>
    private void OnRecordCountChanged(object? sender, EventArgs e) => RefreshAllViews();

    private async void OnResetClick(UrmJournalKind kind)
    {
        var title = UrmJournal.GetTitle(kind);
        // The second button ("No") is the default, so pressing Enter does not erase.
        var answer = MessageBox.Show(
            $"Стереть «{title}» в памяти прибора?\n" +
            "Записи в приборе восстановить будет нельзя. «Очистить экран» память прибора не трогает.",
            "Стереть на приборе", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2);
        if (answer != DialogResult.Yes)
            return;

        // Only the erase buttons are disabled while erasing. The finally block restores them
        // through RefreshToolbarState, according to role, connection and read state.
        SetButtonListEnabled(_resetButtons, false);
        try
        {
            var result = await _archiveReader.ResetAsync(kind).ConfigureAwait(true);
            // The tab may be closed while the device is erasing, and nothing on it is touched
            // after that.
            if (IsDisposed)
                return;

            AppendLog($"{(result.Success ? "🧹" : "⚠\uFE0F")} {result.Message}");
            if (result.Success)
            {
                // Dropping the read records and any error brings back the read hint instead of
                // records the device no longer holds.
                _archiveRecords.Remove(kind);
                _archiveStatus.Remove(kind);
                RefreshView(kind);
            }
        }
        finally
        {
            if (!IsDisposed)
                RefreshToolbarState();
        }
    }

    private async Task ReadArchiveAsync(UrmJournalKind kind)
    {
        // A second read request is ignored while one runs. The read buttons are also disabled
        // during a read.
        if (IsArchiveReading)
            return;

        // The source is disposed when the method ends, after the finally block has cleared
        // _archiveCts. This way StopActivity never cancels a disposed source.
        using var cts = new CancellationTokenSource();
        _archiveCts = cts;
        // Set before the toolbar refresh so that Stop is enabled and the source list is locked for
        // the whole read.
        RefreshToolbarState();
        try
        {
            await ReadArchiveJournalAsync(kind, cts.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // «Стоп» во время чтения - отмена намеренная.
        }
        finally
        {
            // Cleared before RefreshAllViews, because RefreshView skips archive tables while a
            // read is in progress.
            _archiveCts = null;
            if (!IsDisposed)
            {
                // Источник за это время мог переключиться: отображение обновляется в любом случае.
                RefreshAllViews();
                RefreshToolbarState();
            }
        }
    }

    /// <summary>Читает один вид журнала из прибора и отображает результат в его таблице:
    /// ход выводится в «шапку» самой таблицы, а запись в журнал сообщений - только
    /// результат (успех/число записей или сообщение об ошибке).</summary>
    private async Task ReadArchiveJournalAsync(UrmJournalKind kind, CancellationToken cancellationToken)
    {
        var view = _views[kind];
        view.Clear("чтение…");

        // Progress captures the UI context when it is created here, so reports run on the UI
        // thread. A report arriving after the read has finished is dropped, so it cannot overwrite
        // the final status.
        var progress = new Progress<string>(stage =>
        {
            if (!IsDisposed && IsArchiveReading)
                view.SetStatus(stage);
        });

        // The count is fixed when the read starts. GetRecords later trims the result to whatever
        // is selected then.
        var result = await _archiveReader.ReadLastAsync(kind, SelectedRecordCount, progress,
            cancellationToken).ConfigureAwait(true);
        if (IsDisposed)
            return;

        // A successful result without a list is treated like a failure.
        if (result.Success && result.Value is not null)
        {
            _archiveRecords[kind] = result.Value;
            _archiveStatus.Remove(kind);
            AppendLog($"📥 {UrmJournal.GetTitle(kind)}: из прибора прочитано {result.Value.Count} зап.");
        }
        else
        {
            // Records from an earlier read are dropped, so the table never shows old data next to
            // an error.
            _archiveRecords.Remove(kind);
            _archiveStatus[kind] = "ошибка чтения";
            AppendLog($"⚠\uFE0F {result.Message ?? "Журналы: чтение архива не выполнено."}");
        }

        RefreshView(kind);
    }

    /// <summary>Останавливает чтение архива и накопление программой.</summary>
    private void StopActivity()
    {
        _archiveCts?.Cancel();
        // The recorder is stopped unconditionally, since this method serves Stop as well as source
        // switches, disconnects and disposal.
        _recorder.Stop();
    }

    private void OnJournalChanged(object? sender, UrmJournalKind kind)
    {
        if (IsDisposed)
            return;

        // Recorder events can arrive off the UI thread. BeginInvoke queues the refresh without
        // blocking the sender, and RefreshView checks IsDisposed again when it runs.
        if (InvokeRequired)
        {
            BeginInvoke(() => RefreshView(kind));
            return;
        }

        RefreshView(kind);
    }

    private void OnRecorderLogMessage(object? sender, string message)
    {
        if (IsDisposed)
            return;

        if (InvokeRequired)
        {
            BeginInvoke(() => AppendLog(message));
            return;
        }

        AppendLog(message);
    }

    /// <summary>Выбранное в списке число последних записей («10» по умолчанию). Та же
    /// настройка действует и для таблиц из архива прибора, и для таблиц накопления
    /// программой - оба источника учитывают именно это число.</summary>
    private int SelectedRecordCount => _recordCountCombo.SelectedItem is int value
        ? value
        : 10;

    private void RefreshAllViews()
    {
        foreach (var kind in Journals)
            RefreshView(kind);
    }

    private void RefreshView(UrmJournalKind kind)
    {
        if (IsDisposed || !_views.TryGetValue(kind, out var view))
            return;

        // Пока архив прибора дочитывается, таблицу не трогаем: в ней показывается ход чтения.
        if (Source == JournalSource.DeviceArchive && IsArchiveReading)
            return;

        // Для архива прибора время записи - Unix UTC, его перевод в местное время ПК
        // показывается в строке состояния таблицы.
        view.ShowRecords(GetRecords(kind), EmptyStatus(kind), TimeNote());
    }

    private IReadOnlyList<UrmJournalRecord> GetRecords(UrmJournalKind kind)
    {
        if (Source == JournalSource.Accumulation)
            return _recorder.GetRecords(kind, SelectedRecordCount);

        var all = _archiveRecords.GetValueOrDefault(kind) ?? [];
        // Keeps the newest records. With 25 read and 10 selected, skip is 15 and records 16–25 are
        // shown. With fewer records than selected, skip is 0.
        var skip = Math.Max(0, all.Count - SelectedRecordCount);
        return all.Skip(skip).ToArray();
    }

    private string EmptyStatus(UrmJournalKind kind)
    {
        if (!IsInteractionAvailable())
            return "нет связи";

        if (Source == JournalSource.Accumulation)
            return _recorder.IsRunning ? "накопление…" : "нажмите «Старт»";

        // The order is: a read error first, then a read that returned nothing, then the hint to
        // read.
        return _archiveStatus.TryGetValue(kind, out var status)
            ? status
            : (_archiveRecords.ContainsKey(kind) ? "в приборе записей нет" : DeviceReadHint(kind));
    }

    /// <summary>Подпись разовой кнопки чтения вида журнала.</summary>
    private static string DeviceReadCaption(UrmJournalKind kind) => kind switch
    {
        UrmJournalKind.Measurements => "Считать измерения",
        UrmJournalKind.Errors => "Считать ошибки",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Неизвестный вид журнала.")
    };

    /// <summary>Текст подсказки в шапке пустой таблицы архива прибора.</summary>
    private static string DeviceReadHint(UrmJournalKind kind) => kind switch
    {
        UrmJournalKind.Measurements => "нажмите «Считать измерения»",
        UrmJournalKind.Errors => "нажмите «Считать ошибки»",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Неизвестный вид журнала.")
    };

    private string TimeNote() => Source switch
    {
        JournalSource.DeviceArchive => "время прибора (Unix UTC → местное ПК)",
        JournalSource.Accumulation => "время ПК",
        _ => ""
    };

    /// <summary>Подпись кнопки «Стереть на приборе» вида журнала.</summary>
    private static string DeviceEraseCaption(UrmJournalKind kind) => kind switch
    {
        UrmJournalKind.Measurements => "Стереть на приборе: измерения",
        UrmJournalKind.Errors => "Стереть на приборе: ошибки",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Неизвестный вид журнала.")
    };

    private void RefreshToolbarState()
    {
        var interactionAvailable = IsInteractionAvailable();
        var archiveSource = Source == JournalSource.DeviceArchive;
        // "Active" refers only to the activity of the current source: the archive read or
        // accumulation.
        var readActive = archiveSource ? IsArchiveReading : _recorder.IsRunning;

        // В режиме архива прибора «Старт» заменяется разовыми кнопками «Считать …» для
        // каждого вида записей.
        _startButton.Visible = !archiveSource;
        _startButton.Enabled = interactionAvailable && !readActive;

        foreach (var (_, button) in _readButtons)
        {
            button.Visible = archiveSource;
            button.Enabled = interactionAvailable && !readActive;
        }

        _stopButton.Enabled = readActive;
        _clearButton.Text = archiveSource ? "Очистить экран" : "Очистить";
        _clearButton.Enabled = !readActive;
        // Only an archive read locks the source list. Switching during accumulation is allowed
        // because OnSourceChanged stops the recorder.
        _sourceCombo.Enabled = !IsArchiveReading;

        var showResetButtons = archiveSource && _role == UserRole.Service;
        foreach (var resetButton in _resetButtons)
        {
            resetButton.Visible = showResetButtons;
            resetButton.Enabled = showResetButtons && interactionAvailable && !readActive;
        }
    }

    private void BuildUi()
    {
        SuspendLayout();

        BackColor = SystemColors.Control;

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Padding = DpiPadding(4)
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi(40)));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.Controls.Add(BuildToolbar(), 0, 0);
        layout.Controls.Add(BuildJournalsLayout(), 0, 1);
        Controls.Add(layout);

        ResumeLayout(performLayout: false);

        RefreshAllViews();
        RefreshToolbarState();
    }

    private Control BuildToolbar()
    {
        var toolbar = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false
        };

        toolbar.Controls.Add(CreateToolbarLabel("Источник:"));
        _sourceCombo = CreateToolbarCombo(Dpi(190));
        _sourceCombo.Items.AddRange(["Архив прибора", "Накопление программой"]);
        // The index is set before the handler is attached. Otherwise OnSourceChanged would run
        // while the count combo and buttons are still null.
        _sourceCombo.SelectedIndex = (int)JournalSource.DeviceArchive;
        _sourceCombo.SelectedIndexChanged += OnSourceChanged;
        toolbar.Controls.Add(_sourceCombo);

        toolbar.Controls.Add(CreateToolbarLabel("Записей:"));
        _recordCountCombo = CreateToolbarCombo(Dpi(72));
        foreach (var count in UrmJournal.RecordCountOptions)
            _recordCountCombo.Items.Add(count);
        // The boxed int is matched by value. It is also set before the handler is attached.
        _recordCountCombo.SelectedItem = 10;
        _recordCountCombo.SelectedIndexChanged += OnRecordCountChanged;
        toolbar.Controls.Add(_recordCountCombo);

        _startButton = CreateToolbarButton("Старт", AppTheme.ButtonBold, 0, OnStartClick);
        toolbar.Controls.Add(_startButton);

        foreach (var (kind, index) in Journals.Select((kind, i) => (kind, i)))
        {
            var button = CreateToolbarButton(DeviceReadCaption(kind), AppTheme.ButtonBold,
                index == 0 ? 0 : 4, (_, _) => OnReadArchiveClick(kind));
            _readButtons[kind] = button;
            toolbar.Controls.Add(button);
        }

        _stopButton = CreateToolbarButton("Стоп", AppTheme.Button, 4, OnStopClick);
        toolbar.Controls.Add(_stopButton);

        _clearButton = CreateToolbarButton("Очистить экран", AppTheme.Button, 4, OnClearClick);
        toolbar.Controls.Add(_clearButton);

        // Кнопки «Стереть на приборе» (записи измерений и ошибок) - только при просмотре
        // архива прибора и только для сервисной роли (видимость и доступность
        // перепроверяются в RefreshToolbarState: роль и состояние соединения в любой момент
        // могут измениться).
        foreach (var kind in Journals)
        {
            // The wider left margin sets the erase buttons apart from the read buttons.
            var resetButton = CreateToolbarButton(DeviceEraseCaption(kind), AppTheme.Button, 12,
                (_, _) => OnResetClick(kind));
            _resetButtons.Add(resetButton);
            toolbar.Controls.Add(resetButton);
        }

        return toolbar;
    }

    private Label CreateToolbarLabel(string text) => new()
    {
        Text = text,
        AutoSize = true,
        Font = AppTheme.Button,
        Margin = new Padding(0, Dpi(7), Dpi(4), 0)
    };

    private ComboBox CreateToolbarCombo(int width)
    {
        var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        combo.Width = width;
        combo.Font = AppTheme.Button;
        combo.Margin = new Padding(0, Dpi(4), Dpi(12), 0);
        ParameterFieldHelper.ApplyInputBorder(combo);

        return combo;
    }

    private Button CreateToolbarButton(string text, Font font, int leftMargin, EventHandler onClick)
    {
        var button = new Button
        {
            Text = text,
            AutoSize = true,
            Font = font,
            Cursor = Cursors.Hand,
            Margin = new Padding(Dpi(leftMargin), 0, 0, 0)
        };
        button.Click += onClick;

        return button;
    }

    private Control BuildJournalsLayout()
    {
        // Таблицы в колонки одинаковой ширины, по одной на вид журнала (см. UrmJournalView).
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = Journals.Length,
            RowCount = 1
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        for (var i = 0; i < Journals.Length; i++)
        {
            // The columns get equal percentages, for example 50% each for two journals.
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / Journals.Length));

            var view = new UrmJournalView(Journals[i])
            {
                Dock = DockStyle.Fill,
                Margin = DpiPadding(0, 0, 2, 0)
            };
            _views[Journals[i]] = view;
            layout.Controls.Add(view, i, 0);
        }

        return layout;
    }

    /// <summary>Источник данных таблиц журналов - два взаимоисключающих режима на одной
    /// вкладке.</summary>
    private enum JournalSource
    {
        /// <summary>Чтение записей журналов прибора по кабелю (кнопка «Считать …»
        /// для каждого вида журнала).</summary>
        DeviceArchive,

        /// <summary>Записи, накапливаемые программой из работающего прибора.</summary>
        Accumulation
    }
}
