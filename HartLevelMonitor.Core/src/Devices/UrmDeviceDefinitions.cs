/*
 * Describes three instrument models: their names, manufacturer, optional DCF file and expected
 * identity bytes. Matches checks the first two bytes of a command-0 address against those codes.
 * The URM definition accepts either of two manufacturer codes with device type 1. UltraFlex 1300
 * accepts only 166 and 33 and names a DCF file. The buoy definition has no codes, so it rejects
 * every address. None of the classes holds instance state.
 */
using System.Collections.Generic;

namespace HartLevelMonitor.Core.Devices
{
    /// <summary>
    /// Линейка «УРМ» — ультразвуковые расходомеры-счётчики.
    /// </summary>
    public sealed class UrmDeviceDefinition : IDeviceDefinition
    {
        /// <summary>Условный код-заглушка, с которого стартует серия УРМ.</summary>
        public const byte TemporaryManufacturerIdRaw = (byte)'>';
        /// <summary>
        /// Matches compares byte 0 against the Address constants (190 and 132), not against the Raw
        /// constants.
        /// </summary>
        public const byte TemporaryManufacturerIdAddress = 190;

        /// <summary>Код производителя, по которому прибор распознаётся наряду с условным.</summary>
        public const byte FieldManufacturerIdRaw = 4;
        public const byte FieldManufacturerIdAddress = 132;

        public const byte TemporaryDeviceType = 1;

        /// <summary>
        /// The current-flow default is CurrentFlowUnits[0], but the total-flow default is
        /// TotalFlowUnits[1].
        /// </summary>
        public const string DefaultCurrentFlowUnit = "м³/ч";
        public const string DefaultTotalFlowUnit = "м³";

        public DeviceKind Kind => DeviceKind.Urm;

        public string DisplayName => "УРМ";

        public string FullDisplayName => "Ультразвуковой расходомер-счётчик УРМ";

        public string WindowTitle => FullDisplayName;

        public string TypeLabel => WindowTitle;

        public string ManufacturerName => "ООО «Пример-Прибор»";

        public string? DefaultDcfFileName => null;

        /// <summary>
        /// This reports only 132, while Matches also accepts 190 in byte 0.
        /// </summary>
        public byte? ExpectedManufacturerId => FieldManufacturerIdAddress;

        public byte? ExpectedDeviceType => TemporaryDeviceType;

        /// <summary>
        /// Единицы текущего расхода и накопленного объёма.
        /// </summary>
        public static readonly IReadOnlyList<string> CurrentFlowUnits = new string[] { "м³/ч", "л/ч" };
        /// <summary>
        /// The two lists give litres and cubic metres in opposite orders, so the same index names
        /// different kinds of unit in each list.
        /// </summary>
        public static readonly IReadOnlyList<string> TotalFlowUnits = new string[] { "л", "м³" };

        public bool Matches(byte[] cmd0Address)
        {
            // A null array or one shorter than two bytes returns false instead of throwing. Bytes
            // after index 1 are ignored.
            if (cmd0Address is null || cmd0Address.Length < 2)
            {
                return false;
            }

            // Прибор серии может отвечать как назначенным, так и условным
            // кодом производителя.
            if (cmd0Address[0] != FieldManufacturerIdAddress && cmd0Address[0] != TemporaryManufacturerIdAddress)
            {
                return false;
            }

            // Example: {132, 1} and {190, 1} match, while {132, 2} fails here.
            if (cmd0Address[1] != TemporaryDeviceType)
            {
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Зарегистрированное устройство с известным HART-адресом — можно подгружать
    /// DCF-конфигурацию автоматически при обнаружении.
    /// </summary>
    public sealed class UltraFlex1300DeviceDefinition : IDeviceDefinition
    {
        public DeviceKind Kind => DeviceKind.UltraFlex1300;

        public string DisplayName => "УЛЬТРАФЛЕКС 1300";

        public string WindowTitle => DisplayName;

        public string TypeLabel => WindowTitle;

        public string ManufacturerName => "КРОНЕ-Автоматика";

        public string? DefaultDcfFileName => DefaultDcfFile;

        public const string DefaultDcfFile = "ru_original.DCF";

        public const byte KnownManufacturerId = 166;
        public const byte KnownDeviceType = 33;

        public byte? ExpectedManufacturerId => KnownManufacturerId;
        public byte? ExpectedDeviceType => KnownDeviceType;

        /// <summary>
        /// The expected values are constants, so HasValue is always true and the test reduces to
        /// byte 0 == 166 and byte 1 == 33. For example, {166, 33, 5} matches and {166, 34} fails at
        /// the second check.
        /// </summary>
        public bool Matches(byte[] cmd0Address)
        {
            if (cmd0Address is null || cmd0Address.Length < 2)
            {
                return false;
            }

            // На линии может оказаться устройство другой модели того же
            // вендора — проверка подтверждает именно UltraFlex 1300.
            if (ExpectedManufacturerId.HasValue && cmd0Address[0] != ExpectedManufacturerId.Value)
            {
                return false;
            }

            if (ExpectedDeviceType.HasValue && cmd0Address[1] != ExpectedDeviceType.Value)
            {
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Буйковый уровнемер «УЛЬТРАБУЙ». Коды HART для него пока не назначены,
    /// поэтому <see cref="Matches"/> возвращает false.
    /// </summary>
    public sealed class UltraBuoyDeviceDefinition : IDeviceDefinition
    {
        public DeviceKind Kind => DeviceKind.UltraBuoy;

        public string DisplayName => "УЛЬТРАБУЙ";

        public string WindowTitle => "Уровнемер буйкового типа «УЛЬТРАБУЙ»";

        public string TypeLabel => DisplayName;

        public string ManufacturerName => "ООО «Пример-Прибор»";

        public string? DefaultDcfFileName => null;

        public byte? ExpectedManufacturerId => null;

        public byte? ExpectedDeviceType => null;

        /// <summary>
        /// Both codes are null, so this is false and Matches returns false at its first check,
        /// before the array is even examined.
        /// </summary>
        public bool IsIdentityConfigured => ExpectedManufacturerId is not null && ExpectedDeviceType is not null;

        public bool Matches(byte[] cmd0Address)
        {
            if (!IsIdentityConfigured)
            {
                return false;
            }

            if (cmd0Address is null || cmd0Address.Length < 2)
            {
                return false;
            }

            // These lifted comparisons of byte with byte? are reached only once both codes are
            // set.
            if (cmd0Address[0] != ExpectedManufacturerId)
            {
                return false;
            }

            if (cmd0Address[1] != ExpectedDeviceType)
            {
                return false;
            }

            return true;
        }
    }
}
