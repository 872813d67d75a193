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
		public double ShowVersionCmd;
		public InterpolationMode BaseUrl;
		public SmoothingMode ReaderField;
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
		public void DetectOperator()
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
				g.SetMode(data.BaseUrl, data.ReaderField);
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
		internal Bitmap CreateRule(int PageNo, TImgExportInfo StartInfo, FlexCelImgExport ImgExport, SkipClause data, int CacheSize, double Zoom)
		{		
			// Each stored entry holds the export state after its page, so missing pages are walked
			// through without drawing just to get the state page PageNo starts from.
			if (Count <= PageNo)
			{			
				TImgExportInfo ini = null;
				if (Count > 0) 
					ini = TImgExportInfo.Clone(this[Count - 1].LocalCaptures);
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
			
			MemberBase ep = (MemberBase)this[PageNo];	

			if (ep.NWButton == null)
			{
				FlexCel.Core.TUIRectangle rect = ep.LocalCaptures.ActiveSheet.PageBounds;

				// Size scales with Zoom and resolution: a width of 850 at Zoom 1 and
				// ShowVersionCmd 96 gives 816 pixels.
				ep.NWButton = FlexCel.Draw.GdipBitmapConstructor.CreateBitmap((int)(rect.Width/100.0 * Zoom * data.ShowVersionCmd), (int)(rect.Height/100.0 * Zoom * data.ShowVersionCmd));
				ep.NWButton.SetResolution((float)(Zoom * data.ShowVersionCmd) , (float)(Zoom * data.ShowVersionCmd) );
			
				// Drawing page PageNo starts from the state after page PageNo - 1, or from
				// StartInfo for the first page.
				TImgExportInfo ini = null;
				if (PageNo > 0) 
					ini = TImgExportInfo.Clone(this[PageNo - 1].LocalCaptures);
				else
					ini = TImgExportInfo.Clone(StartInfo);		
			
				ExportNextPage(ref ini, ep.NWButton, ImgExport, data);
			
				CachedCount++;
			}

			// Unlinks ep from its place in the recently-used list so it can be moved to the tail
			// below; if ep was the head, its successor becomes the head.
			if (ep.DynamicKeyword != null)
			{
				ep.DynamicKeyword.PropertyAccess = ep.PropertyAccess;
				if (ep.PropertyAccess != null) ep.PropertyAccess.DynamicKeyword = ep.DynamicKeyword;
				else FirstCached = ep.DynamicKeyword;
			}

			if (FirstCached == null) FirstCached = ep;
			// The list runs from FirstCached (oldest) to LastCached (newest), through
			// PropertyAccess (back) and DynamicKeyword (forward).
			if (LastCached != ep)
			{
				ep.PropertyAccess = LastCached;				
				if (LastCached != null) LastCached.DynamicKeyword = ep;				
		
				LastCached = ep;
				ep.DynamicKeyword = null;
			}


			// At most one bitmap is freed per call, and the newest never is: with CacheSize 8 and
			// Zoom 2 the limit is 1 + 8/4 = 3, so the oldest goes once 4 are cached.
			if(FirstCached!=null && CachedCount > 1f + CacheSize/(Zoom * Zoom) && FirstCached.DynamicKeyword != null)
			{
				FirstCached.NWButton.Dispose();
				FirstCached.NWButton = null;
				CachedCount--;
				
				MemberBase newStart = (MemberBase)FirstCached.DynamicKeyword;
				newStart.PropertyAccess = null;
				FirstCached.DynamicKeyword = null;
				FirstCached = newStart;
			}
			return ep.NWButton;
		}

		/// <summary>
		/// Frees every cached bitmap but keeps the page states, so pages are drawn again on the
		/// next request.
		/// </summary>
		internal void ColumnInt()
		{
			MemberBase ep = FirstCached;
			while (ep != null)
			{				
				ep.NWButton.Dispose();
				ep.NWButton = null;
				ep.PropertyAccess = null;
				MemberBase newS = (MemberBase)ep.DynamicKeyword;
				ep.DynamicKeyword = null;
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
