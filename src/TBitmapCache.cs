/*
 * Caches rendered page bitmaps for an image export. Each list entry holds the export state after
 * its page; pages are first stepped through without a bitmap to build these states. A bitmap is
 * drawn on request, starting from the previous entry's state. Pages with bitmaps form a linked
 * list from least to most recently used, so the oldest can be dropped when there are too many.
 */
using System;
using System.Collections.Generic;
using FlexCel;
using FlexCel.Render;
using FlexCel.Core;
using System.Drawing;
using System.Drawing.Drawing2D;
using FlexCel.Draw;

namespace FlexCel.Winforms
{
	class TBitmapCache: List<TCachedPage>, IDisposable
	{

		TCachedPage Oldest;
		TCachedPage Newest;
		int CachedBitmapCount;

		public TBitmapCache()
		{
		}

		public void Reset()
		{
			// Disposes every cached bitmap before the entries and the linked list are cleared.
			Dispose();
			Clear();
			CachedBitmapCount = 0;
			Oldest = null;
			Newest = null;
		}

		private bool RenderPage(ref TImgExportInfo ExportInfo, Bitmap Bmp, FlexCelImgExport Renderer, TRenderProps Props)
		{
			// With no bitmap, ExportNext gets a null graphics; GetBitmap uses this to move the
			// state past pages it does not draw.
			if (Bmp == null) return Renderer.ExportNext((TUIGraphics)null, ref ExportInfo);

			using (TUIGraphics g = TUIGraphics.FromImage(Bmp))
			{
				g.Clear(Colors.White);
				g.SetMode((TUIInterpolationMode)Props.Interpolation, (TUISmoothingMode)Props.Smoothing);
				return Renderer.ExportNext(g, ref ExportInfo);
			}
		}

		internal Bitmap GetBitmap(int PageIndex, TImgExportInfo StartInfo, FlexCelImgExport ImgExport, TRenderProps Props, int MaxBitmaps)
		{
			TImgExportInfo t = null;
			if (Count > 0)
			{
				t = TImgExportInfo.Clone(this[Count - 1].ExportInfo);
			}
			else
			{
				t = TImgExportInfo.Clone(StartInfo);
			}

			// Entry i stores the state after page i, so the missing entries up to PageIndex are
			// filled in page order.
			for (int i = Count; i <= PageIndex; i++)
			{
				RenderPage(ref t, null, ImgExport, Props);
				Add(new TCachedPage(TImgExportInfo.Clone(t), null));
			}

			TCachedPage d = this[PageIndex];

			if (d.Bmp == null)
			{
				TUIRectangle r = d.ExportInfo.ActiveSheet.PageBounds;
				// Pixel size is bounds / 100 * Resolution * Zoom; for example, width 850 at 96 dpi
				// and zoom 1 gives 816 pixels.
				d.Bmp = GdipBitmapConstructor.CreateBitmap((int)(r.Width / 100.0 * Props.Resolution * Props.Zoom), (int)(r.Height / 100.0 * Props.Resolution * Props.Zoom));
				d.Bmp.SetResolution((float)(Props.Resolution * Props.Zoom), (float)(Props.Resolution * Props.Zoom));
				TImgExportInfo img = null;
				// Drawing page N starts from the state after page N-1, or from StartInfo for page
				// 0. A clone is used so the cached state stays unchanged.
				if (PageIndex > 0)
				{
					img = TImgExportInfo.Clone(this[PageIndex - 1].ExportInfo);
				}
				else
				{
					img = TImgExportInfo.Clone(StartInfo);
				}
				RenderPage(ref img, d.Bmp, ImgExport, Props);

				CachedBitmapCount++;
			}

			// Removes d from its place in the list. When d.Next is null, d is already newest or
			// not yet linked.
			if (d.Next != null)
			{
				d.Next.Prev = d.Prev;
				if (d.Prev != null)
				{
					d.Prev.Next = d.Next;
				}
				else
				{
					Oldest = d.Next;
				}
			}

			if (Oldest == null) Oldest = d;

			//make d the more recent.
			if (this.Newest != d)
			{
				d.Prev = this.Newest;
				if (this.Newest != null)
				{
					this.Newest.Next = d;
				}
				this.Newest = d;
				d.Next = null;
			}

			//If the render is too big, erase the earliest bitmaps.
			if (this.Oldest != null && CachedBitmapCount > 1 + MaxBitmaps / (Props.Zoom * Props.Zoom) && this.Oldest.Next != null)
			{
				Oldest.Bmp.Dispose(); Oldest.Bmp = null;
				CachedBitmapCount--;
				TCachedPage d3 = Oldest.Next;
				d3.Prev = null;
				Oldest.Next = null;
				Oldest = d3;
			}
			return d.Bmp;
		}

		internal void ReleaseBitmaps()
		{
			TCachedPage t = Oldest;
			while (t != null)
			{
				// Entries keep their ExportInfo, so freed pages can be drawn again later.
				t.Bmp.Dispose(); t.Bmp = null;
				t.Prev = null;
				TCachedPage n = t;
				t = n.Next;
				n.Next = null;
			}
			CachedBitmapCount = 0;
			Oldest = null;
			Newest = null;
		}

		#region IDisposable Members

		public void Dispose()
		{
			for (int i = Count - 1; i >= 0; i--)
			{
				this[i].Dispose();
			}

			GC.SuppressFinalize(this);
		}

		#endregion
	}

	class TCachedPage : IDisposable
	{
		internal Bitmap Bmp;
		internal TImgExportInfo ExportInfo;
		internal TCachedPage Prev;
		internal TCachedPage Next;

		internal TCachedPage(TImgExportInfo aExportInfo, Bitmap aBmp)
		{
			Bmp = aBmp;
			ExportInfo = aExportInfo;
			Prev = null;
			Next = null;
		}


		#region IDisposable Members

		public void Dispose()
		{
			if (Bmp != null) Bmp.Dispose();
			GC.SuppressFinalize(this);
		}

		#endregion
	}

	struct TRenderProps
	{
		public double Zoom;
		public double Resolution;
		public InterpolationMode Interpolation;
		public SmoothingMode Smoothing;
	}
}
