/*
 * Renders spreadsheet pages into bitmaps on demand and keeps a bounded set of them cached. The
 * list holds one entry per page, and each entry stores the export state left after that page, so
 * layout can resume from any point. GetPageBitmap lays out pages up to the requested one without
 * drawing. It then draws the missing bitmap from the previous page's state and moves the page to
 * the most-recent end of a doubly linked use chain. When the bitmap count passes a zoom-dependent
 * limit, the oldest bitmap is freed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using FlexCel.Render;
using FlexCel.Core;
using FlexCel.Draw;

namespace FlexCel.Winforms {

/// <summary>
/// Zoom and Resolution multiply into the bitmap's pixel size and DPI, and the two modes are applied
/// to the graphics before drawing.
/// </summary>
internal struct PageRenderParams
{
	public double Zoom;
	public double Resolution;
	public InterpolationMode Interpolation;
	public SmoothingMode Smoothing;
}

internal class CachedPage:IDisposable
    {
        internal Bitmap PageBitmap;
        internal TImgExportInfo ExportInfo;

        /// <summary>
        /// Links in the least-recently-used chain, which holds exactly the pages that currently own
        /// a bitmap.
        /// </summary>
        internal CachedPage Prev;
        internal CachedPage Next;

        internal CachedPage(TImgExportInfo aExportInfo, Bitmap aBitmap)
        {
            PageBitmap = aBitmap;
            ExportInfo = aExportInfo;

            Prev = null;
            Next = null;
        }

        #region IDisposable Members

        public void Dispose()
        {
            if (PageBitmap != null) PageBitmap.Dispose();
			GC.SuppressFinalize(this);
        }

		#endregion
	}

	internal class PageBitmapCache: List<CachedPage>, IDisposable
    {

		#region Private Variables
		CachedPage FirstUsed;
        CachedPage LastUsed;
		int BitmapCount;
		#endregion

		#region Public Methods
		public PageBitmapCache()
		{

		}

		public void Reset()
		{
			Dispose();
			this.Clear();
			BitmapCount = 0;

			FirstUsed = null;
			LastUsed = null;
		}

        bool ExportPage(ref TImgExportInfo ExportInfo, Bitmap Target, FlexCelImgExport ImgExport, PageRenderParams RenderParams)
        {
            // With no target, the exporter only advances ExportInfo past one page, laying it out
            // without drawing.
            if (Target == null) return ImgExport.ExportNext(null, ref ExportInfo);

            using (TUIGraphics Gr = TUIGraphics.FromImage(Target))
            {
                Gr.Clear(Colors.White);
                Gr.SetMode((TUIInterpolationMode)RenderParams.Interpolation, (TUISmoothingMode)RenderParams.Smoothing);
                return ImgExport.ExportNext(Gr, ref ExportInfo);
            }
        }

        internal Bitmap GetPageBitmap(int PageIndex, TImgExportInfo StartInfo, FlexCelImgExport ImgExport, PageRenderParams RenderParams, int MaxCachedPixels)
        {
			TImgExportInfo ew = null;
			// Layout resumes from the state after the last known page; the clone keeps stored
			// states unchanged by ExportNext.
			if (Count > 0) ew = TImgExportInfo.Clone(this[Count - 1].ExportInfo);
			else ew = TImgExportInfo.Clone(StartInfo);

			for (int i = Count; i <= PageIndex; i++)
			{
				ExportPage(ref ew, null, ImgExport, RenderParams);
				// The state is cloned again because ew keeps being advanced by later iterations.
				Add(new CachedPage(TImgExportInfo.Clone(ew), null));
			}

			CachedPage ok = this[PageIndex];

			//a new page. We have to draw it.
			if (ok.PageBitmap == null)
			{
				TUIRectangle r = ok.ExportInfo.ActiveSheet.PageBounds;

				// Bounds are scaled by Resolution/100 and by zoom, so a width of 850 at Resolution 96
				// and zoom 1.5 gives (int)(850 / 100 * 96 * 1.5) = 1224 pixels.
				ok.PageBitmap = GdipBitmapConstructor.CreateBitmap((int)(r.Width / 100 * RenderParams.Resolution * RenderParams.Zoom),(int)(r.Height / 100 * RenderParams.Resolution * RenderParams.Zoom));
				ok.PageBitmap.SetResolution((float)(RenderParams.Resolution * RenderParams.Zoom), (float)(RenderParams.Resolution * RenderParams.Zoom));

				TImgExportInfo r1 = null;
				// Drawing page N restarts from the state after page N-1, or from StartInfo for
				// page 0.
				if (PageIndex > 0) r1 = TImgExportInfo.Clone(this[PageIndex - 1].ExportInfo);
				else r1 = TImgExportInfo.Clone(StartInfo);

				ExportPage(ref r1, ok.PageBitmap, ImgExport, RenderParams);
				BitmapCount++;
			}

			//Move it to the end of the list.
			if (ok.Next != null)
			{
				// A new page, or one already last, has Next null and needs no unlinking.
				ok.Next.Prev = ok.Prev;
				if (ok.Prev != null) ok.Prev.Next = ok.Next;
				else FirstUsed = ok.Next;
			}

			if (FirstUsed == null) FirstUsed = ok;

			if (LastUsed != ok)
			{
				ok.Prev = LastUsed;
				if (LastUsed != null) LastUsed.Next = ok;
				LastUsed = ok;

				ok.Next = null;
			}

			// Limit the cache size.
			if (FirstUsed != null
				&& BitmapCount > 1 + MaxCachedPixels / (RenderParams.Zoom * RenderParams.Zoom)
				&& FirstUsed.Next != null)
			{
				// At most one bitmap is freed per call; the Next check spares the page just
				// returned. MaxCachedPixels 4 at zoom 2 allows 1 + 4/4 = 2 bitmaps, so a third
				// evicts the oldest.
				FirstUsed.PageBitmap.Dispose();
				FirstUsed.PageBitmap = null;
				BitmapCount--;
				CachedPage r = FirstUsed.Next;
				r.Prev = null;
				FirstUsed.Next = null;
				FirstUsed = r;
			}

			return ok.PageBitmap;
		}

        internal void ClearBitmaps()
		{
			// Frees every bitmap but keeps the page entries and their states, so redrawing needs
			// no new layout pass.
			CachedPage f = FirstUsed;
			while (f != null)
			{
				f.PageBitmap.Dispose();
				f.PageBitmap = null;
				f.Prev = null;

				CachedPage g = f;
				f = g.Next;
				g.Next = null;
			}

			BitmapCount = 0;

			FirstUsed = null;
			LastUsed = null;
		}

		#endregion

		#region IDisposable Members

		public void Dispose()
		{
            // Frees each entry's bitmap but keeps the entries; Reset clears them afterwards.
            for (int i = Count - 1; i >= 0; i--)
			{
				this[i].Dispose();
			}
			GC.SuppressFinalize(this);
		}

		#endregion

	}
}
