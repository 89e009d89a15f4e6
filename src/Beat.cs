/*
 * Describes a time signature as two enum fields and converts it to a bar length in ticks: it takes
 * the NoteType length for the denominator and multiplies it by the numerator's value.
 */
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
			// The reset state is 4/4.
			Numerator = Numerator._4;
			Denominator = Denominator._4;
		}

		public Beat Clone()
		{
			var clone = new Beat();
			clone.Numerator = Numerator;
			clone.Denominator = Denominator;
			return clone;
		}

		public override bool Equals(object obj)
		{
			if (this == obj)
				return true;

			var other = obj as Beat;
			if (other == null)
				return false;

			return other.Numerator == Numerator && other.Denominator == Denominator;
		}

		public override int GetHashCode()
		{
			return Numerator.GetHashCode() ^ Denominator.GetHashCode();
		}

		public int ToBarSizeInTick()
		{
			int beatLength;
			// Each listed Denominator maps to the NoteType of the same division. Any other value,
			// such as an integer cast to the enum, throws InvalidOperationException.
			switch (Denominator)
			{
				case Denominator._1:
					beatLength = (int)NoteType.Whole;
					break;

				case Denominator._2:
					beatLength = (int)NoteType.Half;
					break;
				case Denominator._4:
					beatLength = (int)NoteType.Quarter;
					break;
				case Denominator._8:
					beatLength = (int)NoteType.Eighth;
					break;
				case Denominator._16:
					beatLength = (int)NoteType.Sixteenth;
					break;
				case Denominator._32:
					beatLength = (int)NoteType.ThirtySecond;
					break;
				case Denominator._64:
					beatLength = (int)NoteType.SixtyFourth;
					break;
				default:
					throw new InvalidOperationException();
			}
			// The result rests on the enums' underlying values: the default 4/4 gives
			// (int)NoteType.Quarter times (int)Numerator._4.
			return beatLength * (int)Numerator;
		}
	}
}
