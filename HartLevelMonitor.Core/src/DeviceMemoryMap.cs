/*
 * Supplies descriptions of device memory parameters and turns their raw bytes into display text.
 * Every public lookup in DeviceMemoryMap reads from ConfigurationManager.CurrentConfiguration and
 * first requires IsConfigurationLoaded, throwing InvalidOperationException otherwise.
 * GetParameterByAddress gets that check, and the empty-list check, by going through
 * GetAllParameters. A private method builds a fixed list of parameters in code, apart from the
 * configuration. Each DeviceMemoryParameter carries a four-byte address, a type name, string
 * limits and defaults, a response code and the bytes in RawValue, and GetFormattedValue decodes
 * RawValue according to Type, falling back to hexadecimal.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HartLevelMonitor.Core
{
    /// <summary>
    /// Карта памяти HART устройства
    /// </summary>
    public static class DeviceMemoryMap
    {
        /// <summary>
        /// Получить все параметры памяти (только из загруженного DCF файла)
        /// </summary>
        public static List<DeviceMemoryParameter> GetAllParameters()
        {
            // Проверяем, что конфигурация загружена
            if (!ConfigurationManager.IsConfigurationLoaded)
            {
                // Callers must load the configuration before any lookup. The check runs on every
                // call and nothing is cached in this class, so a configuration loaded later is
                // picked up on the next call.
                throw new InvalidOperationException(
                    "DCF конфигурация не загружена. Программа не может работать без файла конфигурации.\n" +
                    "Убедитесь, что DCF файл находится в папке 'Config' и программа была запущена корректно."
                );
            }
            
            // Загружаем только из конфигурации 
            var parameters = ConfigurationManager.CurrentConfiguration.GetAllMemoryParameters();
            
            // An empty parameter list is treated as a broken DCF file and is not returned. Every
            // caller of GetAllParameters, GetParameterByAddress included, therefore gets either at
            // least one parameter or an exception.
            if (parameters.Count == 0)
            {
                throw new InvalidOperationException(
                    "DCF файл не содержит параметров памяти. Проверьте корректность DCF файла.\n" +
                    "Убедитесь, что в DCF файле присутствует секция [EeMap] с параметрами устройства."
                );
            }

            // The list is returned as received, with no copying or sorting here. Its order is the
            // configuration's order, and that order also decides which entry List.Find picks in
            // GetParameterByAddress.
            return parameters;
        }
        
        /// <summary>
        /// Получить параметры итерации из загруженного DCF файла
        /// </summary>
        public static List<DeviceMemoryParameter> GetParametersByArea(int filterValue)
        {
            // This is the same guard as in GetAllParameters, but there is no empty-list check
            // after it, so whatever list the configuration returns, empty or not, reaches the
            // caller.
            if (!ConfigurationManager.IsConfigurationLoaded)
            {
                throw new InvalidOperationException(
                    "DCF конфигурация не загружена. Программа не может работать без файла конфигурации.\n" +
                    "Убедитесь, что DCF файл находится в папке 'Config' и программа была запущена корректно."
                );
            }

            // filterValue goes to GetMemoryParametersByArea unchanged, with no range check here.
            return ConfigurationManager.CurrentConfiguration.GetMemoryParametersByArea(filterValue);
        }

        /// <summary>
        /// Статические параметры (не зависят от DCF файла)
        /// </summary>
        private static List<DeviceMemoryParameter> GetStaticParameters()
        {
            // Builds a fresh list of new objects on each call, so callers can change RawValue or
            // ResponseCode on the entries without affecting later calls. Area is never set and
            // stays 0 in every entry. Min and Max are plain strings, including the literal "None"
            // for some entries, and nothing here parses them. Default and ExpectedValue are
            // separate values; for the second identifier byte, for example, they are 0 and 60.
            return new List<DeviceMemoryParameter>
            {
                // Версия АО
                new DeviceMemoryParameter
                {
                    // Each address is four bytes: 0x01, 0x00, the offset and the size, and in
                    // every entry the last byte equals Size. Offsets are packed back to back, each
                    // one being the previous offset plus the previous size. The one-byte entry at
                    // 0x0B is followed by the four-byte float at 0x0C, and the next float starts
                    // at 0x0C + 4 = 0x10. The last float at 0x7C covers offsets up to 0x7F.
                    Name = "Версия АО",
                    Address = new byte[] { 0x01, 0x00, 0x00, 0x01 },
                    Type = "byte",
                    Size = 1,
                    Min = "0",
                    Max = "127",
                    Default = "0",
                    ExpectedValue = "0"
                },
                
                // Код ТМ
                new DeviceMemoryParameter
                {
                    Name = "Код ТМ",
                    Address = new byte[] { 0x01, 0x00, 0x01, 0x01 },
                    Type = "byte",
                    Size = 1,
                    Min = "0",
                    Max = "255",
                    Default = "38",
                    ExpectedValue = "38"
                },
                
                // Адрес HART
                new DeviceMemoryParameter
                {
                    Name = "Адрес HART",
                    Address = new byte[] { 0x01, 0x00, 0x02, 0x01 },
                    Type = "byte",
                    Size = 1,
                    Min = "0",
                    Max = "15",
                    Default = "0",
                    ExpectedValue = "0"
                },
                
                // Производитель (ID)
                new DeviceMemoryParameter
                {
                    Name = "Изготовитель",
                    Address = new byte[] { 0x01, 0x00, 0x03, 0x01 },
                    Type = "byte",
                    Size = 1,
                    Min = "None",
                    Max = "None",
                    Default = "38",
                    ExpectedValue = "38"
                },
                
                // Тип устройства
                new DeviceMemoryParameter
                {
                    Name = "Тип устройства",
                    Address = new byte[] { 0x01, 0x00, 0x04, 0x01 },
                    Type = "byte",
                    Size = 1,
                    Min = "None",
                    Max = "None",
                    Default = "33",
                    ExpectedValue = "33"
                },
                
                // Идентификатор устройства (3 байта)
                new DeviceMemoryParameter
                {
                    Name = "Идентификатор 1",
                    Address = new byte[] { 0x01, 0x00, 0x05, 0x01 },
                    Type = "byte",
                    Size = 1,
                    Min = "None",
                    Max = "None",
                    Default = "0",
                    ExpectedValue = "0"
                },
                new DeviceMemoryParameter
                {
                    Name = "Идентификатор 2",
                    Address = new byte[] { 0x01, 0x00, 0x06, 0x01 },
                    Type = "byte",
                    Size = 1,
                    Min = "None",
                    Max = "None",
                    Default = "0",
                    ExpectedValue = "60"
                },
                new DeviceMemoryParameter
                {
                    Name = "Идентификатор 3",
                    Address = new byte[] { 0x01, 0x00, 0x07, 0x01 },
                    Type = "byte",
                    Size = 1,
                    Min = "None",
                    Max = "None",
                    Default = "0",
                    ExpectedValue = "72"
                },
                
                // Версия ПО
                new DeviceMemoryParameter
                {
                    Name = "Версия ПО",
                    Address = new byte[] { 0x01, 0x00, 0x08, 0x01 },
                    Type = "byte",
                    Size = 1,
                    Min = "None",
                    Max = "None",
                    Default = "0",
                    ExpectedValue = "16"
                },
                
                // Версия EEPROM
                new DeviceMemoryParameter
                {
                    Name = "Версия EEPROM",
                    Address = new byte[] { 0x01, 0x00, 0x09, 0x01 },
                    Type = "byte",
                    Size = 1,
                    Min = "None",
                    Max = "None",
                    Default = "0",
                    ExpectedValue = "26"
                },
                
                // Смещение поиска ОИ
                new DeviceMemoryParameter
                {
                    Name = "Смещение поиска ОИ",
                    Address = new byte[] { 0x01, 0x00, 0x0A, 0x01 },
                    Type = "byte",
                    Size = 1,
                    Min = "0",
                    Max = "255",
                    Default = "0",
                    ExpectedValue = "0"
                },
                
                // Интервал поиска ОИ
                new DeviceMemoryParameter
                {
                    Name = "Интервал поиска ОИ",
                    Address = new byte[] { 0x01, 0x00, 0x0B, 0x01 },
                    Type = "byte",
                    Size = 1,
                    Min = "0",
                    Max = "255",
                    Default = "0",
                    ExpectedValue = "0"
                },
                
                // Ток ошибки - высокий
                new DeviceMemoryParameter
                {
                    Name = "Ток ошибки - высокий",
                    Address = new byte[] { 0x01, 0x00, 0x0C, 0x04 },
                    Type = "float",
                    Size = 4,
                    Units = "мА",
                    Min = "19",
                    Max = "25",
                    Default = "21.75",
                    ExpectedValue = "21.75"
                },
                
                // Ток ошибки - низкий
                new DeviceMemoryParameter
                {
                    Name = "Ток ошибки - низкий",
                    Address = new byte[] { 0x01, 0x00, 0x10, 0x04 },
                    Type = "float",
                    Size = 4,
                    Units = "мА",
                    Min = "3",
                    Max = "6",
                    Default = "3.75",
                    ExpectedValue = "3.75"
                },
                
                // Ток насыщения - высокий
                new DeviceMemoryParameter
                {
                    Name = "Ток насыщения - высокий",
                    Address = new byte[] { 0x01, 0x00, 0x14, 0x04 },
                    Type = "float",
                    Size = 4,
                    Units = "мА",
                    Min = "19",
                    Max = "25",
                    Default = "20.8",
                    ExpectedValue = "20.8"
                },
                
                // Ток насыщения - низкий
                new DeviceMemoryParameter
                {
                    Name = "Ток насыщения - низкий",
                    Address = new byte[] { 0x01, 0x00, 0x18, 0x04 },
                    Type = "float",
                    Size = 4,
                    Units = "мА",
                    Min = "3",
                    Max = "6",
                    Default = "3.9",
                    ExpectedValue = "3.9"
                },
                
                // Калибровка тока
                new DeviceMemoryParameter
                {
                    Name = "Ток. выход - коэфф. усиления",
                    Address = new byte[] { 0x01, 0x00, 0x1C, 0x04 },
                    Type = "float",
                    Size = 4,
                    Min = "2000",
                    Max = "4000",
                    Default = "2634.987",
                    ExpectedValue = "2634.987"
                },
                new DeviceMemoryParameter
                {
                    Name = "Ток. выход - смещение",
                    Address = new byte[] { 0x01, 0x00, 0x20, 0x04 },
                    Type = "float",
                    Size = 4,
                    Min = "8000",
                    Max = "15000",
                    Default = "10700.01",
                    ExpectedValue = "10700.01"
                },
                
                // Коэффициенты температурной компенсации тока
                new DeviceMemoryParameter
                {
                    Name = "Ток. выход - темп. коэфф. А",
                    Address = new byte[] { 0x01, 0x00, 0x24, 0x04 },
                    Type = "float",
                    Size = 4,
                    Min = "-1",
                    Max = "1",
                    Default = "0",
                    ExpectedValue = "0"
                },
                new DeviceMemoryParameter
                {
                    Name = "Ток. выход - темп. коэфф. B",
                    Address = new byte[] { 0x01, 0x00, 0x28, 0x04 },
                    Type = "float",
                    Size = 4,
                    Min = "-1",
                    Max = "1",
                    Default = "0",
                    ExpectedValue = "0"
                },
                new DeviceMemoryParameter
                {
                    Name = "Ток. выход - темп. коэфф. C",
                    Address = new byte[] { 0x01, 0x00, 0x2C, 0x04 },
                    Type = "float",
                    Size = 4,
                    Min = "-1",
                    Max = "1",
                    Default = "0",
                    ExpectedValue = "0"
                },
                new DeviceMemoryParameter
                {
                    Name = "Ток. выход - темп. коэфф. D",
                    Address = new byte[] { 0x01, 0x00, 0x30, 0x04 },
                    Type = "float",
                    Size = 4,
                    Min = "-10",
                    Max = "10",
                    Default = "0",
                    ExpectedValue = "0"
                },
                
                // Смещения по температуре для тока
                new DeviceMemoryParameter
                {
                    Name = "Ток. выход - смещение по темп. A",
                    Address = new byte[] { 0x01, 0x00, 0x34, 0x04 },
                    Type = "float",
                    Size = 4,
                    Min = "-1",
                    Max = "1",
                    Default = "0",
                    ExpectedValue = "0"
                },
                new DeviceMemoryParameter
                {
                    Name = "Ток. выход - смещение по темп. B",
                    Address = new byte[] { 0x01, 0x00, 0x38, 0x04 },
                    Type = "float",
                    Size = 4,
                    Min = "-1",
                    Max = "1",
                    Default = "0",
                    ExpectedValue = "0"
                },
                new DeviceMemoryParameter
                {
                    Name = "Ток. выход - смещение по темп. C",
                    Address = new byte[] { 0x01, 0x00, 0x3C, 0x04 },
                    Type = "float",
                    Size = 4,
                    Min = "-1",
                    Max = "1",
                    Default = "0",
                    ExpectedValue = "0"
                },
                new DeviceMemoryParameter
                {
                    Name = "Ток. выход - смещение по темп. D",
                    Address = new byte[] { 0x01, 0x00, 0x40, 0x04 },
                    Type = "float",
                    Size = 4,
                    Min = "-10",
                    Max = "10",
                    Default = "0",
                    ExpectedValue = "0"
                },
                
                // Температурные коэффициенты для дистанции
                new DeviceMemoryParameter
                {
                    Name = "Дистанция - темп. коэфф. A",
                    Address = new byte[] { 0x01, 0x00, 0x44, 0x04 },
                    Type = "float",
                    Size = 4,
                    Min = "-1",
                    Max = "1",
                    Default = "0",
                    ExpectedValue = "0"
                },
                new DeviceMemoryParameter
                {
                    Name = "Дистанция - темп. коэфф. B",
                    Address = new byte[] { 0x01, 0x00, 0x48, 0x04 },
                    Type = "float",
                    Size = 4,
                    Min = "-1",
                    Max = "1",
                    Default = "0.0000004",
                    ExpectedValue = "0.0000004"
                },
                new DeviceMemoryParameter
                {
                    Name = "Дистанция - темп. коэфф. C",
                    Address = new byte[] { 0x01, 0x00, 0x4C, 0x04 },
                    Type = "float",
                    Size = 4,
                    Min = "-10",
                    Max = "10",
                    Default = "-0.00006",
                    ExpectedValue = "-0.00006"
                },
                
                // Смещения по температуре для дистанции
                new DeviceMemoryParameter
                {
                    Name = "Дистанция - смещение по темп. A",
                    Address = new byte[] { 0x01, 0x00, 0x50, 0x04 },
                    Type = "float",
                    Size = 4,
                    Min = "-1",
                    Max = "1",
                    Default = "0",
                    ExpectedValue = "0"
                },
                new DeviceMemoryParameter
                {
                    Name = "Дистанция - смещение по темп. B",
                    Address = new byte[] { 0x01, 0x00, 0x54, 0x04 },
                    Type = "float",
                    Size = 4,
                    Min = "-1",
                    Max = "1",
                    Default = "0.0000002",
                    ExpectedValue = "0.0000002"
                },
                new DeviceMemoryParameter
                {
                    Name = "Дистанция - смещение по темп. C",
                    Address = new byte[] { 0x01, 0x00, 0x58, 0x04 },
                    Type = "float",
                    Size = 4,
                    Min = "-10",
                    Max = "10",
                    Default = "-0.0002",
                    ExpectedValue = "-0.0002"
                },
                
                // Настройки дистанции
                new DeviceMemoryParameter
                {
                    Name = "Управление базовой линией",
                    Address = new byte[] { 0x01, 0x00, 0x5C, 0x01 },
                    Type = "byte",
                    Size = 1,
                    Min = "0",
                    Max = "255",
                    Default = "0",
                    ExpectedValue = "0"
                },
                new DeviceMemoryParameter
                {
                    Name = "Технол. присоединение",
                    Address = new byte[] { 0x01, 0x00, 0x5D, 0x01 },
                    Type = "byte",
                    Size = 1,
                    Min = "0",
                    Max = "255",
                    Default = "0",
                    ExpectedValue = "0"
                },
                new DeviceMemoryParameter
                {
                    Name = "Полярность импульса ОВ",
                    Address = new byte[] { 0x01, 0x00, 0x5E, 0x01 },
                    Type = "byte",
                    Size = 1,
                    Min = "0",
                    Max = "255",
                    Default = "0",
                    ExpectedValue = "0"
                },
                new DeviceMemoryParameter
                {
                    Name = "Тип ВЧ модуля",
                    Address = new byte[] { 0x01, 0x00, 0x5F, 0x01 },
                    Type = "byte",
                    Size = 1,
                    Min = "0",
                    Max = "255",
                    Default = "0",
                    ExpectedValue = "1"
                },
                
                // Шаги и блоки апроксимации
                new DeviceMemoryParameter
                {
                    Name = "Шаг апроксимации 1",
                    Address = new byte[] { 0x01, 0x00, 0x60, 0x01 },
                    Type = "byte",
                    Size = 1,
                    Min = "1",
                    Max = "8",
                    Default = "1",
                    ExpectedValue = "1"
                },
                new DeviceMemoryParameter
                {
                    Name = "Блок апроксимации 1",
                    Address = new byte[] { 0x01, 0x00, 0x61, 0x01 },
                    Type = "byte",
                    Size = 1,
                    Min = "1",
                    Max = "60",
                    Default = "7",
                    ExpectedValue = "7"
                },
                new DeviceMemoryParameter
                {
                    Name = "Шаг апроксимации 2",
                    Address = new byte[] { 0x01, 0x00, 0x62, 0x01 },
                    Type = "byte",
                    Size = 1,
                    Min = "1",
                    Max = "8",
                    Default = "1",
                    ExpectedValue = "1"
                },
                new DeviceMemoryParameter
                {
                    Name = "Блок апроксимации 2",
                    Address = new byte[] { 0x01, 0x00, 0x63, 0x01 },
                    Type = "byte",
                    Size = 1,
                    Min = "1",
                    Max = "60",
                    Default = "5",
                    ExpectedValue = "5"
                },
                
                // Коэффициенты АЦП
                new DeviceMemoryParameter
                {
                    Name = "Коэфф. масштабирования АЦП",
                    Address = new byte[] { 0x01, 0x00, 0x64, 0x04 },
                    Type = "float",
                    Size = 4,
                    Min = "0",
                    Max = "0.1",
                    Default = "0.01123",
                    ExpectedValue = "0.01123"
                },
                
                // Калибровка дистанции
                new DeviceMemoryParameter
                {
                    Name = "Калибровка дистанции - смещение начальной точки",
                    Address = new byte[] { 0x01, 0x00, 0x68, 0x04 },
                    Type = "float",
                    Size = 4,
                    Units = "метры",
                    Min = "-0.4",
                    Max = "0.4",
                    Default = "0",
                    ExpectedValue = "7.064581E-03"
                },
                new DeviceMemoryParameter
                {
                    Name = "Калибровка дистанции - коэфф. масштабирования 1",
                    Address = new byte[] { 0x01, 0x00, 0x6C, 0x04 },
                    Type = "float",
                    Size = 4,
                    Min = "0",
                    Max = "0.1",
                    Default = "0.00623",
                    ExpectedValue = "6.352674E-03"
                },
                new DeviceMemoryParameter
                {
                    Name = "Калибровка дистанции - коэфф. масштабирования 2",
                    Address = new byte[] { 0x01, 0x00, 0x70, 0x04 },
                    Type = "float",
                    Size = 4,
                    Min = "0",
                    Max = "0.1",
                    Default = "0.02658",
                    ExpectedValue = "2.668123E-02"
                },
                
                // Нелинейность тока
                new DeviceMemoryParameter
                {
                    Name = "Ток. выход - коэфф. нелинейности",
                    Address = new byte[] { 0x01, 0x00, 0x74, 0x04 },
                    Type = "float",
                    Size = 4,
                    Min = "-0.01",
                    Max = "0.01",
                    Default = "0",
                    ExpectedValue = "-2.394617E-05"
                },
                
                // Подавление ложных эхосигналов
                new DeviceMemoryParameter
                {
                    Name = "Подавление ложных эхосигналов - начало",
                    Address = new byte[] { 0x01, 0x00, 0x78, 0x04 },
                    Type = "float",
                    Size = 4,
                    Units = "метры",
                    Min = "0",
                    Max = "100",
                    Default = "0.87",
                    ExpectedValue = "0.87"
                },
                new DeviceMemoryParameter
                {
                    Name = "Подавление ложных эхосигналов - окончание",
                    Address = new byte[] { 0x01, 0x00, 0x7C, 0x04 },
                    Type = "float",
                    Size = 4,
                    Units = "метры",
                    Min = "0",
                    Max = "100",
                    Default = "1.02",
                    ExpectedValue = "1.02"
                }
            };
        }
        
        /// <summary>
        /// Найти параметр по имени (только из DCF конфигурации)
        /// </summary>
        public static DeviceMemoryParameter? GetParameterByName(string name)
        {
            // This is the same guard as in the other lookups, with a shorter message.
            // GetParameterByName does not go through GetAllParameters, so an empty parameter list
            // is not reported here.
            if (!ConfigurationManager.IsConfigurationLoaded)
            {
                throw new InvalidOperationException(
                    "DCF конфигурация не загружена. Программа не может работать без файла конфигурации."
                );
            }
            
            // The result is nullable, so callers must handle null. How names are matched is
            // decided by GetMemoryParameter.
            return ConfigurationManager.CurrentConfiguration.GetMemoryParameter(name);
        }
        
        /// <summary>
        /// Найти параметр по адресу (только из DCF конфигурации)
        /// </summary>
        public static DeviceMemoryParameter? GetParameterByAddress(byte[] address)
        {
            // Going through GetAllParameters brings in both of its checks, so an unloaded
            // configuration or an empty parameter list ends in InvalidOperationException before
            // any comparison.
            var parameters = GetAllParameters();
            // Compares only the first four bytes, so anything past the fourth byte is ignored on
            // both sides. A shorter address can throw IndexOutOfRangeException once a candidate
            // matches its leading bytes. The list is never empty at this point, so a null address
            // ends in NullReferenceException. Find returns the first match in list order, so a
            // duplicated address resolves to the earlier entry, and no match gives null. Example:
            // { 0x01, 0x00, 0x0C, 0x04 } finds only an entry whose first four address bytes are
            // exactly those.
            return parameters.Find(p => 
                p.Address[0] == address[0] && 
                p.Address[1] == address[1] && 
                p.Address[2] == address[2] && 
                p.Address[3] == address[3]);
        }
    }
    
    /// <summary>
    /// Параметр памяти устройства для HART
    /// </summary>
    public class DeviceMemoryParameter
    {
        public string Name { get; set; } = "";
        /// <summary>
        /// Each instance gets its own zeroed four-byte array. GetParameterByAddress reads
        /// Address[0] to Address[3], so a shorter array assigned here can make it throw.
        /// </summary>
        public byte[] Address { get; set; } = new byte[4];
        /// <summary>
        /// GetFormattedValue matches this after ToLower, so case does not matter. It also accepts
        /// the variants text06, text08, text0b and text12, and shows any other name as hexadecimal.
        /// </summary>
        public string Type { get; set; } = "byte"; // byte, sbyte, word, float, text, serial
        /// <summary>
        /// GetFormattedValue does not read Size. Decoding goes by Type and the actual length of
        /// RawValue, so a Size that disagrees with RawValue goes unnoticed there.
        /// </summary>
        public int Size { get; set; } = 1;
        /// <summary>
        /// Stays 0 unless set, as it does in every entry of the built-in list.
        /// </summary>
        public int Area { get; set; } // Area из DCF файла для фильтрации при итерации
        public string Units { get; set; } = "";
        /// <summary>
        /// Starts empty, and GetFormattedValue returns an empty string until bytes are assigned.
        /// </summary>
        public byte[] RawValue { get; set; } = Array.Empty<byte>();
        /// <summary>
        /// ExpectedValue, Min, Max and Default are kept as text, and this class neither parses nor
        /// compares them.
        /// </summary>
        public string ExpectedValue { get; set; } = "";
        public string Min { get; set; } = "";
        public string Max { get; set; } = "";
        public string Default { get; set; } = "";
        public byte ResponseCode { get; set; } = 0xFF; // Код ответа на запрос данного параметра (0xFF = не запрашивался или неизвестно)
        
        /// <summary>
        /// Получить форматированное значение RawValue для отображения
        /// </summary>
        public string GetFormattedValue()
        {
            // The early return means every case below has at least one byte to work with.
            if (RawValue.Length == 0) return "";
            
            // Any exception raised while decoding, including one from a null Type, is caught
            // below, and the bytes are then shown as hexadecimal.
            try
            {
                // ToLower without a culture argument uses the current culture to fold the case of
                // Type before matching.
                switch (Type.ToLower())
                {
                    case "byte":
                        // Only the first byte is decoded as an unsigned value: { 0x26 } gives
                        // "38", and any further bytes are ignored.
                        return RawValue.Length > 0 ? RawValue[0].ToString() : "";
                        
                    case "sbyte":
                        // The byte is reinterpreted as signed: 0xFF gives "-1" and 0x80 gives
                        // "-128".
                        return RawValue.Length > 0 ? ((sbyte)RawValue[0]).ToString() : "";
                        
                    case "word":
                        // Fewer than two bytes give an empty string, and bytes after the second
                        // are ignored.
                        if (RawValue.Length >= 2)
                        {
                            // The first byte is the high byte whatever the host order: { 0x01,
                            // 0x02 } gives 0x0102 = 258.
                            var wordValue = (ushort)((RawValue[0] << 8) | RawValue[1]);
                            return wordValue.ToString();
                        }
                        return "";
                        
                    case "float":
                        // Fewer than four bytes give an empty string at the end of this case. Only
                        // the first four bytes are decoded.
                        if (RawValue.Length >= 4)
                        {
                            // BitConverter.ToSingle uses host byte order. On a little-endian host,
                            // { 0x00, 0x00, 0x80, 0x3F } reads as 1.0 and is shown directly.
                            float floatValue = BitConverter.ToSingle(RawValue, 0);
                            
                            // Проверяем на валидность float - если слишком большое или невалидное значение, пробуем обратный порядок
                            if ((float.IsNaN(floatValue) || float.IsInfinity(floatValue) || Math.Abs(floatValue) > 1e8f ||
                                 (floatValue != 0 && (BitConverter.ToInt32(RawValue, 0) & 0x7F800000) == 0)))
                            {
                                // The four bytes are reversed and read again only when the first
                                // reading is NaN, infinity, above 1e8 in magnitude or a nonzero
                                // subnormal. Any other value is shown in host order.
                                var reversedBytes = new byte[4];
                                // Only the first four bytes are copied and reversed, and RawValue
                                // itself is left unchanged.
                                Array.Copy(RawValue, 0, reversedBytes, 0, 4);
                                Array.Reverse(reversedBytes);
                                
                                // Example on a little-endian host: RawValue { 0x41, 0xAE, 0x00,
                                // 0x00 } first reads as the bit pattern 0x0000AE41. That is
                                // nonzero with zero exponent bits, so the bytes are reversed to
                                // the pattern 0x41AE0000, which is 21.75.
                                var reversedValue = BitConverter.ToSingle(reversedBytes, 0);
                                // Only NaN and infinity reject the reversed reading. A reversed
                                // value above 1e8, or one that is itself subnormal, is still
                                // accepted.
                                if (!float.IsNaN(reversedValue) && !float.IsInfinity(reversedValue))
                                {
                                    // F6 prints six decimal places using the current culture's
                                    // separator. 21.75 becomes 21.750000 (21,750000 under a comma
                                    // culture), and a value as small as 0.0000004 prints as
                                    // 0.000000.
                                    return reversedValue.ToString("F6");
                                }
                            }
                            
                            // Reached when the first reading passes the check, and also when the
                            // reversed reading is NaN or infinity. In the second case the first
                            // reading is formatted even if it is NaN, infinity or subnormal.
                            return floatValue.ToString("F6");
                        }
                        return "";
                        
                    // All text variants are decoded the same way, and the suffix does not limit
                    // how many bytes are read.
                    case "text":
                    case "text06":
                    case "text08":
                    case "text0b":
                    case "text12":
                        // Текстовое значение - конвертируем байты в строку
                        var textBuilder = new System.Text.StringBuilder();
                        // Bytes 32 to 126 are kept and a zero byte ends the text. Any other byte,
                        // such as 0x0A or one above 126, is skipped without ending the loop.
                        // Example: { 0x41, 0x42, 0x0A, 0x43, 0x00, 0x44 } gives "ABC".
                        foreach (byte b in RawValue)
                        {
                            if (b >= 32 && b <= 126) // Печатаемые ASCII символы
                                textBuilder.Append((char)b);
                            else if (b == 0) // Null terminator
                                break;
                        }
                        // TrimEnd drops trailing spaces, so { 0x41, 0x20, 0x20 } gives "A", while
                        // leading spaces are kept.
                        var resultString = textBuilder.ToString().TrimEnd();
                        return string.IsNullOrWhiteSpace(resultString) ? "" : resultString;
                        
                    case "serial":
                        // Fewer than four bytes give an empty string; otherwise the first four are
                        // read big-endian.
                        if (RawValue.Length >= 4)
                        {
                            // The bytes are combined into a signed int, so a leading byte of 0x80
                            // or more makes it negative. The uint cast on the next line restores
                            // the unsigned value: { 0x80, 0x00, 0x00, 0x01 } gives 2147483649.
                            var serialValue = (RawValue[0] << 24) | (RawValue[1] << 16) | (RawValue[2] << 8) | RawValue[3];
                            return ((uint)serialValue).ToString();
                        }
                        return "";
                        
                    // Any Type not listed above prints every byte as two hex digits separated by
                    // spaces: { 0x01, 0x0A, 0xFF } gives "01 0A FF".
                    default:
                        // Fallback: показываем в HEX формате
                        return BitConverter.ToString(RawValue).Replace("-", " ");
                }
            }
            catch
            {
                // Если не удалось преобразовать, показываем HEX
                return BitConverter.ToString(RawValue).Replace("-", " ");
            }
        }
    }
}
