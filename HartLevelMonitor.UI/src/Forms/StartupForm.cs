/*
 * A login dialog that fills a drop-down with every device in the DeviceRegistry and preselects the
 * first one. On «Войти» it stores the chosen device, the User role and a fixed login, then closes
 * with DialogResult.OK. «Отмена» closes with DialogResult.Cancel and leaves SelectedDevice null.
 * The caller reads the Selected* properties after the dialog closes.
 */
using HartLevelMonitor.Core.Devices;
using HartLevelMonitor.UI.Helpers;
using HartLevelMonitor.UI.Shell;

namespace HartLevelMonitor.UI.Forms;

/// <summary>Окно входа в ULTRA Device Manager: устройство и заглушка профиля.</summary>
public sealed class StartupForm : Form
{
    private const string DialogTitle = "Вход в ULTRA Device Manager";
    private const string DeviceLabelText = "Устройство:";
    private const string LoginButtonText = "Войти";
    private const string CancelButtonText = "Отмена";

    /// <summary>Логин по умолчанию (смена роли — на сайдбаре главного окна, здесь только устройство).</summary>
    private const string DefaultLogin = "user";

    /// <summary>
    /// Height of the device row; HintRowHeight is the height of the row below it that holds the
    /// login hint.
    /// </summary>
    private const int FieldRowHeight = 32;
    private const int HintRowHeight = 40;

    private readonly DeviceRegistry _deviceRegistry;

    private ComboBox _deviceCombo = null!;
    private Button _loginButton = null!;
    private Button _cancelButton = null!;
    private Label _errorLabel = null!;

    /// <summary>Активный пользователь — заглушка: фиксированный логин.</summary>
    public string SelectedLogin { get; private set; } = DefaultLogin;

    public StartupForm(DeviceRegistry deviceRegistry)
    {
        // A null registry is rejected here, before any controls are built.
        _deviceRegistry = deviceRegistry ?? throw new ArgumentNullException(nameof(deviceRegistry));

        BuildForm();
        PopulateDevices();
    }

    public IDeviceDefinition? SelectedDevice { get; private set; }
    /// <summary>
    /// Falls back to Unknown when no device has been chosen yet, for example after Cancel.
    /// </summary>
    public DeviceKind SelectedDeviceKind => SelectedDevice?.Kind ?? DeviceKind.Unknown;
    /// <summary>
    /// Holds the enum's default value until OnLoginClick sets it to User.
    /// </summary>
    public UserRole SelectedRole { get; private set; }

    private void BuildForm()
    {
        Text = DialogTitle;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        BackColor = SystemColors.Control;
        ClientSize = new Size(420, 260);
        Font = AppTheme.Label;
        KeyPreview = true;

        // Иконка логотипа (Assets\logo.ico): отображается и на панели задач, и в самом окне.
        // Если файла нет — окно работает с иконкой по умолчанию.
        try
        {
            // The icon path is resolved four directory levels above the application base
            // directory. A missing file skips the assignment, and any exception while loading it
            // is swallowed by the catch below.
            var iconPath = Path.Combine(
                AppContext.BaseDirectory, "..", "..", "..", "..",
                "Assets", "logo.ico");
            if (File.Exists(iconPath))
            {
                Icon = new Icon(iconPath);
            }
        }
        catch
        {
            // ignore broken/locked icon, the default Windows icon stays in place
        }

        var header = BuildHeaderPanel();
        var fields = BuildFieldsPanel();
        var buttons = BuildButtonBar();

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(0),
            BackColor = SystemColors.Control,
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // Header 74 px and button bar 56 px; with a client height of 260, the fields row gets the
        // remaining 130 px.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 74f));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 56f));

        layout.Controls.Add(header, 0, 0);
        layout.Controls.Add(fields, 0, 1);
        layout.Controls.Add(buttons, 0, 2);

        Controls.Add(layout);

        // Enter runs the login handler. Esc presses the cancel button, whose DialogResult.Cancel
        // closes the dialog.
        AcceptButton = _loginButton;
        CancelButton = _cancelButton;
    }

    private static Panel BuildHeaderPanel()
    {
        var panel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = AppTheme.BrandPrimary,
        };

        var title = new Label
        {
            Text = "ULTRA Device Manager",
            Font = AppTheme.HeaderLarge,
            ForeColor = Color.White,
            BackColor = Color.Transparent,
            AutoSize = false,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
        };

