/*
 * Shows and edits device identification fields through HartExtendedDeviceInfoService: tag, long
 * tag, descriptor, message, a day-month-two-digit-year date and a final assembly number. The
 * constructor builds a two-column table of label-and-editor rows through a local AddRow that
 * advances a shared row counter. It then adds a status label and a bottom button bar. Data is read
 * when the form is first shown and again on the Read button; ReadAsync copies a snapshot into the
 * editors. WriteAsync issues its writes one after another, shows their joined messages, and
 * rereads only when all of them succeed. Both methods disable the whole form while they await.
 */
using System.Globalization;
using System.Windows.Forms;
using HartLevelMonitor.UI.Services;

namespace HartLevelMonitor.UI.Forms;

/// <summary>Расширенная информация HART: чтение и запись тегов/даты/финальной сборки.</summary>
public sealed class ExtendedDeviceInfoForm : Form
{
    /// <summary>
    /// Required collaborator; the constructor throws ArgumentNullException when it is null.
    /// </summary>
    private readonly HartExtendedDeviceInfoService _service;
    /// <summary>
    /// Optional sink for progress messages. When it is null, logging is skipped through the
    /// null-conditional Invoke.
    /// </summary>
    private readonly Action<string>? _log;

    /// <summary>
    /// Read-only because the unique ID only displays what was read.
    /// </summary>
    private readonly TextBox _txtUid = NewRo();
    /// <summary>
    /// MaxLength caps typed input at 8, 32, 16 and 32 characters for tag, long tag, descriptor and
    /// message. It does not limit text assigned from code, such as values filled in by ReadAsync.
    /// </summary>
    private readonly TextBox _txtTag = NewEdit(8);
    private readonly TextBox _txtLongTag = NewEdit(32);
    private readonly TextBox _txtDescriptor = NewEdit(16);
    private readonly TextBox _txtMessage = NewEdit(32);
    private readonly TextBox _txtDate = NewRo();
    private readonly NumericUpDown _numDay = new() { Minimum = 1, Maximum = 31, Width = 50 };
    private readonly NumericUpDown _numMonth = new() { Minimum = 1, Maximum = 12, Width = 50 };
    /// <summary>
    /// Each spinner bounds its own part: day 1–31, month 1–12, and a two-digit year 0–99.
    /// </summary>
    private readonly NumericUpDown _numYear = new() { Minimum = 0, Maximum = 99, Width = 50 };
    private readonly TextBox _txtFinalAssembly = NewEdit(12);
    private readonly Label _lblStatus = new() { AutoSize = true, ForeColor = Color.DimGray };

