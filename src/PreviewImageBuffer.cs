/*
 * Caches preview page bitmaps, rendering each page on demand and keeping only a few bitmaps alive.
 * GetPage first walks the exporter through every page up to the one asked for, without drawing,
 * and stores each page's export state. It then draws the wanted page from the previous page's
 * state. Pages with bitmaps sit on a least-recently-used linked list, and the oldest bitmap is
 * freed once the count passes a limit that depends on zoom.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using FlexCel.Core;
using FlexCel.Render;

namespace FlexCel.Winforms
{
	internal class PreviewImageBuffer : List<PreviewImageNode>, IDisposable
	{
		/// <summary>
		/// Head of the recently used list: the page whose bitmap is freed first.
		/// </summary>
		private PreviewImageNode FirstNode;
		private PreviewImageNode LastNode;
		/// <summary>
		/// Number of nodes whose Bmp is non-null, which is compared against the cache limit.
		/// </summary>
		private int BitmapCount;

		public PreviewImageBuffer():base()
		{
		}

		/// <summary>
		/// Frees all bitmaps before Clear drops the nodes, so none are left undisposed.
		/// </summary>
		public void Reset()
		{
			Dispose();

			Clear();
			BitmapCount = 0;
			FirstNode = null;
			LastNode = null;
		}

        /// <summary>
        /// With a null bitmap the exporter only moves its state past one page and draws nothing.
        /// </summary>
        private bool RenderNextPage(ref FlexCel.Render.TImgExportInfo exportInfo, Bitmap bmp, FlexCelImgExport imgExport, ImageRenderProps props)
        {

            if (bmp != null)
            {
                using (TUIGraphics gg = TUIGraphics.FromImage(bmp))
                {
                    gg.Clear(Colors.White);
                    gg.SetMode((TUIInterpolationMode)props.InterpolationMode, (TUISmoothingMode)props.SmoothingMode);
                    return imgExport.ExportNext(gg, ref exportInfo);
                }
            }
            else
            {
                return imgExport.ExportNext(null, ref exportInfo);
            }
        }

		/// <summary>
		/// Gets a page bitmap, rendering it if needed, and moves that page to the tail of the
		/// recently used list.
		/// </summary>
		internal Bitmap GetPage(int pageIndex, FlexCel.Render.TImgExportInfo firstExportInfo, FlexCelImgExport imgExport, ImageRenderProps props, int cacheSize, double zoom)
		{			
			//Create missing pages if needed;
			if (Count <= pageIndex)
			{
				TImgExportInfo lastFI = null;
				if (Count > 0)
					lastFI = TImgExportInfo.Clone(this[Count - 1].ExportInfo);
				else
					lastFI = TImgExportInfo.Clone(firstExportInfo);

				for (int i = Count; i <= pageIndex; i++)
				{
					// This pass only records state. Bitmaps are drawn later, one page at a time.
					RenderNextPage(ref lastFI, null, imgExport, props);
					Add(new PreviewImageNode(TImgExportInfo.Clone(lastFI), null));
				}
			}

			PreviewImageNode node = this[pageIndex];
			if (node.Bmp == null)
			{ 
				TUIRectangle bounds = node.ExportInfo.ActiveSheet.PageBounds;

				// Page bounds are divided by 100, then scaled by zoom times Resolution. For
				// example, a width of 850 at zoom 1 and resolution 96 gives 816 pixels.
				node.Bmp = FlexCel.Draw.GdipBitmapConstructor.CreateBitmap((int)(bounds.Width /100 * zoom * props.Resolution), (int)(bounds.Height /100 * zoom * props.Resolution));
				node.Bmp.SetResolution((float)(zoom * props.Resolution), (float)(zoom * props.Resolution));

				// A node's ExportInfo holds the state after its own page, so drawing page N starts
				// from page N-1's state.
				TImgExportInfo fi = null;
				if (pageIndex > 0)
					fi = TImgExportInfo.Clone(this[pageIndex - 1].ExportInfo);
				else
					fi = TImgExportInfo.Clone(firstExportInfo);
                				
				RenderNextPage(ref fi, node.Bmp, imgExport, props);
				BitmapCount++;
			}
            
			//put it in the list
			if (node.Next != null)
			{
				// A node with a successor is already linked but is not the tail, so it is unlinked
				// first.
				node.Next.Prev = node.Prev;

				if (node.Prev != null)
					node.Prev.Next = node.Next;
				else
					FirstNode = node.Next;
			}

			if (FirstNode == null)
				FirstNode = node;

			// New nodes and moved nodes are appended at the tail as most recently used.
			if (LastNode != node)
			{
				node.Prev = LastNode;

				if (LastNode != null)
					LastNode.Next = node;

				LastNode = node;
				node.Next = null;
			}

			//Try to dispose?
			if (FirstNode != null && BitmapCount > 1d + cacheSize / (zoom * zoom))
			{
				// At most one bitmap is freed per call, and never the only linked one. For
				// example, cacheSize 4 at zoom 2 gives a limit of 1 + 4/4 = 2, so a third bitmap
				// frees the oldest.
				if (FirstNode.Next != null)
				{
					FirstNode.Bmp.Dispose();
					FirstNode.Bmp = null;
					BitmapCount--;

					PreviewImageNode newFirst = FirstNode.Next;
					newFirst.Prev = null;
					FirstNode.Next = null;
					FirstNode = newFirst;
				}
			}

			return node.Bmp;
		}

		/// <summary>
		/// Frees every bitmap on the linked list but keeps the nodes and their export states.
		/// </summary>
		internal void ClearBitmaps()
		{
			PreviewImageNode node = FirstNode;
			while (node != null)
			{
				node.Bmp.Dispose();
				node.Bmp = null;
				node.Prev = null;
				PreviewImageNode next = node.Next;
				node.Next = null;
				node = next;
			}

			BitmapCount = 0;
			FirstNode = null;
			LastNode = null;
		}

		/// <summary>
		/// Disposes every node held by the list, whether it is linked or not.
		/// </summary>
		public void Dispose()
		{
			for (int i = this.Count - 1; i >= 0; i--)
				this[i].Dispose();

			GC.SuppressFinalize(this);
		}
	}


    internal class PreviewImageNode : IDisposable
	{
		internal Bitmap Bmp;
		/// <summary>
		/// Exporter state after this page, used as the starting point for the next page.
		/// </summary>
		internal TImgExportInfo ExportInfo;
		internal PreviewImageNode Prev;
		internal PreviewImageNode Next;

		internal PreviewImageNode(TImgExportInfo aExportInfo, Bitmap aBmp)
		{
			Bmp = aBmp;
			ExportInfo = aExportInfo;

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

    /// <summary>
    /// Properties used to render an ez picture.
    /// </summary>
    internal struct ImageRenderProps
    {
        /// <summary>
        /// Resolution shown.
        /// </summary>
        public double Resolution;
        /// <summary>
        /// Interpolation mode for the resulting image.
        /// </summary>
        public System.Drawing.Drawing2D.InterpolationMode InterpolationMode;
        /// <summary>
        /// Smoothing mode for the resulting image.
        /// </summary>
        public System.Drawing.Drawing2D.SmoothingMode SmoothingMode;
    }
}
