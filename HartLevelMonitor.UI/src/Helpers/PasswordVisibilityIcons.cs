/*
 * Draws eye icons, open or crossed out, as square transparent 32-bit ARGB bitmaps made of an
 * outline ellipse, an iris circle and a filled pupil, with a diagonal line for the crossed-out
 * version. Both public methods call the same Create, and the caller owns the returned Bitmap and
 * must dispose it.
 */
using System;
using System.Drawing;

namespace HartLevelMonitor.UI.Helpers
{
    internal static class PasswordVisibilityIcons
    {
        public static Bitmap CreateOpenEye(int size, Color lineColor)
        {
            return Create(size, lineColor, slashed: false);
        }

        public static Bitmap CreateSlashedEye(int size, Color lineColor)
        {
            return Create(size, lineColor, slashed: true);
        }

        private static Bitmap Create(int size, Color lineColor, bool slashed)
        {
            // The bitmap is at least 8×8, but the pen width below uses the requested size: size 4
            // gives an 8×8 bitmap drawn with a 1 px pen.
            int pixelSize = Math.Max(size, 8);
            Bitmap bitmap = new Bitmap(pixelSize, pixelSize, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using Graphics graphics = Graphics.FromImage(bitmap);
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            // Clearing to transparent leaves only the strokes visible over whatever the icon is
            // drawn on.
            graphics.Clear(Color.Transparent);

            // The stroke grows with size: 28 gives 2 px, and anything up to 14 stays at 1 px.
            float penWidth = Math.Max(1f, size / 14f);
            using Pen pen = new Pen(lineColor, penWidth)
            {
                StartCap = System.Drawing.Drawing2D.LineCap.Round,
                EndCap = System.Drawing.Drawing2D.LineCap.Round
            };

            // Контур глаза — широкий эллипс
            float cx = bitmap.Width / 2f;
            float cy = bitmap.Height / 2f;
            // At 20 px the eye outline is 16.4 wide and 9.6 tall, centred on the bitmap.
            float outerWidth = bitmap.Width * 0.82f;
            float outerHeight = bitmap.Height * 0.48f;
            RectangleF outerRect = new RectangleF(cx - outerWidth / 2f, cy - outerHeight / 2f, outerWidth, outerHeight);
            graphics.DrawEllipse(pen, outerRect);

            // Зрачок — внутренний круг
            float irisSize = bitmap.Width * 0.42f;
            RectangleF irisRect = new RectangleF(cx - irisSize / 2f, cy - irisSize / 2f, irisSize, irisSize);
            graphics.DrawEllipse(pen, irisRect);

            // About 3.2 px at a 20 px size, filled with the line colour.
            float pupilSize = irisSize * 0.38f;
            using (SolidBrush pupilBrush = new SolidBrush(lineColor))
            {
                graphics.FillEllipse(pupilBrush, cx - pupilSize / 2f, cy - pupilSize / 2f, pupilSize, pupilSize);
            }

            if (slashed)
            {
                // Перечёркивание
                float inset = bitmap.Width * 0.12f;
                // Runs from top right to bottom left, 12% in from each edge: from (17.6, 2.4) to
                // (2.4, 17.6) at 20 px.
                graphics.DrawLine(pen, bitmap.Width - inset, inset, inset, bitmap.Height - inset);
            }

            return bitmap;
        }
    }
}
