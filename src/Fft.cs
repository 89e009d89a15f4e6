using System;

namespace Solrivik;

/// <summary>
/// <para>[JA]</para>
/// <para>高速フーリエ変換クラス</para>
/// <para>[EN]</para>
/// <para>Fast Fourier transform Class</para>
/// </summary>
public class Fft
{
	/// <summary>
	/// <para>[JA]</para>
	/// <para>複素数を提供する構造体</para>
	/// <para>[EN]</para>
	/// <para>A structure providing complex numbers</para>
	/// </summary>
	private struct ComplexNumber
	{
		/// <summary>
		/// <para>[JA]</para>
		/// <para>実部</para>
		/// <para>[EN]</para>
		/// <para>Re</para>
		/// </summary>
		public double Re;

		/// <summary>
		/// <para>[JA]</para>
		/// <para>虚部</para>
		/// <para>[EN]</para>
		/// <para>Im</para>
		/// </summary>
		public double Im;

		/// <summary>
		/// <para>[JA]</para>
		/// <para>実数からコンストラクタ</para>
		/// <para>[EN]</para>
		/// <para>Constructor from real number</para>
		/// </summary>
		/// <param name="re"><para>[JA]</para><para>実部</para><para>[EN]</para><para>real part</para></param>
		public ComplexNumber(double re)
		{
			// Re is the value's real part; Im is fixed at zero.
			Re = re;

			Im = 0;
		}

		/// <summary>
		/// <para>[JA]</para>
		/// <para>実部と虚部から、コンストラクタ</para>
		/// <para>[EN]</para>
		/// <para>A constructor from a real part and an imaginary part</para>
		/// </summary>
		/// <param name="re"><para>[JA]</para><para>実部</para><para>[EN]</para><para>real part</para></param>
		/// <param name="im"><para>[JA]</para><para>虚部</para><para>[EN]</para><para>imaginary part</para></param>
		public ComplexNumber(double re, double im)
		{
			Re = re;

			Im = im;
		}

		/// <summary>
		/// <para>[JA]</para>
		/// <para>乗算(*)</para>
		/// <para>[EN]</para>
		/// <para>A times (*)</para>
		/// </summary>
		/// <param name="n1"><para>[JA]</para><para>乗算演算子の左辺</para><para>[EN]</para><para>Left side of product operator</para></param>
		/// <param name="n2"><para>[JA]</para><para>乗算演算子の右辺</para><para>[EN]</para><para>Right side of product operator</para></param>
		/// <returns><para>[JA]</para><para>乗算結果</para><para>[EN]</para><para>Result of product operator</para></returns>
		public static ComplexNumber operator *(ComplexNumber n1, ComplexNumber n2)
		{
			// The usual complex product: (a+bi)(c+di) = (ac-bd) + (ad+bc)i.
			return new ComplexNumber(n1.Re * n2.Re - n1.Im * n2.Im, n1.Im * n2.Re + n1.Re * n2.Im);
		}

		/// <summary>
		/// <para>[JA]</para>
		/// <para>加算(+)</para>
		/// <para>[EN]</para>
		/// <para>Addition (+)</para>
		/// </summary>
		/// <param name="n1"><para>[JA]</para><para>加算演算子の左辺</para><para>[EN]</para><para>Left side of the addition operator</para></param>
		/// <param name="n2"><para>[JA]</para><para>加算演算子の右辺</para><para>[EN]</para><para>Right side of the addition operator</para></param>
		/// <returns><para>[JA]</para><para>加算結果</para><para>[EN]</para><para>Result of addition operator</para></returns>
		public static ComplexNumber operator +(ComplexNumber n1, ComplexNumber n2)
		{
			return new ComplexNumber(n1.Re + n2.Re, n1.Im + n2.Im);
		}

		/// <summary>
		/// <para>[JA]</para>
		/// <para>減算(-)</para>
		/// <para>[EN]</para>
		/// <para>Subtraction (-)</para>
		/// </summary>
		/// <param name="n1"><para>[JA]</para><para>減算演算子の左辺</para><para>[EN]</para><para>Left side of subtraction operator</para></param>
		/// <param name="n2"><para>[JA]</para><para>減算演算子の右辺</para><para>[EN]</para><para>Right side of subtraction operator</para></param>
		/// <returns><para>[JA]</para><para>減算結果</para><para>[EN]</para><para>Result of subtraction operator</para></returns>
		public static ComplexNumber operator -(ComplexNumber n1, ComplexNumber n2)
		{
			return new ComplexNumber(n1.Re - n2.Re, n1.Im - n2.Im);
		}

