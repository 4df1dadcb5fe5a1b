/*
 * Casts a role byte to UrmAccessLevel and returns its caption; codes 0–3 have names, and any other
 * byte, such as 7, gives the unknown caption with the number.
 */
namespace HartLevelMonitor.Core.Devices.Urm
{
    /// <summary>
    /// Коды ролей доступа УРМ.
    /// </summary>
    public enum UrmAccessLevel : byte
    {
        None = 0,
        User = 1,
        Service = 2,
        Factory = 3,
    }

    public static class UrmAccessLevels
    {
        public static string Describe(byte code) => (UrmAccessLevel)code switch
        {
            UrmAccessLevel.None => "без роли",
            UrmAccessLevel.User => "пользователь",
            UrmAccessLevel.Service => "сервис",
            UrmAccessLevel.Factory => "завод",
            _ => $"неизвестная ({code})",
        };
    }
}
