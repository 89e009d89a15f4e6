using System.Linq;
using Solrivik.Data;

namespace Solrivik
{
	/// <summary>
	/// <para>[JA]</para>
	/// <para>音色</para>
	/// <para>[EN]</para>
	/// <para>Instruments</para>
	/// </summary>
	public class Instruments
	{
		/// <summary>
		/// <para>[JA]</para>
		/// <para>全ての音色</para>
		/// <para>[EN]</para>
		/// <para>All instruments</para>
		/// </summary>
		public static string[] All
		{
			get
			{
				// Internal mode lists the built-in instruments and then the internal source name
				// as the last entry. This is the same name that the Play button in the sound
				// setting window uses.
				if (MainWindow.Model.OtherSetting.SourceMode == SourceMode.Wave)
				{
					var list = Sound.Instruments.Select(i => i.Name).ToList();

					list.Add(Resources.Get("SolrivikInternalSoundSource"));

					return list.ToArray();
				}
				else
				{
					return MidiProgramTable.Contents;
				}
			}
		}
	}
}
