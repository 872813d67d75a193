// Stand-in for the export engine's FlexCel.Render namespace, which is not in this repo. It renders
// no workbook: it exports a given list of page sizes, and draws on each page only a mark that
// tells its number.
using System.Drawing;
using FlexCel.Core;

namespace FlexCel.Render
{
    /// <summary>
    /// The sheet that an export is on.
    /// </summary>
    public struct TImgExportSheetInfo
    {
        /// <summary>
        /// Size of the page last exported, in hundredths of an inch.
        /// </summary>
        public TUIRectangle PageBounds;
    }

    /// <summary>
    /// The state of an export: how many pages it has gone through.
    /// </summary>
    public class TImgExportInfo
    {
        internal int PagesExported;
        public TImgExportSheetInfo ActiveSheet;

        public static TImgExportInfo Clone(TImgExportInfo info)
        {
            return info == null ? null : (TImgExportInfo)info.MemberwiseClone();
        }
    }

    /// <summary>
    /// Exports pages of the given sizes, one at a time.
    /// </summary>
    public class FlexCelImgExport
    {
        /// <summary>
        /// Side in pixels of each square of a page's mark: page n gets n + 1 black squares in a
        /// row along the top, one square apart.
        /// </summary>
        public const int MarkSquare = 10;

        private readonly TUIRectangle[] Pages;

        public FlexCelImgExport(params TUIRectangle[] pages)
        {
            Pages = pages;
        }

        /// <summary>
        /// Moves info to the next page (null is the state before the first one) and draws that page
        /// on g when g is not null. Returns false, changing nothing, when no page is left.
        /// </summary>
        public bool ExportNext(TUIGraphics g, ref TImgExportInfo info)
        {
            int page = info == null ? 0 : info.PagesExported;
            if (page >= Pages.Length) return false;

            if (info == null) info = new TImgExportInfo();
            info.PagesExported = page + 1;
            info.ActiveSheet.PageBounds = Pages[page];

            if (g != null)
            {
                for (int i = 0; i <= page; i++)
                {
                    g.Graphics.FillRectangle(Brushes.Black, (2 * i + 1) * MarkSquare, MarkSquare, MarkSquare, MarkSquare);
                }
            }
            return true;
        }
    }
}
