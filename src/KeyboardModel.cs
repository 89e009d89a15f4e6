using System.Windows;

namespace Solrivik
{
	/// <summary>
	/// Has no fields, so any two instances are equal.
	/// </summary>
	public class KeyboardModel
	{
		public void SetInitialValue()
		{
		}

		public KeyboardModel Clone()
		{
			var val = new KeyboardModel();
			return val;
		}

		public override bool Equals(object obj)
		{
			if (this == obj)
				return true;

			var val = obj as KeyboardModel;
			if (val == null)
				return false;

			return true;
		}

		public override int GetHashCode()
		{
			return 0;
		}
	}
}
