/*
 * Shows a device's error state on one tab: a scrollable stack with a toolbar, a summary line, the
 * HART device status byte, two hex dumps and one group of indicator labels per UrmErrorGroup
 * value, all built once from the constructor. Refresh reads command 48 and then command 128, turns
 * each into a 32-bit word, and lights the catalog entries for the command 128 word, or for the
 * command 48 word when 128 gave none. Indicators are found through the shared id-keyed dictionary,
 * and the status byte comes from the first response that carries one. A lost connection clears
 * everything back to idle. Reset only sends the request and reports the result; it does not reread
 * the state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using HartLevelMonitor.Core;
using HartLevelMonitor.Core.Devices.Urm;
using HartLevelMonitor.UI.Controls;
using HartLevelMonitor.UI.Helpers;
using HartLevelMonitor.UI.Modules.Urm.Services;

namespace HartLevelMonitor.UI.Modules.Urm.Controls;

/// <summary>
/// Вкладка «Ошибки»: сырые дампы HART-команд 48 и 128 и пиктограммы кодов ошибок УРМ,
/// сгруппированные по назначению. Активные коды подсвечены; наведение на пиктограмму показывает описание.
/// Кнопка «Обновить» читает команды 48 и 128, декодирует статус-слово 48 и битовое поле ошибок 128.
/// </summary>
public sealed class UrmErrorsTabControl : BaseTabControl
{
    /// <summary>
    /// Background for an active indicator: warnings use ActiveWarningBack, and any other kind uses
    /// this one (see SetIndicatorState). Idle colours come from SystemColors, so an idle indicator
    /// looks like an ordinary control.
    /// </summary>
    private static readonly Color ActiveErrorBack = Color.FromArgb(220, 60, 60);
    private static readonly Color ActiveWarningBack = Color.FromArgb(230, 140, 20);
    private static readonly Color ActiveFore = Color.White;
    private static readonly Color IdleBack = SystemColors.Control;
    private static readonly Color IdleFore = SystemColors.ControlText;

    /// <summary>
    /// Called at each use instead of keeping one service, so a null return means no service at that
    /// moment; RefreshStatusAsync and OnResetClick both check for it.
    /// </summary>
    private readonly Func<UrmCommandService?> _getCommands;

    /// <summary>
    /// Marked null! because BuildUi runs in the constructor and assigns every control before any
    /// handler can fire.
    /// </summary>
    private Label _lblHartStatus = null!;
    private TextBox _txtCmd48 = null!;
    private TextBox _txtCmd128 = null!;
    private Label _lblActiveSummary = null!;
    private Button _btnRefresh = null!;
    private Button _btnReset = null!;

    /// <summary>
    /// Status byte from the last refresh. Null shows the "н/д" placeholder, and a disconnect resets
    /// it to null.
    /// </summary>
    private byte? _lastDeviceStatus;

    /// <summary>
    /// Filled by BuildErrorGroup and walked by ApplyActiveErrors. With a duplicate Id, the later
    /// label replaces the earlier one here, so the earlier label stays on screen but is never
    /// recoloured.
    /// </summary>
    private readonly Dictionary<string, Label> _errorIndicators = new(StringComparer.Ordinal);
    /// <summary>
    /// One tooltip serves every indicator; this tab owns it and releases it in Dispose.
    /// </summary>
    private readonly ToolTip _toolTip = new()
    {
        AutoPopDelay = 15_000,
        InitialDelay = 300,
        ReshowDelay = 100,
        ShowAlways = true,
    };

    public UrmErrorsTabControl(Func<UrmCommandService?> getCommands)
    {
        _getCommands = getCommands ?? throw new ArgumentNullException(nameof(getCommands));
        BuildUi();
    }

    protected override void OnConnectionUpdated()
    {
        base.OnConnectionUpdated();
        if (IsInteractionAvailable())
        {
            UnlockWriteButton(_btnReset);
        }
        else
        {
            // The byte is cleared before UpdateHartStatusUi so the label falls back to the
            // placeholder. The dumps are emptied so bytes from the previous session are not left
            // on screen.
            _lastDeviceStatus = null;
            ApplyActiveErrors(Array.Empty<UrmErrorDefinition>());
            UpdateHartStatusUi();
            _txtCmd48.Text = string.Empty;
            _txtCmd128.Text = string.Empty;
            _lblActiveSummary.Text = "Нет подключения.";
        }
        RefreshButtonStates();
    }

    // ─── Разбор активных ошибок ───────────────────────────────────────────

    private void ApplyActiveErrors(IReadOnlyList<UrmErrorDefinition> active)
    {
        // ToDictionary throws ArgumentException if the active list holds two entries with the same
        // Id.
        var activeById = active.ToDictionary(e => e.Id, StringComparer.Ordinal);
        foreach (var (id, indicator) in _errorIndicators)
        {
            // An id that is not active leaves flag null, which SetIndicatorState shows as idle.
            // Every indicator is therefore rewritten on each call, which switches off codes that
            // are no longer active.
            activeById.TryGetValue(id, out var flag);
            SetIndicatorState(indicator, flag);
        }

        // An entry whose Kind is neither Error nor Warning counts toward neither number but still
        // makes the list non-empty. Example: one Error and two Warnings give "ошибок 1,
        // предупреждений 2".
        var errors = active.Count(e => e.Kind == UrmErrorKind.Error);
        var warnings = active.Count(e => e.Kind == UrmErrorKind.Warning);
        _lblActiveSummary.Text = active.Count == 0
            ? "Активных ошибок нет (штатный режим). Наведите на код - описание."
            : $"Активно: ошибок {errors}, предупреждений {warnings}. Наведите на код - описание.";
    }

    private static void SetIndicatorState(Label indicator, UrmErrorDefinition? flag)
    {
        if (flag is null)
        {
            indicator.BackColor = IdleBack;
            indicator.ForeColor = IdleFore;
            indicator.Font = AppTheme.Button;
        }
        else
        {
            // Any kind other than Warning, including Error, gets the error colour.
            indicator.BackColor = flag.Kind == UrmErrorKind.Warning ? ActiveWarningBack : ActiveErrorBack;
            indicator.ForeColor = ActiveFore;
            indicator.Font = AppTheme.ButtonBold;
        }

        indicator.BorderStyle = BorderStyle.FixedSingle;
    }

    // ─── Команды чтения / сброса ──────────────────────────────────────────

    private async void OnRefreshClick(object? sender, EventArgs e)
    {
        if (!IsInteractionAvailable())
        {
            MessageBox.Show("Нет подключения к устройству.", "Ошибки",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The button stays disabled for both reads so a second click cannot start overlapping
        // requests. The finally block restores button states even if RefreshStatusAsync throws.
        _btnRefresh.Enabled = false;
        try
        {
            // ConfigureAwait(true) keeps the continuation on the UI thread, because the method
            // that follows writes to controls.
            await RefreshStatusAsync().ConfigureAwait(true);
        }
        finally
        {
            RefreshButtonStates();
        }
    }

    private async Task RefreshStatusAsync()
    {
        var commands = _getCommands();
        if (commands is null)
        {
            AppendLog("⚠️ УРМ: сервис команд недоступен.");
            return;
        }

        // These stay null when a command fails or cannot be decoded, which lets the selection
        // further down fall back from one source to the next.
        uint? cmd48Status = null;
        uint? cmd128Flags = null;

        // Команда 48 - Read Additional Transmitter Status
        var cmd48 = await commands.ReadAdditionalTransmitterStatusAsync().ConfigureAwait(true);
        if (cmd48.Success && cmd48.RawData is not null)
        {
            var raw48 = FormatHex(cmd48.RawData);
            _txtCmd48.Text = raw48;
            AppendLog($"📋 УРМ cmd 48: {raw48}");
            // The log text describes the layout: at least 4 bytes, little-endian, byte 0 least
            // significant. Example: bytes 01 00 00 80 give 0x80000001.
            if (UrmErrorCatalog.TryParseCmd48Status(cmd48.RawData, out var s48))
            {
                cmd48Status = s48;
                AppendLog($"📋 УРМ cmd 48 статус-слово: 0x{s48:X8} (LE, байт 0 = LSB)");
            }
            else
            {
                AppendLog("⚠️ УРМ cmd 48: меньше 4 байт - битовое поле недоступно.");
            }
        }
        else
        {
            _txtCmd48.Text = cmd48.Message ?? "Нет ответа cmd 48.";
            AppendLog($"⚠️ УРМ cmd 48: {cmd48.Message}");
        }

        // Команда 128 - Read Special Protocol (флаги ошибок).
        var cmd128 = await commands.ReadSpecialProtocolErrorFlagsAsync().ConfigureAwait(true);
        if (cmd128.Success && cmd128.ErrorFlags is not null)
        {
            // Payload bytes are shown when present. Without a payload, the box shows the word in
            // hex and the log shows "-".
            var raw128 = cmd128.Payload is not null ? FormatHex(cmd128.Payload) : "-";
            _txtCmd128.Text = cmd128.Payload is not null
                ? raw128
                : $"0x{cmd128.ErrorFlags.Value:X8}";
            cmd128Flags = cmd128.ErrorFlags.Value;
            AppendLog($"📋 УРМ cmd 128 (группа 0x02 / подгруппа 0x00): {raw128}, слово 0x{cmd128Flags.Value:X8}");
        }
        else
        {
            _txtCmd128.Text = cmd128.Message;
            AppendLog($"⚠️ УРМ cmd 128 флаги ошибок: {cmd128.Message}");
        }

        // A mismatch is only logged; it does not change which word is applied below.
        if (cmd48Status is not null && cmd128Flags is not null && cmd48Status.Value != cmd128Flags.Value)
        {
            AppendLog(
                $"⚠️ УРМ: cmd 48 (0x{cmd48Status.Value:X8}) и cmd 128 (0x{cmd128Flags.Value:X8}) разошлись.");
        }

        // Command 128 takes priority. Example: cmd 48 = 0x00000001 and cmd 128 = 0x00000000 logs a
        // mismatch and lights no indicator. When neither word exists, every indicator returns to
        // idle.
        if (cmd128Flags is not null)
        {
            ApplyActiveErrors(UrmErrorCatalog.GetActiveErrors(cmd128Flags.Value));
        }
        else if (cmd48Status is not null)
        {
            ApplyActiveErrors(UrmErrorCatalog.GetActiveErrors(cmd48Status.Value));
        }
        else
        {
            ApplyActiveErrors(Array.Empty<UrmErrorDefinition>());
        }

        // DST берётся из ответа команды 128, затем 48, иначе - из отдельного чтения идентификатора.
        if (cmd128.Response is not null)
        {
            // The extra identifier read happens only when neither response object exists. If that
            // read also returns no Response, _lastDeviceStatus keeps its value from the previous
            // refresh.
            _lastDeviceStatus = cmd128.Response.DeviceStatus;
        }
        else if (cmd48.Response is not null)
        {
            _lastDeviceStatus = cmd48.Response.DeviceStatus;
        }
        else
        {
            var uid = await commands.ReadUniqueIdentifierAsync().ConfigureAwait(true);
            if (uid.Response is not null)
            {
                _lastDeviceStatus = uid.Response.DeviceStatus;
            }
        }

        UpdateHartStatusUi();
    }

    private async void OnResetClick(object? sender, EventArgs e)
    {
        // This handler checks only that the service exists, not IsInteractionAvailable. It does
        // not refresh the indicators afterwards, so they change only on the next «Обновить».
        var commands = _getCommands();
        if (commands is null)
        {
            MessageBox.Show("Нет подключения к устройству.", "Сброс ошибок",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var result = await commands.ResetErrorsAsync().ConfigureAwait(true);
        var message = result.Message ?? "Сброс ошибок недоступен.";

        // NotSupported is tested before Success, so a not-supported result is logged as
        // information whatever its Success value.
        AppendLog(result.NotSupported
            ? $"ℹ️ УРМ: {message}"
            : result.Success
                ? $"✅ УРМ: {message}"
                : $"❌ УРМ: {message}");

        // The icon is Warning only when the result is neither NotSupported nor Success.
        MessageBox.Show(message, "Сброс ошибок", MessageBoxButtons.OK,
            result.NotSupported
                ? MessageBoxIcon.Information
                : result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    private void UpdateHartStatusUi()
    {
        if (_lastDeviceStatus is null)
        {
            _lblHartStatus.Text = "Статус прибора: н/д (нажмите «Обновить»).";
            RelayoutHartStatus();
            return;
        }

        var value = _lastDeviceStatus.Value;
        var sb = new StringBuilder();
        sb.AppendLine($"Статус прибора (device status): 0x{value:X2}");
        var bits = HartDeviceStatusBits.GetActiveBits(value);
        if (bits.Count == 0)
        {
            // Append is used here and AppendLine after each bit; TrimEnd then removes the trailing
            // newline after the last bit line, so the label has no blank last line.
            sb.Append("  • Нет активных флагов");
        }
        else
        {
            foreach (var bit in bits)
            {
                sb.AppendLine($"  • {bit.DisplayName}");
            }
        }

        _lblHartStatus.Text = sb.ToString().TrimEnd();
        RelayoutHartStatus();
    }

    /// <summary>
    /// После смены текста многострочного AutoSize-ярлыка - перебросить AutoSize-цепочку:
    /// ярлык, его родитель (таблица секции) и GroupBox.
    /// </summary>
    private void RelayoutHartStatus()
    {
        // The layout runs from the inside out, label, then table, then GroupBox, so each container
        // measures a child that is already resized.
        _lblHartStatus.PerformLayout();
        _lblHartStatus.Parent?.PerformLayout();
        _lblHartStatus.Parent?.Parent?.PerformLayout();
    }

    private void BuildUi()
    {
        // Прокручиваемый контент: контейнер тянется по вкладке, секции складываются сверху вниз.
        var scroll = new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            Padding = DpiPadding(8),
        };

        // The table is docked to the top with AutoSize, so its height follows the content while
        // SyncContentWidth sets its width; the panel's AutoScroll then scrolls vertically.
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            Padding = DpiPadding(4),
        };
        // In a single-column table the order of Add is the top-to-bottom order of the sections.
        root.Controls.Add(BuildToolbar());
        root.Controls.Add(BuildSummary());
        root.Controls.Add(BuildHartStatusGroup());
        root.Controls.Add(BuildHexDumpGroup("Ответ cmd 48 (байты 0-3 - битовое поле ошибок, младший байт первым)",
            out _txtCmd48));
        root.Controls.Add(BuildHexDumpGroup("Ответ cmd 128 (группа 0x02 / подгруппа 0x00 - флаги ошибок, LE)",
            out _txtCmd128));

        // One box is made for each enum value, in the order Enum.GetValues returns them. A group
        // with no catalog entries still gets an empty box.
        foreach (UrmErrorGroup group in Enum.GetValues<UrmErrorGroup>())
        {
            root.Controls.Add(BuildErrorGroup(group));
        }

        // Ширина контента = клиентская область прокрутки; ширина переноса ярлыка статуса следует за ней.
        void SyncContentWidth()
        {
            // Example, at a scale where Dpi(n) equals n: a client width of 1000 gives a target of
            // 976 and a wrap of 928. A width of 300 is raised to 400, giving a wrap of 352.
            var target = Math.Max(Dpi(400), scroll.ClientSize.Width - Dpi(24));
            if (root.Width != target)
            {
                root.Width = target;
            }

            var wrap = Math.Max(Dpi(200), target - Dpi(48));
            // A height of 0 in MaximumSize leaves height unlimited, so the label wraps at this
            // width and grows downward.
            var ceiling = new Size(wrap, 0);
            // Comparing first avoids relaying out the status chain on every resize when the wrap
            // width has not changed.
            if (_lblHartStatus.MaximumSize != ceiling)
            {
                _lblHartStatus.MaximumSize = ceiling;
                RelayoutHartStatus();
            }
        }

        // Runs on every resize, and once right away so the widths are correct before the first
        // resize.
        scroll.Resize += (_, _) => SyncContentWidth();
        SyncContentWidth();

        scroll.Controls.Add(root);
        Controls.Add(scroll);
        // Starts with every indicator idle and the status placeholder shown, before any refresh.
        ApplyActiveErrors(Array.Empty<UrmErrorDefinition>());
        UpdateHartStatusUi();
    }

    private Control BuildToolbar()
    {
        var panel = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            Padding = DpiPadding(4),
        };
        _btnRefresh = new Button { Text = "Обновить", AutoSize = true, Font = AppTheme.Button };
        _btnRefresh.Click += OnRefreshClick;
        // Refresh goes into ReadButtons and reset into WriteButtons. The reset button also goes to
        // UnlockWriteButton here, and again in OnConnectionUpdated whenever interaction is
        // available.
        ReadButtons.Add(_btnRefresh);
        panel.Controls.Add(_btnRefresh);

        _btnReset = new Button { Text = "Сброс ошибок", AutoSize = true, Font = AppTheme.Button };
        _btnReset.Click += OnResetClick;
        WriteButtons.Add(_btnReset);
        UnlockWriteButton(_btnReset);
        panel.Controls.Add(_btnReset);
        return panel;
    }

    private Control BuildSummary()
    {
        _lblActiveSummary = new Label
        {
            AutoSize = true,
            Font = AppTheme.Label,
            Margin = new Padding(Dpi(4)),
            MaximumSize = new Size(Dpi(900), 0),
        };
        return _lblActiveSummary;
    }

    private GroupBox BuildHartStatusGroup()
    {
        var group = new GroupBox
        {
            Text = "Стандартные HART-ошибки / статус",
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top,
            Padding = DpiPadding(8),
            Font = AppTheme.GroupBoxTitle,
            Margin = new Padding(Dpi(4)),
        };
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            RowCount = 1,
            Padding = DpiPadding(4),
        };

        // Колонка на всю ширину панели, строка - по высоте содержимого.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // Anchored top-left with AutoSize, the label keeps its measured width instead of
        // stretching. The MaximumSize here is only a first value; SyncContentWidth replaces it
        // once BuildUi finishes.
        _lblHartStatus = new Label
        {
            AutoSize = true,
            Anchor = AnchorStyles.Top | AnchorStyles.Left,
            Font = AppTheme.GroupBoxContent,
            MaximumSize = new Size(Dpi(900), 0),
        };
        layout.Controls.Add(_lblHartStatus, 0, 0);
        group.Controls.Add(layout);
        return group;
    }

    private GroupBox BuildHexDumpGroup(string title, out TextBox box)
    {
        var group = new GroupBox
        {
            Text = title,
            AutoSize = true,
            Dock = DockStyle.Top,
            Padding = DpiPadding(8),
            Font = AppTheme.GroupBoxTitle,
            Margin = new Padding(Dpi(4)),
        };
        // The fixed height plus a vertical scroll bar make long dumps scroll inside the box
        // instead of growing the group.
        var dump = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            Height = Dpi(56),
            Dock = DockStyle.Top,
            Font = AppTheme.MonoCompact,
            ScrollBars = ScrollBars.Vertical,
        };
        // The caller's out argument is the field (_txtCmd48 or _txtCmd128), so that field ends up
        // pointing to this box.
        box = dump;
        group.Controls.Add(box);
        return group;
    }

    private GroupBox BuildErrorGroup(UrmErrorGroup group)
    {
        var box = new GroupBox
        {
            Text = GroupTitle(group),
            AutoSize = true,
            Dock = DockStyle.Top,
            Padding = DpiPadding(8),
            Font = AppTheme.GroupBoxTitle,
            Margin = new Padding(Dpi(4)),
        };
        var layout = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Padding = DpiPadding(4),
        };

        foreach (var error in UrmErrorCatalog.GetByGroup(group))
        {
            var indicator = CreateErrorIndicator(error);
            // The Id links the label to ApplyActiveErrors.
            _errorIndicators[error.Id] = indicator;
            layout.Controls.Add(indicator);
        }

        box.Controls.Add(layout);
        return box;
    }

    private Label CreateErrorIndicator(UrmErrorDefinition error)
    {
        var label = new Label
        {
            Text = error.Name,
            AutoSize = false,
            Size = DpiSize(88, 28),
            TextAlign = ContentAlignment.MiddleCenter,
            Font = AppTheme.Button,
            Margin = new Padding(Dpi(4)),
            Cursor = Cursors.Help,
            BackColor = IdleBack,
            ForeColor = IdleFore,
            BorderStyle = BorderStyle.FixedSingle,
        };

        var kind = error.Kind == UrmErrorKind.Warning ? "Предупреждение" : "Ошибка";
        // The tooltip has three lines: the name with its code name and bit offset, then the kind,
        // then the description.
        _toolTip.SetToolTip(label, $"{error.Name} ({error.CodeName}, бит {error.BitOffset})\n{kind}\n{error.Description}");
        return label;
    }

    // Подсказки освобождаются вместе с вкладкой.
    protected override void Dispose(bool disposing)
    {
        // The tooltip is disposed only on the disposing path, because it is a managed component.
        if (disposing)
        {
            _toolTip.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Any other value falls back to its enum name, so every group still gets a title.
    /// </summary>
    private static string GroupTitle(UrmErrorGroup group) => group switch
    {
        UrmErrorGroup.SignalQuality => "Ошибки качества сигнала",
        UrmErrorGroup.Sensors => "Ошибки состояния сенсоров",
        UrmErrorGroup.Medium => "Ошибки состояния измерительной среды",
        UrmErrorGroup.Settings => "Ошибки настроек устройства",
        UrmErrorGroup.SystemHardware => "Системные и аппаратные ошибки",
        _ => group.ToString(),
    };

    /// <summary>
    /// BitConverter.ToString gives "0A-1B-2C", and replacing the dashes gives "0A 1B 2C". An empty
    /// array gives an empty string.
    /// </summary>
    private static string FormatHex(byte[] data) => BitConverter.ToString(data).Replace('-', ' ');
}
