/*
 * Holds the parts of a song plus sorted maps from int keys to time signatures, tempos and comment
 * strings. SetInitialValue builds a default three-part score, and Clone copies every part and map
 * entry. Both comparisons check counts before they walk parts by index and map entries in
 * ascending key order. Part order matters for both comparisons, while map entries must match on
 * key and value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Solrivik
{
	public class Score
	{
		public volatile List<Part> Parts = new List<Part>();
		public volatile SortedDictionary<int, Beat> Beats = new SortedDictionary<int, Beat>();
		public volatile SortedDictionary<int, int> Tempos = new SortedDictionary<int, int>();
		public volatile SortedDictionary<int, string> Comments = new SortedDictionary<int, string>();

		public void SetInitialValue()
		{
			Parts.Clear();

			// Each part gets SetID before SetInitialValue. Type, Name and Color are assigned after
			// it, because SetInitialValue overwrites those three with part defaults.
			var melody = new Part();
			melody.SetID();
			melody.SetInitialValue();
			melody.Type = PartType.Melody;
			melody.Name = Resources.Get("Melody");
			// The parts go into the list as melody (red), chord (green) and root (blue), in that
			// order.
			melody.Color = new Rgb() { R = 255, G = 0, B = 0 };
			Parts.Add(melody);

			var chord = new Part();
			chord.SetID();
			chord.SetInitialValue();
			chord.Type = PartType.Chord;
			chord.Name = Resources.Get("NewPart");
			chord.Color = new Rgb() { R = 0, G = 255, B = 0 };
			Parts.Add(chord);

			var root = new Part();
			root.SetID();
			root.SetInitialValue();
			root.Type = PartType.Root;
			root.Name = Resources.Get("Root");
			root.Color = new Rgb() { R = 0, G = 0, B = 255 };
			Parts.Add(root);

			Beats.Clear();
			// The reset score has one 4/4 entry and one tempo of 120, both at key 0, and no
			// comments.
			Beats.Add(0, new Beat() { Numerator = Numerator._4, Denominator = Denominator._4 });
			Tempos.Clear();
			Tempos.Add(0, 120);
			Comments.Clear();
		}

		public Score Clone()
		{
			var clone = new Score();

			foreach (var part in Parts)
				clone.Parts.Add(part.Clone());

			// Each beat is cloned per entry. Tempos and comments hold int and string values, which
			// are copied directly.
			foreach (var beat in Beats)
				clone.Beats.Add(beat.Key, beat.Value.Clone());

			foreach (var tempo in Tempos)
				clone.Tempos.Add(tempo.Key, tempo.Value);

			foreach (var comment in Comments)
				clone.Comments.Add(comment.Key, comment.Value);

			return clone;
		}

		public override bool Equals(object obj)
		{
			if (this == obj)
				return true;

			var other = obj as Score;
			if (other == null)
				return false;

			// Counts are checked first so that the index loops below cannot run past the end of
			// either side.
			if (other.Parts.Count != Parts.Count ||
				other.Beats.Count != Beats.Count ||
				other.Tempos.Count != Tempos.Count ||
				other.Comments.Count != Comments.Count)
				return false;

			for (int i = 0; i < other.Parts.Count; i++)
			{
				if (!other.Parts[i].Equals(Parts[i])) return false;
			}

			// ToList on a SortedDictionary yields pairs in ascending key order, so both lists line
			// up by key. KeyValuePair.Equals compares both key and value, which reaches
			// Beat.Equals for each value.
			var otherBeats = other.Beats.ToList();
			var beats = Beats.ToList();
			for (int i = 0; i < otherBeats.Count; i++)
			{
				if (!otherBeats[i].Equals(beats[i])) return false;
			}

			var otherTempos = other.Tempos.ToList();
			var tempos = Tempos.ToList();
			for (int i = 0; i < otherTempos.Count; i++)
			{
				if (!otherTempos[i].Equals(tempos[i])) return false;
			}

			var otherComments = other.Comments.ToList();
			var comments = Comments.ToList();
			for (int i = 0; i < otherComments.Count; i++)
			{
				if (!otherComments[i].Equals(comments[i])) return false;
			}
			return true;
		}

		public bool OperationContentEquals(Score target)
		{
			if (this == target)
				return true;

			if (target == null)
				return false;

			if (Parts.Count != target.Parts.Count ||
				Beats.Count != target.Beats.Count ||
				Tempos.Count != target.Tempos.Count ||
				Comments.Count != target.Comments.Count)
				return false;

			// Uses Part.OperationContentEquals, which skips part ID, instrument, mute and
			// visibility. Beats, tempos and comments are compared exactly as in Equals.
			for (int i = 0; i < Parts.Count; i++)
			{
				if (!Parts[i].OperationContentEquals(target.Parts[i])) return false;
			}

			var targetBeats = target.Beats.ToList();
			var beats = Beats.ToList();
			for (int i = 0; i < targetBeats.Count; i++)
			{
				if (!targetBeats[i].Equals(beats[i])) return false;
			}

			var targetTempos = target.Tempos.ToList();
			var tempos = Tempos.ToList();
			for (int i = 0; i < targetTempos.Count; i++)
			{
				if (!targetTempos[i].Equals(tempos[i])) return false;
			}

			var targetComments = target.Comments.ToList();
			var comments = Comments.ToList();
			for (int i = 0; i < targetComments.Count; i++)
			{
				if (!targetComments[i].Equals(comments[i])) return false;
			}
			return true;
		}

		public override int GetHashCode()
		{
			// Parts are combined by XOR, so two parts with identical hashes cancel. Equal scores
			// still hash equal because Equals requires equal parts.
			var hash = 0;
			foreach (var part in Parts)
				hash ^= part.GetHashCode();
			return hash;
		}
	}
}
