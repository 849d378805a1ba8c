/*
 * An immutable pair of float coordinates that becomes an SKPoint when a series path is built.
 */
using SkiaSharp.Views.Forms;
using SkiaSharp;

namespace HivePlots
{
    public readonly struct PlotPoint
    {
        public readonly float X;
        public readonly float Y;

        public PlotPoint(float x, float y)
        {
            X = x;
            Y = y;
        }
    }
}
