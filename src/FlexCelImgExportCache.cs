/*
 * Caches rendered page bitmaps for an image export, indexed by page number. GetBitmap first walks
 * the exporter forward with a null graphics and stores a cloned export state after each page. It
 * then renders only the requested page into a new bitmap, replaying from the state saved for the
 * page before it. Pages that hold bitmaps are chained from oldest to most recently used through
 * Prev/Next, and the oldest is disposed once a zoom-scaled budget is exceeded. ReleaseBitmaps
 * drops every bitmap but keeps the per-page states, while ClearAll drops both.
 */
using System;
using System.Collections.Generic;
using FlexCel.Core;
using FlexCel.Render;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

namespace FlexCel.Winforms
{
	#region ImgExportCache
	internal class ImgExportCache: List<ImgExportCacheItem>, IDisposable
	{
		ImgExportCacheItem First;
		ImgExportCacheItem Last;
		int BitmapCount;

		public ImgExportCache()
			: base()
		{
		}

		public void ClearAll()
		{
			Dispose();
			Clear();
			BitmapCount = 0;
			First = null;
			Last = null;
		}

		bool DrawPage(ref TImgExportInfo ExportInfo, Bitmap Bmp, FlexCelImgExport ImgExport, ImgExportCacheSettings Settings)
		{
			if (Bmp == null) return ImgExport.ExportNext(null, ref ExportInfo);

            using (TUIGraphics g = TUIGraphics.FromImage(Bmp))
			{
				g.Clear(Colors.White);
				g.SetMode((TUIInterpolationMode)Settings.InterpolationMode, (TUISmoothingMode)Settings.SmoothingMode);
				return ImgExport.ExportNext(g, ref ExportInfo);
			}
		}

		internal Bitmap GetBitmap(int PageNumber, TImgExportInfo StartInfo, FlexCelImgExport ImgExport, ImgExportCacheSettings Settings, int MaxCachedPages)
		{
            TImgExportInfo after = null;
			if (Count > 0)
			{
                // Resumes from the state after the last stored page, so pages already walked are
                // not advanced again.
                after = TImgExportInfo.Clone(this[Count - 1].ExportInfo);
			}
			else after = TImgExportInfo.Clone(StartInfo);

			// Entry i ends up holding the state after page i. Each entry stores a clone, so later
			// ExportNext calls change only the working copy.
			for (int i = Count; i <= PageNumber; i++)
			{
				DrawPage(ref after, null, ImgExport, Settings);
                Add(new ImgExportCacheItem(TImgExportInfo.Clone(after), null));
			}

			ImgExportCacheItem c = this[PageNumber];
			if (c.Bmp == null)
			{
                TUIRectangle r = c.ExportInfo.ActiveSheet.PageBounds;
				// PageBounds is divided by 100 and scaled to Resolution pixels per unit. For
				// example, a width of 850 at Resolution 96 and zoom 1 gives 816 pixels, and at zoom 2
				// it gives 1632.
				c.Bmp = FlexCel.Draw.GdipBitmapConstructor.CreateBitmap((int)(r.Width/ 100.0 * Settings.Resolution * Settings.Zoom), (int)(r.Height /100.0 * Settings.Resolution * Settings.Zoom));
				c.Bmp.SetResolution((float)(Settings.Resolution * Settings.Zoom), (float)(Settings.Resolution * Settings.Zoom));
				TImgExportInfo a = null;
				// Rendering starts from the state after the previous page, or from StartInfo for
				// page 0. It is cloned so the stored entry stays unchanged.
				if (PageNumber > 0) a = TImgExportInfo.Clone(this[PageNumber - 1].ExportInfo);
				else a = TImgExportInfo.Clone(StartInfo);

				DrawPage(ref a, c.Bmp, ImgExport, Settings);

				BitmapCount++;
			}

			// An item with no Next is either already the tail or not yet linked, so only items
			// with a Next need unlinking before being moved to the end.
			if (c.Next != null)
			{
				c.Next.Prev = c.Prev;
				if (c.Prev != null) c.Prev.Next = c.Next;
				else First = c.Next;
			}

			if (First == null) First = c;
			if (Last != c)
			{
				c.Prev = Last;
				if (Last != null) Last.Next = c;
				Last = c;
				c.Next = null;
			}

			// For example, MaxCachedPages 10 at zoom 2 gives a limit of 1 + 10/4 = 3.5, so a
			// fourth bitmap evicts the oldest. At most one bitmap is evicted per call. The
			// First.Next check never evicts the page being returned when it is alone.
			if (First != null &&
				BitmapCount > 1d + MaxCachedPages/(Settings.Zoom * Settings.Zoom) &&
				First.Next != null)
			{
				First.Bmp.Dispose();
				First.Bmp = null;
				BitmapCount--;
				ImgExportCacheItem next = First.Next;
				next.Prev = null;
				First.Next = null;
				First = next;
			}

			return c.Bmp;
		}

		internal void ReleaseBitmaps()
		{
			ImgExportCacheItem c = First;
			while (c != null)
			{
				c.Bmp.Dispose();
				c.Bmp = null;
				c.Prev = null;
				ImgExportCacheItem next = c.Next;
				c.Next = null;
				c = next;
			}
			BitmapCount = 0;
			First = null;
			Last = null;
		}

		#region IDisposable Members

		/// <summary>
		/// Disposes the bitmap of each item but leaves links, First, Last and BitmapCount as they
		/// are, which is why ClearAll resets them afterwards.
		/// </summary>
		public void Dispose()
		{
			for (int i = Count -1; i>=0; i--)
            {
                this[i].Dispose();
            }
			GC.SuppressFinalize(this);
		}

		#endregion
    }

	#endregion

	#region ImgExportCacheItem
	internal class ImgExportCacheItem: IDisposable
	{
		/// <summary>
		/// Null until the page is rendered, and null again after eviction or ReleaseBitmaps.
		/// </summary>
		internal Bitmap Bmp;
        internal TImgExportInfo ExportInfo;
		/// <summary>
		/// Prev and Next link only the items that currently hold bitmaps, running from oldest to
		/// newest.
		/// </summary>
		internal ImgExportCacheItem Prev;
		internal ImgExportCacheItem Next;

		internal ImgExportCacheItem(TImgExportInfo aExportInfo, Bitmap aBmp)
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

	internal struct ImgExportCacheSettings
	{
		/// <summary>
		/// Multiplies Resolution in both the bitmap's pixel size and its DPI.
		/// </summary>
		public double Zoom;
		public double Resolution;
        public InterpolationMode InterpolationMode;
        public SmoothingMode SmoothingMode;
	}



	#endregion
}
