using System;
using System.Windows;

namespace Solrivik
{
	public class Beat
	{
		public volatile Numerator Numerator;
		public volatile Denominator Denominator;

		public void SetInitialValue()
		{
			Numerator = Numerator._4;
			Denominator = Denominator._4;
		}

		public Beat Clone()
		{
			var val = new Beat();
			val.Numerator = Numerator;
			val.Denominator = Denominator;
			return val;
		}

		public override bool Equals(object obj)
		{
			if (this == obj)
				return true;

			var val = obj as Beat;
			if (val == null)
				return false;

			return val.Numerator == Numerator && val.Denominator == Denominator;
		}

		public override int GetHashCode()
		{
			return Numerator.GetHashCode() ^ Denominator.GetHashCode();
		}

		/// <summary>
		/// Bar length in ticks at 96 ticks per quarter note, for example 6/8 gives 48 × 6 = 288.
		/// </summary>
		public int ToBarSizeInTick()
		{
			int val;
			switch (Denominator)
			{
				case Denominator._1:
					val = 384;
					break;

				case Denominator._2:
					val = 192;
					break;
				case Denominator._4:
					val = 96;
					break;
				case Denominator._8:
					val = 48;
					break;
				case Denominator._16:
					val = 24;
					break;
				case Denominator._32:
					val = 12;
					break;
				case Denominator._64:
					val = 6;
					break;
				// Any Denominator value not listed throws, rather than returning a bar length of
				// 0.
				default:
					throw new InvalidOperationException();
			}
			// The cast uses the enum's underlying value, so each Numerator member must equal its
			// beat count.
			return val * (int)Numerator;
		}
	}
}
