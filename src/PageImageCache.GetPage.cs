using System;
using System.Collections.Generic;
using FlexCel.Core;
using System.Drawing;
using FlexCel.Render;
using System.Drawing.Imaging;
using FlexCel.Draw;
#if (WPF)
using ImageFormat = FlexCel.Core.TUIImageFormat;
using Point = FlexCel.Core.TUIPoint;
using Size = FlexCel.Core.TUISize;
using Rectangle = FlexCel.Core.TUIRectangle;
using Image = FlexCel.Core.TUIImage;
using Bitmap = FlexCel.Core.TUIImage;
using FlexCel.WPF;
using FlexCelImgExport = FlexCel.WPF.FlexCelImgExport;
#else
using FlexCelImgExport = FlexCel.Render.FlexCelImgExport;
#endif

namespace FlexCel.Winforms
{
	internal partial class PageImageCache: List<CachedPage>, IDisposable
	{
		internal Bitmap GetPage(int aPage, TImgExportInfo aParams, FlexCelImgExport ie, PageRenderSettings aSettings, int maxCachedPages, double zoom)
		{
			if (Count <= aPage)
			{
				TImgExportInfo last = null;
				if (Count > 0) last = TImgExportInfo.Clone(this[Count - 1].ExportInfo);
				else last = TImgExportInfo.Clone(aParams);

				for (int i = Count; i <= aPage; i++)
				{
					RenderNext(ref last, null, ie, aSettings);

					Add(new CachedPage(TImgExportInfo.Clone(last), null));
				}
			}

			CachedPage cr = this[aPage];
            if (cr.Bmp == null)
			{
				FlexCel.Core.TUIRectangle pageBounds = cr.ExportInfo.ActiveSheet.PageBounds;


				cr.Bmp = GdipBitmapConstructor.CreateBitmap((int)(pageBounds.Width / 100d * zoom * aSettings.Scale), (int)(pageBounds.Height / 100d * zoom * aSettings.Scale));
                cr.Bmp.SetResolution((float)(zoom * aSettings.Scale), (float)(zoom * aSettings.Scale));
                
				TImgExportInfo copy = null;
				if (aPage > 0) copy = TImgExportInfo.Clone(this[aPage - 1].ExportInfo);
				else copy = TImgExportInfo.Clone(aParams);

				RenderNext(ref copy, cr.Bmp, ie, aSettings);

				iCount++;
			}

			if (cr.Next != null)
			{
				cr.Next.Prev = cr.Prev;

				if (cr.Prev != null) cr.Prev.Next = cr.Next;
				else fFirst = cr.Next;
			}

			if (fFirst == null) fFirst = cr;
			if (fLast != cr)
			{
				cr.Prev = fLast;
				if (fLast != null) fLast.Next = cr;
				fLast = cr;
				cr.Next = null;
			}

			if (fFirst != null && iCount > 1 + maxCachedPages / (aSettings.Scale * aSettings.Scale) && fFirst.Next != null)
			{
				fFirst.Bmp.Dispose();
				fFirst.Bmp = null;
				iCount--;

				var newFirst = fFirst.Next;
				newFirst.Prev = null;
				fFirst.Next = null;
				fFirst = newFirst;
			}

			return cr.Bmp;
		}

	}
}
