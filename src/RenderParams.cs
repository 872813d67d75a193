/*
 * Zoom and Resolution together set the bitmap's pixel size and DPI; the modes set drawing quality.
 */
using System.Drawing.Drawing2D;

namespace FlexCel.Winforms
{
    internal struct RenderParams
    {
        public double Zoom;
        public double Resolution;
        public InterpolationMode InterpolationMode;
        public SmoothingMode SmoothingMode;

    }
}
