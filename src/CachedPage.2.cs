using System;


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
        /// Bitmap with the rendered object.
        /// </summary>
        internal System.Drawing.Bitmap Bmp;

        /// <summary>
        /// Info used to generate the bitmap.
        /// </summary>
        internal FlexCel.Render.TImgExportInfo ExportInfo;

        /// <summary>
        /// Object in cache before this one.
        /// </summary>
        internal CachedPage Prev;

        /// <summary>
        /// Object in cache after this ones.
        /// </summary>
        internal CachedPage Next;
        #endregion

        #region Constructors
        internal CachedPage(FlexCel.Render.TImgExportInfo aExportInfo, System.Drawing.Bitmap aBmp)
        {
            this.Bmp = aBmp;
            this.ExportInfo = aExportInfo;
            this.Prev = null;
            this.Next = null;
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
