/*
 * Stores a colour as three byte channels, with value equality over all three.
 */
namespace Solrivik
{
	public class Rgb
	{
		public volatile byte R;
		public volatile byte G;
		public volatile byte B;

		public void SetInitialValue()
		{
			R = 0;
			G = 0;
			B = 0;
		}

		public Rgb Clone()
		{
			var clone = new Rgb();
			clone.R = R;
			clone.G = G;
			clone.B = B;
			return clone;
		}

		public override bool Equals(object obj)
		{
			if (this == obj)
				return true;

			var other = obj as Rgb;
			if (other == null)
				return false;

			return other.R == R && other.G == G && other.B == B;
		}

		public override int GetHashCode()
		{
			// A byte hashes to its own value, so (255,0,0) and (0,0,255) both hash to 255 while
			// still being unequal.
			return R.GetHashCode() ^ G.GetHashCode() ^ B.GetHashCode();
		}
	}
}
