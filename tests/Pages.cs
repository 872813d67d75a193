using System;
using System.Drawing;
using FlexCel.Core;
using FlexCel.Render;
using Xunit;

namespace PageCache.Tests
{
    /// <summary>
    /// Makes the stand-in export and reads what it drew.
    /// </summary>
    internal static class Pages
    {
        internal static FlexCelImgExport Export(params double[] widthsAndHeights)
        {
            TUIRectangle[] pages = new TUIRectangle[widthsAndHeights.Length / 2];
            for (int i = 0; i < pages.Length; i++)
            {
                pages[i].Width = widthsAndHeights[2 * i];
                pages[i].Height = widthsAndHeights[2 * i + 1];
            }
            return new FlexCelImgExport(pages);
        }

        /// <summary>
        /// The number of the page drawn on bmp, read from its mark; the rest of the bitmap is white.
        /// </summary>
        internal static int Mark(Bitmap bmp)
        {
            Assert.Equal(Color.White.ToArgb(), bmp.GetPixel(0, 0).ToArgb());
            Assert.Equal(Color.White.ToArgb(), bmp.GetPixel(bmp.Width - 1, bmp.Height - 1).ToArgb());
            const int side = FlexCelImgExport.MarkSquare;
            int squares = 0;
            while (bmp.GetPixel((2 * squares + 1) * side + side / 2, side + side / 2).ToArgb() == Color.Black.ToArgb()) squares++;
            Assert.Equal(Color.White.ToArgb(), bmp.GetPixel(2 * squares * side + side / 2, side + side / 2).ToArgb());
            return squares - 1;
        }

        internal static bool Disposed(Bitmap bmp)
        {
            try
            {
                return bmp.Width < 0;
            }
            catch (ArgumentException)
            {
                return true;
            }
        }
    }
}
