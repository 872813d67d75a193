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
    /// <summary>
    /// A page's place in the cache: its export state, with an optional bitmap and its links in the
    /// recently used list.
    /// </summary>
    internal class CachedPage : IDisposable
    {
        #region Variables
        /// <summary>
        /// Object in cache before this one.
        /// </summary>
        internal CachedPage Prev;

        /// <summary>
        /// Object in cache after this ones.
        /// </summary>
        internal CachedPage Next;

        /// <summary>
        /// Bitmap with the rendered object.
        /// </summary>
        internal Bitmap Bmp;

        /// <summary>
        /// Info used to generate the bitmap.
        /// </summary>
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
			// Bmp is null for pages that were only exported to move through the page sequence.
			if (Bmp != null) Bmp.Dispose();
			GC.SuppressFinalize(this);
		}
		#endregion
	}
}
