namespace HartLevelMonitor.UI.Shell;

/// <summary>Главное окно, как его видят модули устройств.</summary>
public interface IShellHost
{
    /// <summary>Основной набор вкладок.</summary>
    TabControl MainTabControl { get; }

    /// <summary>Панель измеренных значений.</summary>
    Control MeasuredValuesHost { get; }

    /// <summary>Панель сведений о приборе.</summary>
    Control DeviceInfoHost { get; }

    /// <summary>Обновить доступность кнопок окна.</summary>
    void RequestUIUpdate();

    /// <summary>Вкладка по имени, в том числе убранная из видимого набора.</summary>
    TabPage? FindTabPage(string name);

    void AppendLog(string message);

    void SetDeviceManufacturerAndType(string manufacturer, string deviceType);

    void SetDeviceInfoFields(string serialNumber, string firmwareVersion, string hardwareVersion);

    void SetDeviceDate(DateTime deviceTime);

    void ResetDeviceInfoFields();

    /// <summary>Название идущего теста в строке состояния; null — тест не идёт.</summary>
    void SetRunningTest(string? title);
}

/// <summary>Роль пользователя; значение — индекс в списке ролей, в users.json хранится имя.</summary>
public enum UserRole
{
    User = 0,
    Service = 1,
}

/// <summary>Профиль правой панели подключения.</summary>
public enum DeviceShellProfile
{
    /// <summary>Параметры из DCF-конфигурации.</summary>
    Dcf,

    /// <summary>Паспорт HART-прибора без DCF.</summary>
    HartPassport,

    /// <summary>Карта параметров ещё не задана.</summary>
    Placeholder,
}
