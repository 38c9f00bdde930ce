// Stand-in for SkiaSharp.Views.Forms (not served here). No platform draws the view on this
// machine, so InvalidateSurface does a platform's drawing pass: it paints with the real SkiaSharp
// into an off-screen surface of the view's laid-out size and keeps the picture in Snapshot.
using System;
using Xamarin.Forms;

namespace SkiaSharp.Views.Forms
{
    public class SKCanvasView : View
    {
        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

        public SKImage Snapshot { get; private set; }

        public void InvalidateSurface()
        {
            if (Width <= 0 || Height <= 0)
            {
                return;
            }
            SKImageInfo info = new SKImageInfo((int)Width, (int)Height);
            using (SKSurface surface = SKSurface.Create(info))
            {
                PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
                Snapshot?.Dispose();
                Snapshot = surface.Snapshot();
            }
        }
    }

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

    public static class Extensions
    {
        public static SKColor ToSKColor(this Color color)
        {
            return new SKColor((byte)(color.R * 255), (byte)(color.G * 255), (byte)(color.B * 255), (byte)(color.A * 255));
        }
    }
}
