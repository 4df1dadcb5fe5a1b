namespace HartLevelMonitor.UI.Helpers;

/// <summary>
/// Сведения об утилите. Версия читается из файла <c>version.txt</c> рядом с исполняемым файлом;
/// если его нет или он пуст, используется <see cref="FallbackVersion"/>.
/// </summary>
public static class AppInfo {
    public const string ProductName = "ULTRA Device Manager";
    public const string Slogan = "От идеи, к решению!";
    public const string FallbackVersion = "1.0.0";
    private const string VersionFileName = "version.txt";

    /// <summary>
    /// The file is read on every call. A missing file, whitespace-only content or any exception
    /// yields FallbackVersion.
    /// </summary>
    public static string GetVersion() {
        try {
            var versionFile = Path.Combine(Application.StartupPath, VersionFileName);
            if (File.Exists(versionFile)) {
                var text = File.ReadAllText(versionFile).Trim();
                if (!string.IsNullOrWhiteSpace(text)) {
                    return text;
                }
            }
        } catch {
            // Сведения о версии некритичны для работы утилиты.
        }
        return FallbackVersion;
    }
}
