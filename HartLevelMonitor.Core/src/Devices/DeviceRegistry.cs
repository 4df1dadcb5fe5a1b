using System.Collections.Generic;
using System.Linq;

namespace HartLevelMonitor.Core.Devices
{
    /// <summary>
    /// Реестр известных оболочке устройств. Наполняется здесь же, потому что
    /// новое семейство = новый файл + одна строка добавления → соблюдается
    /// принцип открытости/закрытости (OCP).
    /// </summary>
    public sealed class DeviceRegistry
    {
        private readonly IReadOnlyList<IDeviceDefinition> _devices;

        /// <summary>
        /// Only UltraFlex 1300 is registered by default. Find returns null for Urm and UltraBuoy
        /// unless they are passed to the other constructor.
        /// </summary>
        public DeviceRegistry()
            : this(new IDeviceDefinition[]
            {
                new UltraFlex1300DeviceDefinition(),
            })
        {
        }

        public DeviceRegistry(IEnumerable<IDeviceDefinition> devices)
        {
            // A null sequence gives an empty registry. The input is copied, so later changes to it
            // have no effect here. If two definitions share a Kind, Find returns the first one.
            _devices = devices?.ToList() ?? new List<IDeviceDefinition>();
        }

        public IReadOnlyList<IDeviceDefinition> All => _devices;

        /// <summary>Возвращает описание по типу или <c>null</c>, если тип не зарегистрирован.</summary>
        public IDeviceDefinition? Find(DeviceKind kind) =>
            _devices.FirstOrDefault(d => d.Kind == kind);

        /// <summary>Возвращает описание по типу; предполагается, что регистрация есть.</summary>
        public IDeviceDefinition Get(DeviceKind kind) =>
            Find(kind) ?? throw new KeyNotFoundException($"Устройство {kind} не зарегистрировано в DeviceRegistry.");
    }
}
