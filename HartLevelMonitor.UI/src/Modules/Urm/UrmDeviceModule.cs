/*
 * Connects the URM device type to the application shell: it builds the device's tabs and
 * right-panel readouts, reacts to role changes, and holds the state of one connection at a time.
 * Services are created lazily through properties. Most of them share one UrmTreeExchange, which
 * looks up the current command service through a delegate, and they receive PauseCmd3 so they can
 * pause the periodic cmd 3 polling around their own exchanges. The expected call order is as
 * follows. Initialize comes first, because RequireHost throws without it. CreateTabs and
 * CreateRightPanelContent follow. OnConnected creates the per-connection services and starts
 * 1-second polling. OnAfterConnectedAsync reads the passport and measurements. OnDisconnected
 * stops polling and clears the connection fields. Delegates such as () => _commandService let
 * long-lived tabs and services see the current connection without being rebuilt.
 */
using HartLevelMonitor.Drivers;
using HartLevelMonitor.UI.Helpers;
using HartLevelMonitor.UI.Shell;
using HartLevelMonitor.UI.Modules.Urm.Services;
using HartLevelMonitor.Core.Config;
using HartLevelMonitor.Core.Devices;
using HartLevelMonitor.Core.Devices.Urm;
using HartLevelMonitor.UI.Modules.Urm.Controls;

namespace HartLevelMonitor.UI.Modules.Urm;

/// <summary>
/// Модуль УРМ-209.
/// </summary>
public sealed class UrmDeviceModule : IDeviceModule
{
    /// <summary>
    /// Set by Initialize and cleared by Dispose; RequireHost turns a null value into an
    /// InvalidOperationException.
    /// </summary>
    private IShellHost? _host;
    /// <summary>
    /// Set in OnConnected and cleared in OnDisconnected; the config snapshot and device info
    /// services read it through delegates, so they get null when no device is connected.
    /// </summary>
    private HartSerialDriver? _hartDriver;

    private byte[]? _deviceAddress;

    /// <summary>
    /// Starts as User; CanWritePassport is true only after ApplyRole sets Service.
    /// </summary>
    private UserRole _currentRole = UserRole.User;
    private UrmVariableReader? _variableReader;
    /// <summary>
    /// Replaced on every OnConnected after the old instance is disposed, and null while
    /// disconnected; consumers capture () =&gt; _commandService rather than the instance.
    /// </summary>
    private UrmCommandService? _commandService;
    private UrmMeasuredValuesController? _measuredValues;
    /// <summary>
    /// Shared by CreateTabs and the LeftPanel*TabName properties, so the names the shell looks up
    /// match the pages actually added.
    /// </summary>
    private const string EchogramTabName = "tabPageUrmEchogram";
    private const string FlowChartTabName = "tabPageUrmFlowChart";

    private UrmDeviceInfoService? _deviceInfo;
    private UrmConfigSnapshotService? _configSnapshot;
    private UrmTreeExchange? _tree;
    private UrmEchogramReader? _echogramReader;
    private UrmDeviceJournalReader? _deviceJournalReader;
    private UrmDeviceDataService? _deviceData;
    private UrmJournalRecorder? _journalRecorder;
    private UrmInfoTabControl? _infoTab;
    private UrmFlowChartTabControl? _chartTab;
    private UrmEchogramTabControl? _echogramTab;
    private UrmErrorsTabControl? _errorsTab;
    private UrmJournalsTabControl? _journalsTab;
    private UrmSettingsTabControl? _settingsTab;
    private UrmCurrentLoopScaleService? _currentLoopScale;
    private UrmFrequencyOutputService? _frequencyOutput;
    private UrmPulseOutputService? _pulseOutput;
    private UrmInterfaceSwitchService? _interfaceSwitch;
    private UrmServiceSettingsService? _serviceSettings;
    private UrmUltrasoundSignalService? _ultrasoundSignal;
    private UrmOutputTestService? _outputTests;

