namespace HartLevelMonitor.UI.Modules.Urm.Services;

/// <summary>
/// Factory for the settings-write cell lists used by the section exchanges
/// in the module.
/// </summary>
internal static class UrmSettingsCells
{
    /// <summary>
    /// Packs the cells of one section into the index/raw list the settings
    /// write takes.
    /// </summary>
    public static IReadOnlyList<(byte Index, uint Raw)> Of(params (byte Index, uint Raw)[] cells) => cells;
}
