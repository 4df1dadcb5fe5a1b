using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Text.Json;

namespace HartLevelMonitor.Core
{
    /// <summary>
    /// Менеджер для работы с конфигурацией
    /// </summary>
    public static class ConfigurationManager
    {
        // Динамически определяем путь к папке Config в корне проекта
        private static string _configDirectory = GetDefaultConfigDirectory();
        private static DeviceConfiguration? _currentConfiguration;
        private static string? _currentConfigFilePath; // Путь к текущему загруженному DCF файлу
        private static string _defaultDcfFile = "ru_original.DCF"; // Файл по умолчанию
        /// <summary>
        /// Fixed once, when the type is initialised, from the default folder. Setting
        /// ConfigDirectory later does not move this file.
        /// </summary>
        private static readonly string _savedConfigFilePath = System.IO.Path.Combine(GetDefaultConfigDirectory(), "last_config.txt"); // Файл для сохранения выбранного конфига
        
        /// <summary>
        /// Получает путь по умолчанию к папке Config
        /// </summary>
        private static string GetDefaultConfigDirectory()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string? searchDir = baseDir;
            
            // Если мы в папке bin\Debug\net8.0-windows\, идем на 4 уровня вверх к корню проекта
            if (baseDir.Contains(@"bin\Debug\net8.0-windows"))
            {
                // The backslash patterns match only Windows paths. For
                // C:\Src\App\bin\Debug\net8.0-windows\ the four ".." steps give C:\Src, so the
                // result is C:\Src\Config. Any other base directory uses Config next to the
                // executable.
                searchDir = Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", ".."));
            }
            // Если мы в папке bin\Release\net8.0-windows\, идем на 4 уровня вверх к корню проекта
            else if (baseDir.Contains(@"bin\Release\net8.0-windows"))
            {
                searchDir = Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", ".."));
            }
            
            var configPath = Path.GetFullPath(Path.Combine(searchDir, "Config"));
            
            return configPath;
        }
        
        /// <summary>
        /// Текущая загруженная конфигурация
        /// </summary>
        public static DeviceConfiguration CurrentConfiguration
        {
            get
            {
                if (_currentConfiguration == null)
                {
                    // This can throw InvalidOperationException when neither the saved file nor the
                    // default file loads. The property getter then throws.
                    LoadDefaultConfiguration();
                }
                // Non-null here because LoadDefaultConfiguration either assigns the field or
                // throws.
                return _currentConfiguration!;
            }
        }

        /// <summary>
        /// Получает или задает путь к папке с конфигурационными файлами
        /// </summary>
        public static string ConfigDirectory
        {
            get { return _configDirectory; }
            set { _configDirectory = value; }
        }
        
        /// <summary>
        /// Загружает конфигурацию по умолчанию
        /// </summary>
        public static void LoadDefaultConfiguration()
        {
            // Проверяем, был ли сохранен выбранный конфиг
            var savedConfigPath = GetSavedConfigPath();
            if (!string.IsNullOrEmpty(savedConfigPath) && File.Exists(savedConfigPath))
            {
                // A saved file that fails to parse is ignored and the default file is tried. Only
                // a failure of the default file reaches the caller.
                try
                {
                    LoadConfiguration(savedConfigPath);
                    return;
                }
                catch
                {
                    // Если не удалось загрузить сохраненный конфиг, загружаем по умолчанию
                }
            }
            
            var dcfPath = Path.Combine(_configDirectory, _defaultDcfFile);
            LoadConfiguration(dcfPath);
        }
        
