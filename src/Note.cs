/*
 * Represents one note or rest by key, length and volume, plus selected and editing flags. It has
 * two comparisons: Equals over all six fields and OperationContentEquals over the four musical
 * ones.
 */
namespace Solrivik
{
	public class Note
	{
		public volatile bool IsRest;
		/// <summary>
		/// 休符の場合は-1にします。
		/// </summary>
		public volatile int Key;
		/// <summary>
		/// 今の四分音符なら96です。
		/// </summary>
		public volatile int Length;
		public volatile int Volume;
		public volatile bool Selected;
		public volatile bool Editing;

		/// <summary>
		/// The reset state is a rest with Key -1, a quarter-note length and volume 0.
		/// </summary>
		public void SetInitialValue()
		{
			IsRest = true;
			Key = -1;
			Length = (int)NoteType.Quarter;
			Volume = 0;
			Selected = false;
			Editing = false;
		}

		public Note Clone()
		{
			var clone = new Note();
			clone.IsRest = IsRest;
			clone.Key = Key;
			clone.Length = Length;
			clone.Volume = Volume;
			clone.Selected = Selected;
			clone.Editing = Editing;
			return clone;
		}

		public override bool Equals(object obj)
		{
			if (this == obj)
				return true;

			var other = obj as Note;
			if (other == null)
				return false;

			return other.IsRest == IsRest &&
				other.Key == Key &&
				other.Length == Length &&
				other.Volume == Volume &&
				other.Selected == Selected &&
				other.Editing == Editing;
		}

		public bool OperationContentEquals(Note target)
		{
			if (this == target)
				return true;

			if (target == null)
				return false;

			// Selected and Editing are left out, so selecting a note or starting to edit it does
			// not change this result.
			return target.IsRest == IsRest &&
				target.Key == Key &&
				target.Length == Length &&
				target.Volume == Volume;
		}

		public override int GetHashCode()
		{
			// Hashing Key alone agrees with Equals, which also compares Key. All rests reset to
			// Key -1 share one hash.
			return Key.GetHashCode();
		}
	}
}
