/*
 * Renders pages of a paged image export into bitmaps on demand and keeps the most recently used
 * ones. GetBitmap first steps the exporter without drawing up to the requested page, storing a
 * clone of the export state after each page. It then draws the page into a new bitmap, starting
 * from the previous page's state. Pages that hold bitmaps form a doubly linked recently-used list,
 * and the oldest bitmap is freed once the count passes a limit that shrinks with the square of the
 * zoom.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using FlexCel.Render;
using FlexCel.Core;

namespace FlexCel.Winforms
{
#pragma warning disable 1591

internal class ArgModel: List<TwistData>, IDisposable
{
    /// <summary>
    /// FirstCached is the oldest and LastCached the newest page in the recently-used list;
    /// CachedCount counts the pages that currently hold a bitmap.
    /// </summary>
    private TwistData FirstCached;
    private TwistData LastCached;
    private int CachedCount;

    public ArgModel(): base()
    {
        
    }

    public void Reset()
    {
        Dispose(); //i want to force delete them now.
        this.Clear();
        CachedCount = 0;
        FirstCached = null;
        LastCached = null;
    }

    /// <summary>
    /// With a null bitmap the exporter only advances exportInfo past one page without drawing;
    /// otherwise the bitmap is cleared to white and drawn with the given modes.
    /// </summary>
    private bool RenderPage(ref TImgExportInfo exportInfo, Bitmap bitmap, FlexCelImgExport imgExport, MyOwnUrlMaker options)
    {
        if (bitmap == null)
            return imgExport.ExportNext(null, ref exportInfo);

        using (TUIGraphics g = TUIGraphics.FromImage(bitmap))
        {
            g.Clear(Colors.White);
            g.SetMode((TUIInterpolationMode)options.InterpolationMode, (TUISmoothingMode)options.SmoothingMode);
            return imgExport.ExportNext(g, ref exportInfo);
        }
    }

    internal Bitmap GetBitmap(int pageNumber, TImgExportInfo reference, FlexCelImgExport imgExport, MyOwnUrlMaker options, int maxCachedPages)
    {
        // Stepping works on a clone, so the ref update in ExportNext never changes a stored state.
        TImgExportInfo fileReference = null;
        if (this.Count > 0)
            fileReference = TImgExportInfo.Clone(this[this.Count - 1].ExportInfo);
        else
            fileReference = TImgExportInfo.Clone(reference);

        // For example, with 2 pages recorded and pageNumber 4, pages 2, 3 and 4 are stepped, and
        // each entry stores the state after its own page.
        for (int i = this.Count; i <= pageNumber; i++)
        {
            RenderPage(ref fileReference, null, imgExport, options);
            Add(new TwistData(TImgExportInfo.Clone(fileReference), null));
        }

        var objectReference = this[pageNumber];

        if (objectReference.Bmp == null)
        {
            var size = objectReference.ExportInfo.ActiveSheet.PageBounds;

            // Page bounds are in hundredths of an inch; for example, 850 at zoom 1 and Resolution 96
            // gives 850 / 100 * 96 = 816 pixels.
            objectReference.Bmp = Draw.GdipBitmapConstructor.CreateBitmap((int)(size.Width / 100.0 * options.Resolution * options.Zoom),
                    (int)(size.Height / 100.0 * options.Resolution * options.Zoom));

            objectReference.Bmp.SetResolution((float)(options.Resolution * options.Zoom),
                (float)(options.Resolution * options.Zoom));

            // Entry pageNumber holds the state after its own page, so drawing must restart from
            // the entry before it, or from the reference for page 0.
            TImgExportInfo tempexportinfo = null;
            if (pageNumber > 0)
                tempexportinfo = TImgExportInfo.Clone(this[pageNumber - 1].ExportInfo);
            else
                tempexportinfo = TImgExportInfo.Clone(reference);

            RenderPage(ref tempexportinfo, objectReference.Bmp, imgExport, options);
            CachedCount++;
        }

        // A page already in the list but not the newest is unlinked first, and the head moves if
        // it was the oldest.
        if (objectReference.Next != null)
        {
            objectReference.Next.Prev = objectReference.Prev;
            if (objectReference.Prev != null)
                objectReference.Prev.Next = objectReference.Next;
            else
                FirstCached = objectReference.Next;
        }

        if (FirstCached == null) FirstCached = objectReference;
        // Move the page to the tail of the recently used list; Prev links to the older
        // neighbour and Next to the newer one.
        if (!object.ReferenceEquals(LastCached, objectReference))
        {
            objectReference.Prev = LastCached;
            if (LastCached != null) LastCached.Next = objectReference;
            LastCached = objectReference;
            objectReference.Next = null;
        }

        // With maxCachedPages 10 at zoom 2 the limit is 1 + 10 / 4 = 3.5, so a fourth bitmap frees
        // the oldest. The Next check keeps the page just returned from being freed, and at most
        // one page is freed per call.
        if (FirstCached != null
            && CachedCount > 1 + maxCachedPages / (options.Zoom * options.Zoom)
            && FirstCached.Next != null)
        {
            FirstCached.Bmp.Dispose();
            FirstCached.Bmp = null;
            CachedCount--;

            TwistData tempd = FirstCached.Next;
            tempd.Prev = null;
            FirstCached.Next = null;
            FirstCached = tempd;
        }

        return objectReference.Bmp;
    }

    /// <summary>
    /// Frees the bitmaps and list links but keeps the entries and their states, so pages are
    /// redrawn later without stepping again.
    /// </summary>
    internal void FreeBitmaps()
    {
        TwistData t = FirstCached;
        while (t != null)
        {
            t.Bmp.Dispose();
            t.Bmp = null;
            t.Prev = null;

            TwistData tempd = t;
            t = tempd.Next;
            tempd.Next = null;
        }

        CachedCount = 0;
        FirstCached = null;
        LastCached = null;
    }

    /// <summary>
    /// Frees each entry's bitmap but leaves the list and links in place; Reset clears those.
    /// </summary>
    public void Dispose()
    {
        for (int i = Count - 1; i >= 0;  i--)
        {
            this[i].Dispose();
        }

        System.GC.SuppressFinalize(this);
    }

}

/// <summary>
/// One page's entry: the export state after the page, an optional bitmap, and its links in the
/// recently-used list.
/// </summary>
internal class TwistData: IDisposable
{
    internal TwistData(TImgExportInfo exportInfo, Bitmap bitmap)
    {
        this.Bmp = bitmap;
        this.ExportInfo = exportInfo;
        this.Prev = null;
        this.Next = null;
    }

    internal Bitmap Bmp;
    internal TImgExportInfo ExportInfo;
    internal TwistData Prev;
    internal TwistData Next;

    public void Dispose()
    {
        if (this.Bmp != null)
            this.Bmp.Dispose();

        System.GC.SuppressFinalize(this);
    }
}
/// <summary>
/// Zoom and Resolution set the bitmap size and DPI, and Zoom also sets the cache limit.
/// </summary>
internal struct MyOwnUrlMaker
{
    public double Zoom;
    public double Resolution;
    public System.Drawing.Drawing2D.InterpolationMode InterpolationMode;
    public System.Drawing.Drawing2D.SmoothingMode SmoothingMode;
}

#pragma warning restore 1591
}
