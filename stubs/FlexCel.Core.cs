// Stand-in for the export engine's FlexCel.Core namespace, which is not in this repo: only the
// members that the caches call, working on System.Drawing.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace FlexCel.Core
{
    /// <summary>
    /// Carries the values of System.Drawing.Drawing2D.InterpolationMode through casts.
    /// </summary>
    public enum TUIInterpolationMode { }

    /// <summary>
    /// Carries the values of System.Drawing.Drawing2D.SmoothingMode through casts.
    /// </summary>
    public enum TUISmoothingMode { }

    /// <summary>
    /// A rectangle's size in hundredths of an inch.
    /// </summary>
    public struct TUIRectangle
    {
        public double Width;
        public double Height;
    }

    public static class Colors
    {
        public static readonly Color White = Color.White;
    }

    /// <summary>
    /// An image that can be drawn on.
    /// </summary>
    public class TUIImage
    {
        internal readonly Image Image;

        private TUIImage(Image image)
        {
            Image = image;
        }

        public static implicit operator TUIImage(Image image)
        {
            return new TUIImage(image);
        }
    }

    /// <summary>
    /// Wraps a System.Drawing.Graphics on an image.
    /// </summary>
    public class TUIGraphics : IDisposable
    {
        internal readonly Graphics Graphics;

        private TUIGraphics(Graphics graphics)
        {
            Graphics = graphics;
        }

        public static TUIGraphics FromImage(TUIImage image)
        {
            return new TUIGraphics(Graphics.FromImage(image.Image));
        }

        public void Clear(Color color)
        {
            Graphics.Clear(color);
        }

        public void SetMode(InterpolationMode interpolation, SmoothingMode smoothing)
        {
            Graphics.InterpolationMode = interpolation;
            Graphics.SmoothingMode = smoothing;
        }

        public void SetMode(TUIInterpolationMode interpolation, TUISmoothingMode smoothing)
        {
            SetMode((InterpolationMode)interpolation, (SmoothingMode)smoothing);
        }

        public void Dispose()
        {
            Graphics.Dispose();
        }
    }
}
