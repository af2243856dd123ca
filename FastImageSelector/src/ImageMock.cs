/*
 * Makes placeholder bitmaps, each an azure outline with the given text in white 8-point Tahoma.
 * With caching on, the bitmap is stored in a static dictionary keyed by size plus text, and a
 * later request for the same key returns the same instance. Entries are never removed, and callers
 * share those instances.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace FastImageSelector
{
    internal class ImageMock
    {
        private static readonly Dictionary<string, Bitmap> _cache = new();

        /// <summary>
        /// With useCache false, a new bitmap is drawn each time and not stored.
        /// </summary>
        internal static Bitmap Create(Size size, string text, bool useCache = true)
        {
            if (useCache && _cache.TryGetValue(size.ToString() + text, out var image))
                return image;

            var bitmap    = new Bitmap(size.Width, size.Height);
            var rectangle = new Rectangle(0, 0, size.Width, size.Height);
            var rf        = new RectangleF(0, 0, size.Width, size.Height);

            using var graphics = Graphics.FromImage(bitmap);

            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;

            graphics.DrawRectangle(Pens.Azure, rectangle);
            graphics.DrawString(text, new Font("Tahoma", 8), Brushes.White, rf);
            graphics.Flush();

            if (useCache)
                _cache.Add(size.ToString() + text, bitmap);

            return bitmap;
        }
    }
}
