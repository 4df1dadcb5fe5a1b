using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Text.Json;

namespace HartLevelMonitor.Core
{
    /// <summary>
    /// Класс для работы с конфигурацией устройства из DCF файла
    /// </summary>
    public class DeviceConfiguration
    {
        /// <summary>
        /// Section names and keys are compared case-sensitively. A section that appears twice is
        /// merged, and a later duplicate key overwrites the earlier one.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> _sections = new Dictionary<string, Dictionary<string, string>>();
        private readonly Dictionary<string, DeviceMemoryParameter> _memoryParameters = new Dictionary<string, DeviceMemoryParameter>();
        
        // Кэшированные словари для быстрого поиска
        private readonly Dictionary<byte, string> _commandNames = new Dictionary<byte, string>();
        private readonly Dictionary<byte, string> _units = new Dictionary<byte, string>();
        private readonly Dictionary<byte, string> _tankTypes = new Dictionary<byte, string>();
        private readonly Dictionary<byte, string> _sensorTypes = new Dictionary<byte, string>();
        
        /// <summary>
        /// Загружает конфигурацию из DCF файла
        /// </summary>
        /// <param name="dcfFilePath">Путь к DCF файлу</param>
        public void LoadFromDcfFile(string dcfFilePath)
        {
            if (!File.Exists(dcfFilePath))
                throw new FileNotFoundException($"DCF файл не найден: {dcfFilePath}");
            
            // Loading twice into the same instance accumulates entries. ConfigurationManager
            // always uses a new instance.
            var lines = File.ReadAllLines(dcfFilePath, Encoding.UTF8);
            string currentSection = "";
            var totalLines = lines.Length;
            
            for (int lineIdx = 0; lineIdx < lines.Length; lineIdx++)
            {
                var line = lines[lineIdx].Trim();
                var lineNumber = lineIdx + 1;
                
                // Пропускаем пустые строки и комментарии
                if (string.IsNullOrEmpty(line) || line.StartsWith(";"))
                    continue;
                
                // Проверяем, является ли строка новой секцией
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // A bare "[]" produces an empty name. It is still registered, which makes
                    // IsLoaded true, but the lines after it are skipped as if they came before any
                    // section.
                    currentSection = line.Substring(1, line.Length - 2);
                    if (!_sections.ContainsKey(currentSection))
                    {
                        _sections[currentSection] = new Dictionary<string, string>();
                    }
                    System.Diagnostics.Debug.WriteLine($"[Line {lineNumber}] Started reading section: {currentSection}");
                    continue;
                }
                
                // Строки до первой секции пропускаем
                if (string.IsNullOrEmpty(currentSection))
                    continue;
                
                // Специальная обработка для EeMap (Карта памяти)
                if (currentSection == "EeMap")
                {
                    // The whole trimmed line is both key and value, so identical EeMap lines
                    // collapse into one entry. They are parsed only after the whole file is read,
                    // so AllPVUnits may come after EeMap.
                    _sections[currentSection][line] = line;
                    continue;
                }
                
                // Обработка других секций (CommandNames, AllPVUnits, TankType, SensorType, Oper и др.)
                var parts = line.Split(',');
                if (parts.Length >= 2)
                {
                    var key = parts[0].Trim();
                    var value = parts[1].Trim();
                    
                    _sections[currentSection][key] = value;
                    
                    // Вызов обработки для конкретных секций
                    ProcessSectionData(currentSection, key, value, parts);
                }
            }
            
            // Создаем DeviceMemoryParameter из записей EeMap
            CreateMemoryParametersFromEeMap();
        }
        
        /// <summary>
        /// Обрабатывает данные конкретной секции DCF файла и заполняет словари кодов
        /// </summary>
        private void ProcessSectionData(string section, string key, string value, string[] parts)
        {
            byte intKey;
            // Keys must parse as a byte, 0 to 255. Other keys stay only in the raw section, and a
            // repeated code overwrites the earlier name.
            switch (section)
            {
                case "CommandNames" when byte.TryParse(key, out intKey):
                    _commandNames[intKey] = value;
                    break;
                case "AllPVUnits" when byte.TryParse(key, out intKey):
                    _units[intKey] = value;
                    break;
                case "TankType" when byte.TryParse(key, out intKey):
                    _tankTypes[intKey] = value;
                    break;
                case "SensorType" when byte.TryParse(key, out intKey):
                    _sensorTypes[intKey] = value;
                    break;
            }
        }

