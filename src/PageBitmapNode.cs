/*
 * Caches rendered page bitmaps for a workbook export, indexed by page, with a doubly linked list
 * ordering the pages that hold a bitmap from least to most recently requested. GetPageBitmap first
 * advances the exporter without drawing to record the export state after each page up to the
 * requested one, then draws that page starting from the previous page's saved state. Each request
 * moves the page to the list tail, and past a resolution-dependent limit the head bitmap is freed
 * while its export state stays for redrawing.
 */
using System;
using System.Collections.Generic;  
using System.Drawing;
using FlexCel.Render;
using FlexCel.Core;
using FlexCel.Draw;
using System.Drawing.Drawing2D;
using FlexCel.Pdf;
using FlexCel.XlsAdapter;

namespace FlexCel.Winforms
{
    internal class PageBitmapCache : List<PageBitmapNode>, IDisposable 
    {
        private PageBitmapNode FirstNode;
        private PageBitmapNode LastNode;
        private int nodeCount;
        public PageBitmapCache() {}

        /// <summary>
        /// Reset disposes each node's bitmap before dropping the nodes, so no bitmap outlives the
        /// list.
        /// </summary>
        public void Reset() 
		{
			Dispose();
			Clear();

			nodeCount = 0;
			FirstNode = null;
			LastNode = null;
		}


        /// <summary>
        /// With no bitmap the exporter still advances eii past one page, which is how page states
        /// are recorded without drawing.
        /// </summary>
        private bool RenderPage(ref TImgExportInfo eii, Bitmap bmpRef, FlexCelImgExport exporter, PageRenderSettings cs)
        {
			if (bmpRef == null)
				return exporter.ExportNext((TUIGraphics)null, ref eii);

			using (TUIGraphics g = TUIGraphics.FromImage(bmpRef))
			{
				g.Clear(Colors.White);
				g.SetMode((TUIInterpolationMode)cs.interpolation, (TUISmoothingMode)cs.smoothing);
				return exporter.ExportNext(g, ref eii); 
            }
        }

        internal Bitmap GetPageBitmap(int page, TImgExportInfo bookStatus, FlexCelImgExport exporter, PageRenderSettings cs, int maxCachedPages, double scale) 
        {
			TImgExportInfo eiiTmp;
			// Node i holds a copy of the export state after page i, so missing pages are stepped
			// through from the last stored state, or from bookStatus when the list is empty.
			if (this.Count <= page)
			{
				eiiTmp = null;
				if (this.Count > 0)
					eiiTmp = TImgExportInfo.Clone(this[this.Count - 1].ExportInfo);
				else	
					eiiTmp = TImgExportInfo.Clone(bookStatus);

				for (int i = this.Count; i <= page; i++)
				{
				    RenderPage(ref eiiTmp, null, exporter, cs);
					this.Add(new PageBitmapNode(TImgExportInfo.Clone(eiiTmp), null));
				}
			}

			PageBitmapNode mapNode = this[page];

			if (mapNode.Bmp == null)
			{
				// A page 850 wide at scale 1 and hRes 96 gives 8.5 * 96 = 816 pixels.
				TUIRectangle r = mapNode.ExportInfo.ActiveSheet.PageBounds;
				mapNode.Bmp = GdipBitmapConstructor.CreateBitmap((int)((r.Width / 100.0) * scale * cs.hRes), (int)((r.Height / 100.0) * scale * cs.hRes));
				mapNode.Bmp.SetResolution((float)(scale * cs.hRes), (float) (scale * cs.hRes));
				// Drawing starts from a clone of the previous page's state, so the stored states
				// stay unchanged.
				TImgExportInfo eiiRef = null;
				if (page > 0)
					eiiRef = TImgExportInfo.Clone(this[page - 1].ExportInfo);
				else
					eiiRef = TImgExportInfo.Clone(bookStatus);

				RenderPage(ref eiiRef, mapNode.Bmp, exporter, cs);
				nodeCount += 1;
			}


			// Unlinks mapNode from its place in the recency list before it is appended at the
			// tail.
			if (mapNode.Next != null)
			{
				mapNode.Next.Previous = mapNode.Previous;

				if (mapNode.Previous != null)
					mapNode.Previous.Next = mapNode.Next;
				else
					FirstNode = mapNode.Next;
			}
			if (FirstNode == null)
				FirstNode = mapNode;
					

			if (LastNode != mapNode)
			{
				mapNode.Previous = LastNode;
				if (LastNode != null)
					LastNode.Next = mapNode;
				LastNode = mapNode;
				mapNode.Next = null;
			}


			// Evicts at most one bitmap per call, and never the only one. The limit grows with
			// maxCachedPages and shrinks as resolution rises: with maxCachedPages 720000 and hRes 96,
			// 720000/9216 is about 78.1, so the 80th live bitmap frees the oldest.
			if ((FirstNode != null) && (nodeCount > (1 + maxCachedPages /(cs.hRes * cs.hRes)) && FirstNode.Next != null))
			{
				FirstNode.Bmp.Dispose();
				FirstNode.Bmp = null;
				nodeCount -= 1;
				PageBitmapNode newFirst = FirstNode.Next;
				newFirst.Previous = null;
				FirstNode.Next = null;
				FirstNode = newFirst;
			}
			
			return mapNode.Bmp;
        }

        /// <summary>
        /// Frees only bitmaps on the recency list and keeps every node's export state, so pages can
        /// be drawn again on demand.
        /// </summary>
        internal void ReleaseBitmaps() 
        {
			PageBitmapNode p = FirstNode;
			while (p != null)
			{
				p.Bmp.Dispose();
				p.Bmp = null;
				p.Previous = null;
				PageBitmapNode next = p;
				p = next.Next;
				next.Next = null;
			}
			nodeCount = 0;
			FirstNode = null;
			LastNode = null;
        }

        public void Dispose()
		{
			for (int i = Count - 1; i >= 0; i--)
				this[i].Dispose();

			GC.SuppressFinalize(this);
		}


    }


	internal class PageBitmapNode: IDisposable
	{
		internal Bitmap Bmp;
		internal TImgExportInfo ExportInfo;
		internal PageBitmapNode Previous;
		internal PageBitmapNode Next;

		internal PageBitmapNode(TImgExportInfo eii, Bitmap bmp) 
		{
			Bmp = bmp;
			ExportInfo = eii;
			Previous = null;
			Next = null;
		}

		public void Dispose()
		{
			if (Bmp != null)
				Bmp.Dispose();

			GC.SuppressFinalize(this);
		}


	}

    internal struct PageRenderSettings
    {
        public double hRes;
        public InterpolationMode interpolation;
        public SmoothingMode smoothing;
    }
}