    /// <summary>
    /// Создаёт модуль УРМ по паспорту устройства.
    /// </summary>
    public UrmDeviceModule(IDeviceDefinition device)
    {
        // Rejects anything that is not a URM definition; CreateRightPanelContent and OnConnected
        // later cast Device to UrmDeviceDefinition and would throw InvalidCastException if another
        // type got through.
        ArgumentNullException.ThrowIfNull(device);
        if (device.Kind is not DeviceKind.Urm)
        {
            throw new ArgumentException($"Ожидался паспорт {DeviceKind.Urm}, получен {device.Kind}.", nameof(device));
        }

        Device = device;
    }

    /// <inheritdoc />
    public DeviceKind Kind => DeviceKind.Urm;

    /// <inheritdoc />
    public IDeviceDefinition Device { get; }

    /// <inheritdoc />
    public DeviceShellProfile ShellProfile => DeviceShellProfile.HartPassport;

    /// <summary>
    /// Сервис чтения группы параметров УРМ по тегу <c>cmd 250…254</c>.
    /// </summary>
    public UrmVariableReader VariableReader => _variableReader ??= new UrmVariableReader();

    /// <summary>
    /// Инкапсулированные HART-команды УРМ (<see cref="UrmCommandService"/>); создаётся при подключении.
    /// </summary>
    public UrmCommandService? CommandService => _commandService;

    /// <summary>
    /// The lambda reads _commandService each time it is called, so the tree exchange follows
    /// reconnects and sees null while disconnected.
    /// </summary>
    private UrmTreeExchange Tree => _tree ??= new UrmTreeExchange(() => _commandService);
    /// <summary>
    /// Every tree-based service gets PauseCmd3, so its reads and writes can suspend the cmd 3
    /// polling that shares the same link.
    /// </summary>
    private IUrmEchogramReader EchogramReader => _echogramReader ??= new UrmEchogramReader(Tree, PauseCmd3);
    private IUrmDeviceJournalReader DeviceJournalReader => _deviceJournalReader ??= new UrmDeviceJournalReader(Tree, PauseCmd3);
    private UrmCurrentLoopScaleService CurrentLoopScale =>
        _currentLoopScale ??= new UrmCurrentLoopScaleService(Tree, PauseCmd3);
    private UrmFrequencyOutputService FrequencyOutput =>
        _frequencyOutput ??= new UrmFrequencyOutputService(Tree, PauseCmd3);
    private UrmPulseOutputService PulseOutput =>
        _pulseOutput ??= new UrmPulseOutputService(Tree, PauseCmd3);
    private UrmInterfaceSwitchService InterfaceSwitch =>
        _interfaceSwitch ??= new UrmInterfaceSwitchService(Tree, PauseCmd3);
    private UrmServiceSettingsService ServiceSettings =>
        _serviceSettings ??= new UrmServiceSettingsService(Tree, PauseCmd3);
    private UrmUltrasoundSignalService UltrasoundSignal =>
        _ultrasoundSignal ??= new UrmUltrasoundSignalService(Tree, PauseCmd3);
    private UrmOutputTestService OutputTests =>
        _outputTests ??= new UrmOutputTestService(Tree, PauseCmd3);
    /// <summary>
    /// Each pause is represented by the IDisposable returned from PausePollingAsync.
    /// </summary>
    private Task<IDisposable> PauseCmd3(CancellationToken cancellationToken) => VariableReader.PausePollingAsync(cancellationToken);

    /// <summary>
    /// Unlike the other tree services, this one receives no pause delegate.
    /// </summary>
    public UrmDeviceDataService DeviceData => _deviceData ??= new UrmDeviceDataService(Tree);
    /// <summary>
    /// Combines the shared VariableReader with the current command service; Dispose disposes it.
    /// </summary>
    private UrmJournalRecorder JournalRecorder =>
        _journalRecorder ??= new UrmJournalRecorder(VariableReader, () => _commandService);

    /// <inheritdoc />
    public string? LeftPanelEchogramTabName => EchogramTabName;

    /// <inheritdoc />
    public string? LeftPanelTrendTabName => FlowChartTabName;

