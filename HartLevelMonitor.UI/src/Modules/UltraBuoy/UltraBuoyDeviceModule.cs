/*
 * Wires an UltraBuoy device into the shell; the constructor accepts only a definition of that
 * kind, and Initialize must store the host before any method that calls RequireHost. CreateTabs
 * adds settings, chart, errors and calibration tabs next to the connection tab. It gives the chart
 * and calibration tabs the same settings control and routes settings and calibration log lines to
 * the host log. The right panel gets a fixed table of three placeholder measured values.
 * Connection, role and identity hooks only log, show warnings or return completed tasks; no device
 * data is read or written.
 */
using HartLevelMonitor.Drivers;
using HartLevelMonitor.UI.Helpers;
using HartLevelMonitor.UI.Modules.UltraBuoy.Controls;
using HartLevelMonitor.UI.Shell;
using System.Drawing;
using System.Windows.Forms;

namespace HartLevelMonitor.UI.Modules.UltraBuoy;

/// <summary>
/// Модуль прибора «УЛЬТРАБУЙ»: вкладки настроек, графика уровня, ошибок и
/// калибровки и таблица измеряемых величин. Карта HART-команд ещё не задана,
/// запись в прибор и опрос параметров не выполняются.
/// </summary>
public sealed class UltraBuoyDeviceModule : IDeviceModule
{
    private const string ConnectionTabName = "tabPageConnection";

    private const string PendingFieldsNote = "Поля появятся вместе с картой команд.";

    private const string MeasuredPlaceholder = "---------- ---";

    private IShellHost? _host;

    /// <summary>
    /// Rejects a null definition or one of another kind, so Device always has the UltraBuoy kind.
    /// </summary>
    public UltraBuoyDeviceModule(Core.Devices.IDeviceDefinition device)
    {
        ArgumentNullException.ThrowIfNull(device);
        if (device.Kind != Core.Devices.DeviceKind.UltraBuoy)
        {
            throw new ArgumentException($"Ожидался паспорт {Core.Devices.DeviceKind.UltraBuoy}, получен {device.Kind}.", nameof(device));
        }

        Device = device;
    }

    public Core.Devices.DeviceKind Kind => Core.Devices.DeviceKind.UltraBuoy;

    public Core.Devices.IDeviceDefinition Device { get; }

    public DeviceShellProfile ShellProfile => DeviceShellProfile.Placeholder;

    public string? LeftPanelEchogramTabName => null;

    public string? LeftPanelTrendTabName => null;

    public void Initialize(IShellHost host)
    {
        // Must be called before CreateTabs, CreateRightPanelContent, ApplyRole, OnConnected and
        // ValidateDeviceIdentity, which all throw without a host.
        _host = host ?? throw new ArgumentNullException(nameof(host));
    }

    public void CreateTabs()
    {
        var host = RequireHost();
        var main = host.MainTabControl;
        ShellTabs.KeepOnly(main, ConnectionTabName);

        var settings = new UltraBuoySettingsTabControl
        {
            Dock = DockStyle.Fill
        };
        settings.LogMessage += (_, message) => host.AppendLog(message);

        // The same settings instance goes to the chart and calibration tabs, so both follow its
        // values.
        var chart = new UltraBuoyLevelChartTabControl(settings)
        {
            Dock = DockStyle.Fill
        };

        var calibration = new UltraBuoyCalibrationTabControl(settings)
        {
            Dock = DockStyle.Fill
        };
        // Chart and errors tabs get no log forwarding here; only settings and calibration messages
        // reach the host log.
        calibration.LogMessage += (_, message) => host.AppendLog(message);

        // Tabs are appended in this order: settings, chart, errors, calibration.
        main.TabPages.Add(CreateTab("tabPageUltraBuoySettings", "Настройки", settings));
        main.TabPages.Add(CreateTab("tabPageUltraBuoyLevelChart", "График уровня", chart));
        main.TabPages.Add(CreateTab(
            "tabPageUltraBuoyErrors", "Ошибки",
            new UltraBuoyErrorsTabControl { Dock = DockStyle.Fill }));
        main.TabPages.Add(CreateTab("tabPageUltraBuoyCalibration", "Калибровка", calibration));

        host.AppendLog("ℹ️ УЛЬТРАБУЙ: вкладки настроек, графика, ошибок и калибровки собраны. Запись в прибор ждёт карту команд.");
    }

    public void CreateRightPanelContent()
    {
        var host = RequireHost();
        host.SetDeviceManufacturerAndType(Device.ManufacturerName, Device.TypeLabel);

        var measuredHost = host.MeasuredValuesHost;
        // Clears whatever the host panel holds before adding the table, so repeated calls leave a
        // single table.
        measuredHost.Controls.Clear();
        measuredHost.Controls.Add(CreateMeasuredValuesTable());
    }

    public void ApplyRole(UserRole role)
    {
        // Any role other than Service is reported with the user label.
        var roleName = role == UserRole.Service ? "Сервис" : "Пользователь";
        RequireHost().AppendLog($"ℹ️ УЛЬТРАБУЙ: роль «{roleName}». Карта параметров ещё не задана.");
    }

