namespace HartLevelMonitor.Core.Devices.Urm
{
    /// <summary>
    /// Общий снимок интерфейсных опций: какой выход активен и что включено в
    /// «Дополнительных сервисах».
    /// </summary>
    public sealed record UrmInterfaces(
        UrmOutputInterface Output,
        UrmServices Services);
}
