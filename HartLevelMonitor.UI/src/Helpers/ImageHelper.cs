using System;
using System.Drawing;
using System.IO;
using System.Linq;

namespace HartLevelMonitor.UI.Helpers
{
    /// <summary>
    /// Вспомогательный класс для загрузки изображений из директории images.
    /// </summary>
    public static class ImageHelper
    {
        /// <summary>
        /// Загружает изображение по имени файла из директории images.
        /// </summary>
        /// <param name="imageFileName">Имя файла изображения.</param>
        /// <returns>Если изображение не найдено или произошла ошибка, возвращает null.</returns>
        public static Image LoadImage(string imageFileName)
        {
            // Any failure ends in null, including a null name or a file that is not a readable
            // image. Callers must handle null, because no exception comes out.
            try
            {
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                var projectRoot = GetProjectRoot();

                // Пробуем разные пути для поиска изображения
                var searchPaths = new[]
                {
                    // Относительный путь от исполняемого файла (для продакшена)
                    Path.Combine(baseDir, "images", imageFileName),
                    // Абсолютный путь к проекту (для разработки)
                    Path.Combine(projectRoot, "images", imageFileName),
                    // Путь через UI (альтернативный вариант для разработки)
                    Path.Combine(projectRoot, "UI", "images", imageFileName)
                };

                // Paths are tried in the listed order and the first existing file wins. A copy
                // next to the executable therefore takes precedence over the project folders.
                var foundPath = searchPaths.FirstOrDefault(File.Exists);
                // Image.FromFile keeps the file open until the image is disposed, and the caller
                // owns the returned image.
                return foundPath != null ? Image.FromFile(foundPath) : null;
            }
            catch (Exception)
            {
                // В случае любой ошибки возвращаем null
                return null;
            }
        }

        /// <summary>
        /// Получает корневую директорию проекта.
        /// </summary>
        /// <returns>Путь к корневой директории.</returns>
        private static string GetProjectRoot()
        {
            var currentDir = AppDomain.CurrentDomain.BaseDirectory;
            var rootDir = currentDir;

            // Если мы в bin директории, поднимаемся к корню проекта
            if (currentDir.Contains("bin"))
            {
                // Only a backslash-delimited "\bin\" is matched, and its first occurrence is used.
                // "C:\src\App\bin\Debug\net8.0-windows\" gives "C:\src\App". If "bin" appears only
                // inside a folder name, the base directory is returned unchanged.
                var binIndex = currentDir.IndexOf("\\bin\\");
                if (binIndex > 0)
                    rootDir = currentDir.Substring(0, binIndex);
            }

            return rootDir;
        }
    }
}
