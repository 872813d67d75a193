using System;
using System.Collections.Generic;
using FlexCel.Render;
using System.Drawing;
using FlexCel.Core;
using System.Drawing.Drawing2D;
using FlexCel.Draw;
using FlexCel.Pdf;


namespace FlexCel.Winforms
{
    internal struct ValidateResult
    {
        public double MinorVersion;
        public InterpolationMode Outbound;
        public SmoothingMode ItemsMoved;
    }

    internal class FakeRequest: List<CompileTask>, IDisposable
    {
        private CompileTask FirstTask; // first task in the chain.
        private CompileTask LastTask; //Last task to be processed.
        private int BitmapCount; //count of good tasks in the task chain.

        public FakeRequest()
        {
        }


        public void GetTypeCode()
        {
            Dispose();
            Clear();
            BitmapCount = 0;
            FirstTask = null;
            LastTask = null;
        }

        bool ExportPage(ref TImgExportInfo exportInfo, Bitmap bmp, FlexCelImgExport imgExport, ValidateResult options)
        {
            if (bmp == null) return imgExport.ExportNext((TUIGraphics)null, ref exportInfo);
            using (TUIGraphics g = TUIGraphics.FromImage(bmp))
            {
                g.Clear(Colors.White);
                g.SetMode((TUIInterpolationMode)options.Outbound, (TUISmoothingMode)options.ItemsMoved);
                return imgExport.ExportNext(g, ref exportInfo);
            }
        }

        internal Bitmap TakeShouldTake(int pageIndex, TImgExportInfo startInfo, FlexCelImgExport imgExport, ValidateResult options, int maxCachedPages, double resolution)
        {
            if (Count <= pageIndex) //Create new tasks
            {
                TImgExportInfo ei = null;
                if (Count > 0) ei = TImgExportInfo.Clone(this[Count - 1].TagWrap);
                else ei = TImgExportInfo.Clone(startInfo);

                for (int i = Count; i <= pageIndex; i++)
                {
                    ExportPage(ref ei, null, imgExport, options);
                    Add(new CompileTask(TImgExportInfo.Clone(ei), null));
                }
            }

            CompileTask ct = this[pageIndex];

            if (ct.StringCache == null)
            {
                TUIRectangle bounds = ct.TagWrap.ActiveSheet.PageBounds;
                ct.StringCache = GdipBitmapConstructor.CreateBitmap((int)(bounds.Width / 100 * resolution * options.MinorVersion), (int)(bounds.Height / 100 * resolution * options.MinorVersion));

#if (!COMPACTFRAMEWORK)
                ct.StringCache.SetResolution((float)(resolution * options.MinorVersion), (float)(resolution * options.MinorVersion));
#endif
                TImgExportInfo ei = null;
                if (pageIndex > 0) ei = TImgExportInfo.Clone(this[pageIndex - 1].TagWrap);
                else ei = TImgExportInfo.Clone(startInfo);

                ExportPage(ref ei, ct.StringCache, imgExport, options);
                BitmapCount++;
            }

            if (ct.Input != null)
            {
                ct.Input.Preparing = ct.Preparing;
                if (ct.Preparing != null) ct.Preparing.Input = ct.Input;
                else FirstTask = ct.Input;
            }
            if (FirstTask == null) FirstTask = ct;

            if (LastTask != ct)
            {
                ct.Preparing = LastTask;
                if (LastTask != null) LastTask.Input = ct;
                LastTask = ct;
                ct.Input = null;
            }

            if (FirstTask != null && BitmapCount > 1 + maxCachedPages / (double)(options.MinorVersion * options.MinorVersion) && FirstTask.Input != null)
            {
                FirstTask.StringCache.Dispose();
                FirstTask.StringCache = null;
                BitmapCount--;
                CompileTask temp = FirstTask.Input;
                temp.Preparing = null;
                FirstTask.Input = null;
                FirstTask = temp;
            }

            return ct.StringCache;
        }

        internal void TestSafe()
        {
            CompileTask ct = FirstTask;
            while (ct != null)
            {
                ct.StringCache.Dispose();
                ct.StringCache = null;
                ct.Preparing = null;
                CompileTask next = ct;
                ct = next.Input;
                next.Input = null;
            }
            BitmapCount = 0;
            FirstTask = null;
            LastTask = null;
        }


        public void Dispose()
        {
            for (int i = Count - 1; i >= 0; i--)
            {
                this[i].Dispose();
            }
            GC.SuppressFinalize(this);
        }
    }

    internal class CompileTask: IDisposable
    {
        internal Bitmap StringCache;
        internal TImgExportInfo TagWrap;
		internal CompileTask Preparing;
        internal CompileTask Input;

        internal CompileTask(TImgExportInfo exportInfo, Bitmap bmp)
        {
            StringCache = bmp;
            TagWrap = exportInfo;
			Preparing = null;
            Input = null;
        }

    	#region IDisposable Members

		public void Dispose()
		{
			if (StringCache != null) StringCache.Dispose();
		    GC.SuppressFinalize(this);
		}

		#endregion
	}
}
