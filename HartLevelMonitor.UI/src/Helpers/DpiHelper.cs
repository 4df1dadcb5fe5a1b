using System;
using System.Drawing;
using System.Windows.Forms;

namespace HartLevelMonitor.UI.Helpers
{
    /// <summary>
    /// Вспомогательный класс для масштабирования UI под разные DPI.
    /// Обеспечивает корректное отображение элементов на мониторах с разной плотностью пикселей.
    /// </summary>
    public static class DpiHelper
    {
        /// <summary>
        /// 96 DPI is the 100% Windows scaling, so a control at 96 DPI gets a factor of 1 and values
        /// pass through unchanged.
        /// </summary>
        private const float BaseDpi = 96f;

        /// <summary>
        /// Возвращает масштабный коэффициент DPI для указанного элемента управления.
        /// </summary>
        /// <param name="control">Элемент управления Windows Forms.</param>
        /// <returns>Масштаб DPI относительно базового значения 96 DPI.</returns>
        public static float GetDpiScale(this Control control)
        {
            // Every helper in this class reaches this line, so a null control surfaces here as
            // ArgumentNullException.
            ArgumentNullException.ThrowIfNull(control, nameof(control));
            // Read at the moment of the call; 144 DPI gives 1.5 and 120 DPI gives 1.25. Values scaled
            // earlier are not recomputed if the DPI later changes. Without per-monitor awareness
            // (net48) a control's DPI is the system DPI, which Mono's WinForms reports only here.
            using var screen = Graphics.FromHwnd(IntPtr.Zero);
            return screen.DpiX / BaseDpi;
        }

        /// <summary>
        /// Масштабирует целочисленное значение с учётом DPI текущего элемента управления.
        /// </summary>
        /// <param name="control">Элемент управления Windows Forms.</param>
        /// <param name="value">Исходное значение (например, размер шрифта или отступ).</param>
        /// <returns>Масштабированное значение.</returns>
        public static int ScaleDpi(this Control control, int value)
        {
            // Math.Round rounds halves to even: at 1.25, 2 becomes 2.5 and rounds to 2, while 6
            // becomes 7.5 and rounds to 8. At 1.5, 10 gives 15.
            return (int)Math.Round(value * control.GetDpiScale());
        }

        /// <summary>
        /// Масштабирует размер с учётом DPI текущего элемента управления.
        /// </summary>
        /// <param name="control">Элемент управления Windows Forms.</param>
        /// <param name="width">Исходная ширина.</param>
        /// <param name="height">Исходная высота.</param>
        /// <returns>Масштабированный размер <see cref="Size"/>.</returns>
        public static Size ScaleSize(this Control control, int width, int height)
        {
            return new Size(control.ScaleDpi(width), control.ScaleDpi(height));
        }

        /// <summary>
        /// Масштабирует отступы с учётом DPI текущего элемента управления.
        /// </summary>
        /// <param name="control">Элемент управления Windows Forms.</param>
        /// <param name="all">Отступ со всех сторон.</param>
        /// <returns>Масштабированные отступы <see cref="Padding"/>.</returns>
        public static Padding ScalePadding(this Control control, int all)
        {
            return new Padding(control.ScaleDpi(all));
        }

        /// <summary>
        /// Масштабирует отступы с учётом DPI текущего элемента управления.
        /// </summary>
        /// <param name="control">Элемент управления Windows Forms.</param>
        /// <param name="left">Левый отступ.</param>
        /// <param name="top">Верхний отступ.</param>
        /// <param name="right">Правый отступ.</param>
        /// <param name="bottom">Нижний отступ.</param>
        /// <returns>Масштабированные отступы <see cref="Padding"/>.</returns>
        public static Padding ScalePadding(this Control control, int left, int top, int right, int bottom)
        {
            // Each side is rounded on its own, so sides that are equal before scaling stay equal
            // after.
            return new Padding(
                control.ScaleDpi(left),
                control.ScaleDpi(top),
                control.ScaleDpi(right),
                control.ScaleDpi(bottom)
            );
        }
    }
}
