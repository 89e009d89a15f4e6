/*
 * Carries no state: every KeyboardModel equals every other, Clone yields a fresh instance, and the
 * hash is always 0.
 */
using System.Windows;

namespace Solrivik
{
	public class KeyboardModel
	{
		public void SetInitialValue()
		{
		}

		public KeyboardModel Clone()
		{
			return new KeyboardModel();
		}

		public override bool Equals(object obj)
		{
			if (this == obj)
				return true;

			var other = obj as KeyboardModel;
			if (other == null)
				return false;

			return true;
		}

		public override int GetHashCode()
		{
			return 0;
		}
	}
}
