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
		#region Variables
		private CachedPage fFirst;
		private CachedPage fLast;
		private int iCount = 0;
		#endregion

		#region Initialization
		public PageImageCache()
			: base()
		{
		}
		#endregion

		#region IDisposable Members

		public void Dispose()
		{
			for (int i = Count -1; i >= 0; i--)
			{
				this[i].Dispose();
			}
			GC.SuppressFinalize(this);

		}
		#endregion

	}
}
