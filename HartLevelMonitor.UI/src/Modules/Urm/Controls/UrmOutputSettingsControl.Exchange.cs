/*
 * Runs exchanges with the device for output-settings tabs and lays out their shared shell of
 * toolbar, progress band and field grid. RunExchangeAsync is the single gate: a non-null
 * _exchangeCts means busy, and it is set and cleared around each exchange. ExchangeReadAsync and
 * ExchangeWriteAsync wrap that gate with a progress bar. Each exchange gets a generation number,
 * and progress frames carrying an older number are dropped. A read snapshots the screen first and
 * restores it when the read fails. The number helpers format with the current culture and parse
 * with either comma or dot.
 */
using System.Globalization;
using System.Windows.Forms;
using HartLevelMonitor.UI.Helpers;
using HartLevelMonitor.UI.Modules.Urm.Services;

namespace HartLevelMonitor.UI.Modules.Urm.Controls;

/// <summary>
/// Обмен вкладок вывода: запись, перезагрузка, цикл чтения.
/// </summary>
public partial class UrmOutputSettingsControl
{
    /// <summary>Предлагает перезагрузку прибора и выполняет её, если оператор согласен.</summary>
    protected async Task OfferRebootAsync(Func<CancellationToken, Task<UrmOperationResult>> reboot)
    {
        // Button2 is the default, so pressing Enter answers No; the reboot runs only on an
        // explicit Yes.
        if (MessageBox.Show(this, "Перезагрузить прибор? Связь прервётся.", "Перезагрузка",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }
        // The tab switch happens before the exchange, so the log shows its progress and any
        // refusal.
        ShowConnectionTab();
        // A null result means another exchange was running or this one was cancelled. Nothing is
        // logged in that case.
        UrmOperationResult? result = await RunExchangeAsync(reboot).ConfigureAwait(true);
        // The control can be disposed while the await is pending, so it is checked before touching
        // the log.
        if (IsDisposed || result is null)
        {
            return;
        }
        if (!result.Success)
        {
            AppendLog($"⚠️ {result.Message ?? "Перезагрузка не выполнена."}");
            return;
        }
        AppendLog("Прибор перезагружается. Связь разорвана.");
        // Прибор в перезагрузке не отвечает: подключение закрывается.
        HartDriver?.Disconnect();
    }

    /// <summary>Показывает вкладку подключения: журнал обмена, где видно ход перезагрузки и причину отказа.</summary>
    private void ShowConnectionTab()
    {
        // Walks up the parent chain. A TabControl without a page of that name is skipped, and the
        // walk goes on to the next one. If no ancestor has the page, nothing changes.
        for (Control? owner = this; owner is not null; owner = owner.Parent)
        {
            if (owner is TabControl tabs)
            {
                foreach (TabPage page in tabs.TabPages)
                {
                    if (page.Name == "tabPageConnection")
                    {
                        tabs.SelectedTab = page;
                        return;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Запись с показом хода обмена на бегунке. Поля экрана не трогаются.
    /// </summary>
    protected async Task<UrmOperationResult?> ExchangeWriteAsync<TStep>(Func<IProgress<TStep>, CancellationToken, Task<UrmOperationResult>> write)
        where TStep : IUrmExchangeStep
    {
        ArgumentNullException.ThrowIfNull(write);
        // The generation is taken before the exchange, and every frame from this call is compared
        // against it.
        int generation = BeginExchangeProgress();
        try
        {
            // Progress<T> posts its callbacks back to the UI context it was created on. A frame
            // can therefore arrive after the finally block; TryMoveExchangeBar then rejects it by
            // generation.
            var progress = new Progress<TStep>(step => TryMoveExchangeBar(generation, step.Completed, step.Total));
            return await RunExchangeAsync(ct => write(progress, ct)).ConfigureAwait(true);
        }
        finally
        {
            // The bar is hidden however the write ends: with a result, null or an exception.
            EndExchangeProgress();
        }
    }

    /// <summary>
    /// Полный цикл чтения: снимок экрана, сброс отметок «прочитано», бегунок по шагам обмена.
    /// При исключении, отмене или неуспешном результате экран возвращается к снимку.
    /// </summary>
    protected async Task<T?> ExchangeReadAsync<T, TStep>(Func<IProgress<TStep>, CancellationToken, Task<T>> read, Action<TStep> showStep, Action? afterClear = null)
        where T : class
        where TStep : IUrmExchangeStep
    {
        ArgumentNullException.ThrowIfNull(read);
        ArgumentNullException.ThrowIfNull(showStep);
        // Checked before the snapshot and reset, so a second read cannot clear the screen of an
        // exchange already running.
        if (IsBusy)
        {
            return null;
        }

        // The snapshot must come before MarkUnread, which overwrites backgrounds, observed labels
        // and the read flag.
        ScreenShot previous = CaptureScreen();
        int generation = BeginExchangeProgress();
        MarkUnread();
        // Runs after the reset and before the exchange starts, so a tab can clear extra parts of
        // its screen.
        afterClear?.Invoke();
        try
        {
            var progress = new Progress<TStep>(step =>
            {
                // showStep runs only for frames of the current exchange. Late frames neither move
                // the bar nor redraw fields.
                if (!TryMoveExchangeBar(generation, step.Completed, step.Total))
                {
                    return;
                }
                showStep(step);
            });
            T? result;
            try
            {
                result = await RunExchangeAsync(ct =>
                    read(progress, ct)).ConfigureAwait(true);
            }
            catch
            {
                // Cancellation never reaches here, because RunExchangeAsync turns it into null.
                // Other exceptions roll the screen back and are rethrown unchanged.
                RestoreScreen(previous);
                throw;
            }
            // Rolls back on null, or on an UrmOperationResult whose Success is false. For example,
            // a failed result with Success false restores the old text and read flag, but the
            // result is still returned to the caller.
            if (result is null || (result is UrmOperationResult failure && !failure.Success))
            {
                RestoreScreen(previous);
                // Busy was ruled out at the start with no await in between. So null here comes
                // from cancellation or from read itself returning null.
                if (result is null && !IsDisposed)
                {
                    AppendLog("Чтение прервано.");
                }
            }
            return result;
        }
        finally
        {
            EndExchangeProgress();
        }
    }

    /// <summary>
    /// Выполняет обмен под взаимным исключением. Если обмен уже идёт или этот обмен отменён,
    /// возвращает null.
    /// </summary>
    protected async Task<T?> RunExchangeAsync<T>(Func<CancellationToken, Task<T>> exchange)
        where T : class
    {
        // The check and the assignment below have no await between them on the UI thread, so two
        // exchanges cannot both pass.
        if (_exchangeCts is not null)
        {
            return null;
        }
        // The source is disposed when the method exits. _exchangeCts is cleared before that, so
        // OnConnectionUpdated and Dispose never cancel a disposed source.
        using var cts = new CancellationTokenSource();
        _exchangeCts = cts;
        // With _exchangeCts set, IsBusy is true, and this disables Read, Write and the extra
        // buttons.
        RefreshButtons();
        T? result;
        try
        {
            try
            {
                result = await exchange(cts.Token).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                // Only cancellation becomes null; any other exception propagates after the finally
                // block.
                result = null;
            }
        }
        finally
        {
            // Cleared before the hook runs, so OnExchangeFinishedAsync already sees IsBusy as
            // false.
            _exchangeCts = null;
            if (!IsDisposed)
            {
                RefreshButtons();
                await OnExchangeFinishedAsync().ConfigureAwait(true);
            }
        }
        return result;
    }

    /// <summary>
    /// Вызывается после каждого обмена; вкладка может дополнить его своими действиями.
    /// </summary>
    protected virtual Task OnExchangeFinishedAsync() => Task.CompletedTask;

    /// <summary>Создаёт подпись поля.</summary>
    protected Label FieldCaption(string text)
    {
        return new Label
        {
            Text = text,
            Font = AppTheme.Button,
            Dock = DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            AutoSize = false,
            Margin = new Padding(0, 0, Dpi(8), 0),
        };
    }

    /// <summary>Число с двумя знаками по правилам рабочего места.</summary>
    protected static string FormatFloat(float value)
    {
        // Uses the current culture, so 1.5 shows as "1,50" where comma is the separator. The parse
        // helpers accept that form back.
        return value.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>Целое без знака для записи в поле ввода.</summary>
    protected static string FormatInt(uint value)
    {
        return value.ToString(CultureInfo.CurrentCulture);
    }

    /// <summary>Разбирает положительное число из поля ввода, учитывая «,» как разделитель.</summary>
    protected static bool TryParsePositiveFloat(string text, out float value)
    {
        // Example: " 1 234,5" becomes "1234.5" and parses as 1234.5. The check value > 0 also
        // rejects zero, negatives and NaN.
        string normalized = StripNumber(text).Replace(',', '.');
        // A number too large for float can come back as infinity, which is rejected.
        return float.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            && value > 0
            && !float.IsInfinity(value);
    }

    /// <summary>Разбирает любое конечное число, учитывая «,» как разделитель.</summary>
    protected static bool TryParseFiniteFloat(string text, out float value)
    {
        string normalized = StripNumber(text).Replace(',', '.');
        // NaN is checked because the invariant culture parses the text "NaN".
        return float.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            && !float.IsNaN(value)
            && !float.IsInfinity(value);
    }

    /// <summary>Разбирает целое без знака.</summary>
    protected static bool TryParseUInt(string text, out uint value)
    {
        // Values outside the uint range fail, for example "4294967296".
        return uint.TryParse(StripNumber(text), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>Разбирает 16-битное целое без знака.</summary>
    protected static bool TryParseUShort(string text, out ushort value)
    {
        // Accepts 0 to 65535; "70000" fails.
        return ushort.TryParse(StripNumber(text), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>Как <see cref="TryParseUInt"/>, но ноль не принимается.</summary>
    protected static bool TryParsePositiveInt(string text, out uint value)
    {
        return uint.TryParse(StripNumber(text), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) && value != 0;
    }

    /// <summary>Общий вход разбора чисел полей: пробелы, в том числе неразрывный, со строки убираются.</summary>
    private static string StripNumber(string text)
    {
        // Removes spaces inside the text as well, so grouped input such as "1 000" becomes "1000".
        return text.Trim().Replace(" ", "").Replace("\u00A0", "");
    }

    private int BeginExchangeProgress()
    {
        // Incrementing invalidates any frames still queued from an earlier exchange. Value 0 with
        // Maximum 1 shows an empty bar.
        int generation = ++_progressGeneration;
        _progress.Value = 0;
        _progress.Maximum = 1;
        SetProgressVisible(true);
        return generation;
    }

    private void EndExchangeProgress()
    {
        // Incremented even when disposed, so queued frames are dropped either way.
        _progressGeneration++;
        if (IsDisposed)
        {
            return;
        }
        _progress.Value = 0;
        SetProgressVisible(false);
    }

    /// <summary>Продвигает бегунок, если это кадр последнего обмена; кадр устаревший ничего больше не делает.</summary>
    private bool TryMoveExchangeBar(int generation, int completed, int total)
    {
        if (IsDisposed || generation != _progressGeneration)
        {
            return false;
        }
        // Example: total 0 gives maximum 1. Total 5 with completed 7 sets the value to 5, and
        // completed −2 sets it to 0.
        int maximum = Math.Max(1, total);
        if (_progress.Maximum != maximum)
        {
            // Максимум не отпускает значение: сначала ноль, потом новый максимум.
            _progress.Value = 0;
            _progress.Maximum = maximum;
        }
        _progress.Value = Math.Min(Math.Max(0, completed), _progress.Maximum);
        return true;
    }

    private void SetProgressVisible(bool visible)
    {
        _progress.Visible = visible;
        // Row height 0 collapses the band when hidden, so the fields move up under the toolbar.
        int height = visible ? _progressBandHeight : 0;
        _shell.RowStyles[ProgressRow] = new RowStyle(SizeType.Absolute, height);
    }

    /// <summary>
    /// Обновляет доступность кнопок по подключению, занятости и отметке «прочитано».
    /// </summary>
    private void RefreshButtons()
    {
        bool available = IsInteractionAvailable();
        bool busy = IsBusy;
        _readButton.Enabled = available && !busy;
        // Write also needs a completed read, which MarkRead records and MarkUnread or a rollback
        // clears.
        _writeButton.Enabled = available && !busy && _hasBeenRead;
        foreach (Control button in _extraButtons)
        {
            // Only a Tag of false frees a button from needing a connection; true, null or any
            // non-bool tag requires it. Busy always disables every extra button.
            bool connectionRequired = button.Tag is not bool flag || flag;
            button.Enabled = !busy && (!connectionRequired || available);
        }
    }

    /// <summary>
    /// Called from the constructor and must come first: it creates _fields, which AddField and the
    /// other builders use.
    /// </summary>
    private void BuildShell()
    {
        SuspendLayout();
        Dock = DockStyle.Fill;
        BackColor = SystemColors.Control;

        // Бегунок — собственная строка под кнопками; _progressBandHeight — её высота при показе.
        _shell = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            RowCount = 3,
            Padding = DpiPadding(8, 8, 8, 4),
        };
        // There are three rows. Toolbar and fields size to content; the progress row starts at
        // height 0 while the bar is hidden.
        _shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _shell.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
        _shell.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        _toolbar = BuildToolbar();
        // The band height is the bar height plus its bottom margin of 6, both scaled by Dpi.
        _progressBandHeight = Dpi(16) + Dpi(6);
        _progress = new ProgressBar
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 0, Dpi(6)),
            Style = ProgressBarStyle.Continuous,
            Minimum = 0,
            Maximum = 1,
            MinimumSize = new System.Drawing.Size(0, 0),
            Visible = false,
        };

        _shell.Controls.Add(_toolbar, 0, 0);
        _shell.Controls.Add(_progress, 0, ProgressRow);
        // BuildFields sets _fields, which UseBody can later swap for a custom body in the same
        // row.
        _shell.Controls.Add(BuildFields(), 0, FieldsRow);
        Controls.Add(_shell);
        ResumeLayout(false);
        // Sets the initial state: Write stays disabled until a read marks the screen as read.
        RefreshButtons();
    }

    /// <summary>Панель с кнопками «Считать» и «Записать».</summary>
    private FlowLayoutPanel BuildToolbar()
    {
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            WrapContents = false,
            FlowDirection = FlowDirection.LeftToRight,
            Margin = new Padding(0, 0, 0, Dpi(8)),
        };
        var size = DpiSize(100, 26);
        _readButton = CreateButton("Считать", size, (_, _) => HandleRead());
        _writeButton = CreateButton("Записать", size, (_, _) => HandleWrite());
        _writeButton.Margin = new Padding(Dpi(6), 0, 0, 0);
        panel.Controls.Add(_readButton);
        panel.Controls.Add(_writeButton);
        return panel;
    }

    /// <summary>Ширина поля значений по самому широкому эталону (3000.00).</summary>
    protected int ValueWidth =>
        TextRenderer.MeasureText("3000.00", AppTheme.Button).Width + Dpi(8);

    /// <summary>Сетка «подпись — значение».</summary>
    private Control BuildFields()
    {
        // The caption column width is the widest of three reference captions plus a gap.
        int labelWidth =
            TextRenderer.MeasureText("Максимальное значение (м³/ч)", AppTheme.Button).Width;
        labelWidth =
            Math.Max(labelWidth, TextRenderer.MeasureText("Длительность паузы (мкс)", AppTheme.Button).Width);
        labelWidth =
            Math.Max(labelWidth, TextRenderer.MeasureText("Время работы дисплея (с)", AppTheme.Button).Width);
        labelWidth += Dpi(8);
        _fields = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Anchor = AnchorStyles.Top | AnchorStyles.Left,
            Dock = DockStyle.None,
            ColumnCount = 2,
            RowCount = 0,
            Margin = new Padding(0),
        };
        _fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, labelWidth));
        // AddChoice can widen this column later when a list item is wider.
        _fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, ValueWidth));
        return _fields;
    }

    /// <summary>Фабрика стандартных кнопок.</summary>
    private Button CreateButton(string text, System.Drawing.Size size, EventHandler onClick)
    {
        var button = new Button
        {
            Text = text,
            Font = AppTheme.Button,
            AutoSize = false,
            Size = size,
            Margin = new Padding(0),
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            UseVisualStyleBackColor = true,
            Cursor = Cursors.Hand,
        };
        // The handler is attached once here. AddToolbarButton passes an empty one and leaves the
        // real handler to the tab.
        button.Click += onClick;
        return button;
    }
}
