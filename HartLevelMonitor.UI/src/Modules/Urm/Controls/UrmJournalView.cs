using System.ComponentModel;
using System.Globalization;
using System.Text;
using HartLevelMonitor.Core.Devices.Urm;
using HartLevelMonitor.UI.Helpers;
using HartLevelMonitor.UI.Modules.Urm.Services;

namespace HartLevelMonitor.UI.Modules.Urm.Controls;

/// <summary>
/// Таблица одного вида журнала прибора: заголовок с названием журнала и состоянием
/// и поле построчного вывода записей.
/// </summary>
internal sealed class UrmJournalView : UserControl
{
    private const string TimestampFormat = "dd.MM.yyyy HH:mm:ss";
    private const string TimeOnlyFormat = "HH:mm:ss";
    private const string FieldSeparator = "   ";

    private readonly UrmJournalKind _kind;
    private readonly GroupBox _group;
    private readonly Label _caption;
    private readonly TextBox _log;

    public UrmJournalView(UrmJournalKind kind)
    {
        _kind = kind;
        // Paddings are scaled explicitly through DpiHelper, so automatic scaling is switched off
        // here.
        AutoScaleMode = AutoScaleMode.None;

        SuspendLayout();

        _log = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            WordWrap = false,
            ScrollBars = ScrollBars.Both,
            Font = AppTheme.MonoSmall,
            BackColor = Color.White,
            BorderStyle = BorderStyle.Fixed3D
        };

        _caption = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = false,
            Font = AppTheme.GroupBoxTitle,
            UseMnemonic = false,
            Padding = DpiHelper.ScalePadding(this, 2, 0, 2, 4)
        };

        _group = new GroupBox
        {
            Dock = DockStyle.Fill,
            Padding = DpiHelper.ScalePadding(this, 8, 8, 8, 6)
        };

        _group.Controls.Add(_log);
        // Added last, so it is docked first and takes the top strip. _log then fills the space
        // that is left.
        _group.Controls.Add(_caption);
        // A width change alters line wrapping, so the caption height is fitted again.
        _group.Resize += (_, _) => FitCaption();

        Controls.Add(_group);

        ResumeLayout(performLayout: false);

        SetStatus(null);
    }

    /// <summary>Заменяет содержимое таблицы выбранными записями и обновляет заголовок.</summary>
    /// <param name="records">Записи для показа, старые до новых.</param>
    /// <param name="statusWhenEmpty">Что написать в заголовке при пустой таблице, по умолчанию
    /// «записей нет».</param>
    /// <param name="timeNote">Пояснение метки времени записей для строки состояния (например,
    /// что это время прибора, переведённое в местное время ПК), или <c>null</c> - без пояснения.</param>
    public void ShowRecords(IReadOnlyList<UrmJournalRecord> records, string? statusWhenEmpty = null,
        string? timeNote = null)
    {
        ArgumentNullException.ThrowIfNull(records);

        if (records.Count == 0)
        {
            _log.Clear();
            SetStatus(WithTimeNote(statusWhenEmpty ?? "записей нет", timeNote));
            return;
        }

        var lines = new StringBuilder();
        foreach (var record in records)
            lines.AppendLine(FormatRecord(record));

        _log.Text = lines.ToString();
        // Records run from oldest to newest, so the caret moves to the end to bring the newest
        // into view.
        _log.SelectionStart = _log.TextLength;
        _log.ScrollToCaret();

        SetStatus(WithTimeNote(BuildStatus(records), timeNote));
    }

    public void Clear(string? status = null)
    {
        _log.Clear();
        SetStatus(status);
    }

    /// <summary>
    /// Строка состояния в заголовке после названия журнала: ход/результат чтения,
    /// число записей, время последней записи. Пустое значение - оставить в заголовке
    /// только название.
    /// </summary>
    public void SetStatus(string? status)
    {
        var title = UrmJournal.GetTitle(_kind);
        _caption.Text = string.IsNullOrEmpty(status) ? title : $"{title} - {status}";
        FitCaption();
    }

    /// <summary>Подгоняет высоту заголовка под его фактическое число строк (с переносом по
    /// ширине таблицы) - иначе <see cref="_log"/> (заполняет всё, что осталось) перекрыл бы вторую строку.</summary>
    private void FitCaption()
    {
        var fitWidth = _group.ClientSize.Width - _group.Padding.Horizontal
                       - _caption.Padding.Horizontal;
        // Measuring is skipped while the group is this narrow, for example before its first
        // layout, so the height is not fitted to an almost-zero width.
        if (fitWidth < 20)
            return;

        var fitted = System.Windows.Forms.TextRenderer.MeasureText(
            _caption.Text, _caption.Font, new Size(fitWidth, int.MaxValue),
            System.Windows.Forms.TextFormatFlags.WordBreak | System.Windows.Forms.TextFormatFlags.NoPadding);
        // The caption is at least one line high, even for an empty text.
        var wanted = Math.Max(fitted.Height, _caption.Font.Height) + _caption.Padding.Vertical;
        if (_caption.Height != wanted)
            _caption.Height = wanted;
    }

    private static string WithTimeNote(string status, string? timeNote)
        => string.IsNullOrEmpty(timeNote) ? status : $"{status}; {timeNote}";

    private static string BuildStatus(IReadOnlyList<UrmJournalRecord> records)
    {
        var count = $"{records.Count} зап.";
        // Only reached with a non-empty list, because ShowRecords handles the empty case before
        // calling this.
        var last = records.Last().Timestamp;

        return last is { } timestamp
            ? $"{count}, последняя {timestamp.ToString(TimeOnlyFormat, CultureInfo.CurrentCulture)}"
            : count;
    }

    private static string FormatRecord(UrmJournalRecord record)
    {
        // D4 pads the index to four digits, so 7 gives "#0007". Longer indexes are not cut.
        var parts = new List<string> { $"#{record.Index:D4}" };
        // Records without a timestamp leave out the time field.
        if (record.Timestamp is { } timestamp)
            parts.Add(timestamp.ToString(TimestampFormat, CultureInfo.CurrentCulture));

        parts.AddRange(record.GetFields().Select(field => $"{field.Name} = {field.Value}"));

        return string.Join(FieldSeparator, parts);
    }
}