    /// <inheritdoc />
    public bool CanWritePassport => _currentRole == UserRole.Service;

    /// <inheritdoc />
    public void Initialize(IShellHost host)
    {
        // Throws on null; every later RequireHost call depends on this assignment.
        _host = host ?? throw new ArgumentNullException(nameof(host));

        // Created once per module, not per connection; the driver and address delegates make each
        // read or write use whatever connection is current.
        _configSnapshot = new UrmConfigSnapshotService(
            () => _hartDriver,
            () => _deviceAddress,
            msg => _host?.AppendLog(msg));
    }

    /// <inheritdoc />
    public void CreateTabs()
    {
        // Throws if Initialize has not run.
        var host = RequireHost();
        var tabs = host.MainTabControl;

        // Скрываются все вкладки, кроме вкладки подключения;
        // вкладки УРМ добавляются ниже.
        ShellTabs.KeepOnly(
            tabs,
            "tabPageConnection");

        _infoTab = new UrmInfoTabControl(VariableReader, DeviceData)
        {
            Dock = DockStyle.Fill
        };
        _infoTab.LogMessage += (_, msg) => host.AppendLog(msg);
        _infoTab.DeviceTimeChanged += (_, time) => host.SetDeviceDate(time);
        // _measuredValues stays null until CreateRightPanelContent runs, so the null-conditional
        // drops unit changes raised before then; Item1 and Item2 are passed through unchanged.
        _infoTab.DisplayUnitsChanged += (_, units) => _measuredValues?.SetDisplayUnits(units.Item1, units.Item2);

        _chartTab = new UrmFlowChartTabControl(VariableReader)
        {
            Dock = DockStyle.Fill
        };
        _chartTab.LogMessage += (_, msg) => host.AppendLog(msg);

        // A factory is passed so that EchogramReader, and the tree exchange behind it, are created
        // only when the tab first uses them.
        _echogramTab = new UrmEchogramTabControl(() => EchogramReader)
        {
            Dock = DockStyle.Fill
        };
        _echogramTab.LogMessage += (_, msg) => host.AppendLog(msg);

        // The tab receives a delegate and therefore sees the command service created later in
        // OnConnected.
        _errorsTab = new UrmErrorsTabControl(() => _commandService)
        {
            Dock = DockStyle.Fill
        };
        _errorsTab.LogMessage += (_, msg) => host.AppendLog(msg);

        _journalsTab = new UrmJournalsTabControl(JournalRecorder, DeviceJournalReader)
        {
            Dock = DockStyle.Fill
        };
        // Applies the role current at creation; later changes reach the tab through ApplyRole.
        _journalsTab.SetRole(_currentRole);
        _journalsTab.LogMessage += (_, msg) => host.AppendLog(msg);

        // Each settings service is handed over as a factory, so it is built only when its part of
        // the tab first needs it.
        _settingsTab = new UrmSettingsTabControl(
            () => CurrentLoopScale,
            () => FrequencyOutput,
            () => PulseOutput,
            () => InterfaceSwitch,
            () => ServiceSettings,
            () => UltrasoundSignal,
            () => OutputTests)
        {
            Dock = DockStyle.Fill
        };
        _settingsTab.LogMessage += (_, msg) => host.AppendLog(msg);
        // OnDisconnected clears this indicator by passing null to SetRunningTest.
        _settingsTab.RunningTestChanged += (_, title) => host.SetRunningTest(title);

        // Pages appear in the order they are added; the chart and echogram pages reuse the name
        // constants the shell looks up.
        tabs.TabPages.Add(CreateTab("tabPageUrmInfo", "Информация", _infoTab));
        tabs.TabPages.Add(CreateTab(FlowChartTabName, "График расхода", _chartTab));
        tabs.TabPages.Add(CreateTab(EchogramTabName, "Эхограмма", _echogramTab));
        tabs.TabPages.Add(CreateTab("tabPageUrmErrors", "Ошибки", _errorsTab));
        tabs.TabPages.Add(CreateTab("tabPageUrmJournals", "Журналы", _journalsTab));
        tabs.TabPages.Add(CreateTab("tabPageUrmSettings", "Настройки", _settingsTab));

        host.AppendLog("ℹ️ УРМ: вкладки «Информация» / «График расхода» / «Эхограмма» / «Ошибки» / «Журналы» / «Настройки» созданы.");
    }

