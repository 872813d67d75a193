// Stand-in for the export engine's FlexCel.Draw namespace, which is not in this repo.
using System.Drawing;

namespace FlexCel.Draw
{
    public static class GdipBitmapConstructor
    {
        public static Bitmap CreateBitmap(int width, int height)
        {
            return new Bitmap(width, height);
        }
    }
}
