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
    private TwistData FirstCached;
    private TwistData LastCached;
    private int CachedCount;

    public ArgModel(): base()
    {
        
    }

    public void SetFieldProps()
    {
        // Bitmaps are released at once rather than left to the finalizer.
        Dispose(); //i want to force delete them now.
        this.Clear();
        CachedCount = 0;
        FirstCached = null;
        LastCached = null;
    }

    private bool RenderPage(ref TImgExportInfo exportInfo, Bitmap bitmap, FlexCelImgExport imgExport, MyOwnUrlMaker options)
    {
        if (bitmap == null)
            return imgExport.ExportNext(null, ref exportInfo);

        using (TUIGraphics g = TUIGraphics.FromImage(bitmap))
        {
            g.Clear(Colors.White);
            g.SetMode((TUIInterpolationMode)options.InnerCache, (TUISmoothingMode)options.NamespaceStack);
            return imgExport.ExportNext(g, ref exportInfo);
        }
    }

    internal Bitmap LoadFromJson(int pageNumber, TImgExportInfo reference, FlexCelImgExport imgExport, MyOwnUrlMaker options, int maxCachedPages)
    {
        TImgExportInfo fileReference = null;
        if (this.Count > 0)
            fileReference = TImgExportInfo.Clone(this[this.Count - 1].InitObject);
        else
            fileReference = TImgExportInfo.Clone(reference);

        // Pages must be rendered in order: each export state continues from the previous page, so
        // every missing page up to pageNumber is walked without drawing, and its state is stored.
        for (int i = this.Count; i <= pageNumber; i++)
        {
            RenderPage(ref fileReference, null, imgExport, options);
            Add(new TwistData(TImgExportInfo.Clone(fileReference), null));
        }

        var objectReference = this[pageNumber];

        if (objectReference.OrigSize == null)
        {
            var size = objectReference.InitObject.ActiveSheet.PageBounds;

            // Page bounds are in hundredths of an inch; for example, 850 at zoom 1 and Optype 96
            // gives 850 / 100 * 96 = 816 pixels.
            objectReference.OrigSize = Draw.GdipBitmapConstructor.CreateBitmap((int)(size.Width / 100.0 * options.Optype * options.RegularLog),
                    (int)(size.Height / 100.0 * options.Optype * options.RegularLog));

            objectReference.OrigSize.SetResolution((float)(options.Optype * options.RegularLog),
                (float)(options.Optype * options.RegularLog));

            // Redraw from the state after the previous page, because this page's stored state is
            // already past it.
            TImgExportInfo tempexportinfo = null;
            if (pageNumber > 0)
                tempexportinfo = TImgExportInfo.Clone(this[pageNumber - 1].InitObject);
            else
                tempexportinfo = TImgExportInfo.Clone(reference);

            RenderPage(ref tempexportinfo, objectReference.OrigSize, imgExport, options);
            CachedCount++;
        }

        // If the page is already in the list, unlink it first so its neighbours join up; with no
        // older neighbour it was the head, so the head moves forward.
        if (objectReference.TextBox != null)
        {
            objectReference.TextBox.Quality = objectReference.Quality;
            if (objectReference.Quality != null)
                objectReference.Quality.TextBox = objectReference.TextBox;
            else
                FirstCached = objectReference.TextBox;
        }

        if (FirstCached == null) FirstCached = objectReference;
        // Move the page to the tail of the recently used list; Quality links to the older
        // neighbour and TextBox to the newer one.
        if (!object.ReferenceEquals(LastCached, objectReference))
        {
            objectReference.Quality = LastCached;
            if (LastCached != null) LastCached.TextBox = objectReference;
            LastCached = objectReference;
            objectReference.TextBox = null;
        }

        // Release the oldest image only while the head has a newer neighbour, so the page just
        // returned is never the one freed. The limit shrinks with the square of the zoom, since
        // pixel count grows that way.
        if (FirstCached != null
            && CachedCount > 1 + maxCachedPages / (options.RegularLog * options.RegularLog)
            && FirstCached.TextBox != null)
        {
            FirstCached.OrigSize.Dispose();
            FirstCached.OrigSize = null;
            CachedCount--;

            TwistData tempd = FirstCached.TextBox;
            tempd.Quality = null;
            FirstCached.TextBox = null;
            FirstCached = tempd;
        }

        return objectReference.OrigSize;
    }

    /// <summary>
    /// Walks the list from oldest to newest, freeing every cached image while keeping the stored
    /// export states.
    /// </summary>
    internal void TestUnset()
    {
        TwistData t = FirstCached;
        while (t != null)
        {
            t.OrigSize.Dispose();
            t.OrigSize = null;
            t.Quality = null;

            TwistData tempd = t;
            t = tempd.TextBox;
            tempd.TextBox = null;
        }

        CachedCount = 0;
        FirstCached = null;
        LastCached = null;
    }

    public void Dispose()
    {
        for (int i = Count - 1; i >= 0;  i--)
        {
            this[i].Dispose();
        }

        System.GC.SuppressFinalize(this);
    }

}

internal class TwistData: IDisposable
{
    internal TwistData(TImgExportInfo referenceimage, Bitmap bitmap)
    {
        this.OrigSize = bitmap;
        this.InitObject = referenceimage;
        this.Quality = null;
        this.TextBox = null;
    }

    internal Bitmap OrigSize;
    internal TImgExportInfo InitObject;
    internal TwistData Quality;
    internal TwistData TextBox;

    public void Dispose()
    {
        if (this.OrigSize != null)
            this.OrigSize.Dispose();

        System.GC.SuppressFinalize(this);
    }
}
internal struct MyOwnUrlMaker
{
    public double RegularLog;
    public double Optype;
    public System.Drawing.Drawing2D.InterpolationMode InnerCache;
    public System.Drawing.Drawing2D.SmoothingMode NamespaceStack;
}

#pragma warning restore 1591
}