    /// <inheritdoc />
    public void CreateRightPanelContent()
    {
        var host = RequireHost();
        var urm = (UrmDeviceDefinition)Device;

        host.SetDeviceManufacturerAndType(urm.ManufacturerName, urm.FullDisplayName);
        // Created here rather than in CreateTabs, so unit changes from the info tab only take
        // effect once this controller exists.
        _measuredValues = new UrmMeasuredValuesController(VariableReader);
        _measuredValues.Bind(host.MeasuredValuesHost);
    }

    /// <inheritdoc />
    public void ApplyRole(UserRole role)
    {
        // The stored role drives CanWritePassport; the journals tab exists only after CreateTabs,
        // hence the null-conditional.
        _currentRole = role;
        _journalsTab?.SetRole(role);

        var host = RequireHost();
        // Asks the shell to refresh after the role, and with it CanWritePassport, has changed.
        host.RequestUIUpdate();
        host.AppendLog(role == UserRole.Service
            ? "ℹ️ УРМ: роль «Сервис» - запись паспорта разрешена."
            : "ℹ️ УРМ: роль «Пользователь» - запись паспорта заблокирована.");
    }

    /// <inheritdoc />
    public void OnConnected(HartSerialDriver driver, byte[] deviceAddress)
    {
        _hartDriver = driver ?? throw new ArgumentNullException(nameof(driver));
        _deviceAddress = deviceAddress ?? throw new ArgumentNullException(nameof(deviceAddress));
        // Disposes any service left from an earlier connection, so reconnecting without
        // OnDisconnected does not leave two services alive.
        _commandService?.Dispose();
        _commandService = new UrmCommandService(driver, () => _deviceAddress);
        // Rebuilt on each connection with delegates for the command service, driver and address,
        // and with the shared DeviceData.
        _deviceInfo = new UrmDeviceInfoService(
            (UrmDeviceDefinition)Device,
            () => _commandService,
            () => _hartDriver,
            () => _deviceAddress,
            DeviceData);

        // Each tab is updated only if CreateTabs has already built it.
        _infoTab?.UpdateConnection(driver, deviceAddress);
        _chartTab?.UpdateConnection(driver, deviceAddress);
        _echogramTab?.UpdateConnection(driver, deviceAddress);
        _errorsTab?.UpdateConnection(driver, deviceAddress);
        _journalsTab?.UpdateConnection(driver, deviceAddress);
        _settingsTab?.UpdateConnection(driver, deviceAddress);

        // Автоопрос группы cmd 3 каждые 1 с - обновляет «Измеренные значения».
        VariableReader.StartPolling(driver, deviceAddress, 1000);
        RequireHost().AppendLog("✅ УРМ: запущен периодический опрос cmd 3 (1 с).");
    }


