/*
 * Holds the settings the selector window reads. These are the cell size, the total number of
 * images, optional fixed column and row counts that size the window, and a callback that returns
 * the image for an index from 0 to TotalImageCount − 1 on every refresh.
 */
using System;
using System.Drawing;

namespace FastImageSelector
{
    public class ImageSelectorConfig
    {
        public ImageSelectorConfig(
            Size imageSize,
            int totalImageCount,
            int? hImageCount,
            int? vImageCount,
            Func<int, Image> imageGetter
        )
        {
            ImageSize       = imageSize;
            TotalImageCount = totalImageCount;

            HImageCount     = hImageCount;
            VImageCount     = vImageCount;

            ImageGetter     = imageGetter;
        }

        public Size ImageSize { get; set; }

        public int TotalImageCount { get; }

        public int? HImageCount { get; set; }
        public int? VImageCount { get; set; }

        public Func<int, Image> ImageGetter { get; set; }
    }
}
