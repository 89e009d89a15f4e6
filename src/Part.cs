/*
 * Describes one track of the score: identity, display settings, playback settings and its note
 * list. The ID is set by SetID, not by SetInitialValue, so code that creates a new part calls
 * both, as Score does. Clone copies the ID, so a copy keeps the same identity. Equals checks every
 * field including ID, while OperationContentEquals compares only name, type, colour, panpot and
 * the notes' musical content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace Solrivik
{
	public class Part
	{
		public string ID { get; set; } = string.Empty;
		public volatile string Name = string.Empty;
		public volatile PartType Type;
		public volatile string Instrument = string.Empty;
		public volatile Rgb Color = new Rgb();
		public volatile bool Mute;
		public volatile bool Invisible;
		public volatile List<Note> Notes = new List<Note>();
		public volatile int Panpot;
		public volatile int SizeWithoutTempo;
		public volatile int SizeWithTempo;

		public void SetID()
		{
			// Path.GetRandomFileName returns a random short name string and creates no file.
			ID = Path.GetRandomFileName();
		}

		public void SetInitialValue()
		{
			Name = Resources.Get("NewPart");
			Type = PartType.Chord;
			Instrument = Resources.Get("SolrivikInternalSoundSource");
			Color.SetInitialValue();
			Mute = false;
			Invisible = false;
			Panpot = 64;
			SizeWithoutTempo = 0;
			SizeWithTempo = 0;
			Notes.Clear();
			// The notes are replaced, not appended: the list is cleared and refilled with 32 rests
			// of length 384, so the count is 32 after every reset.
			for (int i = 0; i < 32; i++)
				Notes.Add(new Note() { IsRest = true, Key = -1, Length = 384, Volume = 0, Selected = false, Editing = false });
		}

		public Part Clone()
		{
			// The ID is copied, so the clone and the original count as the same part in Equals.
			var clone = new Part() { ID = ID };
			clone.Name = Name;
			clone.Type = Type;
			clone.Instrument = Instrument;
			clone.Color = Color.Clone();
			clone.Mute = Mute;
			clone.Invisible = Invisible;
			clone.Panpot = Panpot;
			clone.SizeWithoutTempo = SizeWithoutTempo;
			clone.SizeWithTempo = SizeWithTempo;
			clone.Notes = new List<Note>();
			foreach (var note in Notes)
				clone.Notes.Add(note.Clone());
			return clone;
		}

		public override bool Equals(object obj)
		{
			if (this == obj)
				return true;

			var other = obj as Part;
			if (other == null)
				return false;

			if (other.ID != ID ||
				other.Name != Name ||
				other.Type != Type ||
				other.Instrument != Instrument ||
				!other.Color.Equals(Color) ||
				other.Mute != Mute ||
				other.Invisible != Invisible ||
				other.Notes.Count != Notes.Count ||
				other.Panpot != Panpot ||
				other.SizeWithoutTempo != SizeWithoutTempo ||
				other.SizeWithTempo != SizeWithTempo)
				return false;

			for (int i = 0; i < other.Notes.Count; i++)
			{
				if (!other.Notes[i].Equals(Notes[i])) return false;
			}
			return true;
		}

		public bool OperationContentEquals(Part target)
		{
			if (this == target)
				return true;

			if (target == null)
				return false;

			if (target.Name != Name ||
				target.Type != Type ||
				!target.Color.Equals(Color) ||
				target.Notes.Count != Notes.Count ||
				target.Panpot != Panpot)
				return false;

			for (int i = 0; i < target.Notes.Count; i++)
			{
				if (!target.Notes[i].OperationContentEquals(Notes[i])) return false;
			}
			return true;
		}

		public override int GetHashCode()
		{
			// XOR makes matching note keys cancel in pairs. The 32 reset rests all have Key -1, so
			// they cancel out and the hash equals Type's hash.
			var hash = Type.GetHashCode();
			foreach (var note in Notes)
				hash ^= note.GetHashCode();
			return hash;
		}
	}
}
