using System;
using System.Collections.Generic;
using System.Drawing;
using FlexCel.Core;
using FlexCel.Render;
using FlexCel.Winforms;
using FlexCel.Draw;

namespace FlexCel.Winforms
{
    #region Snapshot
	/// <summary>
	/// Saves a snapshot of a FlexCelImgExport Class. For exporting to external printing engines. 
	/// </summary>
    #endregion
    internal class UIntConstant : List<StatusForDto>, IDisposable
    {
        StatusForDto OldestCached;
        StatusForDto NewestCached;
        int CachedCount;

        #region Constructors and Destructors
        public UIntConstant()
		{
		}
		#endregion

        public void ShowOutput()
		{
			Dispose();
			Clear();

			CachedCount = 0;
			OldestCached = null;
			NewestCached = null;
		}

		#region Private
        private bool ExportNextPage(ref TImgExportInfo exportInfo, Bitmap bitmap, FlexCelImgExport imgExport, FormInput renderSettings)
        {
            // With no bitmap the page is only stepped over, which advances exportInfo to the next
            // page.
            if (bitmap == null) return imgExport.ExportNext(null, ref exportInfo);

            using (TUIGraphics g = TUIGraphics.FromImage(bitmap))
            {
                g.Clear(Colors.White);
                g.SetMode(renderSettings.InProgress, renderSettings.Inited);

                return imgExport.ExportNext(g, ref exportInfo);
            }
    
        }

        /// <summary>
        /// Returns the image for pageIndex, rendering it if needed, and moves it to the newest end
        /// of the cache. Entry i stores the export state after page i, so page i is drawn from the
        /// state of entry i-1, or from firstExportInfo for page 0.
        /// </summary>
        internal Bitmap OnCancel(int pageIndex, TImgExportInfo firstExportInfo, FlexCelImgExport imgExport, FormInput renderSettings, int maxCachedPages, double resolution)
        {
            if (Count <= pageIndex)
            {
                TImgExportInfo ExportInfo = null;
                if (Count > 0)
                    ExportInfo = TImgExportInfo.Clone(this[Count - 1].SchemaName);
                else
                    ExportInfo = TImgExportInfo.Clone(firstExportInfo);

                // Fills the list up to pageIndex by exporting without a bitmap, which only
                // advances the export state; these entries hold no image.
                for (int i = Count; i <= pageIndex; i++)
                {
                    ExportNextPage(ref ExportInfo, null, imgExport, renderSettings);
                    // The state is cloned so that later ExportNext calls do not change the stored
                    // copy.
                    Add(new StatusForDto(TImgExportInfo.Clone(ExportInfo), null));

                }
            }

            StatusForDto BackPage = this[pageIndex];

            if (BackPage.LoginView == null)
            {
                TUIRectangle r = BackPage.SchemaName.ActiveSheet.PageBounds;
                // The size scales with resolution and AstCompileUnit. For example, a width of 850
                // at resolution 96 and AstCompileUnit 1 gives 816 pixels.
                BackPage.LoginView = GdipBitmapConstructor.CreateBitmap((int)(r.Width / 100d * resolution * renderSettings.AstCompileUnit),
                    (int)(r.Height / 100d * resolution * renderSettings.AstCompileUnit));
                BackPage.LoginView.SetResolution((float)(resolution * renderSettings.AstCompileUnit), (float)(resolution * renderSettings.AstCompileUnit));

                TImgExportInfo ExportInfo = null;
                if (pageIndex > 0)
                    ExportInfo = TImgExportInfo.Clone(this[pageIndex - 1].SchemaName);
                else
                    ExportInfo = TImgExportInfo.Clone(firstExportInfo);

                ExportNextPage(ref ExportInfo, BackPage.LoginView, imgExport, renderSettings);
                CachedCount++;
            }

            // The cache is a doubly linked list: AllValidators points to the newer neighbour and
            // LogicalNotRole to the older one. Here the page is unlinked from its current place.
            // If it had no older neighbour, it was the oldest, so the next newer page becomes the
            // oldest.
            if (BackPage.AllValidators != null)
            {
                BackPage.AllValidators.LogicalNotRole = BackPage.LogicalNotRole;

                if (BackPage.LogicalNotRole != null) BackPage.LogicalNotRole.AllValidators = BackPage.AllValidators;
                else OldestCached = BackPage.AllValidators;
            }

            if (OldestCached == null) OldestCached = BackPage;

            // Appends the page at the newest end unless it is already there.
            if (NewestCached != BackPage)
            {
                BackPage.LogicalNotRole = NewestCached;
                if (NewestCached != null) NewestCached.AllValidators = BackPage;

                NewestCached = BackPage;
                BackPage.AllValidators = null;
            }

            if (OldestCached != null)
            {
                // The limit shrinks with the square of AstCompileUnit, because each image then
                // holds more pixels. For example, maxCachedPages 20 with AstCompileUnit 2 allows 1
                // + 5 = 6 images. At most one image is freed per call.
                if (CachedCount > 1 + maxCachedPages / (renderSettings.AstCompileUnit * renderSettings.AstCompileUnit))
                {

                    // A lone oldest page, which is also the one just returned, is never freed.
                    if (OldestCached.AllValidators != null)
                    {
                        OldestCached.LoginView.Dispose();
                        OldestCached.LoginView = null;
                        CachedCount--;

                        StatusForDto t = OldestCached.AllValidators;
                        t.LogicalNotRole = null;
                        OldestCached.AllValidators = null;
                        OldestCached = t;
                    }
                }
            }
            return BackPage.LoginView;
        }

        /// <summary>
        /// Frees every cached image by walking from oldest to newest, and unlinks each entry. The
        /// entries and their export states stay, so pages do not need to be re-exported to reach an
        /// index.
        /// </summary>
        internal void SetRVA()
        {
            StatusForDto p = OldestCached;
            while (p != null)
            {
                p.LoginView.Dispose();
                p.LoginView = null;
                p.LogicalNotRole = null;

                StatusForDto t = p;
                p = t.AllValidators;
                t.AllValidators = null;
            }

            CachedCount = 0;
            OldestCached = null;
            NewestCached = null;

        }


		#endregion

		#region IDisposable Members

		public void Dispose()
		{
            for (int i = Count - 1; i >= 0; i--)
                this[i].Dispose();

            GC.SuppressFinalize(this);
		}

		#endregion
    }

    #region Position
    internal class StatusForDto : IDisposable
    {
        #region Variables
        internal Bitmap LoginView;
        internal TImgExportInfo SchemaName;

        internal StatusForDto AllValidators;
        internal StatusForDto LogicalNotRole;
        #endregion

        #region Constructors and Distructors
        internal StatusForDto(TImgExportInfo exportInfo, Bitmap bitmap)
        {
            LoginView = bitmap;
            SchemaName = exportInfo;

            LogicalNotRole = null;
            AllValidators = null;
        }
        #endregion




        #region IDisposable Members

        public void Dispose()
        {
            if (LoginView != null)
                LoginView.Dispose();

            GC.SuppressFinalize(this);
        }

        #endregion
    }
    #endregion

    #region FormInput
    internal struct FormInput
    {
        public double AstCompileUnit;
        public System.Drawing.Drawing2D.InterpolationMode InProgress;
        public System.Drawing.Drawing2D.SmoothingMode Inited;
    }
    #endregion
}
