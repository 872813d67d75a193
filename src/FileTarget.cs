/*
 * Caches drawn page bitmaps for a FlexCel image export, storing each page's export state so any
 * page can be drawn from the state of the page before it. GetPageBitmap steps export states
 * forward until the requested index exists, draws that page only when asked, and moves it to the
 * newest end of a doubly linked recency list. When drawn bitmaps exceed a zoom-scaled budget, the
 * oldest bitmap is freed. Reset and ClearBitmaps empty the cache.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using System.Windows.Forms;

#region Uses

using FlexCel.Core;
using FlexCel.Render;
using FlexCel.Pdf;

#endregion

namespace FlexCel.Winforms
{
	#region PageBitmapCache

	internal class PageBitmapCache: List<CachedPage>, IDisposable
	{
		public PageBitmapCache()
			: base()
		{ }

		#region busy_functions

		public void Reset()
		{
			Dispose();
			Clear();
			CachedCount = 0;
			OldestPage = null;
			NewestPage = null;
		}

		/// <summary>
		/// With no bitmap, ExportNext gets a null graphics; otherwise the bitmap is first cleared
		/// to white and given the settings' interpolation and smoothing modes.
		/// </summary>
		private bool ExportPage(ref TImgExportInfo ExportInfo, Bitmap PageBitmap, FlexCelImgExport ImgExport, PageRenderSettings Settings)
		{
			if (PageBitmap == null) return ImgExport.ExportNext(null, ref ExportInfo);
			using (TUIGraphics g = TUIGraphics.FromImage(PageBitmap))
			{
				g.Clear(Colors.White);
				g.SetMode((TUIInterpolationMode)Settings.InterpolationMode, (TUISmoothingMode)Settings.SmoothingMode);
				return ImgExport.ExportNext(g, ref ExportInfo);
			}
		}

		#endregion

		internal Bitmap GetPageBitmap(int PageIndex, TImgExportInfo FirstExportInfo, FlexCelImgExport ImgExport, PageRenderSettings Settings, int MaxCachedPixels, double Resolution)
		{
			TImgExportInfo NextExportInfo = null;
			if (Count > 0)
			{
				// Resumes from the last stored state so pages already stepped are not stepped
				// again.
				NextExportInfo = TImgExportInfo.Clone(this[Count - 1].ExportInfo);
			}
			else
			{
				NextExportInfo = TImgExportInfo.Clone(FirstExportInfo);
			}

			// Each missing page up to PageIndex gets only its after-export state, with no bitmap.
			for (int i = Count; i <= PageIndex; i++)
			{
				ExportPage(ref NextExportInfo, null, ImgExport, Settings);
				CachedPage NewPage = new CachedPage(TImgExportInfo.Clone(NextExportInfo), null);
				Add(NewPage);
			}

			CachedPage fto = this[PageIndex];
			if (fto.PageBitmap == null)
			{
				TUIRectangle Bounds = fto.ExportInfo.ActiveSheet.PageBounds;
				// Example: width 850, Resolution 96, Zoom 1 gives 816 pixels.
				fto.PageBitmap = Draw.GdipBitmapConstructor.CreateBitmap(
					(int)(Bounds.Width / 100.0d * Resolution * Settings.Zoom),
					(int)(Bounds.Height / 100.0d * Resolution * Settings.Zoom));
				fto.PageBitmap.SetResolution((float)(Resolution * Settings.Zoom), (float)(Resolution * Settings.Zoom));
				TImgExportInfo prevExportInfo = null;
				if (PageIndex > 0)
				{
					// Each entry holds the state after its page, so drawing starts from the
					// previous entry's state.
					prevExportInfo = TImgExportInfo.Clone(this[PageIndex - 1].ExportInfo);
				}
				else
				{
					prevExportInfo = TImgExportInfo.Clone(FirstExportInfo);
				}

				ExportPage(ref prevExportInfo, fto.PageBitmap, ImgExport, Settings);
				CachedCount++;
			}

			// Unlinks fto from its current place in the recency list, updating OldestPage if it
			// was first.
			if (fto.Next != null)
			{
				fto.Next.Prev = fto.Prev;
				if (fto.Prev != null)
				{
					fto.Prev.Next = fto.Next;
				}
				else
				{
					OldestPage = fto.Next;
				}
			}

			if (OldestPage == null)
			{
				OldestPage = fto;
			}

			if (NewestPage != fto)
			{
				fto.Prev = NewestPage;
				if (NewestPage != null)
				{
					NewestPage.Next = fto;
				}
				NewestPage = fto;
				fto.Next = null;
			}

			// Example: MaxCachedPixels 4 and Zoom 2 allow 1 + 4/4 = 2 bitmaps, so a third evicts
			// the oldest; the Next check keeps at least one.
			if ((OldestPage != null) && (CachedCount > 1 + MaxCachedPixels / (Settings.Zoom * Settings.Zoom)) && (OldestPage.Next != null))
			{
				OldestPage.PageBitmap.Dispose();
				OldestPage.PageBitmap = null;
				CachedCount--;

				CachedPage dto = OldestPage.Next;

				dto.Prev = null;
				OldestPage.Next = null;
				OldestPage = dto;
			}
			return fto.PageBitmap;
		}

		internal void ClearBitmaps()
		{
			// Only pages in the recency list hold bitmaps, so walking it from the oldest reaches
			// every one.
			CachedPage fto = OldestPage;

			while (fto != null)
			{
				fto.PageBitmap.Dispose();
				fto.PageBitmap = null;
				fto.Prev = null;
				CachedPage Next = fto;
				fto = Next.Next;
				Next.Next = null;
			}
			CachedCount = 0;
			OldestPage = null;
			NewestPage = null;
		}

		#region IDisposable Members

		public void Dispose()
		{
			// Frees bitmaps but keeps the entries; Reset then empties the list.
			for (int i = Count - 1; i >= 0; i--)
			{
				this[i].Dispose();
			}
			GC.SuppressFinalize(this);
		}

		private CachedPage OldestPage;
		private CachedPage NewestPage;
		private int CachedCount;
		#endregion
	}

	internal class CachedPage : IDisposable
	{
		internal Bitmap PageBitmap;
		internal TImgExportInfo ExportInfo;
		internal CachedPage Prev;
		internal CachedPage Next;

		internal CachedPage(TImgExportInfo PageExportInfo, Bitmap Bmp)
		{
			PageBitmap = Bmp;
			ExportInfo = PageExportInfo;
			Prev = null;
			Next = null;
		}

		#region IDisposable Members

		public void Dispose()
		{
			if (PageBitmap != null)
			{
				PageBitmap.Dispose();
			}
			GC.SuppressFinalize(this);
		}

		#endregion
	}

	#endregion

	internal struct PageRenderSettings
	{
		public double Zoom;
		public InterpolationMode InterpolationMode;
		public SmoothingMode SmoothingMode;
	}
}