    /// <inheritdoc />
    /// <summary>
    /// Отвечает на кого похоже устройство еще после cmd 0/0 и до UI-опроса. Предупреждает об несоответствии (например, УРМ вместо 2490).
    /// </summary>
    public void ValidateDeviceIdentity(byte[] cmd0Address)
    {
        // An address shorter than two bytes cannot be checked, because bytes 0 and 1 are read
        // below; such an address only produces a log warning.
        ArgumentNullException.ThrowIfNull(cmd0Address);

        var host = RequireHost();

        if (cmd0Address.Length < 2)
        {
            host.AppendLog("⚠️ Автоопределение: адрес устройства слишком короткий для проверки.");
            return;
        }

        // The match decision comes entirely from Device.Matches; on success the first two bytes
        // are logged in hex, for example {0x84, 0x01} gives Manufacturer=0x84, DeviceType=0x01.
        if (Device.Matches(cmd0Address))
        {
            // The label depends only on whether the first byte equals 0x84.
            string idSource = cmd0Address[0] == 0x84 ? "полевой ID" : "ID эмулятора --urm";
            host.AppendLog($"✅ Автоопределение: устройство соответствует выбранному «{Device.DisplayName}» " +
                           $"(Manufacturer=0x{cmd0Address[0]:X2}, DeviceType=0x{cmd0Address[1]:X2}, {idSource}).");
            return;
        }

        // A mismatch is only reported, in the log and in a modal warning; the method returns
        // nothing, and the connection is not closed.
        string text = $"⚠️ Автоопределение: прибор не соответствует выбранному «{Device.DisplayName}» " +
                      $"(ожидалось Manufacturer=0x{(byte)0x84:X2} " +
                      $"или 0x{(byte)0xBE:X2}, " +
                      $"DeviceType=0x{(byte)0x01:X2}; " +
                      $"получено Manufacturer=0x{cmd0Address[0]:X2}, DeviceType=0x{cmd0Address[1]:X2}). " +
                      "Соединение сохранено.";

        host.AppendLog(text);
        MessageBox.Show(
            text,
            "Предупреждение",
            MessageBoxButtons.OK,
            MessageBoxIcon.Warning);
    }

    /// <inheritdoc />
    public async Task OnAfterConnectedAsync()
    {
        // A null value means OnConnected has not run, so there is no device to read from.
        if (_deviceInfo is null)
        {
            return;
        }

        // ConfigureAwait(true) keeps the continuation on the UI context, because the info tab's
        // controls are used next.
        var urm = await _deviceInfo.ReadAndUpdateAsync(RequireHost()).ConfigureAwait(true);

        if (_infoTab is not null)
        {
            // The passport is shown only when the read returned one, but measurements are read in
            // either case.
            if (urm is not null)
            {
                _infoTab.ShowPassport(urm);
            }

            await _infoTab.ReadMeasurementsAsync().ConfigureAwait(true);
        }
    }

    /// <inheritdoc />
    /// <summary>
    /// Чтение статуса/ошибок УРМ с устройства (после паспорта и
    /// «Измеренных значений», до отключения):
    /// cmd 48 → статус-слово → активные ошибки, затем
    /// cmd 128 → флаги → активные ошибки.
    /// </summary>
    public async Task AppendDeviceSpecificStatusAsync(Action<string> appendLine)
    {
        ArgumentNullException.ThrowIfNull(appendLine);

        // Without a connection, only one line is written and nothing is queried.
        if (_commandService is null)
        {
            appendLine("УРМ: сервис команд недоступен.");
            return;
        }

        appendLine("── УРМ ──");

        // Cmd 48 is queried first and cmd 128 second; a failure of one is written as a line and
        // does not stop the other.
        var additional = await _commandService.ReadAdditionalTransmitterStatusAsync().ConfigureAwait(true);
        if (additional.Success && additional.RawData is not null)
        {
            // The raw bytes are printed as hex separated by spaces, for example {0x01, 0xA0}
            // becomes "01 A0".
            appendLine("Cmd 48 (сырой): " + BitConverter.ToString(additional.RawData).Replace('-', ' '));
            if (UrmErrorCatalog.TryParseCmd48Status(additional.RawData, out uint additionalWord))
            {
                // X8 pads to eight hex digits, for example 16 prints as 0x00000010.
                appendLine($"Cmd 48 статус-слово: 0x{additionalWord:X8} (LE)");
                appendLine(FormatActiveErrorSummary("cmd 48", additionalWord));
            }
            else
            {
                appendLine("Cmd 48: меньше 4 байт - битовое поле недоступно.");
            }
        }
        else
        {
            appendLine($"Cmd 48: {additional.Message ?? "нет ответа"}");
        }

        var spec = await _commandService.ReadSpecialProtocolErrorFlagsAsync().ConfigureAwait(true);
        if (spec.Success)
        {
            // A successful reply without flags still writes a line containing the result's
            // message.
            if (spec.ErrorFlags is not null)
            {
                // A missing payload is printed as "-".
                string payload = spec.Payload is null
                    ? "-"
                    : BitConverter.ToString(spec.Payload).Replace('-', ' ');
                appendLine($"Cmd 128 флаги (группа 0x02 / 0x00): {payload}, слово 0x{spec.ErrorFlags.Value:X8}");
                appendLine(FormatActiveErrorSummary("cmd 128", spec.ErrorFlags.Value));
            }
            else
            {
                appendLine($"Cmd 128 флаги: {spec.Message}");
            }
        }
        else
        {
            appendLine($"Cmd 128 флаги: {spec.Message}");
        }
    }

