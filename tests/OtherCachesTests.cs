/*
 * Runs one scenario against each of ten cache classes whose members are named differently, by
 * wrapping each in an Adapter of three delegates and feeding the dictionary keys to an xUnit
 * theory. Each case checks page size, resolution, the drawn page number and which bitmaps were
 * disposed, then frees and resets the cache.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using FlexCel.Render;
using FlexCel.Winforms;
using Xunit;
using static PageCache.Tests.Pages;

namespace PageCache.Tests
{
    /// <summary>
    /// One scenario through each other version of the cache in the build, each asked at 120 pixels
    /// per inch, zoom 1 and a cache size of 1, which allows 2 bitmaps.
    /// </summary>
    public class OtherCachesTests
    {
        private const double Dpi = 120;

        /// <summary>
        /// Gives the theory one shape for every cache: Get fetches a page's bitmap, Free disposes
        /// the bitmaps, Reset starts over; the factories map these onto each class's own method
        /// names.
        /// </summary>
        private class Adapter
        {
            internal Func<int, FlexCelImgExport, Bitmap> Get;
            internal Action Free;
            internal Action Reset;
        }

        /// <summary>
        /// Each entry is a factory, not a cache, so every theory case starts from an empty cache;
        /// the factories put 120 and zoom 1 where each class takes them, in its settings object or
        /// as a trailing call argument.
        /// </summary>
        private static readonly Dictionary<string, Func<Adapter>> Caches = new Dictionary<string, Func<Adapter>>
        {
            ["ArgModel"] = () => { var c = new ArgModel(); var o = new MyOwnUrlMaker { Zoom = 1, Resolution = Dpi }; return new Adapter { Get = (p, e) => c.GetBitmap(p, null, e, o, 1), Free = c.FreeBitmaps, Reset = c.Reset }; },
            ["CommandRunner"] = () => { var c = new CommandRunner(); var o = new SkipClause { Resolution = Dpi }; return new Adapter { Get = (p, e) => c.GetBitmap(p, null, e, o, 1, 1), Free = c.FreeBitmaps, Reset = c.Reset }; },
            ["FakeRequest"] = () => { var c = new FakeRequest(); var o = new ValidateResult { Zoom = 1 }; return new Adapter { Get = (p, e) => c.GetBitmap(p, null, e, o, 1, Dpi), Free = c.FreeBitmaps, Reset = c.Reset }; },
            ["ImgExportCache"] = () => { var c = new ImgExportCache(); var o = new ImgExportCacheSettings { Zoom = 1, Resolution = Dpi }; return new Adapter { Get = (p, e) => c.GetBitmap(p, null, e, o, 1), Free = c.ReleaseBitmaps, Reset = c.ClearAll }; },
            ["TBitmapCache"] = () => { var c = new TBitmapCache(); var o = new TRenderProps { Zoom = 1, Resolution = Dpi }; return new Adapter { Get = (p, e) => c.GetBitmap(p, null, e, o, 1), Free = c.ReleaseBitmaps, Reset = c.Reset }; },
            ["Model1"] = () => { var c = new Model1(); var o = new DebugType { Zoom = 1, Resolution = Dpi }; return new Adapter { Get = (p, e) => c.GetBitmap(p, null, e, o, 1), Free = c.FreeBitmaps, Reset = c.Reset }; },
            ["TImageCache"] = () => { var c = new TImageCache(); var o = new TRenderParams { Zoom = 1 }; return new Adapter { Get = (p, e) => c.GetBitmap(p, null, e, o, 1, Dpi), Free = c.FreeBitmaps, Reset = c.ClearCache }; },
            ["PageBitmapCache"] = () => { var c = new PageBitmapCache(); var o = new RenderParams { Zoom = 1, Resolution = Dpi }; return new Adapter { Get = (p, e) => c.GetBitmap(p, null, e, o, 1), Free = c.ClearBitmaps, Reset = c.Reset }; },
            ["PreviewImageBuffer"] = () => { var c = new PreviewImageBuffer(); var o = new ImageRenderProps { Resolution = Dpi }; return new Adapter { Get = (p, e) => c.GetPage(p, null, e, o, 1, 1), Free = c.ClearBitmaps, Reset = c.Reset }; },
            ["UIntConstant"] = () => { var c = new UIntConstant(); var o = new FormInput { Zoom = 1 }; return new Adapter { Get = (p, e) => c.GetBitmap(p, null, e, o, 1, Dpi), Free = c.FreeBitmaps, Reset = c.Reset }; },
        };

        /// <summary>
        /// Yields one argument array per dictionary key, so MemberData makes one case per cache.
        /// </summary>
        public static IEnumerable<object[]> Names()
        {
            foreach (string name in Caches.Keys) yield return new object[] { name };
        }

        [Theory]
        [MemberData(nameof(Names))]
        public void CachesPagesFreesTheOldestAndResets(string name)
        {
            Adapter cache = Caches[name]();
            FlexCelImgExport export = Export(850, 1100, 1100, 850, 850, 1100);

            Bitmap page1 = cache.Get(1, export);
            // Page 1 is 1100 by 850 hundredths of an inch; at 120 pixels per inch that is 11 × 120
            // = 1320 by 8.5 × 120 = 1020 pixels.
            Assert.Equal(new Size(1320, 1020), page1.Size);
            Assert.Equal(120f, page1.HorizontalResolution);
            Assert.Equal(1, Mark(page1));
            Assert.Same(page1, cache.Get(1, export));

            // Fetching page 0 makes page 1 the least recently used, so page 2, a third bitmap past
            // the limit of 2, frees page 1 and keeps page 0.
            Bitmap page0 = cache.Get(0, export);
            Bitmap page2 = cache.Get(2, export);
            Assert.True(Disposed(page1));
            Assert.False(Disposed(page0));

            cache.Free();
            Assert.True(Disposed(page0));
            Assert.True(Disposed(page2));
            // Page 2 redrawn after Free still shows mark 2, so the cache keeps its page states
            // when it drops bitmaps.
            Assert.Equal(2, Mark(cache.Get(2, export)));

            cache.Reset();
            // After Reset the new export's first page, 500 by 250, gives 600 by 300 pixels at 120
            // per inch.
            Bitmap restarted = cache.Get(0, Export(500, 250));
            Assert.Equal(new Size(600, 300), restarted.Size);
            Assert.Equal(0, Mark(restarted));
        }
    }
}
