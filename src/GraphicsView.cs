using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Skia;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;

namespace Solrivik
{
	/// <summary>
	/// <para>[JA]</para>
	/// <para>グラフィックビュー</para>
	/// <para>[EN]</para>
	/// <para>Graphcis view</para>
	/// </summary>
	public class GraphicsView : SKElement
	{
		private IDrawable drawable;

		/// <summary>
		/// <para>[JA]</para>
		/// <para>プロパティ: Drawable</para>
		/// <para>[EN]</para>
		/// <para>Property: Drawable</para>
		/// </summary>
		public IDrawable Drawable
		{
			get => drawable;

			set
			{
				drawable = value;

				// Assigning Drawable always requests a repaint, including when it is set to null.
				InvalidateVisual();
			}
		}

		private SkiaCanvas canvas;

		private ScalingCanvas scalingCanvas;

		/// <summary>
		/// <para>[JA]</para>
		/// <para>コンストラクタ: 初期化</para>
		/// <para>[EN]</para>
		/// <para>Constructor: Initialize</para>
		/// </summary>
		public GraphicsView()
		{
			canvas = new SkiaCanvas();

			// Drawing goes through the scaling wrapper around the Skia canvas that is created once
			// here.
			scalingCanvas = new ScalingCanvas(canvas);

			Drawable = null;
		}

		/// <summary>
		/// <para>[JA]</para>
		/// <para>コンストラクタ: 初期化</para>
		/// <para>[EN]</para>
		/// <para>Constructor: Initialize</para>
		/// </summary>
		public GraphicsView(IDrawable drawable = null)
		{
			canvas = new SkiaCanvas();

			scalingCanvas = new ScalingCanvas(canvas);

			Drawable = drawable;
		}

		/// <summary>
		/// <para>[JA]</para>
		/// <para>OnDrawイベント</para>
		/// <para>[EN]</para>
		/// <para>OnDraw Event</para>
		/// </summary>
		/// <param name="e"><para>[JA]</para><para>イベント引数</para><para>[EN]</para><para>Event argument</para></param>
		protected override void OnPaintSurface(SKPaintSurfaceEventArgs e)
		{
			// With no drawable, the surface is left as it was and is not cleared.
			if (Drawable == null)
			{
				return;
			}

			var canvas = e.Surface.Canvas;

			canvas.Clear(new SkiaSharp.SKColor(255, 255, 255, 255));

			// The Skia surface canvas can differ between paints, so it is rebound to the wrapper
			// each time.
			this.canvas.Canvas = canvas;

			// State is reset on every paint, so transforms left by the previous draw do not build
			// up.
			scalingCanvas.ResetState();

			scalingCanvas.Scale(1f, 1f);

			// The drawing area uses the element's laid-out size, not the surface's pixel size.
			Drawable.Draw(scalingCanvas, new RectF(0, 0, (float)ActualWidth, (float)ActualHeight));
		}
	}
}
