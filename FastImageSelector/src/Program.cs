/*
 * Entry point that opens the selector on 68131 generated 64×64 placeholder images. It asks for a
 * 30×20 grid and starts scrolled toward image 33.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using FastImageSelector;

namespace FastImageSelector
{
	static class Program
	{
		/// <summary>
		///  The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			Application.Run(CreateFastImageSelectorWindow());
		}

		private static FastImageSelectorWindow CreateFastImageSelectorWindow()
		{
			var size = new Size(64, 64);

			var count = 68131;

			// Each index gets its number drawn as text. Because every index is a separate cache
			// key, the cache grows as new images are viewed.
			var config = new ImageSelectorConfig(size, count, hImageCount : 30, vImageCount : 20,
				i => ImageMock.Create(size, i.ToString())
			);

			return new FastImageSelectorWindow(config, currentImageIndex : 33);
		}
	}
}
