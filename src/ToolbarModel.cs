using System.Windows;

namespace Solrivik
{
	/// <summary>
	/// Holds only the playback flag.
	/// </summary>
	public class ToolbarModel
	{
		public volatile bool Playing;

		public void SetInitialValue()
		{
			Playing = false;
		}

		public ToolbarModel Clone()
		{
			var val = new ToolbarModel();
			val.Playing = Playing;
			return val;
		}

		public override bool Equals(object obj)
		{
			if (this == obj)
				return true;

			var val = obj as ToolbarModel;
			if (val == null)
				return false;

			return val.Playing == Playing;
		}

		/// <summary>
		/// Constant hash, for the same reason as the other mutable models.
		/// </summary>
		public override int GetHashCode()
		{
			return 0;
		}
	}
}
