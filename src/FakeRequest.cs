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
        public double Zoom;
        public InterpolationMode InterpolationMode;
        public SmoothingMode SmoothingMode;
    }

    internal class FakeRequest: List<CompileTask>, IDisposable
    {
        private CompileTask FirstTask; // first task in the chain.
        private CompileTask LastTask; //Last task to be processed.
        private int BitmapCount; //count of good tasks in the task chain.

        public FakeRequest()
        {
        }


        public void Reset()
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
                g.SetMode((TUIInterpolationMode)options.InterpolationMode, (TUISmoothingMode)options.SmoothingMode);
                return imgExport.ExportNext(g, ref exportInfo);
            }
        }

        internal Bitmap GetBitmap(int pageIndex, TImgExportInfo startInfo, FlexCelImgExport imgExport, ValidateResult options, int maxCachedPages, double resolution)
        {
            if (Count <= pageIndex) //Create new tasks
            {
                TImgExportInfo ei = null;
                if (Count > 0) ei = TImgExportInfo.Clone(this[Count - 1].ExportInfo);
                else ei = TImgExportInfo.Clone(startInfo);

                for (int i = Count; i <= pageIndex; i++)
                {
                    ExportPage(ref ei, null, imgExport, options);
                    Add(new CompileTask(TImgExportInfo.Clone(ei), null));
                }
            }

            CompileTask ct = this[pageIndex];

            if (ct.Bmp == null)
            {
                TUIRectangle bounds = ct.ExportInfo.ActiveSheet.PageBounds;
                ct.Bmp = GdipBitmapConstructor.CreateBitmap((int)(bounds.Width / 100 * resolution * options.Zoom), (int)(bounds.Height / 100 * resolution * options.Zoom));

#if (!COMPACTFRAMEWORK)
                ct.Bmp.SetResolution((float)(resolution * options.Zoom), (float)(resolution * options.Zoom));
#endif
                TImgExportInfo ei = null;
                if (pageIndex > 0) ei = TImgExportInfo.Clone(this[pageIndex - 1].ExportInfo);
                else ei = TImgExportInfo.Clone(startInfo);

                ExportPage(ref ei, ct.Bmp, imgExport, options);
                BitmapCount++;
            }

            if (ct.Next != null)
            {
                ct.Next.Prev = ct.Prev;
                if (ct.Prev != null) ct.Prev.Next = ct.Next;
                else FirstTask = ct.Next;
            }
            if (FirstTask == null) FirstTask = ct;

            if (LastTask != ct)
            {
                ct.Prev = LastTask;
                if (LastTask != null) LastTask.Next = ct;
                LastTask = ct;
                ct.Next = null;
            }

            if (FirstTask != null && BitmapCount > 1 + maxCachedPages / (options.Zoom * options.Zoom) && FirstTask.Next != null)
            {
                FirstTask.Bmp.Dispose();
                FirstTask.Bmp = null;
                BitmapCount--;
                CompileTask temp = FirstTask.Next;
                temp.Prev = null;
                FirstTask.Next = null;
                FirstTask = temp;
            }

            return ct.Bmp;
        }

        internal void FreeBitmaps()
        {
            CompileTask ct = FirstTask;
            while (ct != null)
            {
                ct.Bmp.Dispose();
                ct.Bmp = null;
                ct.Prev = null;
                CompileTask next = ct;
                ct = next.Next;
                next.Next = null;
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
        internal Bitmap Bmp;
        internal TImgExportInfo ExportInfo;
		internal CompileTask Prev;
        internal CompileTask Next;

        internal CompileTask(TImgExportInfo exportInfo, Bitmap bmp)
        {
            Bmp = bmp;
            ExportInfo = exportInfo;
			Prev = null;
            Next = null;
        }

    	#region IDisposable Members

		public void Dispose()
		{
			if (Bmp != null) Bmp.Dispose();
		    GC.SuppressFinalize(this);
		}

		#endregion
	}
}