		/// <summary>
		/// <para>[JA]</para>
		/// <para>負数(-)</para>
		/// <para>[EN]</para>
		/// <para>Unary (-)</para>
		/// </summary>
		/// <param name="n"><para>[JA]</para><para>負数演算子の右辺</para><para>[EN]</para><para>Right side of unary minus operator</para></param>
		/// <returns><para>[JA]</para><para>演算結果</para><para>[EN]</para><para>Result of operation</para></returns>
		public static ComplexNumber operator -(ComplexNumber n)
		{
			return new ComplexNumber(-n.Re, -n.Im);
		}

		/// <summary>
		/// <para>[JA]</para>
		/// <para>ダブル型からの暗黙的型変換</para>
		/// <para>[EN]</para>
		/// <para>Implicit type conversion from a double type</para>
		/// </summary>
		/// <param name="n"><para>[JA]</para><para>変換元</para><para>[EN]</para><para>Conversion source</para></param>
		/// <returns><para>[JA]</para><para>変換先</para><para>[EN]</para><para>Conversion target</para></returns>
		public static implicit operator ComplexNumber(double n)
		{
			return new ComplexNumber(n, 0);
		}

		/// <summary>
		/// <para>[JA]</para>
		/// <para>自然対数の底(e)の累乗</para>
		/// <para>[EN]</para>
		/// <para>The power of the base (e) of the natural logarithm</para>
		/// </summary>
		/// <returns><para>[JA]</para><para>計算結果</para><para>[EN]</para><para>Calculation result</para></returns>
		public ComplexNumber PoweredE()
		{
			// Euler's formula: e^(a+bi) = e^a (cos b + i sin b). With a = 0 this gives the unit
			// twiddle factor.
			double expPowerRe = Math.Exp(Re);

			double cosPowerIm = Math.Cos(Im);

			double sinPowerIm = Math.Sin(Im);

			return new ComplexNumber(expPowerRe * cosPowerIm, expPowerRe * sinPowerIm);
		}

		/// <summary>
		/// <para>[JA]</para>
		/// <para>二乗</para>
		/// <para>[EN]</para>
		/// <para>2nd power</para>
		/// </summary>
		/// <returns><para>[JA]</para><para>計算結果</para><para>[EN]</para><para>Calculation result</para></returns>
		public double Power2()
		{
			return (Re * Re) - (Im * Im);
		}

		/// <summary>
		/// <para>[JA]</para>
		/// <para>複素数の絶対値の二乗値</para>
		/// <para>[EN]</para>
		/// <para>The square value of the absolute value of a complex number</para>
		/// </summary>
		/// <returns><para>[JA]</para><para>計算結果</para><para>[EN]</para><para>Calculation result</para></returns>
		public double AbsPower2()
		{
			// Squared magnitude without a square root; this is the power value that Execute
			// returns for each bin.
			return Re * Re + Im * Im;
		}

		/// <summary>
		/// <para>[JA]</para>
		/// <para>文字列表現</para>
		/// <para>[EN]</para>
		/// <para>String representation</para>
		/// </summary>
		/// <returns><para>[JA]</para><para>文字列表現</para><para>[EN]</para><para>String representation</para></returns>
		public override string ToString()
		{
			return string.Format("{0}+i*{1}", Re, Im);
		}
	}

