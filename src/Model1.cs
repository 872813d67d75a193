using System;
using System.Drawing;
using System.Collections.Generic;

using FlexCel.Render;
using FlexCel.Core;
using FlexCel.Winforms;
using FlexCel.Draw;

namespace FlexCel.Winforms 
{
	internal class Model1: List<PosterizePixel>, IDisposable //Saves a cache of images and page flows.
	{
		#region Variables
		PosterizePixel fFirst;
		PosterizePixel fLast;
		int fCount = 0;
		#endregion

		#region Constructors
		public Model1() //this is an LRU cache. Oldest in first positions.
		{
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// Disposes all bitmaps and forgets all pages, so export state is rebuilt from the first
		/// page.
		/// </summary>
		public void Reset()
		{
			Dispose();
			Clear();
			fCount = 0;
			fFirst = null;
			fLast = null;
		}
		
		/// <summary>
		/// With a null bitmap, ExportNext only advances exportInfo to the next page.
		/// </summary>
		bool ExportPage(ref TImgExportInfo exportInfo, Bitmap bitmap, FlexCelImgExport imgExport, DebugType renderSettings)
		{
			if (bitmap == null)
				return imgExport.ExportNext((TUIGraphics)null, ref exportInfo);
			using (TUIGraphics g = TUIGraphics.FromImage(bitmap))
			{
				g.Clear(Colors.White);
				g.SetMode((TUIInterpolationMode)renderSettings.InterpolationMode, (TUISmoothingMode)renderSettings.SmoothingMode);
				return imgExport.ExportNext(g, ref exportInfo);
			}

		}

		internal Bitmap GetBitmap(int pageIndex, TImgExportInfo firstPageInfo, FlexCelImgExport imgExport, DebugType renderSettings, int maxCachedPages)
		{
			TImgExportInfo info = null;
			if (this.Count > 0)
				info = TImgExportInfo.Clone(base[Count - 1].ExportInfo);
			else
				info = TImgExportInfo.Clone(firstPageInfo);

			// Export state is only known by running every earlier page, so pages up to pageIndex
			// are first exported without drawing and their state after each page is saved.
			for (int i = this.Count; i <= pageIndex; i++)
			{
				ExportPage(ref info, null, imgExport, renderSettings);
				this.Add(new PosterizePixel(TImgExportInfo.Clone(info),null));
			}

			PosterizePixel page = base[pageIndex];

			if (page.Bmp == null)
			{
				TUIRectangle pageBounds = page.ExportInfo.ActiveSheet.PageBounds;
				// PageBounds is taken to be in hundredths of an inch, so 850 wide at
				// Resolution 96 and Zoom 1 gives 850/100*96 = 816 pixels.
				page.Bmp = GdipBitmapConstructor.CreateBitmap((int)(pageBounds.Width / 100d * renderSettings.Resolution * renderSettings.Zoom),(int)(pageBounds.Height / 100d * renderSettings.Resolution * renderSettings.Zoom));
				page.Bmp.SetResolution((float)(renderSettings.Resolution * renderSettings.Zoom), (float)(renderSettings.Resolution * renderSettings.Zoom));
				TImgExportInfo pageInfo = null;
				// A page is drawn from the state left after the previous page, and the first page
				// is drawn from firstPageInfo.
				if (pageIndex > 0)
					pageInfo = TImgExportInfo.Clone(base[pageIndex - 1].ExportInfo);
				else
					pageInfo = TImgExportInfo.Clone(firstPageInfo);

				ExportPage(ref pageInfo, page.Bmp, imgExport, renderSettings);
				fCount++;
			}

			// Unlinks the page from its place in the recency list so that it can be moved to the
			// tail below.
			if (page.Next != null)
			{
				page.Next.Prev = page.Prev;
				if (page.Prev != null)
				{
					page.Prev.Next = page.Next;
				}
				else
					fFirst = page.Next;
			}

			if (fFirst == null)
				fFirst = page;

			// The tail holds the most recently viewed page, and fFirst is the next one to be
			// freed.
			if (fLast != page)
			{
				page.Prev = fLast;
				if (fLast != null)
					fLast.Next = page;
				fLast = page;

				page.Next=null;
			}

			// Evicts at most one bitmap per call, the oldest, and never the page just returned,
			// since that page is now fLast. The limit shrinks with the square of Zoom;
			// for example, 20 pages at Zoom 2 gives 20/4 = 5, so eviction starts at 7
			// bitmaps.
			if (fFirst != null && fCount > 1 + maxCachedPages / (renderSettings.Zoom * renderSettings.Zoom) && fFirst.Next != null)
			{

				fFirst.Bmp.Dispose();
				fFirst.Bmp = null;
				fCount--;
	
				PosterizePixel next = fFirst.Next;
				next.Prev = null;
				fFirst.Next = null;
				fFirst = next;
			}

			return page.Bmp;
		}

		/// <summary>
		/// Frees the cached bitmaps but keeps each page's export state.
		/// </summary>
		internal void FreeBitmaps()
		{
			PosterizePixel p = fFirst;
			while (p != null)
			{
				p.Bmp.Dispose();
				p.Bmp = null;
				p.Prev = null;
				PosterizePixel current = p;	
				p = current.Next;
				current.Next = null;
			}
			fCount = 0;
			fFirst = null;
			fLast = null;

		}
		#endregion

		public void Dispose()
		{
			for (int i = Count - 1; i >= 0; i--)
			{		
				this[i].Dispose();
			}
			System.GC.SuppressFinalize(this);
		}

	}

	/// <summary>
	/// Used to store information in the offscreen cache.
	/// </summary>
	internal class  PosterizePixel: IDisposable
	{
		internal Bitmap Bmp;
		internal TImgExportInfo ExportInfo;
		internal PosterizePixel Prev;
		internal PosterizePixel Next;

		internal PosterizePixel(TImgExportInfo exportInfo, Bitmap bitmap)
		{
			Bmp = bitmap;
			ExportInfo = exportInfo;
			Prev = null;
			Next = null;
		}

		public void Dispose()
		{
			if (Bmp != null) Bmp.Dispose();
			System.GC.SuppressFinalize(this);
		}
	}
			
	internal struct DebugType
	{
		/// <summary>
		/// Multiply pixel sizes by this amount. Zoom=1 if the resulting file is to be created at Resolution dpi.
		/// </summary>
		public double Zoom;

		/// <summary>
		/// Resolution of the resulting bitmap. It is multiplied by Zoom.
		/// </summary>
		public double Resolution;

		public System.Drawing.Drawing2D.InterpolationMode InterpolationMode;
		public System.Drawing.Drawing2D.SmoothingMode SmoothingMode;
	}

}
