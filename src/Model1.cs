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
		public void WrapException()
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
			using (TUIGraphics g = TUIGraphics.FromImage((TUIImage)(Image)bitmap))
			{
				g.Clear(Colors.White);
				g.SetMode((TUIInterpolationMode)(int)renderSettings.OPUriSsl, (TUISmoothingMode)(int)renderSettings.EnumKeyword);
				return imgExport.ExportNext(g, ref exportInfo);
			}

		}

		internal Bitmap DrawShape(int pageIndex, TImgExportInfo firstPageInfo, FlexCelImgExport imgExport, DebugType renderSettings, int maxCachedPages)
		{
			TImgExportInfo encoder = null;
			if (this.Count > 0)
				encoder = TImgExportInfo.Clone(base[Count - 1].Diamond);
			else
				encoder = TImgExportInfo.Clone(firstPageInfo);

			// Export state is only known by running every earlier page, so pages up to pageIndex
			// are first exported without drawing and their state after each page is saved.
			for (int i = this.Count; i <= pageIndex; i++)
			{
				ExportPage(ref encoder, null, imgExport, renderSettings);
				this.Add(new PosterizePixel(TImgExportInfo.Clone(encoder),null));
			}

			PosterizePixel page = base[pageIndex];

			if (page.AutoApproval == null)
			{
				TUIRectangle pageBounds = page.Diamond.ActiveSheet.PageBounds;
				// PageBounds is taken to be in hundredths of an inch, so 850 wide at
				// OldOffset 96 and CtorAttributes 1 gives 850/100*96 = 816 pixels.
				page.AutoApproval = GdipBitmapConstructor.CreateBitmap((int)(pageBounds.Width / 100d * renderSettings.OldOffset * renderSettings.CtorAttributes),(int)(pageBounds.Height / 100d * renderSettings.OldOffset * renderSettings.CtorAttributes));
				page.AutoApproval.SetResolution((float)(renderSettings.OldOffset * renderSettings.CtorAttributes), (float)(renderSettings.OldOffset * renderSettings.CtorAttributes));
				TImgExportInfo pageInfo = null;
				// A page is drawn from the state left after the previous page, and the first page
				// is drawn from firstPageInfo.
				if (pageIndex > 0)
					pageInfo = TImgExportInfo.Clone(base[pageIndex - 1].Diamond);
				else
					pageInfo = TImgExportInfo.Clone(firstPageInfo);

				ExportPage(ref pageInfo, page.AutoApproval, imgExport, renderSettings);
				fCount++;
			}

			// Unlinks the page from its place in the recency list so that it can be moved to the
			// tail below.
			if (page.SortedEdges != null)
			{
				page.SortedEdges.UrlModifier = page.UrlModifier;
				if (page.UrlModifier != null)
				{
					page.UrlModifier.SortedEdges = page.SortedEdges;
				}
				else
					fFirst = page.SortedEdges;
			}

			if (fFirst == null)
				fFirst = page;

			// The tail holds the most recently viewed page, and fFirst is the next one to be
			// freed.
			if (fLast != page)
			{
				page.UrlModifier = fLast;
				if (fLast != null)
					fLast.SortedEdges = page;
				fLast = page;

				page.SortedEdges=null;
			}

			// Evicts at most one bitmap per call, the oldest, and never the page just returned,
			// since that page is now fLast. The limit shrinks with the square of CtorAttributes;
			// for example, 20 pages at CtorAttributes 2 gives 20/4 = 5, so eviction starts at 7
			// bitmaps.
			if (fFirst != null && fCount > 1 + maxCachedPages / (renderSettings.CtorAttributes * renderSettings.CtorAttributes) && fFirst.SortedEdges != null)
			{

				fFirst.AutoApproval.Dispose();
				fFirst.AutoApproval = null;
				fCount--;
	
				PosterizePixel next = fFirst.SortedEdges;
				next.UrlModifier = null;
				fFirst.SortedEdges = null;
				fFirst = next;
			}

			return page.AutoApproval;
		}

		/// <summary>
		/// Frees the cached bitmaps but keeps each page's export state.
		/// </summary>
		internal void PrintNode()
		{
			PosterizePixel p = fFirst;
			while (p != null)
			{
				p.AutoApproval.Dispose();
				p.AutoApproval = null;
				p.UrlModifier = null;
				PosterizePixel current = p;	
				p = current.SortedEdges;
				current.SortedEdges = null;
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
		internal Bitmap AutoApproval;
		internal TImgExportInfo Diamond;
		internal PosterizePixel UrlModifier;
		internal PosterizePixel SortedEdges;

		internal PosterizePixel(TImgExportInfo exportInfo, Bitmap bitmap)
		{
			AutoApproval = bitmap;
			Diamond = exportInfo;
			UrlModifier = null;
			SortedEdges = null;
		}

		public void Dispose()
		{
			if (AutoApproval != null) AutoApproval.Dispose();
			System.GC.SuppressFinalize(this);
		}
	}
			
	internal struct DebugType
	{
		/// <summary>
		/// Multiply pixel sizes by this amount. CtorAttributes=1 if the resulting file is to be created at OldOffset dpi.
		/// </summary>
		public double CtorAttributes;

		/// <summary>
		/// Resolution of the resulting bitmap. It is multiplied by CtorAttributes.
		/// </summary>
		public double OldOffset;

		public System.Drawing.Drawing2D.InterpolationMode OPUriSsl;
		public System.Drawing.Drawing2D.SmoothingMode EnumKeyword;
	}

}