        panel.Controls.Add(title);
        return panel;
    }

    private TableLayoutPanel BuildFieldsPanel()
    {
        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 3,
            Padding = new Padding(24, 24, 24, 8),
            BackColor = SystemColors.Control,
        };

        // A fixed 100 px column holds the field label; the combo box takes the rest of the width.
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100f));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

        table.RowStyles.Add(new RowStyle(SizeType.Absolute, FieldRowHeight));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, HintRowHeight));
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        // DropDownList allows only listed entries, so SelectedItem is either a DeviceComboItem or
        // null.
        _deviceCombo = new ComboBox
        {
            Dock = DockStyle.Fill,
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font = AppTheme.Label,
            Margin = new Padding(0, 4, 0, 4),
        };

        // Логин фиксированный (заглушка), никакой настройки отдельной записи —
        // информационная подсказка со ссылкой на смену роли через сайдбар.
        var loginHint = new Label
        {
            Text = "Вход под пользователем. Смена роли - на левой панели главного окна.",
            Dock = DockStyle.Fill,
            AutoSize = false,
            Font = AppTheme.Hint,
            ForeColor = SystemColors.GrayText,
            TextAlign = ContentAlignment.TopLeft,
            Margin = new Padding(0, 8, 0, 0),
        };

        // Empty until a login attempt fails; it spans both columns in the last, stretching row.
        _errorLabel = new Label
        {
            Dock = DockStyle.Fill,
            AutoSize = false,
            Font = AppTheme.Hint,
            ForeColor = Color.Firebrick,
            TextAlign = ContentAlignment.MiddleLeft,
            Text = string.Empty,
        };

        table.Controls.Add(CreateFieldLabel(DeviceLabelText), 0, 0);
        table.Controls.Add(_deviceCombo, 1, 0);
        table.Controls.Add(loginHint, 0, 1);
        table.SetColumnSpan(loginHint, 2);
        table.Controls.Add(_errorLabel, 0, 2);
        table.SetColumnSpan(_errorLabel, 2);

        return table;
    }

    private static Label CreateFieldLabel(string text)
    {
        return new Label
        {
            Text = text,
            AutoSize = false,
            Dock = DockStyle.Fill,
            Font = AppTheme.Label,
            TextAlign = ContentAlignment.MiddleLeft,
            Margin = new Padding(0, 0, 8, 0),
        };
    }

    private FlowLayoutPanel BuildButtonBar()
    {
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Padding = new Padding(12, 10, 24, 12),
            BackColor = SystemColors.Control,
        };

        _loginButton = new Button
        {
            Text = LoginButtonText,
            Size = new Size(110, 30),
            Font = AppTheme.ButtonBold,
            Margin = new Padding(0),
        };
        _loginButton.Click += (_, _) => OnLoginClick();

        _cancelButton = new Button
        {
            Text = CancelButtonText,
            DialogResult = DialogResult.Cancel,
            Size = new Size(110, 30),
            Font = AppTheme.Button,
            Margin = new Padding(0, 0, 8, 0),
        };

        // With RightToLeft flow, the first-added login button ends up rightmost, and cancel sits
        // to its left, separated by its 8 px right margin.
        panel.Controls.Add(_loginButton);
        panel.Controls.Add(_cancelButton);

        return panel;
    }

    // ── события ───────────────────────────────────────────────────────────────

    private void PopulateDevices()
    {
        _deviceCombo.Items.Clear();
        foreach (var def in _deviceRegistry.All)
        {
            // Each definition is wrapped so that the combo box displays DisplayName while keeping
            // the definition object.
            _deviceCombo.Items.Add(new DeviceComboItem(def));
        }

        // With an empty registry nothing is selected, and pressing login then shows the error
        // text.
        if (_deviceCombo.Items.Count > 0)
        {
            _deviceCombo.SelectedIndex = 0;
        }
    }

    private void OnLoginClick()
    {
        // With nothing selected, the message is shown and the dialog stays open with its result
        // unchanged.
        if (_deviceCombo.SelectedItem is not DeviceComboItem deviceItem)
        {
            _errorLabel.Text = "Выберите устройство.";
            return;
        }

        SelectedDevice = deviceItem.Device;
        // Ролью управляют через сайдбар главного окна — при входе по умолчанию «Пользователь».
        SelectedRole = UserRole.User;
        SelectedLogin = DefaultLogin;

        // The OK result tells the caller that SelectedDevice, SelectedRole and SelectedLogin have
        // been filled in.
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Combo box entry that holds one device definition and renders as its DisplayName.
    /// </summary>
    private sealed class DeviceComboItem
    {
        public DeviceComboItem(IDeviceDefinition device)
        {
            Device = device;
        }

        public IDeviceDefinition Device { get; }

        public override string ToString() => Device.DisplayName;
    }
}
