/*
 * Connects one device family to a shared WinForms shell. The constructor accepts only a matching
 * device definition. Initialize stores the shell host, and ConfigureBridge takes the bridge that
 * supplies the driver, the device address, the parameter catalog and the read/write delegates.
 * CreateRightPanelContent and CreateTabs both need that bridge, so they must run after it.
 * CreateTabs builds every panel into named TabPages of the host and wires their events, so unit
 * and mode changes pass from one panel to another. OnConnected and OnDisconnected push the driver
 * and address to all panels, and ApplyRole enables, disables, removes or re-adds tabs depending on
 * the role.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using HartLevelMonitor.UI.Modules.UltraFlex1300.Controls;
using HartLevelMonitor.UI.Modules.UltraFlex1300.Services;
using HartLevelMonitor.UI.Shell;
using HartLevelMonitor.UI.Helpers;
using HartLevelMonitor.Core;
using HartLevelMonitor.Core.Devices;
using HartLevelMonitor.Drivers;
using DriversHartSerialDriver = HartLevelMonitor.Drivers.HartSerialDriver;

namespace HartLevelMonitor.UI.Modules.UltraFlex1300
{
    /// <summary>
    /// Модуль UltraFlex 1300/2300: всё специфичное для этой семьи приборов.
    /// Оболочка MainForm делегирует сюда внутренности вкладок (создание, подключение,
    /// показания, роли), сохраняя только общую инфраструктуру и вкладки Подключения/Журнала.
    /// </summary>
    public sealed class UltraFlex1300DeviceModule : IDeviceModule
    {
        /// <summary>
        /// Подвкладка «Команды устройства» (доступ к команде по номеру).
        /// Скрыта по умолчанию; включается флагом ниже. Инфраструктура (файлы, привязки, роли)
        /// сохранена, возвращение — одним флагом.
        /// </summary>
        private static readonly bool EnableDeviceCommandsSubTab = false;

        // ========== Состояние модуля ==========
        private IShellHost? _host;
        /// <summary>
        /// Set by ConfigureBridge and cleared by Dispose; RequireBridge throws while it is null, so
        /// every tab-building path depends on ConfigureBridge having run.
        /// </summary>
        private UltraFlex1300ShellBridge? _bridge;
        /// <summary>Каталог параметров устройства — получает модуль через мост.</summary>
        private UltraFlexParameterService? _parameterService;
        /// <summary>Опрос измерений — владеет модуль.</summary>
        private UltraFlexMeasuredValuesController? _measuredValues;
        /// <summary>
        /// Built in ConfigureBridge over the same parameter catalog; OnAfterConnectedAsync and
        /// AppendDeviceSpecificStatusAsync null-check it, so before the bridge is configured they
        /// do nothing.
        /// </summary>
        private UltraFlexDeviceInfoService? _deviceInfo;
        /// <summary>
        /// Captured from the bridge in ConfigureBridge and replaced by OnConnected; the
        /// measured-values controller reads it through a lambda, so it always sees the latest
        /// driver rather than the one present at construction.
        /// </summary>
        private DriversHartSerialDriver? _hartDriver;
        /// <summary>
        /// Null after OnDisconnected; the controller's address lambda then falls back to
        /// bridge.GetDeviceAddress() instead of receiving null.
        /// </summary>
        private byte[]? _deviceAddress;
        /// <summary>
        /// Seeded from bridge.InitialRole and overwritten by ApplyRole; CreateGraphTabs reads it to
        /// start the monitor panel in the matching service mode.
        /// </summary>
        private UserRole _currentRole;

        /// <summary>Панели вкладок семейства (создаются модулем).</summary>
        private BasicSettingsTabControl? _basicSettingsControl;
        /// <summary>
        /// Every panel field stays null until CreateTabs; all later uses go through ?. or null
        /// checks, so unit, connection and role calls made before CreateTabs skip the missing
        /// panels instead of throwing.
        /// </summary>
        private AdditionalSettingsTabControl? _additionalSettingsControl;
        private CalibrationTabControl? _distanceCalibrationControl; // tabPageCalibration
        private CalibrationTabControl? _currentCalibrationControl;  // tabPageServiceCurrentCalibration
        private CalibrationTabControl? _nearZoneCalibrationControl; // tabPageServiceNearZoneSettings
        private GraphTabControl? _graphControl;
        private MonitorTabControl? _monitorControl;
        private TrendTabControl? _trendControl;
        private VolumeTabControl? _volumeControl;
        private DisplayTabControl? _displayControl;
        private DeviceMemoryTabControl? _deviceMemoryControl;
        private DiagnosticsTabControl? _diagnosticsControl;
        private CurrentOutputTestTabControl? _currentOutputTestControl;
        /// <summary>
        /// Stays null while EnableDeviceCommandsSubTab is false, because CreateAdvancedSettingsTab
        /// only builds it inside that branch.
        /// </summary>
        private CommandsTabControl? _commandsControl;
        private ConfigurationTabControl? _configurationControl;

        /// <summary>Вкладки, создаваемые на лету (видимость по роли).</summary>
        private TabPage? _tabCommandsDevice;
        /// <summary>
        /// Memory and diagnostics pages are created in code by CreateAdvancedSettingsTab, not found
        /// by name, so ApplyRole can only reach them through these fields.
        /// </summary>
        private TabPage? _tabMemoryDevice;
        private TabPage? _tabDiagnostics;
        /// <summary>
        /// Created in CreateGraphTabs and inserted right after the trend page; ApplyRole enables it
        /// together with the Designer pages.
        /// </summary>
        private TabPage? _tabCurrentOutputTest;
        /// <summary>
        /// Kept as a field because ApplyRole removes this page from the main TabControl in the user
        /// role and later adds the same instance back.
        /// </summary>
        private TabPage? _tabPageService;
        /// <summary>TabControl «Доп. параметры» — в оболочке.</summary>
        private TabControl? _additionalSettingsSubTabControl;
        /// <summary>
        /// The sub-tab control built by CreateAdvancedSettingsTab; ApplyRole passes it to
        /// EnsureEnabledSubTabSelection so the selection moves off disabled service pages.
        /// </summary>
        private TabControl? _advancedSettingsSubTabControl;

        /// <summary>Каталог параметров устройства (для панели реальных параметров).</summary>
        public UltraFlexParameterService? ParameterService => _parameterService;

        /// <summary>Текущие единицы длины (для BasicSettingsTabControl.CurrentLengthUnit).</summary>
        public LengthUnitConverter.LengthUnit CurrentLengthUnit =>
            _basicSettingsControl?.CurrentLengthUnit ?? LengthUnitConverter.LengthUnit.Meters;

        /// <summary>Текущие единицы объёма (для BasicSettingsTabControl.CurrentVolumeUnit).</summary>
        public VolumeUnitConverter.VolumeUnit CurrentVolumeUnit =>
            _basicSettingsControl?.CurrentVolumeUnit ?? VolumeUnitConverter.VolumeUnit.CubicMeters;

        /// <summary>Текущие единицы температуры (для BasicSettingsTabControl.CurrentTemperatureUnit).</summary>
        public TemperatureUnitConverter.TemperatureUnit CurrentTemperatureUnit =>
            _basicSettingsControl?.CurrentTemperatureUnit ?? TemperatureUnitConverter.TemperatureUnit.Celsius;

        /// <summary>Читает текущие единицы с устройства и применяет.</summary>
        public async Task ReadUnitsFromDeviceAsync()
        {
            // Returns without reading when CreateTabs or ConfigureBridge has not run yet, since
            // the values have no panel to go to.
            if (_basicSettingsControl == null || _bridge == null) return;
            try
            {
                // Чтение семейства: единицы каждого типа — из разных параметров прибора.
                foreach (var name in new[] { "Дистанция - Ед. измерения", "Объем - Ед. измерения", "Температура - Ед. измерения" })
                {
                    // Each name is read in turn; a null result is skipped, so that unit keeps its
                    // current value, while an exception stops the loop and leaves the remaining
                    // names unread.
                    var v = await _bridge.ReadBasicParameterAsync(name);
                    if (v != null) _basicSettingsControl.ApplyParameterValue(name, v);
                }
            }
            catch (Exception ex)
            {
                // The error is logged and not rethrown, so OnAfterConnectedAsync still goes on to
                // notify panels and read device info after a failed unit read.
                RequireHost().AppendLog("⚠️ Не удалось прочитать единицы измерения: " + ex.Message);
            }
        }

        /// <param name="device">
        /// Паспорт устройства этой семьи. Задаёт семью прибора, с которым работает модуль.
        /// </param>
        public UltraFlex1300DeviceModule(IDeviceDefinition device)
        {
            // Rejects null first, then any definition of another kind; for example, a definition
            // whose Kind differs throws ArgumentException naming both the expected and the
            // received kind.
            ArgumentNullException.ThrowIfNull(device);
            if (device.Kind != DeviceKind.UltraFlex1300)
                throw new ArgumentException(
                    $"Ожидался паспорт {DeviceKind.UltraFlex1300}, получен {device.Kind}.",
                    nameof(device));
            // Stored once and read-only afterwards; the header, the identity check and the log
            // texts all use this definition.
            Device = device;
        }

        /// <summary>Вид прибора, который эта реализация обслуживает.</summary>
        public DeviceKind Kind => DeviceKind.UltraFlex1300;

        /// <summary>Паспорт устройства семьи UltraFlex 1300/2300.</summary>
        public IDeviceDefinition Device { get; }

        public string? LeftPanelEchogramTabName => null;

        public string? LeftPanelTrendTabName => null;

        public DeviceShellProfile ShellProfile => DeviceShellProfile.Dcf;

        /// <summary>
        /// Сохраняет хост без создания вкладок и без обращения к TabPage.
        /// </summary>
        public void Initialize(IShellHost host)
        {
            // A null host throws here, so a later InvalidOperationException from RequireHost means
            // Initialize was never called, not that it received null.
            _host = host ?? throw new ArgumentNullException(nameof(host));
        }

        /// <summary>
        /// Передаёт мост к общим внутренностям оболочки, без которых модуль не создаёт панели.
        /// Принимает делегаты и драйвер, без ссылки на MainForm.
        /// </summary>
        public void ConfigureBridge(
            UltraFlex1300ShellBridge bridge,
            Func<HartCommand, byte[], Task<HartResponse>> sendHartCommand)
        {
            _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
            ArgumentNullException.ThrowIfNull(sendHartCommand);
            // Taking the role from the bridge lets panels built by CreateTabs start in the right
            // mode even before the first ApplyRole call.
            _currentRole = bridge.InitialRole;
            _hartDriver = bridge.HartDriver;
            _deviceAddress = bridge.GetDeviceAddress();
            _parameterService = bridge.Parameters;
            // Uses the parameter catalog obtained from the bridge on the line above, so device
            // info and the parameter panel share one catalog.
            _deviceInfo = new UltraFlexDeviceInfoService(_parameterService);
            // The driver, address and length-unit values are passed as lambdas, so the controller
            // reads fresh values on each use; later OnConnected calls and unit changes reach it
            // without rebuilding the controller.
            _measuredValues = new UltraFlexMeasuredValuesController(
                () => _hartDriver, () => _deviceAddress ?? bridge.GetDeviceAddress(), _parameterService,
                () => CurrentLengthUnit, sendHartCommand);
        }

        /// <summary>
        /// Привязывает панель измеренных значений модуля к слоту оболочки.
        /// Модуль владеет опросом; оболочка лишь предоставляет место для контрола.
        /// </summary>
        public void CreateRightPanelContent()
        {
            // The controller exists only after ConfigureBridge, so calling this method earlier
            // fails with the same message RequireBridge uses.
            if (_measuredValues == null)
                throw new InvalidOperationException("Мост оболочки не настроен (ConfigureBridge).");

            var host = RequireHost();
            // Заголовочная панель информации об устройстве (производитель/тип)
            // заполняется из паспорта устройства — модуль не знает конкретных меток из Designer.
            host.SetDeviceManufacturerAndType(Device.ManufacturerName, Device.DisplayName);
            // The shell only supplies the hosting slot; polling and display stay with the
            // controller bound here.
            _measuredValues.Bind(host.MeasuredValuesHost);
        }

        /// <summary>
        /// Автоопределение устройства: сверяет Cmd0 (Manufacturer ID + Device Type) с тем,
        /// с каким устройством соединились, и сообщает о несоответствии в журнал. Соединение НЕ
        /// рвётся — только предупреждение (решение оставлено за оператором).
        /// </summary>
        public void ValidateDeviceIdentity(byte[] cmd0Address)
        {
            // A null array throws; a short array is handled below as a logged warning instead of
            // an exception.
            ArgumentNullException.ThrowIfNull(cmd0Address);
            var host = RequireHost();

            // Bytes 0 and 1 are read as the manufacturer and device type below, so an address with
            // fewer than two bytes is logged and the check ends without touching the device
            // definition.
            if (cmd0Address.Length < 2)
            {
                host.AppendLog("⚠️ Автоопределение: адрес устройства слишком короткий для проверки.");
                return;
            }

            // On a match the received bytes are logged as two hex digits each; for example, a byte
            // with value 26 prints as 0x1A.
            if (Device.Matches(cmd0Address))
            {
                host.AppendLog($"✅ Автоопределение: устройство соответствует выбранному «{Device.DisplayName}» " +
                               $"(Manufacturer=0x{cmd0Address[0]:X2}, DeviceType=0x{cmd0Address[1]:X2}).");
                return;
            }

            // The expected identifiers are nullable; a missing one is shown as the text "не задан"
            // instead of a hex value, so the message still reads in full.
            var expectedManufacturer = Device.ExpectedManufacturerId.HasValue
                ? $"0x{Device.ExpectedManufacturerId.Value:X2}"
                : "не задан";
            var expectedDeviceType = Device.ExpectedDeviceType.HasValue
                ? $"0x{Device.ExpectedDeviceType.Value:X2}"
                : "не задан";
            var message =
                $"⚠️ Автоопределение: прибор не соответствует выбранному «{Device.DisplayName}» " +
                $"(ожидалось Manufacturer={expectedManufacturer}, DeviceType={expectedDeviceType}; " +
                $"получено Manufacturer=0x{cmd0Address[0]:X2}, DeviceType=0x{cmd0Address[1]:X2}). " +
                "Соединение сохранено.";
            // The mismatch is logged first and then shown in a modal warning box, which blocks the
            // UI thread until OK is pressed; the connection itself is left unchanged.
            host.AppendLog(message);
            MessageBox.Show(message, "Предупреждение", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Доращивание после подключения.
        /// У этой семьи: повторное чтение единиц измерения с прибора, уведомление панелей,
        /// заголовочная панель информации об устройстве, чтение информации об устройстве.
        /// Панели вкладок создаются вызывающим кодом до вызова.
        /// </summary>
        public async Task OnAfterConnectedAsync()
        {
            // Order matters: units are read from the device before NotifyUnitsRead so the volume
            // panel reacts to the values just read, and device info is read last.
            await ReadUnitsFromDeviceAsync();
            NotifyUnitsRead();
            var host = RequireHost();
            host.SetDeviceManufacturerAndType(Device.ManufacturerName, Device.DisplayName);
            // Skipped when the bridge was never configured, because _deviceInfo is only created in
            // ConfigureBridge.
            if (_deviceInfo != null) await _deviceInfo.ReadAndUpdateDeviceInfoAsync(host);
        }

        /// <summary>Добавляет строки ошибок прибора в сводку состояния после подключения.</summary>
        public async Task AppendDeviceSpecificStatusAsync(Action<string> appendLine)
        {
            // Does nothing before ConfigureBridge; otherwise the device-info service writes its
            // error lines through the supplied callback.
            if (_deviceInfo != null) await _deviceInfo.AppendDeviceErrorsToStatusLogAsync(appendLine);
        }

        /// <summary>
        /// Turns a missing Initialize call into an InvalidOperationException with a message naming
        /// the required call.
        /// </summary>
        private IShellHost RequireHost() =>
            _host ?? throw new InvalidOperationException("Модуль не инициализирован (Initialize).");

        /// <summary>
        /// Same pattern for ConfigureBridge; the message text matches the check in
        /// CreateRightPanelContent.
        /// </summary>
        private UltraFlex1300ShellBridge RequireBridge() =>
            _bridge ?? throw new InvalidOperationException("Мост оболочки не настроен (ConfigureBridge).");

        /// <summary>
        /// Looks the page up by name through the host and throws when it is missing, so a renamed
        /// Designer page fails loudly instead of silently dropping its panel.
        /// </summary>
        private TabPage RequireTab(string name) =>
            RequireHost().FindTabPage(name)
            ?? throw new InvalidOperationException($"Не найдена TabPage '{name}' в главном TabControl. Проверьте MainForm.Designer.cs.");

        // ========== Вкладки ==========

        /// <summary>
        /// Создаёт и размещает панели вкладок. Драйвер и адрес прибора передаются через мост.
        /// </summary>
        public void CreateTabs()
        {
            // Both requirements are checked before any panel is built, so a missing bridge or host
            // fails before anything is half-created.
            var bridge = RequireBridge();
            var host = RequireHost();

            // Basic settings are built before additional settings, so any MountingTypeChanged
            // raised before the second panel exists is dropped by its ?. check; the monitor is
            // built before the trend panel, which reads the monitor's averaging flag.
            CreateBasicSettingsTab(bridge, host);
            CreateAdditionalApplicationTab(bridge, host);
            CreateCalibrationTabs(bridge, host);
            CreateGraphTabs(bridge, host);
            CreateVolumeTab(bridge, host);
            CreateDisplayTab(bridge, host);
            CreateAdvancedSettingsTab(bridge, host);
            CreateServiceConfigurationTab(bridge, host);

            // Запоминаем вкладку «Сервис» и подвкладки «Доп. параметры» для переключения по роли.
            _tabPageService = host.FindTabPage("tabPageService");
            // The Designer sub-tab control sits somewhere below the main TabControl, so it is
            // found by a recursive name search.
            _additionalSettingsSubTabControl = FindNestedTabControl(host.MainTabControl, "tabControlAdditionalSettings");
        }

        /// <summary>Находит вложенный TabControl по имени внутри дерева контролов.</summary>
        private static TabControl? FindNestedTabControl(Control root, string name)
        {
            // Depth-first search: each child is tested before its own descendants, and the first
            // match in Controls order wins; null when nothing has that name.
            foreach (Control child in root.Controls)
            {
                if (child is TabControl tc && tc.Name == name)
                    return tc;
                var nested = FindNestedTabControl(child, name);
                if (nested != null)
                    return nested;
            }
            return null;
        }

        private void CreateBasicSettingsTab(UltraFlex1300ShellBridge bridge, IShellHost host)
        {
            _basicSettingsControl = new BasicSettingsTabControl(
                bridge.HartDriver,
                bridge.GetDeviceAddress(),
                bridge.ReadBasicParameterAsync,
                bridge.WriteBasicParameterAsync,
                bridge.ReadBasicParameterSilentAsync)
            {
                Dock = DockStyle.Fill
            };
            // Each panel forwards its log lines to the shell log through a handler like this one.
            _basicSettingsControl.LogMessage += (_, msg) => host.AppendLog(msg);
            // Length and volume unit changes from this panel fan out to the volume, graph and
            // measured-value panels through the handlers below.
            _basicSettingsControl.LengthUnitChanged += OnBasicSettingsLengthUnitChanged;
            _basicSettingsControl.VolumeUnitChanged += OnBasicSettingsVolumeUnitChanged;
            // The tube mounting flag goes to the additional settings panel; the ?. drops it while
            // that panel is not yet built.
            _basicSettingsControl.MountingTypeChanged += (_, isTube) =>
            {
                _additionalSettingsControl?.SetMountingType(isTube);
            };
            RequireTab("tabPageBasicSettings").Controls.Add(_basicSettingsControl);
        }

        private void CreateAdditionalApplicationTab(UltraFlex1300ShellBridge bridge, IShellHost host)
        {
            // This panel also receives GetParameterMaxLength from the bridge, which the other
            // settings panels do not get.
            _additionalSettingsControl = new AdditionalSettingsTabControl(
                bridge.HartDriver,
                bridge.GetDeviceAddress(),
                bridge.ReadBasicParameterAsync,
                bridge.WriteBasicParameterAsync,
                bridge.GetParameterMaxLength)
            {
                Dock = DockStyle.Fill
            };
            _additionalSettingsControl.LogMessage += (_, msg) => host.AppendLog(msg);
            // The measurement mode flows the opposite way, from additional settings into basic
            // settings, which already exist at this point.
            _additionalSettingsControl.MeasurementModeChanged += (_, mode) =>
            {
                _basicSettingsControl?.SetMeasurementMode(mode);
            };
            RequireTab("tabPageAdditionalApplication").Controls.Add(_additionalSettingsControl);
        }

        private void CreateCalibrationTabs(UltraFlex1300ShellBridge bridge, IShellHost host)
        {
            // The same calibration control class is built three times in different view modes,
            // each in its own page with its own log subscription.
            _distanceCalibrationControl = CreateCalibrationControl(bridge, host,
                CalibrationTabControl.CalibrationViewMode.DistanceOnly);
            RequireTab("tabPageCalibration").Controls.Add(_distanceCalibrationControl);

            _currentCalibrationControl = CreateCalibrationControl(bridge, host,
                CalibrationTabControl.CalibrationViewMode.CurrentOnly);
            RequireTab("tabPageServiceCurrentCalibration").Controls.Add(_currentCalibrationControl);

            _nearZoneCalibrationControl = CreateCalibrationControl(bridge, host,
                CalibrationTabControl.CalibrationViewMode.NearZoneOnly);
            RequireTab("tabPageServiceNearZoneSettings").Controls.Add(_nearZoneCalibrationControl);
        }

        /// <summary>
        /// Shared by the three calibration pages so that construction, docking and log wiring stay
        /// identical across modes.
        /// </summary>
        private static CalibrationTabControl CreateCalibrationControl(UltraFlex1300ShellBridge bridge, IShellHost host,
            CalibrationTabControl.CalibrationViewMode mode)
        {
            var control = new CalibrationTabControl(
                bridge.HartDriver,
                bridge.GetDeviceAddress(),
                bridge.ReadBasicParameterAsync,
                bridge.WriteBasicParameterAsync,
                bridge.ReadBasicParameterSilentAsync,
                mode)
            {
                Dock = DockStyle.Fill
            };
            control.LogMessage += (_, msg) => host.AppendLog(msg);
            return control;
        }

        private void CreateGraphTabs(UltraFlex1300ShellBridge bridge, IShellHost host)
        {
            // Built with only the driver and address; it gets length units later through
            // SyncLengthUnitsToGraph as a string.
            _graphControl = new GraphTabControl(bridge.HartDriver, bridge.GetDeviceAddress())
            {
                Dock = DockStyle.Fill
            };
            _graphControl.LogMessage += (_, msg) => host.AppendLog(msg);
            // Синхронизация осей с текущими единицами длины после загрузки данных графика.
            _graphControl.ChartDataLoaded += (_, _) => SyncLengthUnitsToGraph();
            RequireTab("tabPageDiagnosticsEcho").Controls.Add(_graphControl);

            // The unit getters are passed as delegates from the bridge rather than as current
            // values.
            _monitorControl = new MonitorTabControl(
                bridge.HartDriver,
                bridge.GetDeviceAddress(),
                bridge.GetCurrentLengthUnit,
                bridge.GetCurrentVolumeUnit,
                bridge.GetCurrentTemperatureUnit,
                true)
            {
                Dock = DockStyle.Fill
            };
            _monitorControl.LogMessage += (_, msg) => host.AppendLog(msg);
            // Sets the initial service mode from the role known at creation; ApplyRole updates it
            // whenever the role changes.
            _monitorControl.SetServiceMode(_currentRole == UserRole.Service);
            RequireTab("tabPageMonitor").Controls.Add(_monitorControl);

            // The averaging lambda reads _monitorControl when it is called and returns false if
            // the monitor is null, so the monitor must be created first for the flag to be
            // meaningful.
            _trendControl = new TrendTabControl(
                bridge.HartDriver,
                bridge.GetDeviceAddress(),
                bridge.GetCurrentLengthUnit,
                () => _monitorControl?.IsAveragingEnabled ?? false)
            {
                Dock = DockStyle.Fill
            };
            RequireTab("tabPageTrend").Controls.Add(_trendControl);

            // This page exists only in code, not in the Designer, so it is created here and
            // inserted by hand.
            _tabCurrentOutputTest = new TabPage
            {
                Name = "tabPageCurrentOutputTest",
                Text = "Тест ток. выхода",
                BackColor = System.Drawing.SystemColors.Control,
                UseVisualStyleBackColor = false,
                Padding = new Padding(4, 3, 4, 3)
            };
            _currentOutputTestControl = new CurrentOutputTestTabControl(
                bridge.HartDriver,
                bridge.GetDeviceAddress())
            {
                Dock = DockStyle.Fill
            };
            _currentOutputTestControl.LogMessage += (_, msg) => host.AppendLog(msg);
            _tabCurrentOutputTest.Controls.Add(_currentOutputTestControl);

            // The page is placed directly after the trend page in that page's own parent; for
            // example, a trend page at index 5 puts the test page at index 6.
            var trendTab = RequireTab("tabPageTrend");
            // If the trend page's parent is not a TabControl, the test page is not added anywhere,
            // although its control is still built and receives connection updates.
            if (trendTab.Parent is TabControl parentTc)
            {
                var trendIdx = parentTc.TabPages.IndexOf(trendTab);
                parentTc.TabPages.Insert(trendIdx + 1, _tabCurrentOutputTest);
            }
        }

        /// <summary>
        /// Besides read/write delegates, the volume panel receives IsInteractionAvailable and both
        /// unit getters from the bridge.
        /// </summary>
        private void CreateVolumeTab(UltraFlex1300ShellBridge bridge, IShellHost host)
        {
            _volumeControl = new VolumeTabControl(
                bridge.HartDriver,
                bridge.GetDeviceAddress(),
                bridge.ReadBasicParameterAsync,
                bridge.WriteBasicParameterAsync,
                bridge.IsInteractionAvailable,
                bridge.GetCurrentLengthUnit,
                bridge.GetCurrentVolumeUnit)
            {
                Dock = DockStyle.Fill
            };
            _volumeControl.LogMessage += (_, msg) => host.AppendLog(msg);
            // The volume panel reports length-unit codes read from the device;
            // OnVolumeLengthUnitRead routes them back through basic settings.
            _volumeControl.DeviceLengthUnitRead += OnVolumeLengthUnitRead;
            RequireTab("tabPageVolume").Controls.Add(_volumeControl);
        }

        private void CreateDisplayTab(UltraFlex1300ShellBridge bridge, IShellHost host)
        {
            _displayControl = new DisplayTabControl(bridge.HartDriver, bridge.GetDeviceAddress())
            {
                Dock = DockStyle.Fill
            };
            _displayControl.LogMessage += (_, msg) => host.AppendLog(msg);
            RequireTab("tabPageDisplay").Controls.Add(_displayControl);
        }

        /// <summary>
        /// Builds a sub-tab control in code and places it inside the Designer page for advanced
        /// settings.
        /// </summary>
        private void CreateAdvancedSettingsTab(UltraFlex1300ShellBridge bridge, IShellHost host)
        {
            var subTabControl = new TabControl
            {
                Dock = DockStyle.Fill
            };

            // With the flag false, neither the commands page nor its control is built; both fields
            // stay null and every later null check skips them.
            if (EnableDeviceCommandsSubTab)
            {
                _tabCommandsDevice = new TabPage
                {
                    Text = "Команды устройства",
                    BackColor = System.Drawing.SystemColors.Control,
                    UseVisualStyleBackColor = false
                };

                _commandsControl = new CommandsTabControl(
                    bridge.HartDriver,
                    bridge.GetDeviceAddress())
                {
                    Dock = DockStyle.Fill
                };
                _commandsControl.LogMessage += (_, msg) => host.AppendLog(msg);
                _tabCommandsDevice.Controls.Add(_commandsControl);
                subTabControl.TabPages.Add(_tabCommandsDevice);
            }

            _tabMemoryDevice = new TabPage
            {
                Text = "Память устройства",
                BackColor = System.Drawing.SystemColors.Control,
                UseVisualStyleBackColor = false
            };

            _tabDiagnostics = new TabPage
            {
                Text = "Диагностика",
                BackColor = System.Drawing.SystemColors.Control,
                UseVisualStyleBackColor = false
            };

            _deviceMemoryControl = new DeviceMemoryTabControl(
                bridge.HartDriver,
                bridge.GetDeviceAddress())
            {
                Dock = DockStyle.Fill
            };
            _deviceMemoryControl.LogMessage += (_, msg) => host.AppendLog(msg);
            _tabMemoryDevice.Controls.Add(_deviceMemoryControl);

            _diagnosticsControl = new DiagnosticsTabControl(
                bridge.HartDriver,
                bridge.GetDeviceAddress())
            {
                Dock = DockStyle.Fill
            };
            _diagnosticsControl.LogMessage += (_, msg) => host.AppendLog(msg);
            _tabDiagnostics.Controls.Add(_diagnosticsControl);

            // Memory comes before diagnostics, which sets the order EnsureEnabledSubTabSelection
            // scans when it picks the first enabled page.
            subTabControl.TabPages.Add(_tabMemoryDevice);
            subTabControl.TabPages.Add(_tabDiagnostics);
            _advancedSettingsSubTabControl = subTabControl;
            RequireTab("tabPageAdvancedSettings").Controls.Add(subTabControl);
        }

        private void CreateServiceConfigurationTab(UltraFlex1300ShellBridge bridge, IShellHost host)
        {
            _configurationControl = new ConfigurationTabControl(
                bridge.HartDriver,
                bridge.GetDeviceAddress())
            {
                Dock = DockStyle.Fill
            };
            _configurationControl.LogMessage += (_, msg) => host.AppendLog(msg);
            // The configuration panel can ask the shell for a UI refresh; the request is forwarded
            // without arguments.
            _configurationControl.RequestUIUpdate += (_, _) => host.RequestUIUpdate();
            RequireTab("tabPageServiceConfiguration").Controls.Add(_configurationControl);
        }

        /// <summary>Единицы длины изменены в BasicSettings — синхронизируем остальные панели.</summary>
        private void OnBasicSettingsLengthUnitChanged(object? sender, LengthUnitConverter.LengthUnit unit)
        {
            // A length change updates the volume display, the graph axes and the measured-value
            // units in this order; each step is skipped if its target is missing.
            _volumeControl?.UpdateLengthUnitDisplay();
            SyncLengthUnitsToGraph();
            _measuredValues?.RefreshUnits();
        }

        /// <summary>Единицы объёма изменены в BasicSettings — обновляем Volume.</summary>
        private void OnBasicSettingsVolumeUnitChanged(object? sender, VolumeUnitConverter.VolumeUnit unit)
        {
            // Only the volume panel depends on the volume unit, so it is the only one refreshed
            // here.
            _volumeControl?.UpdateVolumeUnitDisplay();
        }

        /// <summary>VolumeControl прочитал единицы длины с устройства — обновляем BasicSettings.</summary>
        private void OnVolumeLengthUnitRead(object? sender, byte unitCode)
        {
            // Without basic settings there is nowhere to apply the code, so it is ignored and
            // nothing is logged.
            if (_basicSettingsControl == null)
                return;

            // Единый путь обновления единиц — через BasicSettingsTabControl.
            _basicSettingsControl.ApplyParameterValue("Дистанция - Ед. измерения", unitCode);
            var host = RequireHost();
            // The raw unit code is converted to a unit and then to its display string only for the
            // log line.
            var unit = LengthUnitConverter.GetUnitByCode(unitCode);
            host.AppendLog($"📐 Единицы длины синхронизированы с устройства: {LengthUnitConverter.GetUnitString(unit)}");
        }

        /// <summary>
        /// Передаёт текущие единицы длины на вкладку графиков, чтобы оси совпадали с остальными панелями.
        /// </summary>
        private void SyncLengthUnitsToGraph()
        {
            // Needs both the graph panel and the bridge; the unit comes from the bridge's getter,
            // not from the basic settings panel.
            if (_graphControl == null || _bridge == null) return;
            string unitString = LengthUnitConverter.GetUnitString(_bridge.GetCurrentLengthUnit());
            // The graph takes the unit as a display string, not as the enum.
            _graphControl.SetLengthUnits(unitString);
        }

        /// <summary>Вызывается после чтения единиц — обновляет UI в VolumeControl.</summary>
        public void NotifyUnitsRead()
        {
            // Only the volume panel is notified; OnAfterConnectedAsync calls this right after the
            // units are read.
            _volumeControl?.NotifyUnitsRead();
        }

        /// <summary>
        /// Есть ли у модуля операции, нарушаемые разрывом связи: активный тест тока.
        /// </summary>
        public bool HasPendingOperations => _currentOutputTestControl?.IsTestActive == true;

        /// <summary>
        /// Завершает тест тока перед разрывом связи.
        /// </summary>
        public async Task PrepareForDisconnectAsync()
        {
            // When the test panel was never built there is nothing to stop, and the task completes
            // at once.
            if (_currentOutputTestControl != null)
            {
                await _currentOutputTestControl.EnsureTestStoppedAsync();
            }
        }

        // ========== Видимость вкладок по роли ==========

        /// <summary>
        /// Переключает доступность и видимость вкладок и подвкладок по роли.
        /// </summary>
        public void ApplyRole(UserRole role)
        {
            // Stored first so the monitor panel, if it is created later by CreateTabs, starts in
            // the matching mode.
            _currentRole = role;
            var host = RequireHost();

            // Основные вкладки (существуют всегда) включены в обоих режимах.
            bool serviceRole = role == UserRole.Service;
            // These pages are enabled in both roles; a name that FindTabPage does not resolve
            // yields null, which SetTabsEnabled skips.
            SetTabsEnabled(new[]
            {
                RequireHost().FindTabPage("tabPageConnection"),
                RequireHost().FindTabPage("tabPageBasicSettings"),
                RequireHost().FindTabPage("tabPageAdditionalSettings"),
                RequireHost().FindTabPage("tabPageGraph"),
                RequireHost().FindTabPage("tabPageDiagnosticsEcho"),
                RequireHost().FindTabPage("tabPageMonitor"),
                RequireHost().FindTabPage("tabPageTrend"),
                _tabCurrentOutputTest,
                RequireHost().FindTabPage("tabPageDisplay"),
                RequireHost().FindTabPage("tabPageAdditionalApplication"),
                RequireHost().FindTabPage("tabPageVolume")
            }, enabled: true);

            // Вкладка «Сервис» — отключается в режиме Пользователь,
            // в режиме Сервис — доступна.
            if (_tabPageService == null)
                _tabPageService = host.FindTabPage("tabPageService");
            // Falls back to a fresh lookup when CreateTabs has not cached the page; it may still
            // be null, and every use below checks for that.
            var serviceTab = _tabPageService;
            // Enabled only in the service role; in the user role it is also removed from the main
            // TabControl further down.
            SetTabsEnabled(new[] { serviceTab }, enabled: serviceRole);

            // Вкладки режима Сервис (Команды устройства / Память устройства /
            // Диагностика) — отключаются в режиме Пользователь.
            SetTabsEnabled(new[] { _tabCommandsDevice, _tabMemoryDevice, _tabDiagnostics }, enabled: serviceRole);

            // Монитор: сервисный режим включается только для роли Сервис.
            _monitorControl?.SetServiceMode(serviceRole);

            // В режиме Пользователь вкладка «Сервис» убирается совсем, а не только серится.
            // При переходе в Сервис добавляем обратно, если её убрали; если эта вкладка была выбрана —
            // выбор сбрасывается на «Подключение».
            var mainTabControl = host.MainTabControl;
            // Service role: the page is appended at the end of TabPages if it is missing. User
            // role: if it is selected, selection first moves to the connection page, then the page
            // is removed.
            if (serviceTab != null)
            {
                if (serviceRole)
                {
                    if (!mainTabControl.TabPages.Contains(serviceTab))
                        mainTabControl.TabPages.Add(serviceTab);
                }
                else if (mainTabControl.TabPages.Contains(serviceTab))
                {
                    if (ReferenceEquals(mainTabControl.SelectedTab, serviceTab))
                    {
                        var connectionTab = host.FindTabPage("tabPageConnection");
                        if (connectionTab != null)
                            mainTabControl.SelectedTab = connectionTab;
                    }
                    // The removed page survives in _tabPageService, so a later switch to the
                    // service role adds back the same instance.
                    mainTabControl.TabPages.Remove(serviceTab);
                }
            }

            // Предохранитель: если выбранная подвкладка оказалась недоступной — выбираем первую доступную,
            // чтобы пользователь не оказался на отключённой вкладке.
            EnsureEnabledSubTabSelection(_additionalSettingsSubTabControl);
            // In the user role, memory and diagnostics are both disabled, so with no enabled page
            // the selection stays where it was.
            EnsureEnabledSubTabSelection(_advancedSettingsSubTabControl);
        }

        /// <summary>
        /// Null entries are skipped, which lets callers pass unresolved lookups and unbuilt pages
        /// without checking them first.
        /// </summary>
        private static void SetTabsEnabled(IEnumerable<TabPage?> tabs, bool enabled)
        {
            foreach (var tab in tabs)
            {
                if (tab != null)
                    tab.Enabled = enabled;
            }
        }

        /// <summary>Если выбранная подвкладка отключена — переходим на первую доступную.</summary>
        private static void EnsureEnabledSubTabSelection(TabControl? subTabControl)
        {
            // Returns at once for a missing control or an enabled selection; otherwise the first
            // enabled page in TabPages order is chosen, and if none is enabled the selection is
            // left unchanged.
            if (subTabControl == null || subTabControl.SelectedTab?.Enabled == true)
                return;

            foreach (TabPage tab in subTabControl.TabPages)
            {
                if (tab.Enabled)
                {
                    subTabControl.SelectedTab = tab;
                    break;
                }
            }
        }

        // ========== Жизненный цикл ==========

        /// <summary>Порт открыт: передать драйвер/адрес всем вкладкам семейства.</summary>
        public void OnConnected(DriversHartSerialDriver driver, byte[] deviceAddress)
        {
            // Both arguments are checked before any panel is touched, so a null argument leaves
            // every panel with its previous connection.
            _hartDriver = driver ?? throw new ArgumentNullException(nameof(driver));
            _deviceAddress = deviceAddress ?? throw new ArgumentNullException(nameof(deviceAddress));
            UpdateAllControlsConnection(driver, deviceAddress);
        }

        /// <summary>Порт закрыт: вкладки переводят себя в состояние «не подключено» сами.</summary>
        public void OnDisconnected()
        {
            // Only the address is cleared; the driver field keeps its last value, while every
            // panel receives null for both.
            _deviceAddress = null;
            UpdateAllControlsConnection(null, null);
            // Панель остаётся видимой, с прочерками.
            _measuredValues?.ResetPlaceholders();
            // Uses ?. so a disconnect after Dispose, when the host is already null, does not
            // throw.
            _host?.ResetDeviceInfoFields();
        }

        /// <summary>
        /// Covers every panel field and skips the ones never built; a new panel needs its own line
        /// here to receive connection changes.
        /// </summary>
        private void UpdateAllControlsConnection(DriversHartSerialDriver? driver, byte[]? deviceAddress)
        {
            _basicSettingsControl?.UpdateConnection(driver, deviceAddress);
            _additionalSettingsControl?.UpdateConnection(driver, deviceAddress);
            _distanceCalibrationControl?.UpdateConnection(driver, deviceAddress);
            _currentCalibrationControl?.UpdateConnection(driver, deviceAddress);
            _nearZoneCalibrationControl?.UpdateConnection(driver, deviceAddress);
            _graphControl?.UpdateConnection(driver, deviceAddress);
            _monitorControl?.UpdateConnection(driver, deviceAddress);
            _trendControl?.UpdateConnection(driver, deviceAddress);
            _volumeControl?.UpdateConnection(driver, deviceAddress);
            _displayControl?.UpdateConnection(driver, deviceAddress);
            _deviceMemoryControl?.UpdateConnection(driver, deviceAddress);
            _diagnosticsControl?.UpdateConnection(driver, deviceAddress);
            _currentOutputTestControl?.UpdateConnection(driver, deviceAddress);
            _commandsControl?.UpdateConnection(driver, deviceAddress);
            _configurationControl?.UpdateConnection(driver, deviceAddress);
        }

        /// <summary>
        /// Only the host and bridge references are dropped; afterwards RequireHost and
        /// RequireBridge throw, while the panels and other fields are left as they are.
        /// </summary>
        public void Dispose()
        {
            _host = null;
            _bridge = null;
        }
    }
}
