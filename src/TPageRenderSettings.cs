/*
 * Renders pages of an image export into bitmaps on demand and keeps each page's export state, so
 * any page can be redrawn from the state that precedes it. GetPageBitmap first advances the
 * exporter without drawing up to the requested page, then draws that page into a bitmap sized from
 * its bounds, resolution and zoom. Pages holding bitmaps are linked from least to most recently
 * used, and the oldest bitmap is released when a zoom-scaled limit is passed.
 */
using System.Collections.Generic;
using System;
using System.Drawing;
using FlexCel.Core;
using FlexCel.Render;
using FlexCel.Draw;
using FlexCel.Winforms;using System.Drawing.Drawing2D;


namespace FlexCel.Winforms
{
	internal class PageBitmapCache : List<CachedPage>,IDisposable
	{
		private CachedPage OldestPage;
		private CachedPage NewestPage;
		int BitmapCount;
		public PageBitmapCache()
		{}
		public void Clean()
		{
			Dispose();
			Clear();
			BitmapCount = 0;
			OldestPage = null;
			NewestPage = null;
		}
		/// <summary>
		/// A null bitmap only advances ImgInfo past one page; otherwise the page is drawn on white
		/// with the given interpolation and smoothing.
		/// </summary>
		private bool ExportPage(ref TImgExportInfo ImgInfo, Bitmap Bmp, FlexCelImgExport ImgExport, TPageRenderSettings Settings)
		{
			if (Bmp == null) return ImgExport.ExportNext((TUIGraphics)null, ref ImgInfo);
			using (TUIGraphics g = TUIGraphics.FromImage(Bmp))
			{
				g.Clear(Colors.White);
				g.SetMode((TUIInterpolationMode)Settings.Interpolation, (TUISmoothingMode)Settings.Smoothing);
				return ImgExport.ExportNext(g, ref ImgInfo);
			}
		}

		internal Bitmap GetPageBitmap(int PageIndex, TImgExportInfo FirstImgInfo, FlexCelImgExport ImgExport, TPageRenderSettings Settings, int MaxBitmaps)
		{
			TImgExportInfo ImageInfo = null;
			if (Count > 0) ImageInfo = TImgExportInfo.Clone(this[Count - 1].ImgInfo);
			else ImageInfo = TImgExportInfo.Clone(FirstImgInfo);

			// Each entry stores the export state after its page, so page i is redrawn from entry
			// i-1, or from FirstImgInfo for page 0.
			for (int i = Count; i <= PageIndex; i++)
			{
				ExportPage(ref ImageInfo, null, ImgExport, Settings);
				Add(new CachedPage(TImgExportInfo.Clone(ImageInfo), null));
			}

			CachedPage Item = this[PageIndex];

			//This is the new one or the one that will be used next.
			if (Item.Bmp == null)
			{
				TUIRectangle Pb = Item.ImgInfo.ActiveSheet.PageBounds;

				// Page width 850 at resolution 96 and zoom 1 gives 850 / 100 * 96 = 816 pixels.
				Item.Bmp = GdipBitmapConstructor.CreateBitmap((int)((Pb.Width / 100.0) * Settings.Resolution * Settings.Zoom), (int)((Pb.Height / 100.0) * Settings.Resolution * Settings.Zoom));
				Item.Bmp.SetResolution((float)(Settings.Resolution * Settings.Zoom), (float)(Settings.Resolution * Settings.Zoom));

				TImgExportInfo IIB = null;
				TImgExportInfo PrevImgInfo = null;

				PrevImgInfo = PageIndex > 0 ? this[PageIndex - 1].ImgInfo : null;
				IIB = PageIndex > 0 ? TImgExportInfo.Clone(PrevImgInfo) : TImgExportInfo.Clone(FirstImgInfo);

				ExportPage(ref IIB, Item.Bmp, ImgExport, Settings);
				BitmapCount++;
			}
			// A page already in the list is unlinked so it can move to the newest end.
			if (Item.Next != null)
			{
				Item.Next.Prev = Item.Prev;
				if (Item.Prev != null) Item.Prev.Next = Item.Next;
				else OldestPage = Item.Next;
			}

			if (OldestPage == null) OldestPage = Item;
			
			if (!ReferenceEquals(NewestPage, Item))
			{
				Item.Prev = NewestPage;
				if (NewestPage != null) NewestPage.Next = Item;
				NewestPage = Item;
				Item.Next = null;
			}

			// MaxBitmaps 10 at zoom 2 gives a limit of 1 + 10 / 4 = 3.5, so a fourth bitmap evicts
			// the oldest; at most one is released per call, and never a lone page.
			if (OldestPage != null && BitmapCount > 1 + MaxBitmaps / (Settings.Zoom * Settings.Zoom)) 
			{
				if (OldestPage.Next != null)
				{
					OldestPage.Bmp.Dispose();
					OldestPage.Bmp = null;
					BitmapCount--;

					CachedPage k = OldestPage.Next;
					k.Prev = null;
					OldestPage.Next = null;
					OldestPage = k;
				}
			}

			return Item.Bmp;

		}


		internal void ClearBitmaps()
		{
			// Page states in the list survive, so released pages can be drawn again later.
			CachedPage i = OldestPage;
			while (i != null)
			{
				i.Bmp.Dispose();
				i.Bmp = null;
				i.Prev = null;

				CachedPage l = i;
				i = l.Next;
				l.Next = null;
			}

			BitmapCount = 0;
			OldestPage = null;
			NewestPage = null;
		}

		public void Dispose()
		{
			for (int i = Count - 1; i >= 0; i--)
			{
				this[i].Dispose();
			}

			GC.SuppressFinalize(this);

		}



	}

	internal class CachedPage : IDisposable
	{
		internal Bitmap Bmp;
		internal TImgExportInfo ImgInfo;
		internal CachedPage Prev;
		internal CachedPage Next;


		internal CachedPage(TImgExportInfo aImgInfo, Bitmap aBmp)
		{
			Bmp = aBmp;
			ImgInfo = aImgInfo;
			Prev = null;
			Next = null;
		}

		public void Dispose()
		{
			if (Bmp != null)
			{
				Bmp.Dispose();
			}

			GC.SuppressFinalize(this);

		}

	}

	internal struct TPageRenderSettings
	{
		public double Zoom;
		public double Resolution;
		public InterpolationMode Interpolation;
		public SmoothingMode Smoothing;
	}

}
