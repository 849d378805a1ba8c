// Stand-in for SkiaSharp.Views.Forms (not served here): a Forms view that paints with SkiaSharp,
// on the main loop after it was asked to, into a raster surface of its own size and keeps the last
// image, so that it can be saved.
using System;
using SkiaSharp;
using Xamarin.Forms;

namespace SkiaSharp.Views.Forms
{
    public class SKPaintSurfaceEventArgs : EventArgs
    {
        public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
        {
            Surface = surface;
            Info = info;
        }

        public SKSurface Surface { get; }
        public SKImageInfo Info { get; }
    }

    public class SKPaintGLSurfaceEventArgs : EventArgs
    {
        public SKPaintGLSurfaceEventArgs(SKSurface surface, GRBackendRenderTarget renderTarget)
        {
            Surface = surface;
            BackendRenderTarget = renderTarget;
        }

        public SKSurface Surface { get; }
        public GRBackendRenderTarget BackendRenderTarget { get; }
    }

    public class SKCanvasView : View
    {
        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

        /// <summary>The image of the last paint, or null before the view had a size.</summary>
        public SKImage LastImage { get; private set; }

        bool _paintPending;

        /// <summary>
        /// Asks for a paint, as the native view does: once on the main loop, however often it was
        /// asked before then, into a raster surface of the view's size (one pixel a unit).
        /// </summary>
        public void InvalidateSurface()
        {
            if (_paintPending)
                return;
            _paintPending = true;
            Device.BeginInvokeOnMainThread(Paint);
        }

        void Paint()
        {
            _paintPending = false;
            var width = (int)Math.Ceiling(Width);
            var height = (int)Math.Ceiling(Height);
            if (width <= 0 || height <= 0)
                return;

            var info = new SKImageInfo(width, height);
            using (var surface = SKSurface.Create(info))
            {
                PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
                LastImage?.Dispose();
                LastImage = surface.Snapshot();
            }
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            InvalidateSurface();
        }
    }

    public static class Extensions
    {
        public static SKColor ToSKColor(this System.Drawing.Color color) => new SKColor(color.R, color.G, color.B, color.A);
    }
}
