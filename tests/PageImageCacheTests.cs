using System.Drawing;
using System.Drawing.Drawing2D;
using FlexCel.Render;
using FlexCel.Winforms;
using Xunit;
using static PageCache.Tests.Pages;

namespace PageCache.Tests
{
    /// <summary>
    /// The jobs, through the program's own cache as the example uses it: zoom is the screen's 96
    /// pixels per inch and Scale the zoom factor.
    /// </summary>
    public class PageImageCacheTests
    {
        private const double Dpi = 96;
        /// <summary>
        /// An instance field, so xUnit's new class instance per fact gives each fact its own
        /// export.
        /// </summary>
        private readonly FlexCelImgExport Export3 = Export(850, 1100, 1100, 850, 400, 500);

        private static Bitmap Get(PageImageCache cache, int page, FlexCelImgExport export, double scale = 1, int cacheSize = 8)
        {
            PageRenderSettings settings = new PageRenderSettings { Scale = scale, Interpolation = InterpolationMode.HighQualityBicubic, Smoothing = SmoothingMode.AntiAlias };
            return cache.GetPage(page, null, export, settings, cacheSize, Dpi);
        }

        [Fact]
        public void PageOnRequestIsDrawnFromTheStateAfterThePageBefore()
        {
            using (PageImageCache cache = new PageImageCache())
            {
                // Page 2 is 400 by 500 hundredths; at Scale 1.5 the resolution is 96 × 1.5 = 144,
                // so the bitmap is 4 × 144 = 576 by 5 × 144 = 720 pixels.
                Bitmap bmp = Get(cache, 2, Export3, 1.5);

                Assert.Equal(new Size(576, 720), bmp.Size);
                Assert.Equal(144f, bmp.HorizontalResolution);
                Assert.Equal(144f, bmp.VerticalResolution);
                Assert.Equal(2, Mark(bmp));
            }
        }

        [Fact]
        public void RecentPagesStayAndTheLeastRecentlyUsedIsFreedPastTheLimit()
        {
            using (PageImageCache cache = new PageImageCache())
            {
                // cacheSize 1 at Scale 1: up to 2 bitmaps.
                Bitmap page0 = Get(cache, 0, Export3, cacheSize: 1);
                Bitmap page1 = Get(cache, 1, Export3, cacheSize: 1);
                // The red pixel shows that the next request hands back the same bitmap, not a
                // redrawn one; that request also makes page 0 more recent than page 1.
                page0.SetPixel(500, 500, Color.Red);

                Assert.Same(page0, Get(cache, 0, Export3, cacheSize: 1));
                Assert.Equal(Color.Red.ToArgb(), page0.GetPixel(500, 500).ToArgb());

                Bitmap page2 = Get(cache, 2, Export3, cacheSize: 1);
                // Page 2 is the third bitmap, so the least recently used one, page 1, is freed.
                Assert.True(Disposed(page1));
                Assert.False(Disposed(page0));
                Assert.False(Disposed(page2));

                // Page 1 comes back as a new bitmap, and now page 0, last used before page 2, is
                // the one freed.
                Bitmap again = Get(cache, 1, Export3, cacheSize: 1);
                Assert.NotSame(page1, again);
                Assert.Equal(1, Mark(again));
                Assert.True(Disposed(page0));
                Assert.False(Disposed(page2));
            }
        }

        [Fact]
        public void FreeBitmapsFreesEveryBitmapAndKeepsThePages()
        {
            using (PageImageCache cache = new PageImageCache())
            {
                // Freeing a cache that holds no bitmaps yet must not throw.
                cache.FreeBitmaps();
                Bitmap page0 = Get(cache, 0, Export3);
                Bitmap page1 = Get(cache, 1, Export3);

                cache.FreeBitmaps();

                Assert.True(Disposed(page0));
                Assert.True(Disposed(page1));
                // Pages come from their stored state, not from exporting the new export's pages.
                Bitmap again = Get(cache, 1, Export(500, 500, 500, 500));
                // 1056 by 816 is page 1 of Export3, 1100 by 850 hundredths at 96 per inch; the new
                // export would give 480 by 480.
                Assert.Equal(new Size(1056, 816), again.Size);
                Assert.Equal(1, Mark(again));
            }
        }

        [Fact]
        public void ResetFreesTheBitmapsAndStartsAgainFromTheStartState()
        {
            using (PageImageCache cache = new PageImageCache())
            {
                Bitmap page0 = Get(cache, 0, Export3);
                Bitmap page1 = Get(cache, 1, Export3);

                cache.Reset();

                Assert.True(Disposed(page0));
                Assert.True(Disposed(page1));
                // After Reset the page comes from the new export: its page 1, 250 by 500, gives
                // 240 by 480 pixels.
                Bitmap again = Get(cache, 1, Export(500, 500, 250, 500));
                Assert.Equal(new Size(240, 480), again.Size);
                Assert.Equal(1, Mark(again));
            }
        }

        [Fact]
        public void DisposeFreesTheBitmaps()
        {
            PageImageCache cache = new PageImageCache();
            Bitmap page0 = Get(cache, 0, Export3);
            Bitmap page1 = Get(cache, 1, Export3);

            cache.Dispose();

            Assert.True(Disposed(page0));
            Assert.True(Disposed(page1));
        }
    }
}
