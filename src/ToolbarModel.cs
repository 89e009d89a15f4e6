/*
 * Holds a single Playing flag and supports copying it and comparing it by value.
 */
using System.Windows;

namespace Solrivik
{
	public class ToolbarModel
	{
		public volatile bool Playing;

		public void SetInitialValue()
		{
			Playing = false;
		}

		public ToolbarModel Clone()
		{
			var clone = new ToolbarModel();
			clone.Playing = Playing;
			return clone;
		}

		public override bool Equals(object obj)
		{
			if (this == obj)
				return true;

			var other = obj as ToolbarModel;
			if (other == null)
				return false;

			return other.Playing == Playing;
		}

		public override int GetHashCode()
		{
			// A constant hash still agrees with Equals; it simply ignores Playing.
			return 0;
		}
	}
}
