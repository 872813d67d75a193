using System;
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
    internal class CachedPage : IDisposable
    {
        #region Variables
        internal CachedPage Prev;
        internal CachedPage Next;
        internal Bitmap Bmp;
        internal TImgExportInfo ExportInfo;
        #endregion

        #region Initialization
        internal CachedPage(TImgExportInfo arg, Bitmap argBitmap)
		{
            Bmp = argBitmap;
            ExportInfo = arg;
			Prev = null;
			Next = null;
		}
		#endregion

		#region IDisposable Members

		public void Dispose()
		{
			if (Bmp != null) Bmp.Dispose();
			GC.SuppressFinalize(this);
		}
		#endregion
	}
}
