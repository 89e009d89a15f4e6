// Stand-in for the SkiaSharp.Views.WPF library (SKElement) and the part of SkiaSharp.Views.Desktop
// it uses (SKPaintSurfaceEventArgs), which no package registry here serves. It is a small working
// replacement: SKElement draws for real through SkiaSharp into a WriteableBitmap.

using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SkiaSharp.Views.Desktop
{
    /// <summary>
    /// Hands the surface to draw on to SKElement.OnPaintSurface.
    /// </summary>
    public class SKPaintSurfaceEventArgs : EventArgs
    {
        public SKPaintSurfaceEventArgs(SKSurface surface)
        {
            Surface = surface;
        }

        public SKSurface Surface { get; }
    }
}

namespace SkiaSharp.Views.WPF
{
    using SkiaSharp.Views.Desktop;

    /// <summary>
    /// A WPF element that, on every render, lets OnPaintSurface draw on a SkiaSharp surface of the
    /// element's size and shows the result.
    /// </summary>
    public class SKElement : FrameworkElement
    {
        private WriteableBitmap? bitmap;

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            // The surface has the element's size in device-independent units, the units that
            // OnPaintSurface draws in, so what is drawn lines up with the element.
            int width = (int)RenderSize.Width;
            int height = (int)RenderSize.Height;
            if (width <= 0 || height <= 0)
                return;

            // The bitmap is kept while the size stays the same.
            if (bitmap == null || bitmap.PixelWidth != width || bitmap.PixelHeight != height)
            {
                bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Pbgra32, null);
            }

            bitmap.Lock();
            try
            {
                var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
                using (var surface = SKSurface.Create(info, bitmap.BackBuffer, bitmap.BackBufferStride))
                {
                    OnPaintSurface(new SKPaintSurfaceEventArgs(surface));
                    surface.Canvas.Flush();
                }
                bitmap.AddDirtyRect(new Int32Rect(0, 0, width, height));
            }
            finally
            {
                bitmap.Unlock();
            }

            drawingContext.DrawImage(bitmap, new Rect(0, 0, RenderSize.Width, RenderSize.Height));
        }

        /// <summary>
        /// Draws the element's content on e.Surface.
        /// </summary>
        protected virtual void OnPaintSurface(SKPaintSurfaceEventArgs e)
        {
        }
    }
}