        /// <summary>
        /// Создает объекты DeviceMemoryParameter из записей EeMap
        /// </summary>
        private void CreateMemoryParametersFromEeMap()
        {
            if (!_sections.ContainsKey("EeMap")) return;
            
            var eeMapData = _sections["EeMap"];
            var totalEntries = eeMapData.Count;
            int processedCount = 0;
            int errorCount = 0;
            
            System.Diagnostics.Debug.WriteLine($"=== STARTING PARSING {totalEntries} EEMAP ENTRIES ===");
            
            foreach (var kvp in eeMapData)
            {
                var line = kvp.Key.Trim();
                var pipeIndex = line.IndexOf('|');
                
                if (pipeIndex == -1) 
                {
                    System.Diagnostics.Debug.WriteLine($"WARN: No '|' found in line: '{line}'");
                    errorCount++;
                    continue;
                }
                
                var firstPart = line.Substring(0, pipeIndex).Trim();
                var rest = line.Substring(pipeIndex + 1).Trim();
                // Layout after the first '|': type|address|default|min|max|units|area. At least 7
                // fields are required, so the later Length checks always pass.
                var restParts = rest.Split('|');
                
                if (restParts.Length >= 7)
                {
                    try
                    {
                        // Если в первой части есть запятая, имя параметра берем после нее
                        var firstPartForName = firstPart;
                        if (firstPartForName.Contains(","))
                        {
                            // "12,Level" gives the name "Level". Parameters that end up with the
                            // same name keep a single entry.
                            firstPartForName = firstPartForName.Substring(firstPartForName.IndexOf(",") + 1).Trim();
                        }
                        
                        // Type matching for Size ignores case, and unknown types count as 1 byte.
                        // A min or max of "None" becomes an empty string, and an area that is not
                        // numeric becomes 0.
                        var param = new DeviceMemoryParameter
                        {
                            Name = firstPartForName,
                            Type = restParts[0].Trim(),
                            Size = GetTypeSize(restParts[0].Trim()),
                            Min = restParts[3].Trim() == "None" ? "" : restParts[3].Trim(),
                            Max = restParts[4].Trim() == "None" ? "" : restParts[4].Trim(),
                            Default = restParts[2].Trim(),
                            Area = restParts.Length > 6 && int.TryParse(restParts[6].Trim(), out int area) ? area : 0,
                            Units = restParts.Length > 5 ? GetUnitsFromCode(restParts[5].Trim()) : ""
                        };
                        
                        // Парсим адрес
                        if (restParts.Length > 1 && int.TryParse(restParts[1].Trim(), out int address))
                        {
                            // If the address is not numeric, Address is not assigned here. Only
                            // the low 16 bits are kept: 300 (0x012C) gives {0x01, 0x00, 0x01,
                            // 0x2C}.
                            param.Address = ConvertAddressToBytes(address, param.Size);
                        }
                        
                        _memoryParameters[param.Name] = param;
                        processedCount++;
                    }
                    catch (Exception ex) 
                    {
                        System.Diagnostics.Debug.WriteLine($"ERROR parsing parameter '{firstPart}': {ex.Message}");
                        errorCount++;
                    }
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine($"WARN: Not enough parts in line: '{line}' (need 7, got {restParts.Length})");
                    errorCount++;
                }
            }
            
            System.Diagnostics.Debug.WriteLine($"=== COMPLETE PARSING - Successfully processed: {processedCount}/{totalEntries} with {errorCount} errors ===");
        }

        /// <summary>
        /// Конвертирует адрес в байтовый массив
        /// </summary>
        private byte[] ConvertAddressToBytes(int address, int size)
        {
            // Формат: [1, 0, MSB, LSB]
            return new byte[] { 
                0x01,
                0x00,
                (byte)((address >> 8) & 0xFF),  // MSB адреса
                (byte)(address & 0xFF)           // LSB адреса
            };
        }
        
        /// <summary>
        /// Определяет размер данных по типу параметра
        /// </summary>
        private int GetTypeSize(string type)
        {
            // Возвращаем размер данных по типу параметра (количество байт в памяти устройства)
            return type.ToLower() switch
            {
                "byte" or "sbyte" => 1,             // Один байт
                "word" => 2,                        // 2 байта
                "float" => 4,                       // 4 байта
                "text12" => 12,                     // 12 ASCII символов
                "text08" => 8,                      // 8 ASCII символов
                "text06" => 6,                      // 6 ASCII символов
                "serial" => 4,                      // 4 байта (серийный номер)
                "text" => 8,                        // Переменная длина, но для простоты берем 8
                _ => 1                              // Значение по умолчанию
            };
        }
        
