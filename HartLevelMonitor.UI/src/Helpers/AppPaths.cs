namespace HartLevelMonitor.UI.Helpers;

/// <summary>Центральное место, где определяется, куда утилита пишет свои файлы состояния.</summary>
public static class AppPaths {
    public const string ProductFolderName = "ULTRA Device Manager";

    /// <summary>
    /// Cached for the process lifetime; a later change in writability is not noticed.
    /// </summary>
    private static string? _writableConfigDirectory;

    /// <summary>
    /// Возвращает каталог, в котором утилита хранит свои файлы состояния. Прежде всего выбирает каталог
    /// <c>Config</c> рядом с исполняемым файлом; если туда нельзя записывать, использует каталог
    /// <c>Config</c> в папке продукта внутри <c>%LocalAppData%</c>. Результат запоминается.
    /// </summary>
    public static string GetWritableConfigDirectory() {
        if (_writableConfigDirectory is not null) {
            return _writableConfigDirectory;
        }
        var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config");
        if (IsDirectoryWritable(folder)) {
            _writableConfigDirectory = folder;
            return _writableConfigDirectory;
        }
        var fallbackFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ProductFolderName,
            "Config");
        // The fallback is created without a probe, and failures here propagate to the caller.
        Directory.CreateDirectory(fallbackFolder);
        _writableConfigDirectory = fallbackFolder;
        return _writableConfigDirectory;
    }

    /// <summary>True, когда файл можно создать в указанном каталоге.</summary>
    public static bool IsDirectoryWritable(string directory) {
        // Writes and deletes a uniquely named empty file; any failure on the way counts as not
        // writable. The directory is created as a side effect and remains even when the probe then
        // fails.
        try {
            Directory.CreateDirectory(directory);
            var probe = Path.Combine(directory, $".write_probe_{Guid.NewGuid():N}");
            File.WriteAllText(probe, string.Empty);
            File.Delete(probe);
            return true;
        } catch {
            return false;
        }
    }
}
