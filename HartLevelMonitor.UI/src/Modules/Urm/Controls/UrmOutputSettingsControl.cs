using System.Drawing;
using System.Windows.Forms;
using HartLevelMonitor.UI.Controls;
using HartLevelMonitor.UI.Helpers;
using HartLevelMonitor.UI.Modules.Urm.Services;

namespace HartLevelMonitor.UI.Modules.Urm.Controls;

/// <summary>
/// Основа вкладок настроек вывода: сетка полей, кнопки «Считать» и «Записать», бегунок и цикл обмена с прибором.
/// </summary>
public abstract partial class UrmOutputSettingsControl : BaseTabControl
{
    /// <summary>
    /// Row indices in _shell: row 0 holds the toolbar, ProgressRow the bar band whose height
    /// SetProgressVisible swaps, and FieldsRow the grid or the body set by UseBody.
    /// </summary>
    private const int ProgressRow = 1;
    private const int FieldsRow = 2;

    private TableLayoutPanel _shell = null!;
    private TableLayoutPanel _fields = null!;
    private FlowLayoutPanel _toolbar = null!;
    private ProgressBar _progress = null!;
    private int _progressBandHeight;
    private Button _readButton = null!;
    private Button _writeButton = null!;
    private readonly List<TextBox> _values = [];
    // Наблюдаемые поля только показывают значения, полученные от прибора, и не редактируются.
    private readonly List<Label> _observed = [];
    // Выпадающие поля, фон которых сбрасывается вместе с текстовыми полями.
    private readonly List<Control> _emptySurfaces = [];
    // Дополнительные кнопки пояса; их доступность обновляет RefreshButtons.
    private readonly List<Button> _extraButtons = [];
    /// <summary>
    /// Non-null exactly while RunExchangeAsync runs; IsBusy and the one-exchange-at-a-time check
    /// both rest on this field.
    /// </summary>
    private CancellationTokenSource? _exchangeCts;
    /// <summary>
    /// Gates the write button: RefreshButtons enables "Записать" only after a successful read
    /// marked the screen.
    /// </summary>
    private bool _hasBeenRead;
    // Номер текущего обмена: кадры бегунка от прежних обменов отбрасываются.
    private int _progressGeneration;

    /// <summary>Что показать при считывании прибора.</summary>
    protected abstract void HandleRead();

    /// <summary>Что записать в прибор.</summary>
    protected abstract void HandleWrite();

    protected UrmOutputSettingsControl()
    {
        BuildShell();
    }