    /// <summary>Создать окно; данные загрузятся при первом показе.</summary>
    public ExtendedDeviceInfoForm(HartExtendedDeviceInfoService service, Action<string>? log = null)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _log = log;
        Text = "Расширенная информация об устройстве";
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        ClientSize = new Size(520, 420);
        Font = Helpers.AppTheme.TabContent;

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            Padding = new Padding(12),
            AutoSize = true
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160f));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

        // AddRow captures this counter, so each call places its label and editor on the next row
        // index, starting at 0.
        int row = 0;
        AddRow("Уникальный ID:", _txtUid);
        AddRow("Тэг:", _txtTag);
        AddRow("Длинный тэг:", _txtLongTag);
        AddRow("Дескриптор:", _txtDescriptor);
        AddRow("Сообщение:", _txtMessage);

        // Дата: ДД.ММ.ГГ
        var datePanel = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        datePanel.Controls.Add(_numDay);
        datePanel.Controls.Add(new Label { Text = ".", AutoSize = true, Padding = new Padding(2, 6, 2, 0) });
        datePanel.Controls.Add(_numMonth);
        datePanel.Controls.Add(new Label { Text = ".", AutoSize = true, Padding = new Padding(2, 6, 2, 0) });
        datePanel.Controls.Add(_numYear);
        datePanel.Controls.Add(new Label { Text = "(д.м.гг)", AutoSize = true, Padding = new Padding(8, 6, 0, 0) });
        AddRow("Дата настроек:", datePanel);

        // This box shows the date text exactly as read, separate from the editable spinners above.
        AddRow("Дата (прочитано):", _txtDate);
        AddRow("Номер финальной сборки:", _txtFinalAssembly);

        var bottom = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 44,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(8)
        };
        // Only Close carries a DialogResult, so only it closes a modal dialog. Write and Read keep
        // the form open.
        var btnClose = new Button { Text = "Закрыть", DialogResult = DialogResult.Cancel, AutoSize = true };
        var btnApply = new Button { Text = "Записать", AutoSize = true };
        var btnRead = new Button { Text = "Читать", AutoSize = true };
        // ConfigureAwait(true) resumes on the UI thread, which these handlers need because they
        // update controls after awaiting.
        btnApply.Click += async (_, _) => await WriteAsync().ConfigureAwait(true);
        btnRead.Click += async (_, _) => await ReadAsync().ConfigureAwait(true);
        // In right-to-left flow the first control added sits rightmost, so the order from the
        // right is Close, Write, Read.
        bottom.Controls.Add(btnClose);
        bottom.Controls.Add(btnApply);
        bottom.Controls.Add(btnRead);

        _lblStatus.Dock = DockStyle.Bottom;
        _lblStatus.Padding = new Padding(12, 0, 12, 4);

        // Docking is processed from the last-added control backward. The bar therefore docks at
        // the very bottom, the status label sits just above it, and the fill table takes the
        // remaining space.
        Controls.Add(layout);
        Controls.Add(_lblStatus);
        Controls.Add(bottom);
        CancelButton = btnClose;

        // Shown fires when the form is first displayed, so the initial read starts only after the
        // window is visible.
        Shown += async (_, _) => await ReadAsync().ConfigureAwait(true);

        void AddRow(string label, Control editor)
        {
            // Each call appends an auto-sized row, so the row style count matches the number of
            // rows.
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(
                new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, TextAlign = ContentAlignment.MiddleLeft },
                0,
                row);
            editor.Dock = DockStyle.Fill;
            layout.Controls.Add(editor, 1, row);
            row++;
        }
    }

    /// <summary>Чтение всех полей с устройства.</summary>
    private async Task ReadAsync()
    {
        SetBusy(true);
        try
        {
            // A null snapshot means nothing was read. The method reports this and returns, and the
            // finally block still re-enables the form.
            ExtendedDeviceInfoSnapshot? snap = await _service.ReadAllAsync().ConfigureAwait(true);
            if (snap is null)
            {
                SetStatus("Не удалось прочитать: нет связи или адреса.");
                return;
            }
            _txtUid.Text = snap.UniqueIdHex;
            _txtTag.Text = snap.Tag;
            _txtLongTag.Text = snap.LongTag;
            _txtDescriptor.Text = snap.Descriptor;
            _txtMessage.Text = snap.Message;
            _txtDate.Text = snap.DateText;
            // Day and month are copied only when they fall inside the spinner ranges, because
            // setting a NumericUpDown Value outside Minimum–Maximum throws. An out-of-range part
            // keeps the spinner's previous value.
            if (snap.Day is >= 1 and <= 31)
            {
                _numDay.Value = snap.Day;
            }

            if (snap.Month is >= 1 and <= 12)
            {
                _numMonth.Value = snap.Month;
            }

            _numYear.Value = snap.Year;
            _txtFinalAssembly.Text = snap.FinalAssemblyNumber;
            SetStatus("Данные прочитаны.");
            _log?.Invoke("📋 Расширенная информация: чтение выполнено.");
        }
        catch (Exception ex)
        {
            SetStatus("Ошибка: " + ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>Запись изменённых полей на устройство.</summary>
    private async Task WriteAsync()
    {
        SetBusy(true);
        try
        {
            // The spinner ranges keep these decimals within 1–31, 1–12 and 0–99, so the byte casts
            // do not overflow.
            byte day = (byte)_numDay.Value;
            byte month = (byte)_numMonth.Value;
            byte year = (byte)_numYear.Value;

            (bool ok1, string msg1) = await _service.WriteTagDescriptorDateAsync(
                _txtTag.Text, _txtDescriptor.Text, day, month, year).ConfigureAwait(true);
            (bool ok2, string msg2) = await _service.WriteMessageAsync(_txtMessage.Text).ConfigureAwait(true);
            (bool ok3, string msg3) = await _service.WriteLongTagAsync(_txtLongTag.Text).ConfigureAwait(true);

            // This parse runs after the first three writes have already been sent. On bad input
            // such as "12a", those writes stay applied, only this message is shown, and no reread
            // follows.
            if (!uint.TryParse(_txtFinalAssembly.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out uint fa))
            {
                SetStatus("Номер финальной сборки: ожидается целое число.");
                return;
            }

            (bool ok4, string msg4) = await _service.WriteFinalAssemblyNumberAsync(fa).ConfigureAwait(true);
            // Joins the four result messages with single spaces, for example "A B C D".
            string combined = string.Join(" ", msg1, msg2, msg3, msg4);
            SetStatus(combined);
            _log?.Invoke("✍️ Расширенная информация: " + combined);

            // The reread runs only when all four writes report success, so the editors then show
            // device values. After any failure, the edited values stay in place.
            if (ok1 && ok2 && ok3 && ok4)
            {
                await ReadAsync().ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            SetStatus("Ошибка записи: " + ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Disabling the form disables all its child controls, which blocks repeated clicks while an
    /// operation awaits. The wait cursor signals that the form is busy.
    /// </summary>
    private void SetBusy(bool busy)
    {
        UseWaitCursor = busy;
        Enabled = !busy;
    }

    private void SetStatus(string text) => _lblStatus.Text = text;

    /// <summary>
    /// Editor for values that are only displayed, not edited.
    /// </summary>
    private static TextBox NewRo()
    {
        var t = new TextBox { ReadOnly = true, BorderStyle = BorderStyle.FixedSingle };
        return t;
    }

    /// <summary>
    /// Editor whose typed length is limited to maxLen characters.
    /// </summary>
    private static TextBox NewEdit(int maxLen)
    {
        var t = new TextBox { MaxLength = maxLen, BorderStyle = BorderStyle.FixedSingle };
        return t;
    }
}
