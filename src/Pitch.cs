/*
 * Static helpers for integer key numbers, where 12 keys make an octave and 108 keys span the
 * range. Most methods reduce a key to its pitch class with ToRelativeKey and then pick a name or
 * flag from a 12-way switch. Octave math builds keys back with ToAbsoluteKey. Display names come
 * from Resources by key string, while chord root names are fixed flat spellings.
 */
using System;
using System.Collections.Generic;

namespace Solrivik
{
	public class Pitch
	{
		public const int NumKeys = 108; // 9 octaves
		public const int NumKeysInOctave = 12;

		/// <summary>
		/// Truncation rounds toward zero, so keys -1 to -11 report octave 0, not -1; key 25 gives
		/// 2.
		/// </summary>
		public static int ToOctave(int key)
			=> (int)Math.Truncate(key / (double)NumKeysInOctave);
		/// <summary>
		/// Negative keys are first lifted by whole octaves because C# % keeps the sign; e.g. -1
		/// becomes 11, and 13 becomes 1.
		/// </summary>
		public static int ToRelativeKey(int key)
		{
			while (key < 0)
				key = ToUpperOctave(key);
			return key % NumKeysInOctave;
		}
		public static int ToAbsoluteKey(int octave, int relativeKey) => octave * NumKeysInOctave + relativeKey;
		/// <summary>
		/// E.g. key 61 has pitch class 1 and maps to 49.
		/// </summary>
		public static int ToKeyInOctave4(int key) => ToAbsoluteKey(4, ToRelativeKey(key));
		public static int ToUpperOctave(int key) => key + NumKeysInOctave;
		public static int ToLowerOctave(int key) => key - NumKeysInOctave;

		/// <summary>
		/// Maps a count of scale steps, seven per octave, to the key of that step in the pattern
		/// 0,2,4,5,7,9,11; e.g. 9 is octave 1, step 2, giving 16. A negative step gives a negative
		/// remainder and reaches the throw.
		/// </summary>
		public static int DiatonicToChromatic(int key)
		{
			int oct = (int)Math.Truncate(key / (double)7);
			switch (key % 7)
			{
				case 0: return ToAbsoluteKey(oct, 0);
				case 1: return ToAbsoluteKey(oct, 2);
				case 2: return ToAbsoluteKey(oct, 4);
				case 3: return ToAbsoluteKey(oct, 5);
				case 4: return ToAbsoluteKey(oct, 7);
				case 5: return ToAbsoluteKey(oct, 9);
				case 6: return ToAbsoluteKey(oct, 11);
				default: throw new InvalidOperationException();
			}
		}

		/// <summary>
		/// True for the five pitch classes 1, 3, 6, 8 and 10; the default branch can't be reached
		/// because ToRelativeKey returns 0 to 11.
		/// </summary>
		public static bool IsSharp(int key)
		{
			switch (ToRelativeKey(key))
			{
				case 0: return false; // C
				case 1: return true; // C#(Db)
				case 2: return false; // D
				case 3: return true; // D#(Eb)
				case 4: return false; // E
				case 5: return false; // F
				case 6: return true; // F#(Gb)
				case 7: return false; // G
				case 8: return true; // G#(Ab)
				case 9: return false; // A
				case 10: return true; // A#(Bb)
				case 11: return false; // B
				default: throw new InvalidOperationException();
			}
		}

