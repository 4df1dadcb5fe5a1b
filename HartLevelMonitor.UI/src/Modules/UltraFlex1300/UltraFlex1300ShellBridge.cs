using HartLevelMonitor.Drivers;
using HartLevelMonitor.UI.Helpers;
using HartLevelMonitor.UI.Modules.UltraFlex1300.Services;
using HartLevelMonitor.UI.Shell;
namespace HartLevelMonitor.UI.Modules.UltraFlex1300;
/// <summary>
/// Мост между оболочкой и существующим device-specific UI.
/// </summary>
public sealed class UltraFlex1300ShellBridge
{
    /// <summary>
    /// Every argument except the role is required. The delegates are stored, not called, so each
    /// read sees the address and units current at that moment.
    /// </summary>
    public UltraFlex1300ShellBridge(
        HartSerialDriver hartDriver,
        Func<byte[]> getDeviceAddress,
        UltraFlexParameterService parameters,
        Func<LengthUnitConverter.LengthUnit> getCurrentLengthUnit,
        Func<VolumeUnitConverter.VolumeUnit> getCurrentVolumeUnit,
        Func<TemperatureUnitConverter.TemperatureUnit> getCurrentTemperatureUnit,
        Func<bool> isInteractionAvailable,
        UserRole initialRole)
    {
        // Null arguments fail here at construction instead of at first use from the tab.
        HartDriver = hartDriver ?? throw new ArgumentNullException(nameof(hartDriver));
        GetDeviceAddress = getDeviceAddress ?? throw new ArgumentNullException(nameof(getDeviceAddress));
        Parameters = parameters ?? throw new ArgumentNullException(nameof(parameters));
        GetCurrentLengthUnit = getCurrentLengthUnit ?? throw new ArgumentNullException(nameof(getCurrentLengthUnit));
        GetCurrentVolumeUnit = getCurrentVolumeUnit ?? throw new ArgumentNullException(nameof(getCurrentVolumeUnit));
        GetCurrentTemperatureUnit = getCurrentTemperatureUnit ?? throw new ArgumentNullException(nameof(getCurrentTemperatureUnit));
        IsInteractionAvailable = isInteractionAvailable ?? throw new ArgumentNullException(nameof(isInteractionAvailable));
        // This is a snapshot of the role at creation time. Role changes made later in the shell
        // are not reflected in this value.
        InitialRole = initialRole;
    }

    /// <summary>Базовый HART-драйвер приложения.</summary>
    public HartSerialDriver HartDriver { get; }

    /// <summary>Адрес текущего устройства.</summary>
    public Func<byte[]> GetDeviceAddress { get; }

    /// <summary>Сервис чтения и записи параметров устройства.</summary>
    public UltraFlexParameterService Parameters { get; }

    /// <summary>Чтение обычного параметра без обязательного входа в diagnostic-mode.</summary>
    public Func<string, Task<object?>> ReadBasicParameterAsync { get => name => Parameters.ReadAsync(name, true); }

    /// <summary>Запись обычного параметра с обработкой diagnostic-mode.</summary>
    public Func<string, object?, Task<bool>> WriteBasicParameterAsync { get => (name, value) => Parameters.WriteAsync(name, value); }

    /// <summary>Тихое чтение параметра для фоновых обновлений.</summary>
    public Func<string, Task<object?>> ReadBasicParameterSilentAsync { get => name => Parameters.ReadSilentAsync(name); }

    /// <summary>Проверка лимита символов для текстового параметра, согласованного с прибором.</summary>
    public Func<string, int?> GetParameterMaxLength { get => name => Parameters.GetParameterMaxLength(name); }

    /// <summary>Текущая единица длины в UI.</summary>
    public Func<LengthUnitConverter.LengthUnit> GetCurrentLengthUnit { get; }

    /// <summary>Текущая единица объёма в UI.</summary>
    public Func<VolumeUnitConverter.VolumeUnit> GetCurrentVolumeUnit { get; }

    /// <summary>Текущая единица температуры в UI.</summary>
    public Func<TemperatureUnitConverter.TemperatureUnit> GetCurrentTemperatureUnit { get; }

    /// <summary>Доступен ли текущий режим взаимодействия с устройством.</summary>
    public Func<bool> IsInteractionAvailable { get; }

    /// <summary>Роль пользователя на момент создания вкладки.</summary>
    public UserRole InitialRole { get; }
}
