using System;
using System.Collections.Generic;
using FlexCel.Core;
using System.Drawing;
using FlexCel.Render;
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
	internal partial class PageImageCache : List<CachedPage>, IDisposable
	{
		internal void FreeBitmaps()
		{
			CachedPage c = fFirst;
			while (c != null)
			{
				c.Bmp.Dispose();
				c.Bmp = null;
				c.Prev = null;

				CachedPage next = c.Next;
				c.Next = null;
				c = next;
			}
			iCount = 0;
			fFirst = null;
			fLast = null;
		}
	}
}