	/// <summary>
	/// <para>[JA]</para>
	/// <para>実行</para>
	/// <para>[EN]</para>
	/// <para>Execution</para>
	/// </summary>
	/// <param name="x"><para>[JA]</para><para>入力配列</para><para>[EN]</para><para>Input array</para></param>
	/// <returns><para>[JA]</para><para>FFTの結果</para><para>[EN]</para><para>Result of FFT</para></returns>
	public static double[] Execute(double[] x)
	{
		// Execute returns the power spectrum, |X[k]|^2, for a length that is a power of two. Other
		// lengths are zero-padded up to the next power of two above them.
		int basisLength;

		int maxIndex;

		// For a power of two, Log2 counts one bit more than the exponent. For example, length 8
		// gives Log2 = 4, so maxIndex = 3 and there are 3 stages.
		if (IsPowerOfTwo(x.Length))
		{
			basisLength = x.Length;

			maxIndex = Log2(basisLength) - 1;
		}
		else
		{
			// For a length that is not a power of two, the bit count itself is the exponent of the
			// padded size. For example, length 5 gives maxIndex = 3 and a basis of 8, with entries
			// 5 to 7 left at zero.
			maxIndex = Log2(x.Length);

			basisLength = 1 << maxIndex;
		}

		ComplexNumber[] basis = new ComplexNumber[basisLength];

		// 実数から複素数へ変換しつつ、ビット反転結果の位置へ代入
		for (int i = 0; i < x.Length; i++)
		{
			// Inputs are placed at bit-reversed positions so the in-place butterflies leave the
			// output in natural order. With 3 bits, index 1 (001) goes to 4 (100).
			int newIndex = ReverseBits(i, maxIndex);

			basis[newIndex] = new ComplexNumber(x[i]);
		}

		// Each stage doubles the block size: 2, 4, 8 and so on, up to basisLength.
		for (int i = 0; i < maxIndex; i++)
		{
			int halfAreaLength = 1 << i;

			int oneAreaLength = halfAreaLength * 2;

			// -2πk/n
			double angleStep = -((2 * Math.PI) / oneAreaLength);

			// 区画内の各要素に対してバタフライ演算
			for (int j = 0; j < halfAreaLength; j++)
			{
				// e^-2πkj/n
				ComplexNumber turningFactor = new ComplexNumber(0, angleStep * j).PoweredE();

				// 区画中の一組の要素に対してバタフライ演算
				for (int k = j; k < basisLength; k += oneAreaLength)
				{
					ComplexNumber old1 = basis[k];

					// Both old values must be read before either slot is written, because the pair
					// is updated in place.
					ComplexNumber old2 = turningFactor * basis[k + halfAreaLength];

					basis[k] = old1 + old2;

					basis[k + halfAreaLength] = old1 - old2;
				}
			}
		}

		double[] ret = new double[basisLength];

		for (int i = 0; i < ret.Length; i++)
		{
			ret[i] = basis[i].AbsPower2();
		}

		return ret;
	}

	/// <summary>
	/// <para>[JA]</para>
	/// <para>対数関数(底が2)</para>
	/// <para>[EN]</para>
	/// <para>Logarithmic function(Base=2)</para>
	/// </summary>
	/// <param name="n"><para>[JA]</para><para>真数</para><para>[EN]</para><para>Anti logarithm</para></param>
	/// <returns><para>[JA]</para><para>対数値</para><para>[EN]</para><para>Logarithm value</para></returns>
	private static int Log2(int n)
	{
		// Returns the number of binary digits, not floor(log2). For example, 8 gives 4, 5 gives 3,
		// and 0 gives 0.
		int ret = 0;

		// 2進数の桁数を数える
		for (; n > 0; n >>= 1)
		{
			ret++;
		}

		return ret;
	}

	/// <summary>
	/// <para>[JA]</para>
	/// <para>バイナリの反転</para>
	/// <para>[EN]</para>
	/// <para>Reversing of binary</para>
	/// </summary>
	/// <param name="n"><para>[JA]</para><para>反転させる10進数</para><para>[EN]</para><para>Decimal number to reverse</para></param>
	/// <param name="bitsCount"><para>[JA]</para><para>ビット数</para><para>[EN]</para><para>The number of bits</para></param>
	/// <returns><para>[JA]</para><para>反転後の10進数</para><para>[EN]</para><para>10 base number after reversing</para></returns>
	private static int ReverseBits(int n, int bitsCount)
	{
		// Takes the low bitsCount bits of n in reverse order. Any higher bits of n are ignored.
		int ret = 0;

		for (int i = 0; i < bitsCount; ++i)
		{
			int bit = n & 1;

			n >>= 1;

			ret <<= 1;

			ret |= bit;
		}

		return ret;
	}

	/// <summary>
	/// <para>[JA]</para>
	/// <para>2の冪乗数か調べる</para>
	/// <para>[EN]</para>
	/// <para>To find out whether it is a Power-of-two number</para>
	/// </summary>
	/// <param name="n"><para>[JA]</para><para>10進数</para><para>[EN]</para><para>Decimal number</para></param>
	/// <returns><para>[JA]</para><para>1より大きい2の冪乗数であるか</para><para>[EN]</para><para>Whether it is a power of two greater than one</para></returns>
	private static bool IsPowerOfTwo(int n)
	{
		// 0 and 1 are both reported as false, so a length-1 input takes the padding path.
		return n > 1 && (n & (n - 1)) == 0;
	}
}
