/*
 * Holds the two output-quantity codes and maps a code to the caption for the scale maximum. Code 1
 * or 2 adds its unit, and any other code, such as 0, gets the bare caption.
 */
namespace HartLevelMonitor.Core.Devices.Urm
{
    /// <summary>
    /// Код величины, выводимой в интерфейс: 1 — л/ч, 2 — м³/ч.
    /// </summary>
    public static class UrmOutputQuantity
    {
        public const uint LitersPerHour = 1;
        public const uint CubicMetersPerHour = 2;

        public static string ScaleCaption(uint quantityCode) => quantityCode switch
        {
            LitersPerHour => "Максимальное значение (л/ч)",
            CubicMetersPerHour => "Максимальное значение (м³/ч)",
            _ => "Максимальное значение",
        };
    }
}
