/*
 * Keeps rendered page images for an image export, along with an export-state snapshot for each
 * page and a doubly linked recency list over the pages that hold a bitmap. GetBitmap first walks
 * the export without drawing to record each page's state. It then draws the requested page from
 * the preceding snapshot, moves that page to the recent end, and evicts the oldest bitmap when
 * over the limit. ClearBitmaps drops images but keeps snapshots; Reset drops everything.
 */
using System;

using System.Collections.Generic;

namespace FlexCel.Winforms
{
    internal class PageBitmapCache : List<CachedPage>, IDisposable
    {
        /// <summary>
        /// Least recently requested page holding a bitmap; eviction removes it first.
        /// </summary>
        private CachedPage First;
        private CachedPage Last;
        private int BitmapCount;

        public PageBitmapCache()
        {
        }

        public void Reset()
        {
            Dispose();
            Clear();
            BitmapCount = 0;
            First = null;
            Last = null;
        }


        /// <summary>
        /// With a null bitmap, ExportNext gets no graphics, so the export state advances past one
        /// page without drawing it.
        /// </summary>
        private bool ExportPage(ref FlexCel.Render.TImgExportInfo ExportInfo, System.Drawing.Bitmap Bmp, FlexCel.Render.FlexCelImgExport ImgExport, RenderParams Params)
        {
            if (Bmp == null)
            {
                return ImgExport.ExportNext(null, ref ExportInfo);
            }
            
                using (FlexCel.Core.TUIGraphics g = FlexCel.Core.TUIGraphics.FromImage(Bmp))
                {
                    g.Clear(FlexCel.Core.Colors.White);
                    g.SetMode((FlexCel.Core.TUIInterpolationMode)Params.InterpolationMode, (FlexCel.Core.TUISmoothingMode)Params.SmoothingMode);

                    return ImgExport.ExportNext(g, ref ExportInfo);

                }
            
        }

        internal System.Drawing.Bitmap GetBitmap(int PageNumber, FlexCel.Render.TImgExportInfo FirstInfo, FlexCel.Render.FlexCelImgExport ImgExport, RenderParams Params, int CacheSize)
        {
            FlexCel.Render.TImgExportInfo Info = null;
            
            if (Count > 0)
                Info = FlexCel.Render.TImgExportInfo.Clone(this[this.Count - 1].ExportInfo);
            else
                Info = FlexCel.Render.TImgExportInfo.Clone(FirstInfo);
                        
             // Entry j stores the state after page j, so drawing page j starts from entry j-1 (or
             // FirstInfo for page 0); cached pages are not walked again.
             for (int j = this.Count; j <= PageNumber; j++)
             {
                 ExportPage(ref Info, null, ImgExport, Params);
                 this.Add(new CachedPage(FlexCel.Render.TImgExportInfo.Clone(Info), null));
             }

            CachedPage Page = this[PageNumber];

            if (Page.Bmp == null)
            {              
                    FlexCel.Core.TUIRectangle r = Page.ExportInfo.ActiveSheet.PageBounds;
                    // Example: width 850, Resolution 96, Zoom 1 gives 8.5 * 96 = 816 pixels.
                    Page.Bmp = FlexCel.Draw.GdipBitmapConstructor.CreateBitmap((int)(r.Width / 100.0 * Params.Resolution * Params.Zoom), (int)(r.Height / 100.0 * Params.Resolution * Params.Zoom));
                    Page.Bmp.SetResolution((float)(Params.Resolution * Params.Zoom), (float)(Params.Resolution* Params.Zoom));
                    FlexCel.Render.TImgExportInfo PrevInfo = null;
                    if (PageNumber > 0)
                        PrevInfo = FlexCel.Render.TImgExportInfo.Clone(this[PageNumber - 1].ExportInfo);
                    else
                        PrevInfo = FlexCel.Render.TImgExportInfo.Clone(FirstInfo);

                    // Cloning keeps the stored snapshot unchanged for later redraws.
                    ExportPage(ref PrevInfo, Page.Bmp, ImgExport, Params);
                    this.BitmapCount++;


                }
             // A page that is already Last, or not yet linked, has a null Next and is not unlinked
             // here.
             if (Page.Next != null) 
             { Page.Next.Prev = Page.Prev; if (Page.Prev != null) Page.Prev.Next = Page.Next; else this.First = Page.Next; }
             if (this.First == null) 
                 this.First = Page;


             if (!ReferenceEquals(this.Last, Page))
             {
                 Page.Prev = this.Last;
                 if (this.Last != null) 
                     this.Last.Next = Page;
                 this.Last = Page;
                 Page.Next = null;
             }


             // The limit shrinks with Zoom squared: CacheSize 8 and Zoom 2 allow 1 + 8/4 = 3
             // bitmaps, so a fourth evicts the oldest; at most one bitmap goes per call.
             if (this.First != null && this.BitmapCount > 1 + CacheSize / (Params.Zoom * Params.Zoom) && this.First.Next != null)
            {
                First.Bmp.Dispose();
                First.Bmp = null;
                this.BitmapCount--;


                CachedPage t = First.Next;
                t.Prev = null;
                First.Next = null;

                First = t;
            }

             return Page.Bmp;
        }

        internal void ClearBitmaps()
        {
            // Pages that hold bitmaps are linked from First, so this walk disposes those bitmaps
            // while the snapshots stay.
            CachedPage p = this.First;
            while (p != null)
            {
                p.Bmp.Dispose();
                p.Bmp = null;
                p.Prev = null;
                CachedPage t = p.Next;
                p.Next = null;
                p = t;
            }

            this.BitmapCount = 0;
            this.First = null;
            this.Last = null;
        }

        public void Dispose()
        {
            for (int i = this.Count - 1; i >= 0; i--)
            {
                this[i].Dispose();
            }
            GC.SuppressFinalize(this);
        }
    }
}
