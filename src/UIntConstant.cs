/*
 * Caches rendered page images for a FlexCelImgExport, so that showing a page again does not always
 * mean redrawing it. GetBitmap first moves the exporter forward without drawing, recording the
 * export state after each page. It then draws the requested page into a bitmap, starting from the
 * recorded state of the page before it. Cached bitmaps form a doubly linked list ordered by last
 * use, and the oldest is freed when the count passes a zoom-dependent limit. FreeBitmaps drops
 * every image but keeps the recorded states, while Reset discards all entries.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using FlexCel.Core;
using FlexCel.Render;
using FlexCel.Winforms;
using FlexCel.Draw;

namespace FlexCel.Winforms
{
    #region Snapshot
	/// <summary>
	/// Saves a snapshot of a FlexCelImgExport Class. For exporting to external printing engines. 
	/// </summary>
    #endregion
    internal class UIntConstant : List<StatusForDto>, IDisposable
    {
        /// <summary>
        /// Ends of the use-ordered list of pages that hold a bitmap, while CachedCount counts those
        /// bitmaps.
        /// </summary>
        StatusForDto OldestCached;
        StatusForDto NewestCached;
        int CachedCount;

        #region Constructors and Destructors
        public UIntConstant()
		{
		}
		#endregion

        /// <summary>
        /// Disposes each entry's bitmap before clearing, so no image is dropped without being
        /// disposed.
        /// </summary>
        public void Reset()
		{
			Dispose();
			Clear();

			CachedCount = 0;
			OldestCached = null;
			NewestCached = null;
		}

		#region Private
        private bool ExportNextPage(ref TImgExportInfo exportInfo, Bitmap bitmap, FlexCelImgExport imgExport, FormInput renderSettings)
        {
            // A null bitmap only advances the export state to the next page and draws nothing.
            // GetBitmap uses this to record page states without rendering them.
            if (bitmap == null) return imgExport.ExportNext(null, ref exportInfo);

            using (TUIGraphics g = TUIGraphics.FromImage(bitmap))
            {
                // Each page is drawn over a white background, using the interpolation and
                // smoothing modes from the settings.
                g.Clear(Colors.White);
                g.SetMode(renderSettings.InterpolationMode, renderSettings.SmoothingMode);

                return imgExport.ExportNext(g, ref exportInfo);
            }
    
        }

        internal Bitmap GetBitmap(int pageIndex, TImgExportInfo firstExportInfo, FlexCelImgExport imgExport, FormInput renderSettings, int maxCachedPages, double resolution)
        {
            // Pages past the end of the list have no recorded state yet. For example, with 2
            // entries and pageIndex 4, pages 2, 3 and 4 are exported without drawing and then
            // appended.
            if (Count <= pageIndex)
            {
                TImgExportInfo ExportInfo = null;
                if (Count > 0)
                    ExportInfo = TImgExportInfo.Clone(this[Count - 1].ExportInfo);
                else
                    ExportInfo = TImgExportInfo.Clone(firstExportInfo);

                for (int i = Count; i <= pageIndex; i++)
                {
                    ExportNextPage(ref ExportInfo, null, imgExport, renderSettings);
                    // Each entry stores a clone of the state after its own page, which is also the
                    // starting state for the page that follows.
                    Add(new StatusForDto(TImgExportInfo.Clone(ExportInfo), null));

                }
            }

            StatusForDto page = this[pageIndex];

            if (page.Bmp == null)
            {
                TUIRectangle r = page.ExportInfo.ActiveSheet.PageBounds;
                // The size scales with resolution and Zoom. For example, a width of 850
                // at resolution 96 and Zoom 1 gives 816 pixels.
                page.Bmp = GdipBitmapConstructor.CreateBitmap((int)(r.Width / 100d * resolution * renderSettings.Zoom),
                    (int)(r.Height / 100d * resolution * renderSettings.Zoom));
                page.Bmp.SetResolution((float)(resolution * renderSettings.Zoom), (float)(resolution * renderSettings.Zoom));

                TImgExportInfo ExportInfo = null;
                // Drawing starts from the state after the previous page, or from firstExportInfo
                // for page 0, so that this page is the one drawn.
                if (pageIndex > 0)
                    ExportInfo = TImgExportInfo.Clone(this[pageIndex - 1].ExportInfo);
                else
                    ExportInfo = TImgExportInfo.Clone(firstExportInfo);

                ExportNextPage(ref ExportInfo, page.Bmp, imgExport, renderSettings);
                CachedCount++;
            }

            // The cache is a doubly linked list: Next points to the newer neighbour and
            // Prev to the older one. Here the page is unlinked from its current place.
            // If it had no older neighbour, it was the oldest, so the next newer page becomes the
            // oldest.
            if (page.Next != null)
            {
                page.Next.Prev = page.Prev;

                if (page.Prev != null) page.Prev.Next = page.Next;
                else OldestCached = page.Next;
            }

            // When the list was empty, the page becomes the oldest here and the newest below.
            if (OldestCached == null) OldestCached = page;

            if (NewestCached != page)
            {
                page.Prev = NewestCached;
                if (NewestCached != null) NewestCached.Next = page;

                NewestCached = page;
                page.Next = null;
            }

            if (OldestCached != null)
            {
                // The limit shrinks with the square of Zoom, because each image then
                // holds more pixels. For example, maxCachedPages 20 with Zoom 2 allows 1
                // + 5 = 6 images. At most one image is freed per call.
                if (CachedCount > 1 + maxCachedPages / (renderSettings.Zoom * renderSettings.Zoom))
                {

                    // The oldest page is freed only if it has a newer neighbour. The page about to
                    // be returned is now the newest, so it is never disposed here.
                    if (OldestCached.Next != null)
                    {
                        OldestCached.Bmp.Dispose();
                        OldestCached.Bmp = null;
                        CachedCount--;

                        StatusForDto t = OldestCached.Next;
                        t.Prev = null;
                        OldestCached.Next = null;
                        OldestCached = t;
                    }
                }
            }
            return page.Bmp;
        }

        internal void FreeBitmaps()
        {
            // Walks from oldest to newest, disposing and unlinking each bitmap. The entries and
            // their export states stay in place, so GetBitmap can redraw any page later.
            StatusForDto p = OldestCached;
            while (p != null)
            {
                p.Bmp.Dispose();
                p.Bmp = null;
                p.Prev = null;

                StatusForDto t = p;
                p = t.Next;
                t.Next = null;
            }

            CachedCount = 0;
            OldestCached = null;
            NewestCached = null;

        }


		#endregion

		#region IDisposable Members

		/// <summary>
		/// Disposes the bitmaps but keeps the entries, and Reset follows this call with Clear.
		/// </summary>
		public void Dispose()
		{
            for (int i = Count - 1; i >= 0; i--)
                this[i].Dispose();

            GC.SuppressFinalize(this);
		}

		#endregion
    }

    #region Position
    /// <summary>
    /// One list entry per page, holding its recorded export state, an optional rendered bitmap and
    /// its links in the use-ordered cache list. Bmp stays null while the page is not cached.
    /// </summary>
    internal class StatusForDto : IDisposable
    {
        #region Variables
        internal Bitmap Bmp;
        internal TImgExportInfo ExportInfo;

        internal StatusForDto Next;
        internal StatusForDto Prev;
        #endregion

        #region Constructors and Distructors
        internal StatusForDto(TImgExportInfo exportInfo, Bitmap bitmap)
        {
            Bmp = bitmap;
            ExportInfo = exportInfo;

            Prev = null;
            Next = null;
        }
        #endregion




        #region IDisposable Members

        public void Dispose()
        {
            if (Bmp != null)
                Bmp.Dispose();

            GC.SuppressFinalize(this);
        }

        #endregion
    }
    #endregion

    #region FormInput
    /// <summary>
    /// Render settings read by GetBitmap. Zoom scales both the bitmap size and the cache limit.
    /// </summary>
    internal struct FormInput
    {
        public double Zoom;
        public System.Drawing.Drawing2D.InterpolationMode InterpolationMode;
        public System.Drawing.Drawing2D.SmoothingMode SmoothingMode;
    }
    #endregion
}
