/*
 * Extends Note with the key, position and length a note had when a move began, plus a start
 * position. It re-declares reset, copy and comparison so that they cover those extra fields.
 */
using System;

namespace Solrivik
{
	/// <summary>
	/// 移動中の音符を表すクラス。
	/// </summary>
	public class MovingNote : Note
	{
		public volatile int InitialKey;
		public volatile int InitialPosition;
		public volatile int InitialLength;
		public volatile int StartPosition;

		/// <summary>
		/// Declared with new rather than override, so calling SetInitialValue or Clone through a
		/// Note reference runs Note's version and leaves the extra fields out.
		/// </summary>
		public new void SetInitialValue()
		{
			base.SetInitialValue();
			// base.SetInitialValue must run first, because InitialKey and InitialLength copy Key
			// and Length, which it sets to -1 and (int)NoteType.Quarter.
			InitialKey = Key;
			InitialPosition = 0;
			InitialLength = Length;
			StartPosition = 0;
		}

		public new MovingNote Clone()
		{
			var clone = new MovingNote();
			clone.Editing = Editing;
			clone.IsRest = IsRest;
			clone.Key = Key;
			clone.Length = Length;
			clone.Selected = Selected;
			clone.Volume = Volume;
			clone.InitialKey = InitialKey;
			clone.InitialPosition = InitialPosition;
			clone.InitialLength = InitialLength;
			clone.StartPosition = StartPosition;
			return clone;
		}

		public override bool Equals(object obj)
		{
			// The base fields must match first, and the other object must also be a MovingNote. A
			// plain Note with the same fields is not equal here.
			if (base.Equals(obj))
			{
				var other = obj as MovingNote;
				if (other != null)
				{
					return other.InitialKey == InitialKey &&
						other.InitialPosition == InitialPosition &&
						other.InitialLength == InitialLength &&
						other.StartPosition == StartPosition;
				}
			}
			return false;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode() ^
				InitialKey.GetHashCode() ^
				InitialPosition.GetHashCode() ^
				InitialLength.GetHashCode() ^
				StartPosition.GetHashCode();
		}
	}
}