    protected override void OnConnectionUpdated()
    {
        base.OnConnectionUpdated();
        // Подключение недоступно: обмен отменяется, прочитанное больше не действительно.
        if (!IsInteractionAvailable())
        {
            // Cancel only signals the token; RunExchangeAsync clears the field itself in its
            // finally.
            _exchangeCts?.Cancel();
            // MarkUnread does not refresh buttons, so the following RefreshButtons call is what
            // disables writing.
            MarkUnread();
        }
        RefreshButtons();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Cancels a running exchange so it ends; its continuations check IsDisposed before
            // touching controls.
            _exchangeCts?.Cancel();
        }
        base.Dispose(disposing);
    }

    /// <summary>Добавляет строку «подпись — текстовое поле».</summary>
    protected (Label, TextBox) AddField(string caption)
    {
        // RowCount++ yields the old count, which becomes the new row's index; each row gets its
        // own fixed 32-unit style.
        int row = _fields.RowCount++;
        _fields.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi(32)));
        var label = new Label
        {
            Text = caption,
            Font = AppTheme.Button,
            Dock = DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            AutoSize = false,
            Margin = new Padding(0, 0, Dpi(12), 0),
        };
        TextBox box = new()
        {
            Font = AppTheme.Button,
            Width = ValueWidth,
            MaximumSize = new System.Drawing.Size(ValueWidth, 0),
            Anchor = AnchorStyles.Left,
            Dock = DockStyle.None,
            BackColor = AppTheme.EmptyFieldBackground,
            Margin = new Padding(0, Dpi(4), 0, Dpi(4)),
        };
        ParameterFieldHelper.ApplyInputBorder(box);
        _fields.Controls.Add(label, 0, row);
        _fields.Controls.Add(box, 1, row);
        // Registered so MarkUnread and CaptureScreen cover this box.
        _values.Add(box);
        return (label, box);
    }

    /// <summary>
    /// Поле только для показа значения, полученного от устройства; не редактируется.
    /// </summary>
    protected Label AddObservedField(string caption)
    {
        int row = _fields.RowCount++;
        _fields.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi(32)));
        var label = new Label
        {
            Text = caption,
            Font = AppTheme.Button,
            Dock = DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            AutoSize = false,
            Margin = new Padding(0, 0, Dpi(12), 0),
        };
        // CreateValueLabel registers the label in _observed, so reset and snapshot include it.
        Label value = CreateValueLabel();
        _fields.Controls.Add(label, 0, row);
        _fields.Controls.Add(value, 1, row);
        return value;
    }

    /// <summary>Добавляет флаг.</summary>
    protected CheckBox AddCheck(string caption)
    {
        int row = _fields.RowCount++;
        _fields.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi(32)));
        var box = new CheckBox
        {
            Text = caption,
            Font = AppTheme.Button,
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, Dpi(4), 0, Dpi(4)),
        };
        _fields.Controls.Add(box, 0, row);
        // The check spans both columns and sits in no list; CaptureScreen finds it by walking the
        // control tree.
        _fields.SetColumnSpan(box, 2);
        return box;
    }

    /// <summary>Добавляет выпадающий выбор (режим выхода и т.д.).</summary>
    /// <remarks>
    /// Колонка значений расширяется до ширины самого длинного пункта.
    /// </remarks>
    protected ComboBox AddChoice(string caption, IReadOnlyList<string> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        int row = _fields.RowCount++;
        _fields.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi(32)));
        var label = new Label
        {
            Text = caption,
            Font = AppTheme.Button,
            Dock = DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            AutoSize = false,
            Margin = new Padding(0, 0, Dpi(12), 0),
        };
        int width = ValueWidth;
        foreach (string item in items)
        {
            // Each item needs its text width plus Dpi(28); the widest item wins, and never less
            // than ValueWidth.
            width = Math.Max(width, TextRenderer.MeasureText(item, AppTheme.Button).Width + Dpi(28));
        }
        // The value column only grows, so a later, narrower choice cannot shrink the width set by
        // an earlier one.
        if (_fields.ColumnStyles[1].Width < width)
        {
            _fields.ColumnStyles[1].Width = width;
        }
        ComboBox combo = new()
        {
            Font = AppTheme.Button,
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = width,
            DropDownWidth = width,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, Dpi(4), 0, Dpi(4)),
        };
        foreach (string item in items)
        {
            combo.Items.Add(item);
        }
        TrackEmptySurface(combo);
        _fields.Controls.Add(label, 0, row);
        _fields.Controls.Add(combo, 1, row);
        return combo;
    }

    /// <summary>
    /// Возвращает службу прибора. Без подключения возвращает null и пишет объяснение в журнал.
    /// </summary>
    protected TService? RequireService<TService>(Func<TService?> getService, string title)
        where TService : class
    {
        // getService is not invoked at all when interaction is unavailable.
        TService? service = IsInteractionAvailable() ? getService() : null;
        if (service is null)
        {
            AppendLog($"⚠️ {title}: нет подключения к прибору.");
        }
        return service;
    }

    /// <summary>Подпись «включён» или «выключен».</summary>
    protected static string OnOff(bool enabled)
    {
        return enabled ? "включён" : "выключен";
    }

    /// <summary>
    /// Показывает прочитанное значение и разрешает запись.
    /// </summary>
    protected void ShowValue(TextBox box, string text)
    {
        box.Text = text;
        box.BackColor = AppTheme.ReadValueBackground;
        // Unlike ShowIncoming, this enables writing.
        MarkRead();
    }

    /// <summary>
    /// Показывает значение, полученное от прибора, не разрешая запись.
    /// </summary>
    protected void ShowIncoming(TextBox box, string text)
    {
        box.Text = text;
        box.BackColor = AppTheme.ReadValueBackground;
    }

    /// <summary>
    /// Наблюдаемое поле: серое «-» при пустом значении, обычный цвет при полученном.
    /// </summary>
    protected void ShowObserved(Label label, string text)
    {
        bool empty = string.IsNullOrEmpty(text);
        label.Text = empty ? "-" : text;
        label.ForeColor = empty ? SystemColors.GrayText : SystemColors.ControlText;
    }

    /// <summary>
    /// Добавляет кнопку в пояс вверху вкладки, рядом с «Считать» и «Записать», и возвращает
    /// её — вкладка навешивает обработчик.
    /// </summary>
    protected Button AddToolbarButton(string text, bool requiresConnection = true)
    {
        // Empty handler; the calling tab attaches its own Click handler to the returned button.
        var button = CreateButton(text, DpiSize(100, 26), (_, _) => { });
        button.AutoSize = true;
        button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        button.MinimumSize = DpiSize(100, 26);
        button.Margin = new Padding(Dpi(6), 0, 0, 0);
        // Кнопки, которым связь не нужна, доступны и без подключения.
        button.Tag = requiresConnection;
        _toolbar.Controls.Add(button);
        _extraButtons.Add(button);
        return button;
    }

    /// <summary>
    /// Убирает кнопку «Считать».
    /// </summary>
    protected void HideReadButton()
    {
        _readButton.Visible = false;
    }

    /// <summary>
    /// Показывает или скрывает кнопку «Считать».
    /// </summary>
    protected void SetReadButtonVisible(bool visible)
    {
        _readButton.Visible = visible;
    }

    /// <summary>
    /// Убирает кнопку «Записать».
    /// </summary>
    protected void HideWriteButton()
    {
        _writeButton.Visible = false;
    }

    /// <summary>Идёт обмен с прибором.</summary>
    protected bool IsBusy => _exchangeCts is not null;

    /// <summary>
    /// Отмечает экран прочитанным и разрешает запись.
    /// </summary>
    protected void MarkRead()
    {
        _hasBeenRead = true;
        RefreshButtons();
    }

    /// <summary>Снимок экрана до чтения — для отката при сбое.</summary>
    private ScreenShot CaptureScreen()
    {
        // Must run before MarkUnread, otherwise WasRead and the backgrounds would already be
        // cleared.
        var shot = new ScreenShot { WasRead = _hasBeenRead };
        foreach (TextBox box in _values)
        {
            shot.Fields.Add((box, box.Text, box.BackColor));
        }
        foreach (Label label in _observed)
        {
            shot.Observed.Add((label, label.Text, label.ForeColor));
        }
        foreach (Control surface in _emptySurfaces)
        {
            // SelectedIndex is stored only for combo boxes; null for other surfaces, so restore
            // leaves their selection alone.
            shot.Surfaces.Add((surface, surface.BackColor, (surface as ComboBox)?.SelectedIndex));
        }
        // Walks the whole tree, so checks placed in a body by UseBody are captured too.
        foreach (CheckBox check in EnumerateChecks(this))
        {
            shot.Checks.Add((check, check.Checked));
        }
        return shot;
    }

    private void RestoreScreen(ScreenShot shot)
    {
        // A read can finish after the tab is gone; nothing is restored then.
        if (IsDisposed)
        {
            return;
        }
        foreach ((TextBox box, string text, Color back) in shot.Fields)
        {
            // Single controls may be disposed while the tab itself lives on; those entries are
            // skipped.
            if (!box.IsDisposed)
            {
                box.Text = text;
                box.BackColor = back;
            }
        }
        foreach ((Label label, string text, Color fore) in shot.Observed)
        {
            if (!label.IsDisposed)
            {
                label.Text = text;
                label.ForeColor = fore;
            }
        }
        foreach ((Control surface, Color back, int? selected) in shot.Surfaces)
        {
            if (!surface.IsDisposed)
            {
                surface.BackColor = back;
                if (surface is ComboBox combo && selected is not null)
                {
                    combo.SelectedIndex = selected.Value;
                }
            }
        }
        foreach ((CheckBox check, bool value) in shot.Checks)
        {
            if (!check.IsDisposed)
            {
                check.Checked = value;
            }
        }
        // The read flag returns to its pre-read value, and the button refresh then matches it.
        _hasBeenRead = shot.WasRead;
        RefreshButtons();
    }

    private static IEnumerable<CheckBox> EnumerateChecks(Control root)
    {
        foreach (Control child in root.Controls)
        {
            if (child is CheckBox direct)
            {
                yield return direct;
            }
            foreach (CheckBox nested in EnumerateChecks(child))
            {
                yield return nested;
            }
        }
    }

    /// <summary>Снимок полей, флажков и отметки «прочитано» до считывания.</summary>
    private sealed class ScreenShot
    {
        public bool WasRead { get; init; }
        public List<(TextBox Box, string Text, Color Back)> Fields { get; } = [];
        public List<(Label Label, string Text, Color Fore)> Observed { get; } = [];
        public List<(Control Surface, Color Back, int? Selected)> Surfaces { get; } = [];
        public List<(CheckBox Check, bool Value)> Checks { get; } = [];
    }

    /// <summary>
    /// Снимает отметку «прочитано» и возвращает полям пустой фон.
    /// </summary>
    protected void MarkUnread()
    {
        // Text stays as it was; only the read flag and the backgrounds are reset. Buttons are not
        // refreshed here.
        _hasBeenRead = false;
        foreach (TextBox box in _values)
        {
            box.BackColor = AppTheme.EmptyFieldBackground;
        }
        foreach (Label label in _observed)
        {
            ShowObserved(label, "");
        }
        foreach (Control surface in _emptySurfaces)
        {
            surface.BackColor = AppTheme.EmptyFieldBackground;
        }
    }

    /// <summary>
    /// Размещает тело вкладки вместо сетки полей, под кнопками и индикатором.
    /// </summary>
    protected void UseBody(Control body)
    {
        ArgumentNullException.ThrowIfNull(body);
        // After a first call _fields has no parent, so a repeated call does nothing.
        if (_fields.Parent is not TableLayoutPanel parent)
        {
            return;
        }
        parent.Controls.Remove(_fields);
        body.Dock = DockStyle.Top;
        body.Margin = Padding.Empty;
        parent.Controls.Add(body, 0, FieldsRow);
    }

    /// <summary>Создаёт поле ввода значения для размещения вне сетки.</summary>
    protected TextBox CreateValueBox()
    {
        TextBox result = new()
        {
            Font = AppTheme.Button,
            Width = ValueWidth,
            MaximumSize = new System.Drawing.Size(ValueWidth, 0),
            Anchor = AnchorStyles.Left,
            Dock = DockStyle.None,
            BackColor = AppTheme.EmptyFieldBackground,
            Margin = new Padding(0, Dpi(4), 0, Dpi(4)),
        };
        ParameterFieldHelper.ApplyInputBorder(result);
        // Not placed in the grid, yet registered so that reset and snapshot still cover it.
        _values.Add(result);
        return result;
    }

    /// <summary>
    /// Создаёт надпись-значение наблюдаемого поля с заданной шириной колонки значений.
    /// </summary>
    protected Label CreateValueLabel()
    {
        Label result = new()
        {
            Font = AppTheme.Button,
            AutoSize = false,
            AutoEllipsis = true,
            Width = ValueWidth,
            Height = Dpi(22),
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, Dpi(4), 0, Dpi(4)),
            Text = "-",
            ForeColor = SystemColors.GrayText,
        };
        _observed.Add(result);
        return result;
    }

    /// <summary>
    /// Регистрирует поле, фон которого сбрасывается тем же обходом, что и у текстовых полей.
    /// </summary>
    protected void TrackEmptySurface(Control surface)
    {
        ArgumentNullException.ThrowIfNull(surface);
        // Starts with the empty background, like a fresh text box.
        surface.BackColor = AppTheme.EmptyFieldBackground;
        _emptySurfaces.Add(surface);
    }
}
