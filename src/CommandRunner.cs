using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using FlexCel.Core;
using FlexCel.Render;
namespace FlexCel.Winforms
{		
	internal struct SkipClause
	{
		public double Resolution;
		public InterpolationMode InterpolationMode;
		public SmoothingMode SmoothingMode;
	}

	internal class CommandRunner:List<MemberBase>, IDisposable
	{		
		MemberBase FirstCached;
		MemberBase LastCached;
		int CachedCount;

		public CommandRunner()
		{
		}

		/// <summary>
		/// Frees all bitmaps and forgets all pages.
		/// </summary>
		public void Reset()
		{			
			Dispose();
			this.Clear();
			CachedCount = 0;
			FirstCached = null;
			LastCached = null;
		}
		
		/// <summary>
		/// Exports the next page, drawing it into the bitmap if there is one.
		/// </summary>
		/// <returns>The result of exporting the next page.</returns>
		private bool ExportNextPage(ref TImgExportInfo exportInfo, Bitmap bitmap, FlexCelImgExport imgExport, SkipClause data)		
		{
			if (bitmap == null) return imgExport.ExportNext(null, ref exportInfo);

			using (TUIGraphics g = TUIGraphics.FromImage(bitmap))
			{
				g.Clear(Colors.White);
				g.SetMode(data.InterpolationMode, data.SmoothingMode);
				return imgExport.ExportNext(g, ref exportInfo);
			}
		}
		
		/// <summary>
		/// Creates a page bitmap, exporting the pages before it when needed, and frees the oldest cached bitmaps.
		/// </summary>
		/// <param name="PageNo">Page number to create</param>
		/// <param name="StartInfo">Export info at the start of the document.</param>
		/// <param name="ImgExport">Exporter used to draw the pages.</param>
		/// <param name="data">Aux class with info about the image to create.</param>
		/// <param name="CacheSize">Size of the bitmap cache.</param>
		/// <param name="Zoom">Zoom level</param>
		/// <returns>The bitmap for the page.</returns>
		internal Bitmap GetBitmap(int PageNo, TImgExportInfo StartInfo, FlexCelImgExport ImgExport, SkipClause data, int CacheSize, double Zoom)
		{		
			// Each stored entry holds the export state after its page, so missing pages are walked
			// through without drawing just to get the state page PageNo starts from.
			if (Count <= PageNo)
			{			
				TImgExportInfo ini = null;
				if (Count > 0) 
					ini = TImgExportInfo.Clone(this[Count - 1].ExportInfo);
				else
					ini = TImgExportInfo.Clone(StartInfo);
			
				for (int i = Count; i <= PageNo; i++)
				{
					// ExportNext advances ini by ref, so a clone is stored to keep each entry's
					// state from changing with later pages.
					ExportNextPage(ref ini, null, ImgExport, data);
					Add(new MemberBase(TImgExportInfo.Clone(ini), null));						
				}

			}
			
			MemberBase ep = this[PageNo];	

			if (ep.Bmp == null)
			{
				FlexCel.Core.TUIRectangle rect = ep.ExportInfo.ActiveSheet.PageBounds;

				// Size scales with Zoom and resolution: a width of 850 at Zoom 1 and
				// Resolution 96 gives 816 pixels.
				ep.Bmp = FlexCel.Draw.GdipBitmapConstructor.CreateBitmap((int)(rect.Width/100.0 * Zoom * data.Resolution), (int)(rect.Height/100.0 * Zoom * data.Resolution));
				ep.Bmp.SetResolution((float)(Zoom * data.Resolution) , (float)(Zoom * data.Resolution) );
			
				// Drawing page PageNo starts from the state after page PageNo - 1, or from
				// StartInfo for the first page.
				TImgExportInfo ini = null;
				if (PageNo > 0) 
					ini = TImgExportInfo.Clone(this[PageNo - 1].ExportInfo);
				else
					ini = TImgExportInfo.Clone(StartInfo);		
			
				ExportNextPage(ref ini, ep.Bmp, ImgExport, data);
			
				CachedCount++;
			}

			// Unlinks ep from its place in the recently-used list so it can be moved to the tail
			// below; if ep was the head, its successor becomes the head.
			if (ep.Next != null)
			{
				ep.Next.Prev = ep.Prev;
				if (ep.Prev != null) ep.Prev.Next = ep.Next;
				else FirstCached = ep.Next;
			}

			if (FirstCached == null) FirstCached = ep;
			// The list runs from FirstCached (oldest) to LastCached (newest), through
			// Prev (back) and Next (forward).
			if (LastCached != ep)
			{
				ep.Prev = LastCached;				
				if (LastCached != null) LastCached.Next = ep;				
		
				LastCached = ep;
				ep.Next = null;
			}


			// At most one bitmap is freed per call, and the newest never is: with CacheSize 8 and
			// Zoom 2 the limit is 1 + 8/4 = 3, so the oldest goes once 4 are cached.
			if(FirstCached!=null && CachedCount > 1f + CacheSize/(Zoom * Zoom) && FirstCached.Next != null)
			{
				FirstCached.Bmp.Dispose();
				FirstCached.Bmp = null;
				CachedCount--;
				
				MemberBase newStart = FirstCached.Next;
				newStart.Prev = null;
				FirstCached.Next = null;
				FirstCached = newStart;
			}
			return ep.Bmp;
		}

		/// <summary>
		/// Frees every cached bitmap but keeps the page states, so pages are drawn again on the
		/// next request.
		/// </summary>
		internal void FreeBitmaps()
		{
			MemberBase ep = FirstCached;
			while (ep != null)
			{				
				ep.Bmp.Dispose();
				ep.Bmp = null;
				ep.Prev = null;
				MemberBase newS = ep.Next;
				ep.Next = null;
				ep = newS;
			}

			CachedCount = 0;
			FirstCached = null;
			LastCached = null;
		}
		
		public void Dispose()
		{					
			for (int i =Count - 1; i >= 0; i--)
				this[i].Dispose();
			GC.SuppressFinalize(this);
		}
	}
}