		/// <summary>
		/// In movable mode the first name comes from the key shifted by transposeToC and the
		/// bracketed one from the key itself; e.g. key 62 with transposeToC -2 yields the KeyC
		/// string, then the KeyDFixed string. In fixed mode both come from the unshifted key, and
		/// transposeToC is ignored.
		/// </summary>
		public static string ToName(int key, bool isMovableDo, int transposeToC)
		{
			if (isMovableDo)
			{
				string movable = "";
				switch (ToRelativeKey(key + transposeToC))
				{
					case 0: movable = Resources.Get("KeyC"); break;
					case 1: movable = Resources.Get("KeyCSharp"); break;
					case 2: movable = Resources.Get("KeyD"); break;
					case 3: movable = Resources.Get("KeyDSharp"); break;
					case 4: movable = Resources.Get("KeyE"); break;
					case 5: movable = Resources.Get("KeyF"); break;
					case 6: movable = Resources.Get("KeyFSharp"); break;
					case 7: movable = Resources.Get("KeyG"); break;
					case 8: movable = Resources.Get("KeyGSharp"); break;
					case 9: movable = Resources.Get("KeyA"); break;
					case 10: movable = Resources.Get("KeyASharp"); break;
					case 11: movable = Resources.Get("KeyB"); break;
				}

				string absolute = "";
				switch (ToRelativeKey(key))
				{
					case 0: absolute = Resources.Get("KeyCFixed"); break;
					case 1: absolute = Resources.Get("KeyCSharpFixed"); break;
					case 2: absolute = Resources.Get("KeyDFixed"); break;
					case 3: absolute = Resources.Get("KeyDSharpFixed"); break;
					case 4: absolute = Resources.Get("KeyEFixed"); break;
					case 5: absolute = Resources.Get("KeyFFixed"); break;
					case 6: absolute = Resources.Get("KeyFSharpFixed"); break;
					case 7: absolute = Resources.Get("KeyGFixed"); break;
					case 8: absolute = Resources.Get("KeyGSharpFixed"); break;
					case 9: absolute = Resources.Get("KeyAFixed"); break;
					case 10: absolute = Resources.Get("KeyASharpFixed"); break;
					case 11: absolute = Resources.Get("KeyBFixed"); break;
				}
				return $"{movable} ({absolute})";
			}
			else
			{
				string fixed_do = "";
				switch (ToRelativeKey(key))
				{
					case 0: fixed_do = Resources.Get("KeyC"); break;
					case 1: fixed_do = Resources.Get("KeyCSharp"); break;
					case 2: fixed_do = Resources.Get("KeyD"); break;
					case 3: fixed_do = Resources.Get("KeyDSharp"); break;
					case 4: fixed_do = Resources.Get("KeyE"); break;
					case 5: fixed_do = Resources.Get("KeyF"); break;
					case 6: fixed_do = Resources.Get("KeyFSharp"); break;
					case 7: fixed_do = Resources.Get("KeyG"); break;
					case 8: fixed_do = Resources.Get("KeyGSharp"); break;
					case 9: fixed_do = Resources.Get("KeyA"); break;
					case 10: fixed_do = Resources.Get("KeyASharp"); break;
					case 11: fixed_do = Resources.Get("KeyB"); break;
				}

				string absolute = "";
				switch (ToRelativeKey(key))
				{
					case 0: absolute = Resources.Get("KeyCFixed"); break;
					case 1: absolute = Resources.Get("KeyCSharpFixed"); break;
					case 2: absolute = Resources.Get("KeyDFixed"); break;
					case 3: absolute = Resources.Get("KeyDSharpFixed"); break;
					case 4: absolute = Resources.Get("KeyEFixed"); break;
					case 5: absolute = Resources.Get("KeyFFixed"); break;
					case 6: absolute = Resources.Get("KeyFSharpFixed"); break;
					case 7: absolute = Resources.Get("KeyGFixed"); break;
					case 8: absolute = Resources.Get("KeyGSharpFixed"); break;
					case 9: absolute = Resources.Get("KeyAFixed"); break;
					case 10: absolute = Resources.Get("KeyASharpFixed"); break;
					case 11: absolute = Resources.Get("KeyBFixed"); break;
				}
				return $"{fixed_do} ({absolute})";
			}
        }

		/// <summary>
		/// Black keys are always spelled as flats here; e.g. 61 gives Db.
		/// </summary>
		public static string ToChordRootName(int key)
		{
			switch (ToRelativeKey(key))
			{
				case 0: return "C";
				case 1: return "Db";
				case 2: return "D";
				case 3: return "Eb";
				case 4: return "E";
				case 5: return "F";
				case 6: return "Gb";
				case 7: return "G";
				case 8: return "Ab";
				case 9: return "A";
				case 10: return "Bb";
				case 11: return "B";
				default: throw new InvalidOperationException();
			}
		}

		/// <summary>
		/// Pitch class 6 uses the FSharpMajor string, while the other black keys use flat names.
		/// </summary>
		public static string ToMajorKeyName(int key)
		{
			switch (ToRelativeKey(key))
			{
				case 0: return Resources.Get("CMajor");
				case 1: return Resources.Get("DFlatMajor");
				case 2: return Resources.Get("DMajor");
				case 3: return Resources.Get("EFlatMajor");
				case 4: return Resources.Get("EMajor");
				case 5: return Resources.Get("FMajor");
				case 6: return Resources.Get("FSharpMajor");
				case 7: return Resources.Get("GMajor");
				case 8: return Resources.Get("AFlatMajor");
				case 9: return Resources.Get("AMajor");
				case 10: return Resources.Get("BFlatMajor");
				case 11: return Resources.Get("BMajor");
				default: throw new InvalidOperationException();
			}
		}

		/// <summary>
		/// The argument is taken as a major tonic, and the name returned is that of the minor three
		/// keys below it: 0 gives AMinor, 3 gives CMinor, 4 gives CSharpMinor.
		/// </summary>
		public static string ToMinorKeyName(int key)
		{
			switch (ToRelativeKey(key))
			{
				case 0: return Resources.Get("AMinor");
				case 1: return Resources.Get("BFlatMinor");
				case 2: return Resources.Get("BMinor");
				case 3: return Resources.Get("CMinor");
				case 4: return Resources.Get("CSharpMinor");
				case 5: return Resources.Get("DMinor");
				case 6: return Resources.Get("DSharpMinor");
				case 7: return Resources.Get("EMinor");
				case 8: return Resources.Get("FMinor");
				case 9: return Resources.Get("FSharpMinor");
				case 10: return Resources.Get("GMinor");
				case 11: return Resources.Get("GSharpMinor");
				default: throw new InvalidOperationException();
			}
		}

		/// <summary>
		/// Lists every key in 0 to 107 that shares the key's pitch class, sorted ascending; e.g. 50
		/// gives 2, 14, 26 up to 98. The key itself is always included, even when it lies outside
		/// that range.
		/// </summary>
		public static IList<int> GetPerfect8thKeys(int key)
        {
			List<int> keys = new List<int>() { key };
			int down = key;
			while ((down = ToLowerOctave(down)) >= 0) keys.Add(down);
			int up = key;
			while ((up = ToUpperOctave(up)) < Pitch.NumKeys) keys.Add(up);
			keys.Sort();
			return keys;
		}
	}
}