    /// <inheritdoc />
    public Task PrepareForDisconnectAsync() => Task.CompletedTask;

    /// <inheritdoc />
    public void OnDisconnected()
    {
        // Polling stops before the tabs lose their driver and the command service is disposed.
        VariableReader.StopPolling();

        _infoTab?.UpdateConnection(null, null);
        _chartTab?.UpdateConnection(null, null);
        _echogramTab?.UpdateConnection(null, null);
        _errorsTab?.UpdateConnection(null, null);
        _journalsTab?.UpdateConnection(null, null);
        _settingsTab?.UpdateConnection(null, null);
        _host?.SetRunningTest(null);
        _measuredValues?.ResetPlaceholders();

        // After these fields are cleared, the delegates held by the config snapshot and tree
        // services return null until the next OnConnected.
        _deviceAddress = null;
        _hartDriver = null;
        _commandService?.Dispose();
        _commandService = null;

        _host?.ResetDeviceInfoFields();
    }

    /// <inheritdoc />
    public Task<DeviceConfigSnapshot?> ReadConfigSnapshotAsync() =>
        _configSnapshot is null
            ? Task.FromResult<DeviceConfigSnapshot?>(null)
            : _configSnapshot.ReadAsync(Device.DisplayName, AppInfo.GetVersion());

    /// <inheritdoc />
    public Task<(int Applied, int Skipped, int Rejected)> WriteConfigSnapshotAsync(DeviceConfigSnapshot snapshot) =>
        _configSnapshot is null
            ? Task.FromResult((0, 0, snapshot.Parameters.Count))
            : _configSnapshot.WriteAsync(snapshot);

    /// <inheritdoc />
    public void Dispose()
    {
        // Disposes the owned reader, measured values controller, command service and journal
        // recorder, then drops the references.
        _variableReader?.Dispose();
        _variableReader = null;
        _measuredValues?.Dispose();
        _measuredValues = null;
        _commandService?.Dispose();
        _commandService = null;
        _configSnapshot = null;
        _echogramReader = null;
        _journalRecorder?.Dispose();
        _journalRecorder = null;
        _infoTab = null;
        _chartTab = null;
        _echogramTab = null;
        _errorsTab = null;
        _journalsTab = null;
        _settingsTab = null;
        _currentLoopScale = null;
        _frequencyOutput = null;
        _pulseOutput = null;
        _interfaceSwitch = null;
        _host = null;
    }

    /// <summary>
    /// Wraps one docked control in a tab page with the given name and caption and a 4-pixel
    /// padding.
    /// </summary>
    private static TabPage CreateTab(string name, string text, Control content) => new()
    {
        Name = name,
        Text = text,
        UseVisualStyleBackColor = true,
        Padding = new Padding(4),
        Controls = { content }
    };

    private IShellHost RequireHost() =>
        _host ?? throw new InvalidOperationException("Модуль не инициализирован (Initialize).");

    /// <summary>
    /// Краткая сводка активных ошибок по битовому слову (диагностика/автоопрос).
    /// </summary>
    private static string FormatActiveErrorSummary(string source, uint word)
    {
        // With no active errors the summary says so; otherwise it joins the error names with
        // commas, for example two active errors give "Ошибки cmd 48: A, B."
        var active = UrmErrorCatalog.GetActiveErrors(word);
        return active.Count == 0
            ? $"Ошибки {source}: активных нет."
            : $"Ошибки {source}: {string.Join(", ", active.Select(e => e.Name))}.";
    }
}