        /// <summary>
        /// Загружает конфигурацию из указанного DCF файла
        /// </summary>
        /// <param name="dcfFilePath">Путь к DCF файлу</param>
        public static void LoadConfiguration(string dcfFilePath)
        {
            try
            {
                // The file is parsed into a fresh object, and the fields are replaced only after
                // parsing succeeds. A failed load leaves the previous configuration and path in
                // place.
                var config = new DeviceConfiguration();
                config.LoadFromDcfFile(dcfFilePath);
                _currentConfiguration = config;
                _currentConfigFilePath = Path.GetFullPath(dcfFilePath);
            }
            catch (Exception ex)
            {
                // Every error, including a missing file, is reported as this one type. The
                // original exception is kept as InnerException.
                throw new InvalidOperationException($"Ошибка загрузки конфигурации из файла {dcfFilePath}: {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// Перезагружает текущую конфигурацию
        /// </summary>
        public static void ReloadConfiguration()
        {
            // This does not re-read the current file. It goes through the saved path and then the
            // default again. A file loaded directly but never passed to SaveConfigPath is
            // therefore replaced.
            LoadDefaultConfiguration();
        }

        /// <summary>
        /// Проверяет, загружена ли конфигурация
        /// </summary>
        public static bool IsConfigurationLoaded
        {
            // Stays false when the file parsed but contained no section header.
            get { return _currentConfiguration?.IsLoaded ?? false; }
        }

        /// <summary>
        /// Путь к текущему загруженному DCF файлу
        /// </summary>
        public static string? CurrentConfigFilePath
        {
            get { return _currentConfigFilePath; }
        }

        /// <summary>
        /// Имя текущего загруженного DCF файла (без пути)
        /// </summary>
        public static string? CurrentConfigFileName
        {
            get { return _currentConfigFilePath != null ? Path.GetFileName(_currentConfigFilePath) : null; }
        }

        /// <summary>
        /// Получает список всех DCF файлов в папке Config
        /// </summary>
        public static string[] GetAvailableDcfFiles()
        {
            if (!Directory.Exists(_configDirectory))
                return Array.Empty<string>();
            
            return Directory.GetFiles(_configDirectory, "*.DCF", SearchOption.TopDirectoryOnly);
        }
        
        /// <summary>
        /// Проверяет наличие папки Config и создает её если нужно
        /// </summary>
        public static void EnsureConfigDirectoryExists()
        {
            if (!Directory.Exists(_configDirectory))
            {
                Directory.CreateDirectory(_configDirectory);
            }
        }
        
        /// <summary>
        /// Копирует файл конфигурации в папку Config
        /// </summary>
        /// <param name="sourceFilePath">Исходный путь к файлу</param>
        /// <param name="targetFileName">Имя файла в папке Config</param>
        public static void CopyDcfFile(string sourceFilePath, string targetFileName)
        {
            EnsureConfigDirectoryExists();
            var targetPath = Path.Combine(_configDirectory, targetFileName);
            // An existing file with the same name is overwritten.
            File.Copy(sourceFilePath, targetPath, true);
        }
        
        /// <summary>
        /// Сохраняет путь к выбранному DCF файлу для последующей загрузки при старте
        /// </summary>
        /// <param name="configFilePath">Путь к DCF файлу</param>
        public static void SaveConfigPath(string configFilePath)
        {
            try
            {
                EnsureConfigDirectoryExists();
                var fullPath = Path.GetFullPath(configFilePath);
                // The absolute path is stored so the choice does not depend on the working
                // directory at the next start. Failures only reach Debug output, and the caller
                // gets no signal.
                File.WriteAllText(_savedConfigFilePath, fullPath, new UTF8Encoding(false)); // Без BOM
            }
            catch (Exception ex)
            {
                // Игнорируем ошибки при сохранении, но выводим в консоль для отладки
                System.Diagnostics.Debug.WriteLine($"Ошибка при сохранении пути конфигурации: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Получает путь к сохраненному конфигурационному файлу
        /// </summary>
        /// <returns>Путь к сохраненному файлу или null</returns>
        public static string? GetSavedConfigPath()
        {
            try
            {
                if (File.Exists(_savedConfigFilePath))
                {
                    var savedPath = File.ReadAllText(_savedConfigFilePath, new UTF8Encoding(false)).Trim();
                    // Убираем возможные BOM символы и пробелы
                    savedPath = savedPath.TrimStart('\uFEFF').Trim();
                    // A stored path that no longer exists returns null, the same as a missing or
                    // unreadable file.
                    if (!string.IsNullOrEmpty(savedPath) && File.Exists(savedPath))
                    {
                        return savedPath;
                    }
                }
            }
            catch (Exception ex)
            {
                // Игнорируем ошибки при чтении, но выводим в консоль для отладки
                System.Diagnostics.Debug.WriteLine($"Ошибка при чтении сохраненного пути конфигурации: {ex.Message}");
            }
            return null;
        }
    }
}
