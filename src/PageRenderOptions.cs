/*
 * Caches rendered bitmaps of preview pages. FlexCelImgExport.ExportNext draws pages in order, each
 * call advancing a TImgExportInfo, so the cache keeps a clone of that state after every page; this
 * lets any page be redrawn from the state of the page before it. Bitmaps sit in a doubly linked
 * list ordered by last use, and the oldest is dropped once their number passes a limit scaled by
 * zoom.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using FlexCel.Core;
using FlexCel.Render;
using FlexCel.Report;
using FlexCel.Draw;
namespace FlexCel.Winforms
{
	internal class PageBitmapCache: List<CachedPage>, IDisposable
	{
		#region Variables

		private CachedPage OldestPage;
		private CachedPage NewestPage;
		private int BitmapCount;
		#endregion

		public PageBitmapCache()
		{
		}

		public void Reset()
		{
			Dispose();
			Clear();
			BitmapCount=0;
			OldestPage=null;
			NewestPage=null;

		}


		internal Bitmap GetPageBitmap(int pageIndex, TImgExportInfo startInfo, FlexCelImgExport imgExport, PageRenderOptions options, int maxPages)
		{
			TImgExportInfo info=null;
			if (Count>0) info=TImgExportInfo.Clone(this[Count-1].ExportInfo);
			else info=TImgExportInfo.Clone(startInfo);

			// Pages not yet reached are walked through without drawing, saving the state after
			// each; with Count 2 and pageIndex 4, pages 2, 3 and 4 are added.
			for (int i=Count; i<=pageIndex; i++)
			{
				RenderNextPage(ref info, null, imgExport, options);
				Add(new CachedPage(TImgExportInfo.Clone(info), null));
			}

			CachedPage page = this[pageIndex];
			if (page.Bmp == null)
			{
				TUIRectangle bounds = page.ExportInfo.ActiveSheet.PageBounds;

				// With width 850, Resolution 96 and Zoom 1.5, the bitmap is 8.5 * 96 * 1.5 = 1224
				// pixels wide.
				page.Bmp = GdipBitmapConstructor.CreateBitmap(
          (int)(bounds.Width / 100.0 * options.Resolution * options.Zoom), (int)(bounds.Height / 100.0 * options.Resolution * options.Zoom));
        page.Bmp.SetResolution((float)(options.Resolution * options.Zoom), (float)(options.Resolution * options.Zoom));

				// ExportNext draws the page after the given state, so drawing page pageIndex
				// starts from the state saved for the page before it.
				TImgExportInfo prevInfo=null;
				if (pageIndex>0) prevInfo=TImgExportInfo.Clone(this[pageIndex-1].ExportInfo);
				else prevInfo=TImgExportInfo.Clone(startInfo);

        RenderNextPage(ref prevInfo, page.Bmp, imgExport, options);
				BitmapCount++;
			}

			// Unlinks the page from its place so it can be appended as the newest.
			if (page.Next != null)
			{
				page.Next.Prev = page.Prev;
				if (page.Prev != null) page.Prev.Next = page.Next;
				else OldestPage = page.Next;
			}

			if (OldestPage == null) OldestPage = page;

      if (NewestPage != page)
      {
        page.Prev = NewestPage;
        if (NewestPage != null) NewestPage.Next = page;
        NewestPage = page;
        page.Next = null;
      }

      // With maxPages 8 and Zoom 2 the limit is 3. At most one bitmap is dropped per call, and
      // never the only linked page.
      if (OldestPage != null && BitmapCount > 1.0 + maxPages / (options.Zoom * options.Zoom) && OldestPage.Next != null)
      {
        OldestPage.Bmp.Dispose();
        OldestPage.Bmp = null;
        BitmapCount--;
        CachedPage nextPage = OldestPage.Next;
        nextPage.Prev = null;
        OldestPage.Next = null;
        OldestPage = nextPage;
      }

			return page.Bmp;
		}

		private bool RenderNextPage(ref TImgExportInfo exportInfo, Bitmap bmp, FlexCelImgExport imgExport, PageRenderOptions options)
		{
			if (bmp == null) return imgExport.ExportNext(null, ref exportInfo);

      using (TUIGraphics gr = TUIGraphics.FromImage(bmp))
      {
        gr.Clear(Colors.White);
        gr.SetMode((TUIInterpolationMode)options.InterpolationMode, (TUISmoothingMode)options.SmoothingMode);
        return imgExport.ExportNext(gr, ref exportInfo);
      }
		}

		internal void ReleaseBitmaps()
		{
			// Only bitmaps are freed; saved states stay, so pages can be redrawn later.
			CachedPage page = OldestPage;

			while (page != null)
			{
				page.Bmp.Dispose();
				page.Bmp = null;
				page.Prev = null;
				CachedPage current = page;
				page = current.Next;
				current.Next = null;
			}

			BitmapCount=0;
			OldestPage=null;
			NewestPage = null;
		}

    /// <summary>
    /// Frees bitmaps but leaves the list entries, which Reset then clears.
    /// </summary>
    public void Dispose()
    {
      for (int i=Count-1; i>=0; i--)
        this[i].Dispose();

      GC.SuppressFinalize(this);
    }

	}

  internal class CachedPage : IDisposable
  {
    internal Bitmap Bmp;
    internal TImgExportInfo ExportInfo;
    internal CachedPage Prev;
    internal CachedPage Next;

    internal CachedPage(TImgExportInfo exportInfo, Bitmap bmp)
    {
      Bmp = bmp;
      ExportInfo = exportInfo;
      Prev = null;
      Next = null;
    }

    public void Dispose()
    {
      if (Bmp != null) Bmp.Dispose();
      GC.SuppressFinalize(this);
    }
  }

  internal struct PageRenderOptions
  {
    public double Zoom;
    public double Resolution;
    public InterpolationMode InterpolationMode;
    public SmoothingMode SmoothingMode;
  }
}
