using System.Collections.Generic;
using System.Linq;

namespace HartLevelMonitor.UI.Helpers
{
    /// <summary>
    /// Описание одного HART-параметра:
    /// идентификатор параметра, его отображаемое имя и код device-var, через который
    /// параметр читается/записывается в датчик.
    /// </summary>
    public sealed class HartParameterInfo
    {
        public HartParameterInfo(
            int code,
            byte variableAssignCode,
            byte deviceVarCode,
            string name,
            string fixedUnit,
            bool isLength)
        {
            Code = code;
            VariableAssignCode = variableAssignCode;
            DeviceVarCode = deviceVarCode;
            Name = name;
            FixedUnit = fixedUnit;
            // Values are stored as given, with no range checks. IsLength is true only for
            // parameters 1, 2, 5, 6 and 10. Those have an empty FixedUnit because their unit
            // follows the sensor's length unit.
            IsLength = isLength;
        }

        /// <summary>Параметр (1..13).</summary>
        public int Code { get; }

        /// <summary>Код назначения переменной (0..12). Совпадает с индексом в Command 0/13.</summary>
        public byte VariableAssignCode { get; }

        /// <summary>Код device-variable для Command 132/134.</summary>
        public byte DeviceVarCode { get; }

        /// <summary>Отображаемое имя параметра.</summary>
        public string Name { get; }

        /// <summary>Фиксированная единица для параметров без выбора пользователя, иначе пусто.</summary>
        public string FixedUnit { get; }

        /// <summary>True, если параметр — это длина (с привязкой к глобальной единице длины датчика).</summary>
        public bool IsLength { get; }
    }

    /// <summary>
    /// Полный спецификация доступных HART-параметров.
    ///
    /// Маппинг:
    ///   Param 1  Уровень                 → Assign=0  → DV=0
    ///   Param 2  Дистанция               → Assign=1  → DV=1
    ///   Param 3  Объем                   → Assign=2  → DV=2
    ///   Param 4  Температура электроники → Assign=3  → DV=3
    ///   Param 5  Дистанция раздела фаз   → Assign=4  → DV=4
    ///   Param 6  Уровень раздела фаз     → Assign=5  → DV=6
    ///   Param 7  Амплитуда ОИ            → Assign=6  → DV=7
    ///   Param 8  Амплитуда ПС            → Assign=7  → DV=8
    ///   Param 9  Амплитуда ПРФ           → Assign=8  → DV=9
    ///   Param 10 Слой верхнего продукта  → Assign=9  → DV=10
    ///   Param 11 Контроль работоспособности → Assign=10 → DV=11
    ///   Param 12 Качество сигнала        → Assign=11 → DV=12
    ///   Param 13 Соотношение с/ш         → Assign=12 → DV=13
    /// </summary>
    public static class HartParameterDefinitions
    {
        /// <summary>
        /// Static fields initialize in textual order, so this array must stay above the
        /// dictionaries built from it. Code, DeviceVarCode and VariableAssignCode must each be
        /// unique across rows. ToDictionary throws on a duplicate key, which makes the first use of
        /// the class fail with TypeInitializationException. In this table Code is always
        /// VariableAssignCode + 1.
        /// </summary>
        private static readonly HartParameterInfo[] _all = new[]
        {
            new HartParameterInfo(1,   0,  0, "Уровень",                      "",    isLength: true),
            new HartParameterInfo(2,   1,  1, "Дистанция",                    "",    isLength: true),
            new HartParameterInfo(3,   2,  2, "Объем",                        "",    isLength: false),
            new HartParameterInfo(4,   3,  3, "Температура электроники",      "°C",  isLength: false),
            new HartParameterInfo(5,   4,  4, "Дистанция раздела фаз",        "",    isLength: true),
            new HartParameterInfo(6,   5,  6, "Уровень раздела фаз",          "",    isLength: true),
            new HartParameterInfo(7,   6,  7, "Амплитуда ОИ",                 "отсч.", isLength: false),
            new HartParameterInfo(8,   7,  8, "Амплитуда ПС",                 "отсч.", isLength: false),
            new HartParameterInfo(9,   8,  9, "Амплитуда ПРФ",                "отсч.", isLength: false),
            new HartParameterInfo(10,  9, 10, "Слой верхнего продукта",       "",    isLength: true),
            new HartParameterInfo(11, 10, 11, "Контроль работоспособности",  "изм.", isLength: false),
            new HartParameterInfo(12, 11, 12, "Качество сигнала",             "дБ",  isLength: false),
            new HartParameterInfo(13, 12, 13, "Соотношение сигнал / шум",     "дБ",  isLength: false),
        };

