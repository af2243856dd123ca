/*
 * Renders small GDI+ images: a solid rectangle, an outlined rectangle, and copies of an existing
 * image with three offset check marks or a translucent yellow overlay. Each method makes a new
 * Bitmap, draws on it through a Graphics object set to anti-aliased, high-quality rendering,
 * flushes and returns it. The Graphics, brushes and pens are released by using blocks, and the
 * caller owns the returned image. The methods share no state. The selector window uses
 * CreateRectangle for its hover bar and HighlightImage to mark the current image.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace FastImageSelector
{
    public static class CustomDrawer
    {
        public static Image CreateRectangle(Size size, Color color)
        {
            var image = new Bitmap(size.Width, size.Height);
            var rectangle = new Rectangle(0, 0, size.Width, size.Height);

            using var graphics = Graphics.FromImage(image);

            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;

            using var brush = new SolidBrush(color);

            // The fill covers every pixel of the bitmap, because the rectangle matches the bitmap
            // size exactly.
            graphics.FillRectangle(brush, rectangle);
            graphics.Flush();

            return image;
        }

        public static Image CreateStrokedRectangle(Size size, Color color, int width = 2)
        {
            var image = new Bitmap(size.Width, size.Height);
            var rectangle = new Rectangle(0, 0, size.Width, size.Height);

            using var graphics = Graphics.FromImage(image);

            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;

            using var backgroundBrush = new SolidBrush(Color.Transparent);

            graphics.FillRectangle(backgroundBrush, rectangle);

            using var pen = new Pen(color, width);

            graphics.DrawRectangle(pen, rectangle);
            graphics.Flush();

            return image;
        }

        public static Image DrawCheck(Image image)
        {
            // Copying into a new Bitmap leaves the caller's image untouched, so the result and the
            // input are separate objects.
            var result = new Bitmap(image);

            using var graphics = Graphics.FromImage(result);

            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;

            var r1 = new RectangleF(0, 0, image.Width, image.Height);

            // The font size is half the image height in points. The three marks are black, red and
            // white, and each starts a third of the width further right. For a 64-pixel image they
            // start at 0, 21.3 and 42.7, and the layout rectangles run past the right edge.
            graphics.DrawString("✓", new Font("Segoe UI", image.Height / 2f), Brushes.Black, r1);

            var r2 = new RectangleF(image.Width / 3f,  0, image.Width, image.Height);

            graphics.DrawString("✓", new Font("Segoe UI", image.Height / 2f), Brushes.Red, r2);

            var r3 = new RectangleF(image.Width / 3f + image.Width / 3f, 0, image.Width, image.Height);

            graphics.DrawString("✓", new Font("Segoe UI", image.Height / 2f), Brushes.White, r3);

            graphics.Flush();

            return result;
        }

        public static Image HighlightImage(Image image)
        {
            var result = new Bitmap(image);

            using var graphics = Graphics.FromImage(result);

            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;

            // An alpha of 128 blends the yellow about half-and-half with the pixels underneath.
            var foregraoundColor = Color.FromArgb(128, Color.Yellow);

            int offset = 3;

            // Insets the overlay by 3 pixels on every side. For a 64×64 image this gives the
            // rectangle (3, 3, 58, 58).
            var rectangle = new Rectangle(offset, offset, result.Width - 2 * offset, result.Height - 2 * offset);

            using (var brush = new SolidBrush(foregraoundColor))
            {
                graphics.FillRectangle(brush, rectangle);
            }

            using (var pen = new Pen(Color.Yellow, 3))
            {
                // Adds a solid 3-pixel yellow border on the same inset rectangle as the
                // translucent fill.
                graphics.DrawRectangle(pen, rectangle);
            }

            graphics.Flush();

            return result;
        }
    }
}
