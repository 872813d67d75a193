using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using FlexCel.Core;
using FlexCel.Render;
using FlexCel.Winforms;

namespace PageCacheExample
{
    /// <summary>
    /// Renders the pages of the stand-in export through PageImageCache, saves them as PNG files and
    /// prints their sizes.
    /// </summary>
    internal static class Program
    {
        // GetPage makes a bitmap of PageBounds / 100 * zoom * Scale pixels, with a resolution of
        // zoom * Scale, and keeps up to 1 + CacheSize / Scale² bitmaps. So zoom is the screen's
        // 96 pixels per inch, Scale is the zoom given on the command line (the bitmaps grow and
        // the cache holds fewer of them as it grows), and CacheSize is 8 pages at Scale 1.
        private const double ScreenDpi = 96;
        private const int CacheSize = 8;

        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: PageCacheExample.exe zoom WIDTHxHEIGHT... (page sizes in hundredths of an inch)");
                return 1;
            }

            double zoom = double.Parse(args[0], CultureInfo.InvariantCulture);
            TUIRectangle[] pages = new TUIRectangle[args.Length - 1];
            for (int i = 0; i < pages.Length; i++)
            {
                string[] size = args[i + 1].Split('x');
                pages[i].Width = double.Parse(size[0], CultureInfo.InvariantCulture);
                pages[i].Height = double.Parse(size[1], CultureInfo.InvariantCulture);
            }

            FlexCelImgExport export = new FlexCelImgExport(pages);
            PageRenderSettings settings = new PageRenderSettings
            {
                Scale = zoom,
                Interpolation = InterpolationMode.HighQualityBicubic,
                Smoothing = SmoothingMode.AntiAlias
            };

            PageImageCache cache = new PageImageCache();
            for (int i = 0; i < pages.Length; i++)
            {
                Bitmap bmp = cache.GetPage(i, null, export, settings, CacheSize, ScreenDpi);
                bmp.Save("page" + i + ".png", ImageFormat.Png);
                PrintPage(i, bmp);
            }

            cache.FreeBitmaps();
            Console.WriteLine("bitmaps freed");
            PrintPage(0, cache.GetPage(0, null, export, settings, CacheSize, ScreenDpi));
            cache.Dispose();
            return 0;
        }

        private static void PrintPage(int page, Bitmap bmp)
        {
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "page {0}: {1}x{2} pixels, {3} dpi", page, bmp.Width, bmp.Height, bmp.HorizontalResolution));
        }
    }
}
