/*
 * Hands out part colors in a fixed round-robin over 15 preset colors, shared by all callers
 * through one static index.
 */
using System.Windows.Media;

namespace Solrivik
{
	public class PartColor
	{
		static Color[] colors =
		{
			Colors.Red, Colors.Green, Colors.Blue, Colors.DarkRed, Colors.DarkSeaGreen,
			Colors.DarkBlue, Colors.OrangeRed, Colors.DarkOliveGreen, Colors.SteelBlue, Colors.Crimson,
			Colors.LightGreen, Colors.CadetBlue, Colors.Brown, Colors.Gray, Colors.Cyan,
		};

		static volatile int target;

		public static Rgb Generate()
		{
			// Returns the current slot and then advances; the 16th call wraps back to Red.
			Color c = colors[target++];
			if (target >= colors.Length)
				target = 0;
			return new Rgb { R = c.R, G = c.G, B = c.B };
		}
	}
}
