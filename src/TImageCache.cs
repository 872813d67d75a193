/*
 * Caches rendered page bitmaps for an image export. It keeps one entry per page, in page order,
 * plus a doubly linked list of the entries that hold a bitmap, ordered from least to most recently
 * requested. GetBitmap first steps the export forward without drawing, recording the state after
 * each page. It then draws the requested page starting from the previous page's state, moves it to
 * the list tail, and frees the head's bitmap when too many are held.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.ComponentModel.Design;

using FlexCel.Core;
using FlexCel.Render;
using FlexCel.Winforms;
using FlexCel.Draw;
using System.Drawing.Printing;

namespace FlexCel.Winforms
{
	/// <summary>
	/// This class represents an image cache.
	/// </summary>
	internal class TImageCache: List<TCachedImage>, IDisposable
	{
		/// <summary>
		/// First is the least recently requested page holding a bitmap, Last the most recent;
		/// CachedCount counts the bitmaps held.
		/// </summary>
		private TCachedImage First;
		private TCachedImage Last;
		private int CachedCount;

		public TImageCache()
		{}
		#region Methods
		public void ClearCache()
		{
			Dispose();
			Clear();
			CachedCount = 0;
			First = null;
			Last = null;
		}

		private bool RenderPage(ref TImgExportInfo ExportInfo, Bitmap Bmp, FlexCelImgExport ImgExport, TRenderParams RenderParams)
		{
			if (Bmp == null) 
				return ImgExport.ExportNext(null, ref ExportInfo);

			using (TUIGraphics Graphics = TUIGraphics.FromImage(Bmp))
			{
				Graphics.Clear(Colors.White);

				Graphics.SetMode(RenderParams.InterpolationMode, RenderParams.SmoothingMode);

				return ImgExport.ExportNext(Graphics, ref ExportInfo);
			}
		}

		internal Bitmap GetBitmap(int Page, TImgExportInfo FirstPageInfo, FlexCelImgExport ImgExport, TRenderParams RenderParams, int MaxCachedPages, double Dpi)
		{
			if (Count <= Page)
			{
				TImgExportInfo Info = null;
				if (Count > 0)
					Info = TImgExportInfo.Clone(this[Count - 1].ExportInfo);
				else
					Info = TImgExportInfo.Clone(FirstPageInfo);

				// With 2 entries and Page 4, pages 2 to 4 pass through the export without
				// graphics, each storing a clone of the state after it.
				for (int i = Count; i <= Page; i++)
				{
					RenderPage(ref Info, null, ImgExport, RenderParams);
					Add(new TCachedImage(TImgExportInfo.Clone(Info), null));
				}
			}

			TCachedImage Img = this[Page];

			if (Img.Bmp == null)
			{
				TUIRectangle PageBounds = Img.ExportInfo.ActiveSheet.PageBounds;
				// Page bounds are divided by 100, then scaled by Dpi and Zoom; width 850 at Dpi 96
				// and Zoom 1 gives 816 pixels.
				Img.Bmp = GdipBitmapConstructor.CreateBitmap((int)(PageBounds.Width / 100 * Dpi * RenderParams.Zoom),
					(int)(PageBounds.Height / 100 * Dpi * RenderParams.Zoom));
				Img.Bmp.SetResolution((float)(Dpi * RenderParams.Zoom), (float)(Dpi * RenderParams.Zoom));


				TImgExportInfo Info = null;
				if (Page > 0)
					Info = TImgExportInfo.Clone(this[Page - 1].ExportInfo);
				else
					Info = TImgExportInfo.Clone(FirstPageInfo);

				RenderPage(ref Info, Img.Bmp, ImgExport, RenderParams);
				CachedCount++;
			}

			// Unlinks Img; a node with no Next is either the tail or not yet linked.
			if (Img.Next != null)
			{
				Img.Next.Prev = Img.Prev;

				if (Img.Prev != null)
					Img.Prev.Next = Img.Next;
				else First = Img.Next;
			}

			if (First == null)
				First = Img;

			if (Last != Img)
			{
				Img.Prev = Last;

				if (Last != null)
					Last.Next = Img;

				Last = Img;
				Img.Next = null;
			}

			// The limit shrinks with Zoom squared: MaxCachedPages 8 at Zoom 2 evicts once more
			// than 3 bitmaps are held. At most one bitmap is freed per call, and never the only
			// node.
			if (First != null && CachedCount > 1 + MaxCachedPages / (RenderParams.Zoom * RenderParams.Zoom) && First.Next != null)
			{
				First.Bmp.Dispose();
				First.Bmp = null;
				CachedCount--;

				TCachedImage NextImg = First.Next;

				NextImg.Prev = null;
				First.Next = null;

				First = NextImg;
			}

			return Img.Bmp;
		}

		/// <summary>
		/// Releases every listed bitmap but keeps the per-page states, so pages can be redrawn
		/// later.
		/// </summary>
		internal void FreeBitmaps()
		{
			TCachedImage Img = First;
			while (Img != null)
			{
				Img.Bmp.Dispose();
				Img.Bmp = null;
				Img.Prev = null;
				TCachedImage ToFree = Img;
				Img = ToFree.Next;
				ToFree.Next = null;
			}

			CachedCount = 0;
			First = null;
			Last = null;
		}

		/// <summary>
		/// Frees each entry's bitmap but leaves the entries and links in place.
		/// </summary>
		public void Dispose()
		{
			for (int i = Count-1; i >= 0; i--)
			{
				this[i].Dispose();
			}

			GC.SuppressFinalize(this);					
		}

		#endregion
	}

	/// <summary>
	/// ExportInfo is the export state after this page; Prev and Next link it into the cache's list.
	/// </summary>
	internal class TCachedImage : IDisposable
	{
		internal Bitmap Bmp;
		internal TImgExportInfo ExportInfo;
		internal TCachedImage Prev;
		internal TCachedImage Next;

		internal TCachedImage(TImgExportInfo aExportInfo, Bitmap aBmp)
		{
			Bmp = aBmp;
			ExportInfo = aExportInfo;
			Prev = null;
			Next = null;
		}

		public void Dispose()
		{
			if (Bmp != null) 
				Bmp.Dispose();

			GC.SuppressFinalize(this);					
		}
	}

	internal struct TRenderParams
	{
		public double Zoom;
		public InterpolationMode InterpolationMode;
		public SmoothingMode SmoothingMode;
	}

}