        /// <summary>
        /// Keyed by the parameter number 1..13. GetByCode, IsLengthParameter and ToDeviceVarCode
        /// all read this map. A code that is missing here is treated as unknown and as not a
        /// length.
        /// </summary>
        private static readonly Dictionary<int, HartParameterInfo> _byCode =
            _all.ToDictionary(p => p.Code);

        /// <summary>
        /// Device variable 5 has no entry. From assignment 5 onward the device-var code is the
        /// assignment code plus one, so a lookup of 5 returns null and ToParamCode gives 0.
        /// </summary>
        private static readonly Dictionary<byte, HartParameterInfo> _byDeviceVar =
            _all.ToDictionary(p => p.DeviceVarCode);

        /// <summary>
        /// Assignment codes run 0..12. An unknown assignment passed to
        /// ToDeviceVarCodeFromAssignment comes back unchanged.
        /// </summary>
        private static readonly Dictionary<byte, HartParameterInfo> _byVariableAssign =
            _all.ToDictionary(p => p.VariableAssignCode);

        /// <summary>Полный список параметров.</summary>
        public static IReadOnlyList<HartParameterInfo> All => _all;

        /// <summary>Поиск по коду параметра; null если не найден.</summary>
        public static HartParameterInfo GetByCode(int code)
            => _byCode.TryGetValue(code, out var p) ? p : null;

        /// <summary>Поиск по коду device-variable; null если не найден.</summary>
        public static HartParameterInfo GetByDeviceVarCode(byte deviceVarCode)
            => _byDeviceVar.TryGetValue(deviceVarCode, out var p) ? p : null;

        /// <summary>Поиск по коду назначения переменной в Command 0/13; null если не найден.</summary>
        public static HartParameterInfo GetByVariableAssignCode(byte variableAssignCode)
            => _byVariableAssign.TryGetValue(variableAssignCode, out var p) ? p : null;

        /// <summary>
        /// Конвертирует код параметра в код device-variable для Command 132/134 через таблицу.
        /// Для неизвестных кодов возвращает (paramCode - 1).
        /// </summary>
        public static byte ToDeviceVarCode(int paramCode)
        {
            // Known codes go through the table, so parameter 6 gives device variable 6, not 5. An
            // unknown code gives paramCode − 1 cast to a byte without overflow checking: 20 gives
            // 19, and 0 gives 255.
            if (_byCode.TryGetValue(paramCode, out var p))
                return p.DeviceVarCode;
            // Безопасный fallback для неизвестных кодов (старое поведение).
            return (byte)(paramCode - 1);
        }

        /// <summary>Конвертирует код назначения переменной в device-var; если не найден, возвращает исходный код.</summary>
        public static byte ToDeviceVarCodeFromAssignment(byte variableAssignCode)
            => _byVariableAssign.TryGetValue(variableAssignCode, out var p) ? p.DeviceVarCode : variableAssignCode;

        /// <summary>Конвертирует device-var исходную обратно в код параметра; 0 если не найден.</summary>
        public static int ToParamCode(byte deviceVarCode)
            => _byDeviceVar.TryGetValue(deviceVarCode, out var p) ? p.Code : 0;

        /// <summary>True, если у параметра задан признак IsLength.</summary>
        public static bool IsLengthParameter(int paramCode)
            => _byCode.TryGetValue(paramCode, out var p) && p.IsLength;
    }
}
