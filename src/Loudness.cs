using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Solrivik
{
	/// <summary>
	/// Measures loudness in dB using the two pre-filters of ITU-R BS.1770-4, applied in order: high
	/// shelf first, then high pass.
	/// </summary>
	public class Loudness
	{
		/// <summary>
		/// ラウドネスを求める区間の長さ (ITU-R BS.1770-4 の Statistical loudness に準拠)
		/// </summary>
		private const double IntervalSeconds = 0.4;
		/// <summary>
		/// EditorModel のカーソル位置時点の演奏のラウドネスを計算します。
		/// </summary>
		public static async Task<double?> CalculateAsync(EditorModel target, short[] waveformL, short[] waveformR, CancellationTokenSource token)
		{
			return await Task.Run<double?>(async () =>
			{
				if (waveformL == null || waveformR == null)
				{
					return null;
				}
				// スコアの演奏時間を求める
				var table = await TimingTable.FromAsync(target.Score, token);
				if (table == null)
				{
					return null;
				}
				// 区間開始点と長さを求める
				Int32 index = (Int32)(table.Seconds[target.Cursor] * SoundDriver.Frequency);
				// A 0.4 s window at 44100 Hz is 17640 samples.
				Int32 length = (Int32)(Loudness.IntervalSeconds * SoundDriver.Frequency);
				// 平均二乗を求めるには区間の長さの波形が必要だが、足りなければある範囲だけ求める
				if (index + length > waveformL.Length)
				{
					length = waveformL.Length - index;
				}
				if (index + length > waveformR.Length)
				{
					length = waveformR.Length - index;
				}
				// A cursor past the end of the audio makes the length negative, so there is
				// nothing to measure.
				if (length < 0)
				{
					return null;
				}
				// 区間の左右波形を抜き出す
				double[] dblL = new double[length];
				double[] dblR = new double[length];
				Array.Copy(waveformL, index, dblL, 0, dblL.Length);
				Array.Copy(waveformR, index, dblR, 0, dblR.Length);
				// ハイシェルフフィルタリング
				if (token.IsCancellationRequested)
				{
					return null;
				}
				// Each channel gets its own filter instances because filters keep past samples as
				// state between outputs.
				var filterL = new HiShelfFilter(SoundDriver.Frequency);
				var filterR = new HiShelfFilter(SoundDriver.Frequency);
				// Execute returns null on cancellation; the token checks that follow return before
				// those outputs are used.
				double[] filteredL = filterL.Execute(dblL, token);
				double[] filteredR = filterR.Execute(dblR, token);
				// ハイパスフィルタリング
				if (token.IsCancellationRequested)
				{
					return null;
				}
				var filterLKh = new HiPassFilter(SoundDriver.Frequency);
				var filterRKh = new HiPassFilter(SoundDriver.Frequency);
				double[] filteredLKh = filterLKh.Execute(filteredL, token);
				double[] filteredRKh = filterRKh.Execute(filteredR, token);
				// 平均二乗を求める
				if (token.IsCancellationRequested)
				{
					return null;
				}
				double zL = 0;
				foreach (double d in filteredLKh)
				{
					zL += d * d;
				}
				// Mean square over the window; a zero-length window divides by zero and gives NaN.
				zL /= filteredLKh.Length;
				double zR = 0;
				foreach (double d in filteredRKh)
				{
					zR += d * d;
				}
				zR /= filteredRKh.Length;
				// 倍精度値の絶対音量比を dB に直す
				if (token.IsCancellationRequested)
				{
					return null;
				}
				// -0.691 is the BS.1770 offset. Log10 of zero is negative infinity and any
				// negative result is clamped to 0, so silence reads as 0.
				double loudnessL = -0.691 + 10 * Math.Log10(zL);
				if (loudnessL < 0) loudnessL = 0;
				double loudnessR = -0.691 + 10 * Math.Log10(zR);
				if (loudnessR < 0) loudnessR = 0;
				// The result is the plain average of the per-channel loudness values.
				return (loudnessL + loudnessR) / 2;
			});
		}
		/// <summary>
		/// 直近のラウドネスを計算します。
		/// </summary>
		public static async Task<double?> CalculateAsync(List<short> buffer, CancellationTokenSource token)
		{
			// Treats the whole buffer as one mono window, with no length limit.
			return await Task.Run<double?>(() =>
			{
				// 波形を buffer から抜き出す
				double[] dbl = new double[buffer.Count];
				for (int i = 0; i < dbl.Length; i++)
				{
					dbl[i] = buffer[i];
				}
				// ハイシェルフフィルタリング
				if (token.IsCancellationRequested)
				{
					return null;
				}
				var filter = new HiShelfFilter(SoundDriver.Frequency);
				double[] filtered = filter.Execute(dbl, token);
				// ハイパスフィルタリング
				if (token.IsCancellationRequested)
				{
					return null;
				}
				var filterKh = new HiPassFilter(SoundDriver.Frequency);
				double[] filteredKh = filterKh.Execute(filtered, token);
				// 平均二乗を求める
				if (token.IsCancellationRequested)
				{
					return null;
				}
				double z = 0;
				foreach (double d in filteredKh)
				{
					z += d * d;
				}
				z /= filteredKh.Length;
				// 倍精度値の絶対音量比を dB に直す
				if (token.IsCancellationRequested)
				{
					return null;
				}
				double loudness = -0.691 + 10 * Math.Log10(z);
				if (loudness < 0) loudness = 0;
				return loudness;
			});
		}
		/// <summary>
		/// ITU-R BS.1770-4 の100Hz以上をブーストするプリフィルターを再現します。
		/// </summary>
		public class HiShelfFilter
		{
			/// <summary>
			/// サンプリング周波数 Fs とカットオフ周波数 f0 、Q 、ゲイン G から a0 を計算します。
			/// </summary>
			/// <param name="samplingRate">サンプリング周波数 Fs を Hz 単位で与えます。</param>
			/// <param name="cutoffFrequency">カットオフ周波数 f0 を Hz 単位で与えます。</param>
			/// <param name="q">Q を与えます。</param>
			/// <param name="gain">ゲイン G を与えます。</param>
			private static double CalculateA0(double samplingRate, double cutoffFrequency, double q, double gain)
			{
				double omega = 2 * Math.PI * cutoffFrequency / samplingRate;
				double v = Math.Pow(10, gain / 40);
				double vRootQ = Math.Sqrt(v) / q;
				return
					v +
					1 -
					(v - 1) * Math.Cos(omega) +
					vRootQ * Math.Sin(omega);
			}
			/// <summary>
			/// サンプリング周波数 Fs とカットオフ周波数 f0 、Q 、ゲイン G から a1 を計算します。
			/// </summary>
			/// <param name="samplingRate">サンプリング周波数 Fs を Hz 単位で与えます。</param>
			/// <param name="cutoffFrequency">カットオフ周波数 f0 を Hz 単位で与えます。</param>
			/// <param name="gain">ゲイン G を与えます。</param>
			private static double CalculateA1(double samplingRate, double cutoffFrequency, double gain)
			{
				double omega = 2 * Math.PI * cutoffFrequency / samplingRate;
				double v = Math.Pow(10, gain / 40);
				return
					2 * (
						v -
						1 -
						(v + 1) * Math.Cos(omega)
					);
			}
			/// <summary>
			/// サンプリング周波数 Fs とカットオフ周波数 f0 、Q 、ゲイン G から a2 を計算します。
			/// </summary>
			/// <param name="samplingRate">サンプリング周波数 Fs を Hz 単位で与えます。</param>
			/// <param name="cutoffFrequency">カットオフ周波数 f0 を Hz 単位で与えます。</param>
			/// <param name="q">Q を与えます。</param>
			/// <param name="gain">ゲイン G を与えます。</param>
			private static double CalculateA2(double samplingRate, double cutoffFrequency, double q, double gain)
			{
				double omega = 2 * Math.PI * cutoffFrequency / samplingRate;
				double v = Math.Pow(10, gain / 40);
				double vRootQ = Math.Sqrt(v) / q;
				return
					v +
					1 -
					(v - 1) * Math.Cos(omega) -
					vRootQ * Math.Sin(omega);
			}
			/// <summary>
			/// サンプリング周波数 Fs とカットオフ周波数 f0 、Q 、ゲイン G から b0 を計算します。
			/// </summary>
			/// <param name="samplingRate">サンプリング周波数 Fs を Hz 単位で与えます。</param>
			/// <param name="cutoffFrequency">カットオフ周波数 f0 を Hz 単位で与えます。</param>
			/// <param name="q">Q を与えます。</param>
			/// <param name="gain">ゲイン G を与えます。</param>
			private static double CalculateB0(double samplingRate, double cutoffFrequency, double q, double gain)
			{
				double omega = 2 * Math.PI * cutoffFrequency / samplingRate;
				double v = Math.Pow(10, gain / 40);
				double vRootQ = Math.Sqrt(v) / q;
				return
					v *
					(
						v +
						1 +
						(v - 1) * Math.Cos(omega) +
						vRootQ * Math.Sin(omega)
					);
			}
			/// <summary>
			/// サンプリング周波数 Fs とカットオフ周波数 f0 、Q 、ゲイン G から b1 を計算します。
			/// </summary>
			/// <param name="samplingRate">サンプリング周波数 Fs を Hz 単位で与えます。</param>
			/// <param name="cutoffFrequency">カットオフ周波数 f0 を Hz 単位で与えます。</param>
			/// <param name="gain">ゲイン G を与えます。</param>
			private static double CalculateB1(double samplingRate, double cutoffFrequency, double gain)
			{
				double omega = 2 * Math.PI * cutoffFrequency / samplingRate;
				double v = Math.Pow(10, gain / 40);
				return
					-2 *
					v *
					(
						v -
						1 +
						(v + 1) * Math.Cos(omega)
					);
			}
			/// <summary>
			/// サンプリング周波数 Fs とカットオフ周波数 f0 、Q 、ゲイン G から b2 を計算します。
			/// </summary>
			/// <param name="samplingRate">サンプリング周波数 Fs を Hz 単位で与えます。</param>
			/// <param name="cutoffFrequency">カットオフ周波数 f0 を Hz 単位で与えます。</param>
			/// <param name="q">Q を与えます。</param>
			/// <param name="gain">ゲイン G を与えます。</param>
			private static double CalculateB2(double samplingRate, double cutoffFrequency, double q, double gain)
			{
				double omega = 2 * Math.PI * cutoffFrequency / samplingRate;
				double v = Math.Pow(10, gain / 40);
				double vRootQ = Math.Sqrt(v) / q;
				return
					v *
					(
						v +
						1 +
						(v - 1) * Math.Cos(omega) -
						vRootQ * Math.Sin(omega)
					);
			}

			readonly Double a0;
			readonly Double a1;
			readonly Double a2;
			readonly Double b0;
			readonly Double b1;
			readonly Double b2;
			/// <summary>
			/// ITU-R BS.1770-4 の100Hz以上をブーストするプリフィルターを再現するクラスのインスタンスを作成します。
			/// </summary>
			/// <param name="samplingRate">サンプリング周波数 Fs を Hz 単位で与えます。</param>
			/// <param name="cutoffFrequency">カットオフ周波数 f0 を Hz 単位で与えます。</param>
			/// <param name="q">Q を与えます。</param>
			/// <param name="gain">ゲイン G を与えます。</param>
			public HiShelfFilter(Double samplingRate = SoundDriver.Frequency, Double cutoffFrequency = 1500, Double q = 0.707, Double gain = 4)
			{
				// サンプリング周波数 Fs とカットオフ周波数 f0 、Q 、ゲイン G からフィルター係数を計算する
				this.a0 = CalculateA0(samplingRate, cutoffFrequency, q, gain);
				this.a1 = CalculateA1(samplingRate, cutoffFrequency, gain);
				this.a2 = CalculateA2(samplingRate, cutoffFrequency, q, gain);
				this.b0 = CalculateB0(samplingRate, cutoffFrequency, q, gain);
				this.b1 = CalculateB1(samplingRate, cutoffFrequency, gain);
				this.b2 = CalculateB2(samplingRate, cutoffFrequency, q, gain);
			}
			/// <summary>
			/// Last two inputs and outputs. They persist across Execute calls, so a single instance
			/// treats successive calls as one continuous signal.
			/// </summary>
			Double in1;
			Double in2;
			Double out1;
			Double out2;
			/// <summary>
			/// ハイシェルフフィルタリングを実行します。
			/// </summary>
			/// <param name="input">処理対象の時系列値を与えます。</param>
			public Double[] Execute(Double[] input, CancellationTokenSource token)
			{
				Double[] output = new Double[input.Length];
				for (int i = 0; i < output.Length; i++)
				{
					if (token.IsCancellationRequested)
					{
						return null;
					}
					output[i] =
						b0 / a0 * input[i] +
						b1 / a0 * in1 +
						b2 / a0 * in2 -
						a1 / a0 * out1 -
						a2 / a0 * out2;
					in2 = in1;
					in1 = input[i];
					out2 = out1;
					out1 = output[i];
				}
				return output;
			}
		}
		/// <summary>
		/// ITU-R BS.1770-4 の38Hz以上を通すプリフィルターを再現します。
		/// </summary>
		public class HiPassFilter
		{
			/// <summary>
			/// サンプリング周波数 Fs とカットオフ周波数 f0 から a0 を計算します。
			/// </summary>
			/// <param name="samplingRate">サンプリング周波数 Fs を Hz 単位で与えます。</param>
			/// <param name="cutoffFrequency">カットオフ周波数 f0 を Hz 単位で与えます。</param>
			/// <param name="q">Q を与えます。</param>
			private static double CalculateA0(double samplingRate, double cutoffFrequency, double q)
			{
				double omega = 2 * Math.PI * cutoffFrequency / samplingRate;
				return
					1 +
					(Math.Sin(omega) / (2 * q));
			}
			/// <summary>
			/// サンプリング周波数 Fs とカットオフ周波数 f0 から a1 を計算します。
			/// </summary>
			/// <param name="samplingRate">サンプリング周波数 Fs を Hz 単位で与えます。</param>
			/// <param name="cutoffFrequency">カットオフ周波数 f0 を Hz 単位で与えます。</param>
			private static double CalculateA1(double samplingRate, double cutoffFrequency)
			{
				double omega = 2 * Math.PI * cutoffFrequency / samplingRate;
				return
					-2 *
					Math.Cos(omega);
			}
			/// <summary>
			/// サンプリング周波数 Fs とカットオフ周波数 f0 から a2 を計算します。
			/// </summary>
			/// <param name="samplingRate">サンプリング周波数 Fs を Hz 単位で与えます。</param>
			/// <param name="cutoffFrequency">カットオフ周波数 f0 を Hz 単位で与えます。</param>
			/// <param name="q">Q を与えます。</param>
			private static double CalculateA2(double samplingRate, double cutoffFrequency, double q)
			{
				double omega = 2 * Math.PI * cutoffFrequency / samplingRate;
				return
					1 -
					(Math.Sin(omega) / (2 * q));
			}
			/// <summary>
			/// サンプリング周波数 Fs とカットオフ周波数 f0 から b0 を計算します。
			/// </summary>
			/// <param name="samplingRate">サンプリング周波数 Fs を Hz 単位で与えます。</param>
			/// <param name="cutoffFrequency">カットオフ周波数 f0 を Hz 単位で与えます。</param>
			private static double CalculateB0(double samplingRate, double cutoffFrequency)
			{
				double omega = 2 * Math.PI * cutoffFrequency / samplingRate;
				return
					(1 + Math.Cos(omega)) / 2;
			}
			/// <summary>
			/// サンプリング周波数 Fs とカットオフ周波数 f0 から b1 を計算します。
			/// </summary>
			/// <param name="samplingRate">サンプリング周波数 Fs を Hz 単位で与えます。</param>
			/// <param name="cutoffFrequency">カットオフ周波数 f0 を Hz 単位で与えます。</param>
			private static double CalculateB1(double samplingRate, double cutoffFrequency)
			{
				double omega = 2 * Math.PI * cutoffFrequency / samplingRate;
				return
					-(1 + Math.Cos(omega));
			}
			/// <summary>
			/// サンプリング周波数 Fs とカットオフ周波数 f0 から b2 を計算します。
			/// </summary>
			/// <param name="samplingRate">サンプリング周波数 Fs を Hz 単位で与えます。</param>
			/// <param name="cutoffFrequency">カットオフ周波数 f0 を Hz 単位で与えます。</param>
			private static double CalculateB2(double samplingRate, double cutoffFrequency)
			{
				double omega = 2 * Math.PI * cutoffFrequency / samplingRate;
				return
					(1 + Math.Cos(omega)) / 2;
			}

			readonly Double a0;
			readonly Double a1;
			readonly Double a2;
			readonly Double b0;
			readonly Double b1;
			readonly Double b2;
			/// <summary>
			/// ITU-R BS.1770-4 の38Hz以上を通すプリフィルターを再現するクラスのインスタンスを作成します。
			/// </summary>
			/// <param name="samplingRate">サンプリング周波数 Fs を Hz 単位で与えます。</param>
			/// <param name="cutoffFrequency">カットオフ周波数 f0 を Hz 単位で与えます。</param>
			/// <param name="q">Q を与えます。</param>
			public HiPassFilter(Double samplingRate = SoundDriver.Frequency, Double cutoffFrequency = 37.5, Double q = 0.86)
			{
				// サンプリング周波数 Fs とカットオフ周波数 f0 からフィルター係数を計算する
				this.a0 = CalculateA0(samplingRate, cutoffFrequency, q);
				this.a1 = CalculateA1(samplingRate, cutoffFrequency);
				this.a2 = CalculateA2(samplingRate, cutoffFrequency, q);
				this.b0 = CalculateB0(samplingRate, cutoffFrequency);
				this.b1 = CalculateB1(samplingRate, cutoffFrequency);
				this.b2 = CalculateB2(samplingRate, cutoffFrequency);
			}
			Double in1;
			Double in2;
			Double out1;
			Double out2;
			/// <summary>
			/// ハイパスフィルタリングを実行します。
			/// </summary>
			/// <param name="input">処理対象の時系列値を与えます。</param>
			public Double[] Execute(Double[] input, CancellationTokenSource token)
			{
				Double[] output = new Double[input.Length];
				for (int i = 0; i < output.Length; i++)
				{
					if (token.IsCancellationRequested)
					{
						return null;
					}
					output[i] =
						b0 / a0 * input[i] +
						b1 / a0 * in1 +
						b2 / a0 * in2 -
						a1 / a0 * out1 -
						a2 / a0 * out2;
					in2 = in1;
					in1 = input[i];
					out2 = out1;
					out1 = output[i];
				}
				return output;
			}
		}
	}
}
