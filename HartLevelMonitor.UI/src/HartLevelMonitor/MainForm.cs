/*
 * Main monitor window that hosts one device module and connects it to a HART serial driver. The
 * constructor takes a device definition and a role, builds the controls, creates the driver, and
 * gets the module from a factory. For an UltraFlex1300 module it also builds a parameter service
 * and a shell bridge. These share the driver and read `_deviceAddress` through lambdas, so they
 * always see its current value. On Load the form is sized and centred, the connection tab and
 * module tabs are built, fonts and left-panel handlers are applied, and role and language menus
 * are set up. Side-panel widths and button centring are recomputed on resize, and a one-second
 * timer refreshes the date and time.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text.Json;
using HartLevelMonitor.Core;
using HartLevelMonitor.Core.Devices;
using System.Threading;
using System.Windows.Forms;
using HartLevelMonitor.UI.Controls;
using System.Windows.Forms.DataVisualization.Charting;
using HartLevelMonitor.UI;
using HartLevelMonitor.UI.Helpers;
using HartLevelMonitor.UI.Services;
using HartLevelMonitor.UI.Shell;
using HartLevelMonitor.Drivers;

namespace HartLevelMonitor;

/// <summary>Главная форма монитора.</summary>
public partial class MainForm : Form, HartLevelMonitor.UI.Shell.IShellHost
{
    #region Fields
    /// <summary>
    /// Fixed at construction. It supplies the window title, manufacturer and type label, and is the
    /// input to the module factory.
    /// </summary>
    private readonly Core.Devices.IDeviceDefinition _selectedDevice;
    private readonly UI.Shell.IDeviceModule _deviceModule;

    /// <summary>
    /// When no service is passed in, the constructor creates one over a new DeviceRegistry.
    /// </summary>
    private readonly UI.Services.AuthenticationService _authService;

    /// <summary>
    /// Created in the constructor and handed to the parameter service and bridge, which share this
    /// one instance.
    /// </summary>
    private HartSerialDriver? _hartDriver;
    /// <summary>
    /// Non-null only when the module is UltraFlex1300. Otherwise the basic-parameter helpers return
    /// null or false without any I/O.
    /// </summary>
    private HartLevelMonitor.UI.Modules.UltraFlex1300.Services.UltraFlexParameterService? _parameterService;
    /// <summary>
    /// The parameter service and bridge read this through lambdas at call time, so a new address
    /// assigned here reaches them without reconfiguring.
    /// </summary>
    private byte[]? _deviceAddress;
    private byte? _lastDeviceStatusCode;
    private ComboBox comboBoxComPorts = null!;
    private Button buttonRefreshPorts = null!;
    private Button buttonConnect = null!;
    private TextBox textBoxLog = null!;
    private TextBox textBoxCommand = null!;
    private Button buttonSendCommand = null!;
    private StatusStrip statusStrip1 = null!;
    private ToolStripStatusLabel toolStripStatusLabelInterface = null!;
    private ToolStripStatusLabel toolStripStatusLabelPort = null!;
    private ToolStripStatusLabel toolStripStatusLabelSpeed = null!;
    private ToolStripStatusLabel toolStripStatusLabelConnection = null!;
    private ToolStripStatusLabel toolStripStatusLabelTest = null!;
    private ToolStripStatusLabel toolStripStatusLabelSpacer = null!;
    private ToolStripStatusLabel toolStripStatusLabelDate = null!;
    private ToolStripStatusLabel toolStripStatusLabelTime = null!;
    private ToolStripStatusLabel toolStripStatusLabelVersion = null!;
    private Button _wizardConnectButton = null!;
    private ComboBox _comboBoxHartAddress = null!;
    private CheckBox _checkBoxScanHartAddresses = null!;
    private Panel settingsPanel = null!;
    private System.Windows.Forms.Timer timerDataSimulator = null!;
    /// <summary>
    /// Readonly and created in the constructor. Each tick, every 1000 ms, rewrites only the date
    /// and time labels.
    /// </summary>
    private readonly System.Windows.Forms.Timer _statusUpdateTimer;
    /// <summary>
    /// Starting value of `_currentBaudRate`, which the status bar shows as the speed.
    /// </summary>
    private const int DefaultHartBaudRate = 1200;
    /// <summary>
    /// Written by ResetDeviceInfoFields into the serial number box. The shorter placeholder goes
    /// into the firmware and hardware version boxes.
    /// </summary>
    private const string DeviceInfoPlaceholder = "XXXXXXXXXXXXXX";
    private const string DeviceInfoPlaceholderShort = "XXXXXXXXXX";
    /// <summary>
    /// Logical pixels, scaled through Dpi before use; SidePanelWidthPercent is instead a fraction
    /// of the client width.
    /// </summary>
    private const int SidePanelMinWidth = 310;
    private const int CenterAreaMinWidth = 720;
    private const float SidePanelWidthPercent = 0.17714286f;
    private const int FormMinHeight = 680;
    private const int WorkAreaHeightMargin = 10;
    private const string HartInterfaceName = "HART";
    private const string LastConfigPathFile = "Config/last_config.txt";
    private bool _isBulkReadInProgress;
    private bool _isDeviceDataRead;
    private int _currentBaudRate = DefaultHartBaudRate;
    private string _deviceStatusDescription = "Нет данных";
    private readonly string[] _dayParameterNames = ["День", "RTC Day", "Date Day"];
    private readonly string[] _monthParameterNames = ["Месяц", "RTC Month", "Date Month"];
    private readonly string[] _yearParameterNames = ["Год", "RTC Year", "Date Year"];
    private UI.Shell.UserRole _currentRole;
    /// <summary>
    /// Defaults to a Config folder under the application base directory until
    /// LoadLastConfigDirectory runs on Load.
    /// </summary>
    private string? _lastConfigDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config");
    private readonly LanguageService _languageService = new();
    private Core.Config.DeviceConfigSnapshot? _lastSnapshot;
    private UI.Services.AppLanguage _currentLanguage;
    /// <summary>
    /// Both bitmaps are owned by the form; ConfigurePasswordToggleButton disposes the old pair
    /// before creating new ones.
    /// </summary>
    private Bitmap? _passwordToggleIconHiddenState;
    private Bitmap? _passwordToggleIconVisibleState;
    private Panel _busyOverlay = null!;
    private Label _busyLabel = null!;
    private Label _busySubLabel = null!;
    private ProgressBar _busyProgressBar = null!;

    private System.ComponentModel.IContainer? components;
    private Label labelComPort = null!;
    private Label labelCommand = null!;
    private Label labelLog = null!;
    private Panel panelLeft = null!;
    private GroupBox groupBoxConfigParams = null!;
    private GroupBox groupBoxGraphInfo = null!;
    private GroupBox groupBoxUser = null!;
    private TableLayoutPanel tableLayoutPanelUser = null!;
    private FlowLayoutPanel flowLayoutPanelUserButtons = null!;
    private GroupBox groupBoxDate = null!;
    private TableLayoutPanel tableLayoutPanelDate = null!;
    private FlowLayoutPanel flowLayoutPanelDateButtons = null!;
    private Panel panelMain = null!;
    private TabControl tabControlMain = null!;
    private TabPage tabPageConnection = null!;
    private TabPage tabPageBasicSettings = null!;
    private TabPage tabPageAdditionalSettings = null!;
    private TabControl tabControlAdditionalSettings = null!;
    private TabPage tabPageAdditionalApplication = null!;
    private TabPage tabPageCalibration = null!;
    private TabPage tabPageGraph = null!;
    private TabControl tabControlDiagnostics = null!;
    private TabPage tabPageDiagnosticsEcho = null!;
    private TabPage tabPageMonitor = null!;
    private TabPage tabPageTrend = null!;
    private TabPage tabPageVolume = null!;
    private TabPage tabPageDisplay = null!;
    private TabPage tabPageAdvancedSettings = null!;
    private TabPage tabPageService = null!;
    private TabControl tabControlService = null!;
    private TabPage tabPageServiceConfiguration = null!;
    private TabPage tabPageServiceCurrentCalibration = null!;
    private TabPage tabPageServiceNearZoneSettings = null!;
    private MenuStrip menuStripMain = null!;
    private ToolStripMenuItem fileToolStripMenuItem = null!;
    private ToolStripMenuItem changeDeviceToolStripMenuItem = null!;
    private ToolStripMenuItem exitToolStripMenuItem = null!;
    private ToolStripMenuItem referenceToolStripMenuItem = null!;
    private ToolStripMenuItem aboutToolStripMenuItem = null!;
    private ToolStripMenuItem optionsToolStripMenuItem = null!;
    private ToolStripMenuItem requestTabParametersToolStripMenuItem = null!;
    private ToolStripMenuItem languageToolStripMenuItem = null!;
    private ToolStripMenuItem languageRussianToolStripMenuItem = null!;
    private ToolStripMenuItem languageEnglishToolStripMenuItem = null!;
    private ToolStripMenuItem helpToolStripMenuItem = null!;
    private Panel panelRight = null!;
    private GroupBox groupBoxDeviceInfo = null!;
    private GroupBox groupBoxMeasurements = null!;
    private GroupBox groupBoxStatusLog = null!;
    private Button btnReadConfig = null!;
    private Button btnWriteConfig = null!;
    private Button btnSaveConfig = null!;
    private Button btnLoadConfig = null!;
    private Button btnOscillogram = null!;
    private Button btnMonitor = null!;
    private ComboBox comboBoxUser = null!;
    private TextBox textBoxPassword = null!;
    private Button btnUserOk = null!;
    private Button btnUserCancel = null!;
    private Button btnTogglePassword = null!;
    private Label labelDay = null!;
    private Label labelMonth = null!;
    private Label labelYear = null!;
    private TextBox textBoxDay = null!;
    private TextBox textBoxMonth = null!;
    private TextBox textBoxYear = null!;
    private Button btnDateRead = null!;
    private Button btnDateWrite = null!;
    private Label labelManufacturer = null!;
    private Label labelDeviceType = null!;
    private Label labelSerialNumber = null!;
    private Label labelFirmwareVersion = null!;
    private Label labelHardwareVersion = null!;
    private TextBox textBoxManufacturer = null!;
    private TextBox textBoxDeviceType = null!;
    private TextBox textBoxSerialNumber = null!;
    private TextBox textBoxFirmwareVersion = null!;
    private TextBox textBoxHardwareVersion = null!;
    private Label labelCurrentOutput = null!;
    private Label labelPV = null!;
    private Label labelSV = null!;
    private Label labelTV = null!;
    private Label labelQV = null!;
    private TextBox textBoxCurrentOutput = null!;
    private TextBox textBoxPV = null!;
    private TextBox textBoxSV = null!;
    private TextBox textBoxTV = null!;
    private TextBox textBoxQV = null!;
    private Label labelCurrentUnit = null!;
    private Label labelPVUnit = null!;
    private Label labelSVUnit = null!;
    private Label labelTVUnit = null!;
    private Label labelQVUnit = null!;
    private Button btnStartMeasurements = null!;
    private Button btnReadStatusLog = null!;
    private TextBox textBoxStatusLog = null!;
    #endregion

    /// <summary>
    /// Multiplies by the form's DPI scale and rounds with Math.Round's default to-even rule. For
    /// example, at scale 1.25, Dpi(310) = 387.5, which rounds to 388.
    /// </summary>
    private int Dpi(int value) =>
        (int)Math.Round(value * this.GetDpiScale());

    /// <summary>
    /// Still rounded to a whole number; only the result type is float.
    /// </summary>
    private float DpiF(float value) =>
        (float)Math.Round(value * this.GetDpiScale());

    public bool SwitchToDeviceSelection { get; private set; }

    /// <summary>
    /// Chains to the main constructor with an UltraFlex1300 definition and the User role.
    /// </summary>
    public MainForm()
        : this(new UltraFlex1300DeviceDefinition(), UI.Shell.UserRole.User) {
    }

    public MainForm(
        Core.Devices.IDeviceDefinition device,
        UI.Shell.UserRole initialRole,
        UI.Services.AuthenticationService? authService = null) {
        // A null device is rejected before any control exists.
        _selectedDevice = device ?? throw new ArgumentNullException(nameof(device));
        _currentRole = initialRole;
        _authService = authService ?? new UI.Services.AuthenticationService(new DeviceRegistry());
        // Every control field stays null until this call, so all following steps that touch
        // controls must come after it.
        InitializeComponent();
        changeDeviceToolStripMenuItem.Visible = false;
        // Runs before the first width calculation, so the side panels are sized with their final
        // fonts in place.
        ApplySidePanelFonts();
        ApplySidePanelWidth();
        // Recomputes side-panel widths on every resize, so they keep tracking the client width.
        Resize += (_, _) => ApplySidePanelWidth();
        Text = _selectedDevice.WindowTitle;
        // Fills manufacturer and type from the definition, so the panel shows them before any
        // device is read.
        ApplySelectedDeviceIdentityToInfoPanel();

        // Keeps the date and user button pairs horizontally centred whenever their flow panels
        // change width.
        flowLayoutPanelDateButtons.SizeChanged += (_, _) => CenterDateButtons();
        flowLayoutPanelUserButtons.SizeChanged += (_, _) => CenterUserButtons();

        // The timer must exist before InitializeStatusBar, which also writes the date and time
        // once so the labels are filled before the first tick.
        _statusUpdateTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        _statusUpdateTimer.Tick += OnStatusUpdateTimerTick;
        InitializeStatusBar();
        _statusUpdateTimer.Start();
        // The driver must be created before ConfigureUltraFlex1300ModuleIfNeeded, which passes
        // `_hartDriver!` to the service and bridge.
        _hartDriver = new HartSerialDriver();
        _hartDriver.DataReceived += OnHartDataReceived;
        _hartDriver.ConnectionStatusChanged += OnConnectionStatusChanged;
        // Initialize receives this form as IShellHost. CreateTabs and CreateRightPanelContent are
        // deferred to Load, after the window is laid out.
        _deviceModule = HartLevelMonitor.UI.Shell.DeviceModuleFactory.Create(_selectedDevice);
        _deviceModule.Initialize(this);
        ConfigureUltraFlex1300ModuleIfNeeded();
    }

    private void ConfigureUltraFlex1300ModuleIfNeeded()
    {
        // Any other module kind leaves `_parameterService` null and gets no bridge.
        if (_deviceModule is not HartLevelMonitor.UI.Modules.UltraFlex1300.UltraFlex1300DeviceModule ultraFlex)
        {
            return;
        }

        // The same service instance is stored in the field and given to the bridge, so the form
        // and the bridge share it.
        var parameterService = _parameterService = new HartLevelMonitor.UI.Modules.UltraFlex1300.Services.UltraFlexParameterService(
            _hartDriver!,
            () => _deviceAddress);
        // Unit getters and IsInteractionAvailable are passed as delegates and evaluated at call
        // time; the role is passed as the value in effect now.
        var bridge = new HartLevelMonitor.UI.Modules.UltraFlex1300.UltraFlex1300ShellBridge(
            _hartDriver!,
            () => _deviceAddress,
            parameterService,
            () => ultraFlex.CurrentLengthUnit,
            () => ultraFlex.CurrentVolumeUnit,
            () => ultraFlex.CurrentTemperatureUnit,
            IsInteractionAvailable,
            _currentRole);
        // Lets the module send raw HART commands through the form's SendHartCommandAsync with an
        // explicit address.
        ultraFlex.ConfigureBridge(bridge, (cmd, addr) => SendHartCommandAsync(cmd, addr));
    }

    /// <summary>Basic DCF parameters go through the UltraFlex1300 parameter service; other modules have none.</summary>
    private Task<object?> ReadBasicParameterAsync(string name) =>
        _parameterService?.ReadAsync(name) ?? Task.FromResult<object?>(null);

    /// <summary>
    /// Same fallback as ReadBasicParameterAsync: a completed null result when no parameter service
    /// exists.
    /// </summary>
    private Task<object?> ReadBasicParameterSilentAsync(string name) =>
        _parameterService?.ReadSilentAsync(name) ?? Task.FromResult<object?>(null);

    /// <summary>
    /// Without a parameter service the write reports false and nothing is sent.
    /// </summary>
    private Task<bool> WriteBasicParameterAsync(string name, object value) =>
        _parameterService?.WriteAsync(name, value) ?? Task.FromResult(false);

    /// <summary>
    /// Both side panels get the same width, the larger of Dpi(310) and 17.7% of the client width.
    /// At scale 1, a 1600 px client gives 283, so 310 is used; 2400 px gives 425.
    /// </summary>
    private void ApplySidePanelWidth() {
        var minSidePanel = Dpi(SidePanelMinWidth);
        var proportional = (int)(ClientSize.Width * SidePanelWidthPercent);
        var sideWidth = Math.Max(minSidePanel, proportional);
        panelLeft.Width = sideWidth;
        panelRight.Width = sideWidth;
        // The minimum form size is reapplied on every call, scaled by the current DPI, to
        // Dpi(1340) by Dpi(680).
        var minWidth = Dpi(1340);
        var minHeight = Dpi(FormMinHeight);
        MinimumSize = new Size(minWidth, minHeight);
    }

    /// <summary>
    /// Shrinks the window to fit the screen's working area, then clamps it back up to MinimumSize,
    /// then centres it.
    /// </summary>
    private void FitWindowToWorkingArea() {
        var workingArea = Screen.FromControl(this).WorkingArea;
        // Leaves a Dpi(10) margin below the window. For a 728 px-high working area at scale 1, the
        // height is capped at 718.
        var height = Math.Min(Height, workingArea.Height - Dpi(WorkAreaHeightMargin));
        var width = Math.Min(Width, workingArea.Width);
        // The minimum wins over the working area, so on a screen smaller than MinimumSize the
        // window can extend past it.
        width = Math.Max(width, MinimumSize.Width);
        height = Math.Max(height, MinimumSize.Height);
        if (width != Width || height != Height)
            Size = new Size(width, height);
        // Math.Max(0, …) pins an oversized window to the working area's left and top edges instead
        // of giving it a negative offset.
        var x = workingArea.Left + Math.Max(0, (workingArea.Width - Width) / 2);
        var y = workingArea.Top + Math.Max(0, (workingArea.Height - Height) / 2);
        Location = new Point(x, y);
    }

    /// <summary>
    /// Centres the two buttons by setting left padding to half the spare width. For example, a 280
    /// px panel with 200 px of buttons and margins gets 40 px; a negative result is clamped to 0.
    /// </summary>
    private void CenterDateButtons() {
        var buttonsWidth = btnDateRead.Width + btnDateRead.Margin.Horizontal
                         + btnDateWrite.Width + btnDateWrite.Margin.Horizontal;
        var availableWidth = flowLayoutPanelDateButtons.ClientSize.Width;
        var padding = Math.Max(0, (availableWidth - buttonsWidth) / 2);
        flowLayoutPanelDateButtons.Padding = new Padding(padding, 0, 0, 0);
    }

    /// <summary>
    /// Same centring rule as CenterDateButtons, applied to the OK and Cancel buttons.
    /// </summary>
    private void CenterUserButtons() {
        var buttonsWidth = btnUserOk.Width + btnUserOk.Margin.Horizontal
                         + btnUserCancel.Width + btnUserCancel.Margin.Horizontal;
        var availableWidth = flowLayoutPanelUserButtons.ClientSize.Width;
        var padding = Math.Max(0, (availableWidth - buttonsWidth) / 2);
        flowLayoutPanelUserButtons.Padding = new Padding(padding, 0, 0, 0);
    }

    /// <summary>
    /// Only GroupBoxes placed directly in the two side panels get the title font; other direct
    /// children keep their own font.
    /// </summary>
    private void ApplySidePanelFonts() {
        foreach (var panel in (System.Windows.Forms.Panel[])[panelLeft, panelRight]) {
            foreach (Control group in panel.Controls) {
                if (group is GroupBox gb) {
                    gb.Font = AppTheme.SidePanelTitle;
                    ApplyChildFonts(gb);
                }
            }
        }
    }

    /// <summary>
    /// Recursive over every descendant. Buttons get the button font and multiline text boxes the
    /// compact monospace font; everything else, including single-line text boxes and nested
    /// containers, gets the label font.
    /// </summary>
    private static void ApplyChildFonts(Control parent) {
        foreach (Control child in parent.Controls) {
            child.Font = child switch {
                Button => AppTheme.SidePanelButton,
                TextBox tb when tb.Multiline => AppTheme.MonoCompact,
                _ => AppTheme.SidePanelLabel
            };
            if (child.HasChildren)
                ApplyChildFonts(child);
        }
    }

    /// <summary>
    /// Covers only tab pages present in tabControlMain at call time; controls added afterwards keep
    /// their own font.
    /// </summary>
    private void ApplyTabContentFonts() {
        tabControlMain.Font = AppTheme.TabContent;
        foreach (TabPage tabPage in tabControlMain.TabPages)
            ApplyTabContentFontsRecursive(tabPage);
    }

    /// <summary>
    /// GroupBoxes and controls whose font is bold keep it, but recursion still enters them, so
    /// their non-bold children get TabContent.
    /// </summary>
    private static void ApplyTabContentFontsRecursive(Control parent) {
        foreach (Control child in parent.Controls) {
            var isGroupBox = child is GroupBox;
            var childFont = child.Font;
            // The property pattern is false when Font is null, so such a control is treated as not
            // bold.
            var isBoldFont = childFont is { Bold: true };
            if (!isGroupBox && !isBoldFont)
                child.Font = AppTheme.TabContent;
            ApplyTabContentFontsRecursive(child);
        }
    }

    public void SetDeviceInfoFields(string serialNumber, string firmwareVersion, string hardwareVersion) {
        textBoxSerialNumber.Text = serialNumber;
        textBoxFirmwareVersion.Text = firmwareVersion;
        textBoxHardwareVersion.Text = hardwareVersion;
    }

    /// <summary>
    /// Shows each part as two digits, and the year as only its last two. A year ending in 05 gives
    /// 5, formatted "05".
    /// </summary>
    public void SetDeviceDate(DateTime deviceTime) {
        textBoxDay.Text = deviceTime.Day.ToString("00");
        textBoxMonth.Text = deviceTime.Month.ToString("00");
        textBoxYear.Text = (deviceTime.Year % 100).ToString("00");
    }

    public void SetDeviceManufacturerAndType(string manufacturer, string deviceType) {
        textBoxManufacturer.Text = manufacturer;
        textBoxDeviceType.Text = deviceType;
    }

    /// <summary>
    /// Serial, versions and date get placeholders, but manufacturer and type return to the device
    /// definition's values rather than placeholders.
    /// </summary>
    public void ResetDeviceInfoFields() {
        textBoxSerialNumber.Text = DeviceInfoPlaceholder;
        textBoxFirmwareVersion.Text = DeviceInfoPlaceholderShort;
        textBoxHardwareVersion.Text = DeviceInfoPlaceholderShort;
        textBoxDay.Text = "XX";
        textBoxMonth.Text = "XX";
        textBoxYear.Text = "XX";
        ApplySelectedDeviceIdentityToInfoPanel();
    }

    private string GetSelectedDeviceTypeLabel() => _selectedDevice.TypeLabel;

    private void ApplySelectedDeviceIdentityToInfoPanel() {
        SetDeviceManufacturerAndType(_selectedDevice.ManufacturerName, GetSelectedDeviceTypeLabel());
    }
    
    /// <summary>
    /// Gives the module the device-info group box as the container for its own controls.
    /// </summary>
    Control HartLevelMonitor.UI.Shell.IShellHost.DeviceInfoHost => groupBoxDeviceInfo;

    #region SETTINGS PANEL IN TABS

    /// <summary>
    /// Order matters: the window is fitted first, the connection tab is built before the module's
    /// tabs, and fonts are applied after the tabs so controls created by then are included.
    /// </summary>
    private void MainForm_Load(object? sender, EventArgs e) {
        FitWindowToWorkingArea();
        InitializeConfiguration();
        LoadLastConfigDirectory();
        CreateSettingsPanelInTab(tabPageConnection);
        _deviceModule.CreateTabs();
        _deviceModule.CreateRightPanelContent();
        // The extended-info button is added only in this case and only after the module has built
        // its right-panel content.
        if (IsHartPassport()) {
            EnsureExtendedDeviceInfoButton();
        }

        ApplyTabContentFonts();
        // Subscribes the left-panel handlers; this must run only once, since each call adds
        // another handler to every button.
        HookLeftPanelButtons();
        if (_deviceModule.Kind == DeviceKind.UltraBuoy) {
            ApplyUltraBuoyLeftPanelVisual();
        }

        InitializeRoleUi();
        InitializeLanguageMenu();

        LoadAndDisplayVersion();
        textBoxStatusLog.Text = "";
        // Runs last, so the UI state reflects the roles, language and tabs just set up.
        UpdateUIState();
    }

    /// <summary>
    /// Safe to call repeatedly: a direct child named btnExtendedDeviceInfo (searched
    /// non-recursively) makes it return before any layout change.
    /// </summary>
    private void EnsureExtendedDeviceInfoButton() {
        if (groupBoxDeviceInfo.Controls.Find("btnExtendedDeviceInfo", false).Length != 0) {
            return;
        }

        // Grows the info group by Dpi(28) and pushes the two groups below it down by the same
        // amount. The status log shrinks instead but never below Dpi(80); at scale 1, a 100 px log
        // becomes max(80, 72) = 80.
        var btnRows = Dpi(28);
        groupBoxDeviceInfo.Height += btnRows;
        groupBoxMeasurements.Top += btnRows;
        groupBoxStatusLog.Top += btnRows;
        groupBoxStatusLog.Height = Math.Max(Dpi(80), groupBoxStatusLog.Height - btnRows);

        var btn = new Button {
            Name = "btnExtendedDeviceInfo",
            Text = "Расширенная…",
            AutoSize = true,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right
        };
        btn.UseVisualStyleBackColor = true;
        // Placed about Dpi(130) from the right edge but at least Dpi(12) from the left, Dpi(30)
        // above the bottom; the Bottom|Right anchor keeps it there when the group resizes.
        btn.Location = new Point(
            Math.Max(Dpi(12), groupBoxDeviceInfo.ClientSize.Width - Dpi(130)),
            groupBoxDeviceInfo.ClientSize.Height - Dpi(30));
        btn.Click += async (_, _) => await OnExtendedDeviceInfoClick();
        groupBoxDeviceInfo.Controls.Add(btn);
        btn.BringToFront();
    }

    /// <summary>
    /// A stored English setting is replaced by Russian and saved back, so the form always starts in
    /// Russian.
    /// </summary>
    private void InitializeLanguageMenu() {
        _currentLanguage = _languageService.LoadLanguage();
        if (_currentLanguage == AppLanguage.English) {
            _currentLanguage = AppLanguage.Russian;
            _languageService.SaveLanguage(AppLanguage.Russian);
        }

        UpdateLanguageMenuChecks();
    }

    /// <summary>
    /// The English item is never checked, whatever the current language.
    /// </summary>
    private void UpdateLanguageMenuChecks() {
        languageRussianToolStripMenuItem.Checked = _currentLanguage == AppLanguage.Russian;
        languageEnglishToolStripMenuItem.Checked = false;
    }

    /// <summary>
    /// Requests for English and for the language already in use return without saving or changing
    /// the menu.
    /// </summary>
    private void SelectLanguage(AppLanguage language) {
        if (language == AppLanguage.English) {
            return;
        }

        if (_currentLanguage == language) {
            return;
        }

        _currentLanguage = language;
        _languageService.SaveLanguage(language);
        UpdateLanguageMenuChecks();
    }

    /// <summary>
    /// Called from the constructor before the driver exists, so the first UpdateStatusBar reports
    /// the link as disconnected.
    /// </summary>
    private void InitializeStatusBar() {
        toolStripStatusLabelInterface.Text = $"Интерфейс: {HartInterfaceName}";
        ResetDeviceStatus("Нет данных");
        UpdateStatusBar();
        UpdateDateTimeStatus();
    }

    private void OnStatusUpdateTimerTick(object? sender, EventArgs e) {
        UpdateDateTimeStatus();
    }

    private void UpdateStatusBar() {
        toolStripStatusLabelInterface.Text = $"Интерфейс: {HartInterfaceName}";
        toolStripStatusLabelPort.Text = $"Порт: {GetDisplayedPort()}";
        toolStripStatusLabelSpeed.Text = $"Скорость: {_currentBaudRate}";
        // A missing driver counts as disconnected.
        var isConnected = _hartDriver?.IsConnected ?? false;
        toolStripStatusLabelConnection.Text = isConnected ? "Статус связи: Ok" : "Статус связи: Отключено";
        toolStripStatusLabelConnection.ForeColor = isConnected ? Color.ForestGreen : Color.DarkRed;
    }

    /// <summary>
    /// Uses local time with minute resolution; with a one-second tick, the label updates within a
    /// second of each minute change.
    /// </summary>
    private void UpdateDateTimeStatus() {
        var now = DateTime.Now;
        toolStripStatusLabelDate.Text = $"Дата: {now:dd.MM.yyyy}";
        toolStripStatusLabelTime.Text = $"Время: {now:HH:mm}";
    }

    private void HookLeftPanelButtons() {
        btnReadConfig.Click += async (_, _) => await OnReadConfigClickAsync();
        btnWriteConfig.Click += async (_, _) => await OnWriteConfigClickAsync();
        btnSaveConfig.Click += async (_, _) => await OnSaveConfigClickAsync();
        btnLoadConfig.Click += async (_, _) => await OnLoadConfigClickAsync();
        btnOscillogram.Click += (_, _) => NavigateToEchogram();
        btnMonitor.Click += (_, _) => NavigateToTrend();
        btnDateRead.Click += async (_, _) => await OnReadDateClickAsync();
        btnDateWrite.Click += async (_, _) => await OnWriteDateClickAsync();
        btnUserOk.Click += (_, _) => ApplySelectedRole();
        btnUserCancel.Click += (_, _) => ResetRoleSelection();
        ConfigurePasswordToggleButton();
        // '\0' means no masking, so each click switches between plain text and '•' and then
        // refreshes the icon.
        btnTogglePassword.Click += (_, _) => {
            textBoxPassword.PasswordChar = textBoxPassword.PasswordChar == '\0'
                ? '•'
                : '\0';
            UpdatePasswordToggleButtonIcon();
        };

        btnReadStatusLog.Click += async (_, _) => await OnReadStatusLogClickAsync();
    }

    /// <summary>
    /// Icon size is the smaller button side minus 4, but at least 8; a 24×24 button gives 20. Old
    /// bitmaps are disposed first so repeated calls do not leak them.
    /// </summary>
    private void ConfigurePasswordToggleButton() {
        _passwordToggleIconHiddenState?.Dispose();
        _passwordToggleIconVisibleState?.Dispose();
        var iconSize = Math.Max(8, Math.Min(btnTogglePassword.Width, btnTogglePassword.Height) - 4);
        var iconColor = btnTogglePassword.ForeColor;
        _passwordToggleIconHiddenState = PasswordVisibilityIcons.CreateOpenEye(iconSize, iconColor);
        _passwordToggleIconVisibleState = PasswordVisibilityIcons.CreateSlashedEye(iconSize, iconColor);
        // Text is cleared so the centred image is the button's only content.
        btnTogglePassword.Text = string.Empty;
        btnTogglePassword.ImageAlign = ContentAlignment.MiddleCenter;
        UpdatePasswordToggleButtonIcon();
    }

    #endregion SETTINGS PANEL IN TABS

}
