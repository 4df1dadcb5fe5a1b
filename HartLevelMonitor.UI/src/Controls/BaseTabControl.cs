using HartLevelMonitor.Drivers;
using HartLevelMonitor.UI.Helpers;

namespace HartLevelMonitor.UI.Controls;

/// <summary>
/// Основа вкладок прибора: подключение, журнал и состояние кнопок. Кнопки чтения доступны, пока
/// есть связь; кнопка записи заблокирована, пока её не откроет <see cref="UnlockWriteButton"/>
/// (после чтения или ручного изменения значения), и снова блокируется при смене подключения.
/// </summary>
public class BaseTabControl : UserControl
{
    private readonly HashSet<Button> _unlockedWriteButtons = new();

    /// <summary>Сообщение для журнала окна.</summary>
    public event EventHandler<string>? LogMessage;

    public HartSerialDriver? HartDriver { get; private set; }

    public byte[]? DeviceAddress { get; private set; }

    /// <summary>Были ли значения вкладки прочитаны из прибора при текущем подключении.</summary>
    public bool HasBeenRead { get; protected set; }

    protected List<Button> ReadButtons { get; } = new();

    protected List<Button> WriteButtons { get; } = new();

    protected float DpiScale => this.GetDpiScale();

    /// <summary>Запоминает подключение и строит вкладку.</summary>
    public void Initialize(HartSerialDriver? hartDriver, byte[]? deviceAddress)
    {
        HartDriver = hartDriver;
        DeviceAddress = deviceAddress;
        CreateUI();
        OnInitialized();
        RefreshButtonStates();
    }

    /// <summary>Новое подключение или отключение (null): записи снова заблокированы до чтения.</summary>
    public void UpdateConnection(HartSerialDriver? hartDriver, byte[]? deviceAddress)
    {
        HartDriver = hartDriver;
        DeviceAddress = deviceAddress;
        HasBeenRead = false;
        _unlockedWriteButtons.Clear();
        OnConnectionUpdated();
    }

    public bool IsInteractionAvailable() => HartDriver?.IsConnected == true && DeviceAddress != null;

    /// <summary>Имена параметров вкладки для общего чтения; null — вкладка их не даёт.</summary>
    public virtual IReadOnlyList<string>? GetParameterNames() => null;

    /// <summary>Показывает значение, прочитанное или загруженное извне; false — параметр не этой вкладки.</summary>
    public virtual bool ApplyParameterValue(string parameterName, object value) => false;

    public virtual void SetButtonsEnabled(bool enabled)
    {
        var available = enabled && IsInteractionAvailable();
        SetButtonListEnabled(ReadButtons, available);
        foreach (var button in WriteButtons)
            button.Enabled = available && _unlockedWriteButtons.Contains(button);
    }

    protected virtual void CreateUI()
    {
    }

    protected virtual void OnInitialized()
    {
    }

    protected virtual void OnConnectionUpdated() => RefreshButtonStates();

    protected virtual void RefreshButtonStates() => SetButtonsEnabled(true);

    protected virtual void InitializeComponent()
    {
        AutoScaleMode = AutoScaleMode.Dpi;
    }

    protected void UnlockWriteButton(Button button)
    {
        _unlockedWriteButtons.Add(button);
        button.Enabled = IsInteractionAvailable();
    }

    protected static void SetButtonListEnabled(IEnumerable<Button> buttons, bool enabled)
    {
        foreach (var button in buttons)
            button.Enabled = enabled;
    }

    protected void AppendLog(string message) => LogMessage?.Invoke(this, message);

    protected int Dpi(int value) => DpiHelper.ScaleDpi(this, value);

    protected Size DpiSize(int width, int height) => DpiHelper.ScaleSize(this, width, height);

    protected Padding DpiPadding(int all) => DpiHelper.ScalePadding(this, all);

    protected Padding DpiPadding(int left, int top, int right, int bottom) =>
        DpiHelper.ScalePadding(this, left, top, right, bottom);
}
