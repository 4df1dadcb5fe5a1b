using HartLevelMonitor.Core.Devices;
using HartLevelMonitor.Drivers;
using HartLevelMonitor.UI.Shell;
using HartLevelMonitor.UI.Services;

namespace HartLevelMonitor.UI.Shell;

/// <summary>Состав вкладок и панелей отличается по типу устройства.</summary>
public interface IDeviceModule : IDisposable
{
    /// <summary>
    /// Call order per the member summaries: Initialize, then CreateTabs, then
    /// CreateRightPanelContent. A module without its own echogram or trend tab returns null for
    /// their names; the Dcf profile is the usual one. Modules are disposable, so whoever holds one must
    /// dispose it.
    /// </summary>
    DeviceKind Kind { get; }
    IDeviceDefinition Device { get; }

    /// <summary>Вызывается до открытия страниц.</summary>
    void Initialize(IShellHost host);

    /// <summary>Создаёт вкладки устройства.</summary>
    void CreateTabs();

    /// <summary>Имя вкладки в левой панели с эхограммой. Null — без переключения.</summary>
    string? LeftPanelEchogramTabName { get; }

    /// <summary>Имя вкладки с трендом в левой панели. Null — без переключения.</summary>
    string? LeftPanelTrendTabName { get; }

    /// <summary>Профиль правой панели для подключения.</summary>
    DeviceShellProfile ShellProfile { get; }

    /// <summary>Страницы правой панели и левой панели (эхограмма, калибровка). Вызывается после CreateTabs.</summary>
    void CreateRightPanelContent();

    /// <summary>Фильтр вкладок по роли.</summary>
    void ApplyRole(UserRole role);

    /// <summary>Вызывается при успешном подключении.</summary>
    void OnConnected(HartSerialDriver driver, byte[] deviceAddress);

    /// <summary>Проверка изделия по CMD0 сразу после подключения.</summary>
    void ValidateDeviceIdentity(byte[] cmd0Address);

    /// <summary>Опросы и UI после подключения.</summary>
    Task OnAfterConnectedAsync();

    /// <summary>Специфичные для устройства поля в окно состояния HART.</summary>
    Task AppendDeviceSpecificStatusAsync(Action<string> appendLine);

    /// <summary>Вызывается перед закрытием порта.</summary>
    Task PrepareForDisconnectAsync();

    /// <summary>Вызывается при отключении.</summary>
    void OnDisconnected();
}
