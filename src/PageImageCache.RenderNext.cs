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
	internal partial class PageImageCache: List<CachedPage>, IDisposable
	{
		private bool RenderNext(ref TImgExportInfo aParams, Bitmap desBitmap, FlexCelImgExport ie, PageRenderSettings aSettings)
		{
			if (desBitmap == null) return ie.ExportNext(null, ref aParams);
			using (TUIGraphics g = TUIGraphics.FromImage(desBitmap))
			{
				g.Clear(Colors.White);
				g.SetMode(aSettings.Interpolation, aSettings.Smoothing);
				return ie.ExportNext(g, ref aParams);
			}
		}
	}
}
