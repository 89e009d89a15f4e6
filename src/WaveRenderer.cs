/*
 * Draws small 240 by 35 previews of the audio around the editor cursor, either as a waveform or as
 * a spectrum, for display in WPF. Each method first builds a timing table from the score to find
 * the cursor's time. On a worker task it then takes a 17640-sample window starting 0.2 seconds'
 * worth of samples before that time, averages left and right, and draws onto a GDI+ bitmap. The
 * bitmap becomes a BitmapSource through an HBITMAP that is released afterward. Null waveforms, a
 * null timing table or cancellation give null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Threading;
using System.Threading.Tasks;

namespace Solrivik
{
    public class WaveRenderer
    {
        /// <summary>
        /// 画像の幅
        /// </summary>
        const int Width = 240;
        /// <summary>
        /// 画像の高さ
        /// </summary>
        const int Height = 35;

        /// <summary>
        /// GetHbitmap creates a GDI object that the garbage collector does not free, so each one is
        /// released with this call.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Returns null instead of throwing on cancellation; the token is checked before drawing
        /// and once per sample step.
        /// </summary>
        public static async Task<BitmapSource> ExecuteWaveAsync(EditorModel target, short[] waveformL, short[] waveformR, CancellationTokenSource token)
        {
            if (waveformL == null || waveformR == null)
                return null;

            TimingTable timeTable = await TimingTable.FromAsync(target.Score, token);
            if (timeTable == null)
                return null;

            using var bitmap = await Task.Run(() =>
            {
                System.Drawing.Bitmap bitmap = new(Width, Height);

                if (token.IsCancellationRequested)
                    return null;

                using var g = System.Drawing.Graphics.FromImage(bitmap);

                // 下絵を描く
                using var brush = new System.Drawing.Drawing2D.LinearGradientBrush(new System.Drawing.Rectangle(0, 0, Width, Height), System.Drawing.Color.FromArgb(0xff, 0x34, 0x34, 0x32), System.Drawing.Color.FromArgb(0xff, 0x20, 0x20, 0x1E), System.Drawing.Drawing2D.LinearGradientMode.Vertical);
                g.FillRectangle(brush, 0, 0, Width, Height);

                // Marks the horizontal centre, x = 120 of 240.
                g.DrawLine(System.Drawing.Pens.Blue, 120, 0, 120, Height);

                if (token.IsCancellationRequested)
                    return null;

                // Start of the window in samples; it is negative when the cursor is near the
                // start, and those positions are skipped by the bounds check below.
                int cursor = (int)((timeTable.Seconds[target.Cursor] - 0.2) * SoundDriver.Frequency);
                const int length = 17640;

                for (int i = 0; i < length - 1; i++)
                {
                    if (token.IsCancellationRequested)
                        return null;

                    // Maps the window onto the width, e.g. i = 8820 of 17640 lands at x = 120.
                    float x1 = (float)i / length * Width;
                    float x2 = (float)(i + 1) / length * Width;

                    // Both i and i + 1 must lie inside both arrays; positions outside leave gaps
                    // instead of failing.
                    if (0 <= cursor + i && cursor + i + 1 < waveformL.Length && cursor + i + 1 < waveformR.Length)
                    {
                        // Scales a sample to 0 to 35 with silence at 17.5, e.g. 16384 gives about
                        // 26.25; since y grows downward, positive samples are drawn below the
                        // middle.
                        float y1L = waveformL[cursor + i] / (float)32767.0 * 17.5f + 17.5f;
                        float y2L = waveformL[cursor + i + 1] / (float)32767.0 * 17.5f + 17.5f;
                        float y1R = waveformR[cursor + i] / (float)32767.0 * 17.5f + 17.5f;
                        float y2R = waveformR[cursor + i + 1] / (float)32767.0 * 17.5f + 17.5f;

                        // Averaging the channels means opposite-phase left and right cancel to a
                        // flat line.
                        float y1 = (y1L + y1R) / 2;
                        float y2 = (y2L + y2R) / 2;

                        g.DrawLine(System.Drawing.Pens.WhiteSmoke, x1, y1, x2, y2);
                    }
                }

                return bitmap;

            });

            if (bitmap == null)
                return null;

            // The HBITMAP is deleted in finally even if the conversion throws; the GDI+ bitmap
            // itself is disposed by its using declaration.
            var ptr = bitmap.GetHbitmap();
            try
            {
                return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(ptr, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
            finally
            {
                DeleteObject(ptr);
            }
        }

        public static async Task<BitmapSource> ExecuteSpectrumAsync(EditorModel target, short[] waveformL, short[] waveformR, CancellationTokenSource token)
        {
            if (waveformL == null || waveformR == null)
                return null;

            TimingTable timeTable = await TimingTable.FromAsync(target.Score, token);
            if (timeTable == null)
                return null;

            using var bitmap = await Task.Run(() =>
            {
                System.Drawing.Bitmap bitmap = new(Width, Height);

                if (token.IsCancellationRequested)
                    return null;

                using var g = System.Drawing.Graphics.FromImage(bitmap);

                // 下絵を描く
                using var brush = new System.Drawing.Drawing2D.LinearGradientBrush(new System.Drawing.Rectangle(0, 0, Width, Height), System.Drawing.Color.FromArgb(0xff, 0x34, 0x34, 0x32), System.Drawing.Color.FromArgb(0xff, 0x20, 0x20, 0x1E), System.Drawing.Drawing2D.LinearGradientMode.Vertical);
                g.FillRectangle(brush, 0, 0, Width, Height);

                if (token.IsCancellationRequested)
                    return null;

                // Only in-range positions are collected, so near either end of the audio the input
                // to the transform is shorter.
                List<double> x = new();

                int cursor = (int)((timeTable.Seconds[target.Cursor] - 0.2) * SoundDriver.Frequency);
                const int length = 17640;

                for (int i = 0; i < length - 1; i++)
                {
                    if (token.IsCancellationRequested)
                        return null;

                    if (0 <= cursor + i && cursor + i + 1 < waveformL.Length && cursor + i + 1 < waveformR.Length)
                    {
                        float l = waveformL[cursor + i];
                        float r = waveformR[cursor + i];
                        x.Add((l + r) / 2);
                    }
                }

                double[] spectrum = Fft.Execute(x.ToArray());
                // Keeps the first tenth of the result, e.g. 16384 entries keep 16384 / 2 / 5 =
                // 1638.
                spectrum = spectrum.Take(0..(spectrum.Length / 2 / 5)).ToArray();

                if (token.IsCancellationRequested)
                    return null;

                // Fewer than two entries draw nothing.
                for (int i = 0; i < spectrum.Length - 1; i++)
                {
                    if (token.IsCancellationRequested)
                        return null;

                    float x1 = (float)i / spectrum.Length * Width;
                    float x2 = (float)(i + 1) / spectrum.Length * Width;

                    // A value equal to the divisor reaches the top edge and zero sits on the
                    // bottom edge; larger values fall above the image.
                    float y1 = Height - (float)(spectrum[i] / 2.0105409e14) * Height;
                    float y2 = Height - (float)(spectrum[i + 1] / 2.0105409e14) * Height;

                    g.DrawLine(System.Drawing.Pens.WhiteSmoke, x1, y1, x2, y2);
                }

                return bitmap;

            });

            if (bitmap == null)
                return null;

            var ptr = bitmap.GetHbitmap();
            try
            {
                return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(ptr, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
            finally
            {
                DeleteObject(ptr);
            }
        }
    }
}
