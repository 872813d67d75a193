#if (WPF)
using FlexCel.WPF;
using InterpolationMode = FlexCel.Core.TUIInterpolationMode;
using SmoothingMode = FlexCel.Core.TUISmoothingMode;
#else
using System.Drawing.Drawing2D;
#endif
namespace FlexCel.Winforms
{
    internal struct PageRenderSettings
    {
        public double Scale;
        public InterpolationMode Interpolation;
        public SmoothingMode Smoothing;
    }
}