    public void OnConnected(HartSerialDriver driver, byte[] deviceAddress)
    {
        ArgumentNullException.ThrowIfNull(driver);
        ArgumentNullException.ThrowIfNull(deviceAddress);
        // BitConverter.ToString writes the address as hyphen-separated hex pairs; for example,
        // bytes 0x1A and 0x2B become 1A-2B.
        RequireHost().AppendLog(
            $"✅ УЛЬТРАБУЙ: HART-подключение принято ({BitConverter.ToString(deviceAddress)}). Опрос параметров не запущен.");
    }

    public void ValidateDeviceIdentity(byte[] cmd0Address)
    {
        ArgumentNullException.ThrowIfNull(cmd0Address);
        var host = RequireHost();
        // Bytes 0 and 1 are read as manufacturer and device type, so a shorter address is only
        // logged.
        if (cmd0Address.Length < 2)
        {
            host.AppendLog("⚠️ Автоопределение: адрес устройства слишком короткий для проверки.");
            return;
        }

        // The cast to the concrete definition reaches IsIdentityConfigured; without configured
        // codes the received pair is logged and no comparison is made.
        if (!((Core.Devices.UltraBuoyDeviceDefinition)Device).IsIdentityConfigured)
        {
            host.AppendLog(
                "ℹ️ УЛЬТРАБУЙ: коды cmd 0 ещё не заданы, сверка пропущена " +
                $"(получено Manufacturer=0x{cmd0Address[0]:X2}, DeviceType=0x{cmd0Address[1]:X2}).");
            return;
        }

        // Matching is left to the definition; a match only logs.
        if (Device.Matches(cmd0Address))
        {
            host.AppendLog(
                $"✅ Автоопределение: устройство соответствует выбранному «{Device.DisplayName}» " +
                $"(Manufacturer=0x{cmd0Address[0]:X2}, DeviceType=0x{cmd0Address[1]:X2}).");
            return;
        }

        var message =
            $"⚠️ Автоопределение: прибор не соответствует выбранному «{Device.DisplayName}». " +
            "Соединение сохранено.";
        host.AppendLog(message);
        // On a mismatch the connection stays open; the user gets the same text in the log and in a
        // modal warning.
        MessageBox.Show(message, "Предупреждение", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    public Task OnAfterConnectedAsync() => Task.CompletedTask;

    public Task AppendDeviceSpecificStatusAsync(Action<string> appendLine)
    {
        ArgumentNullException.ThrowIfNull(appendLine);
        appendLine("УЛЬТРАБУЙ: каталог ошибок ещё не задан.");
        return Task.CompletedTask;
    }

    public Task PrepareForDisconnectAsync() => Task.CompletedTask;

    public void OnDisconnected()
    {
        // Null-conditional calls make this do nothing before Initialize or after Dispose.
        _host?.AppendLog("ℹ️ УЛЬТРАБУЙ: соединение закрыто.");
        _host?.ResetDeviceInfoFields();
    }

    public void Dispose()
    {
        // Dropping the host makes later RequireHost calls throw and OnDisconnected silent.
        _host = null;
    }

    /// <summary>
    /// Builds a tab whose only content is the centred pending-fields note.
    /// </summary>
    private static TabPage CreatePendingTab(string name, string text) =>
        CreateTab(name, text, CreatePendingNote());

    private static Label CreatePendingNote() => new()
    {
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleCenter,
        Text = PendingFieldsNote
    };

    private static TableLayoutPanel CreateMeasuredValuesTable()
    {
        // Two columns split 55/45 and three rows of 28 pixels, with captions on the left and
        // placeholders on the right.
        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 3,
            Padding = new Padding(8, 16, 8, 8)
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55f));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45f));
        AddMeasuredRow(table, 0, "Токовый выход:");
        AddMeasuredRow(table, 1, "Текущий уровень:");
        AddMeasuredRow(table, 2, "Текущая масса:");
        return table;
    }

    private static void AddMeasuredRow(TableLayoutPanel table, int row, string title)
    {
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
        table.Controls.Add(CreateMeasuredLabel(title), 0, row);
        table.Controls.Add(CreateMeasuredLabel(MeasuredPlaceholder), 1, row);
    }

    private static Label CreateMeasuredLabel(string text) => new()
    {
        Text = text,
        AutoSize = true,
        ForeColor = Color.White,
        Anchor = AnchorStyles.Left
    };

    private static TabPage CreateTab(string name, string text, Control content)
    {
        var tab = new TabPage
        {
            Name = name,
            Text = text,
            UseVisualStyleBackColor = true,
            Padding = new Padding(4)
        };
        tab.Controls.Add(content);
        return tab;
    }

    /// <summary>
    /// Shared guard for host-dependent methods; it throws InvalidOperationException when Initialize
    /// has not run or Dispose has cleared the host.
    /// </summary>
    private IShellHost RequireHost() =>
        _host ?? throw new InvalidOperationException("Модуль не инициализирован (Initialize).");
}
