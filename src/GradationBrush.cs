/*
 * Builds a top-to-bottom linear gradient from an Rgb colour, dark at both edges and at full colour
 * in the middle.
 */
using System.Windows.Media;
using System.Windows;

namespace Solrivik
{
	/// <summary>
	/// <para>[JA]</para>
	/// <para>グラデーションブラシ</para>
	/// <para>[EN]</para>
	/// <para>Gradation Brush</para>
	/// </summary>
	public class GradationBrush
	{
		/// <summary>
		/// <para>[JA]</para>
		/// <para>ブラシを用意</para>
		/// <para>[EN]</para>
		/// <para>Prepare brush</para>
		/// </summary>
		/// <param name="color"><para>[JA]</para><para>ブラシの色</para><para>[EN]</para><para>Brush color</para></param>
		/// <returns><para>[JA]</para><para>ブラシ</para><para>[EN]</para><para>Brush</para></returns>
		public static Brush From(Rgb color)
		{
			// Each channel is scaled to 70% and truncated by the byte cast, so 200 becomes 140.
			var dark = Color.FromRgb((byte)(color.R * 0.7), (byte)(color.G * 0.7), (byte)(color.B * 0.7));

			LinearGradientBrush gradation = new()
			{
				StartPoint = new Point(0.5, 0),

				EndPoint = new Point(0.5, 1)
			};

			// Stops at 0.01, 0.5 and 1 give a dark, bright, dark band.
			gradation.GradientStops.Add(new GradientStop(dark, 0.01));

			gradation.GradientStops.Add(new GradientStop(Color.FromRgb(color.R, color.G, color.B), 0.5));

			gradation.GradientStops.Add(new GradientStop(dark, 1));

			return gradation;
		}
	}
}