        /// <summary>
        /// Получает единицы измерения по коду
        /// </summary>
        private string GetUnitsFromCode(string code)
        {
            // Code 251 and "None" mean no unit. Codes missing from AllPVUnits also give an empty
            // string.
            if (string.IsNullOrEmpty(code) || code == "251" || code == "None") 
                return "";

            if (byte.TryParse(code, out byte unitCode) && _units.ContainsKey(unitCode))
            {
                return _units[unitCode];
            }

            return "";
        }
        
        /// <summary>
        /// Получает название команды по коду
        /// </summary>
        public string GetCommandName(byte commandCode)
        {
            return Lookup(_commandNames, commandCode, "Команда");
        }
        
        /// <summary>
        /// Получает название единицы измерения по коду
        /// </summary>
        public string GetUnits(byte unitCode)
        {
            return Lookup(_units, unitCode, "Код");
        }

        /// <summary>
        /// Получает тип резервуара по коду
        /// </summary>
        public string GetTankType(byte tankCode)
        {
            return Lookup(_tankTypes, tankCode, "Тип");
        }

        /// <summary>
        /// Получает тип измерительного прибора по коду
        /// </summary>
        public string GetSensorType(byte sensorCode)
        {
            return Lookup(_sensorTypes, sensorCode, "Тип");
        }

        // Поиск "код -> отображаемое имя"; для неизвестного кода возвращает префикс и код
        private static string Lookup(IReadOnlyDictionary<byte, string> map, byte code, string missingPrefix)
        {
            // An unknown code gives the prefix and the number, for example GetUnits(7) returns
            // "Код 7" when code 7 is absent.
            return map.TryGetValue(code, out var name) ? name : $"{missingPrefix} {code}";
        }
        
        /// <summary>
        /// Получает список всех параметров памяти
        /// </summary>
        public List<DeviceMemoryParameter> GetAllMemoryParameters()
        {
            return _memoryParameters.Values.ToList();
        }
        
        /// <summary>
        /// Получает список параметров памяти, отфильтрованных по области
        /// </summary>
        /// <param name="filterValue">-1 = все параметры, 0 = область 0, 1 = области 1 и 2,
        /// 3 = область 1, 4 = область 2, 254 = область 254</param>
        /// <returns>Список параметров выбранной области памяти устройства</returns>
        public List<DeviceMemoryParameter> GetMemoryParametersByArea(int filterValue)
        {
            if (filterValue == -1)
                return GetAllMemoryParameters();
            var filtered = _memoryParameters.Values.Where(param =>
            {
                switch (filterValue)
                {
                    // Используем поле Area из EeMap
                    case 0: return param.Area == 0;
                    // Filter 1 combines areas 1 and 2. Filter 2, and any value not listed, returns
                    // an empty list.
                    case 1: return param.Area == 1 || param.Area == 2;
                    case 3: return param.Area == 1;
                    case 4: return param.Area == 2;
                    case 254: return param.Area == 254;
                    default: return false;
                }
            }).ToList();
            
            return filtered;
        }
        
        /// <summary>
        /// Получает параметр памяти по имени
        /// </summary>
        public DeviceMemoryParameter GetMemoryParameter(string name)
        {
            // Returns null for an unknown name.
            if (!_memoryParameters.ContainsKey(name))
                return null;
                
            return _memoryParameters[name];
        }
        
        /// <summary>
        /// Получает значение параметра из секции
        /// </summary>
        public string GetConfigValue(string section, string key, string defaultValue = "")
        {
            if (_sections.ContainsKey(section) && _sections[section].ContainsKey(key))
            {
                return _sections[section][key];
            }
            return defaultValue;
        }
        
        /// <summary>
        /// Получает все записи из секции
        /// </summary>
        public Dictionary<string, string> GetSection(string sectionName)
        {
            if (!_sections.ContainsKey(sectionName))
                return new Dictionary<string, string>();
                
            // This returns the stored dictionary itself, so changes made by the caller alter the
            // configuration. A missing section gives a new empty dictionary that is not stored.
            return _sections[sectionName];
        }
        
        /// <summary>
        /// Проверяет, загружена ли конфигурация
        /// </summary>
        public bool IsLoaded
        {
            // True once any section header has been read, even if it holds no entries.
            get { return _sections.Count > 0; }
        }
    }
}
