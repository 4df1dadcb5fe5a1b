/*
 * Persists the UI language as a two-letter code in language.txt in the writable config directory
 * and reads it back. Loading never throws: a missing file, a read error or unrecognised text all
 * give Russian. Saving creates the directory first and ignores any failure, so a lost setting
 * falls back to the default on the next load.
 */
using System.IO;
using HartLevelMonitor.UI.Helpers;

namespace HartLevelMonitor.UI.Services
{
    public sealed class LanguageService
    {
        public const AppLanguage DefaultLanguage = AppLanguage.Russian;

        private const string SettingsFileName = "language.txt";
        private const string CodeRussian = "ru";
        private const string CodeEnglish = "en";

        public AppLanguage LoadLanguage()
        {
            try
            {
                var path = GetSettingsPath();
                if (!File.Exists(path))
                    return DefaultLanguage;

                // Surrounding whitespace is trimmed and the code is compared case-insensitively,
                // so " EN\n" still reads as English.
                var code = File.ReadAllText(path).Trim();
                return ParseCode(code);
            }
            catch
            {
                return DefaultLanguage;
            }
        }

        public void SaveLanguage(AppLanguage language)
        {
            try
            {
                var path = GetSettingsPath();
                var dir = Path.GetDirectoryName(path);
                Directory.CreateDirectory(dir);

                File.WriteAllText(path, ToCode(language));
            }
            catch
            {
            }
        }

        private static string GetSettingsPath()
        {
            return Path.Combine(AppPaths.GetWritableConfigDirectory(), SettingsFileName);
        }

        private static string ToCode(AppLanguage language)
        {
            // Every value other than English is saved as the Russian code.
            return language == AppLanguage.English ? CodeEnglish : CodeRussian;
        }

        private static AppLanguage ParseCode(string code)
        {
            if (string.Equals(code, CodeEnglish, System.StringComparison.OrdinalIgnoreCase))
                return AppLanguage.English;
            if (string.Equals(code, CodeRussian, System.StringComparison.OrdinalIgnoreCase))
                return AppLanguage.Russian;

            return DefaultLanguage;
        }
    }
}
