/*
 * Holds the editor's working state: the Score being edited, the cursor and active part, the
 * Inserting, Resizing and MovingParts values, two range-selection corners, and the analysis
 * objects from ChordSuggestion through RulerResult. SetInitialValue, Clone and Equals each cover
 * every field and recurse into sub-objects. OperationContentEquals and GetHashCode consider only
 * the Score. Equals runs one short-circuiting chain over the plain fields and sub-objects before
 * it walks MovingParts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Solrivik
{
	public class EditorModel
	{
		public volatile Score Score = new Score();
		public volatile int Cursor;
		public volatile int ActivePart;
		public volatile NoteType NoteType;
		public volatile int DefaultVolume;
		public volatile int InsertingNoteKey;
		public volatile int InsertingNotePosition;
		public volatile int InsertingNoteLength;
		public volatile int ResizingNoteKey;
		public volatile int ResizingNotePosition;
		public volatile int ResizingNoteInitialLength;
		public volatile int ResizingNoteLength;
		public volatile List<List<MovingNote>> MovingParts = new List<List<MovingNote>>();
		/// <summary>
		/// C# does not allow a Nullable Point to be declared volatile, so unlike the other fields
		/// these two corners carry no volatile ordering.
		/// </summary>
		public Point? RangeSelectionP1;
		public Point? RangeSelectionP2;

		public volatile ChordSuggestion ChordSuggestion = new ChordSuggestion();
		public volatile DissonantChords DissonantChords = new DissonantChords();
		public volatile ChromaticNotes ChromaticNotes = new ChromaticNotes();
		public volatile AvoidNotes AvoidNotes = new AvoidNotes();
		public volatile ConsecutiveHiddenNotes Consecutive8 = new ConsecutiveHiddenNotes();
		public volatile ConsecutiveHiddenNotes Consecutive5 = new ConsecutiveHiddenNotes();
		public volatile ConsecutiveHiddenNotes Hidden8 = new ConsecutiveHiddenNotes();
		public volatile ConsecutiveHiddenNotes Hidden5 = new ConsecutiveHiddenNotes();

		public volatile RulerResult RulerResult = new RulerResult();

		public void SetInitialValue()
		{
			Score.SetInitialValue();
			Cursor = 0;
			ActivePart = 0;
			NoteType = NoteType.Quarter;
			DefaultVolume = 10;
			// The Inserting and Resizing fields reset to -1 for key and position and to 0 for
			// length. Equals compares these too, so a model left partway through an operation does
			// not equal a freshly reset one.
			InsertingNoteKey = -1;
			InsertingNotePosition = -1;
			InsertingNoteLength = 0;
			ResizingNoteKey = -1;
			ResizingNotePosition = -1;
			ResizingNoteInitialLength = 0;
			ResizingNoteLength = 0;
			MovingParts.Clear();
			RangeSelectionP1 = null;
			RangeSelectionP2 = null;
			// Each analysis object resets itself in place, so any other reference to these same
			// objects sees the cleared state.
			ChordSuggestion.SetInitialValue();
			DissonantChords.SetInitialValue();
			ChromaticNotes.SetInitialValue();
			AvoidNotes.SetInitialValue();
			Consecutive8.SetInitialValue();
			Consecutive5.SetInitialValue();
			Hidden8.SetInitialValue();
			Hidden5.SetInitialValue();
			RulerResult.SetInitialValue();
		}

		public EditorModel Clone()
		{
			var clone = new EditorModel();
			// Score.Clone copies every part, beat, tempo and comment, so edits to the copy's Score
			// leave this one untouched.
			clone.Score = Score.Clone();
			clone.Cursor = Cursor;
			clone.ActivePart = ActivePart;
			clone.NoteType = NoteType;
			clone.DefaultVolume = DefaultVolume;
			clone.InsertingNoteKey = InsertingNoteKey;
			clone.InsertingNotePosition = InsertingNotePosition;
			clone.InsertingNoteLength = InsertingNoteLength;
			clone.ResizingNoteInitialLength = ResizingNoteInitialLength;
			clone.ResizingNoteKey = ResizingNoteKey;
			clone.ResizingNoteLength = ResizingNoteLength;
			clone.ResizingNotePosition = ResizingNotePosition;
			// Point? is a value type, so assigning it copies the corner.
			clone.RangeSelectionP1 = RangeSelectionP1;
			clone.RangeSelectionP2 = RangeSelectionP2;
			clone.ChordSuggestion = ChordSuggestion.Clone();
			clone.DissonantChords = DissonantChords.Clone();
			clone.ChromaticNotes = ChromaticNotes.Clone();
			clone.AvoidNotes = AvoidNotes.Clone();
			clone.Consecutive8 = Consecutive8.Clone();
			clone.Consecutive5 = Consecutive5.Clone();
			clone.Hidden8 = Hidden8.Clone();
			clone.Hidden5 = Hidden5.Clone();
			clone.RulerResult = RulerResult.Clone();

			// The new instance's MovingParts is already empty. Each inner list is rebuilt with
			// MovingNote.Clone, so the copy shares no note objects with this one.
			clone.MovingParts.Clear();
			foreach (var parts in MovingParts)
			{
				var notes = new List<MovingNote>();
				foreach (var note in parts)
					notes.Add(note.Clone());
				clone.MovingParts.Add(notes);
			}

			return clone;
		}

		public override bool Equals(object obj)
		{
			if (this == obj)
				return true;

			var other = obj as EditorModel;
			if (other == null)
				return false;

			// Each nullable corner is compared on HasValue first, and on its value only when both
			// sides are set.
			if (!other.Score.Equals(Score) ||
				other.Cursor != Cursor ||
				other.ActivePart != ActivePart ||
				other.NoteType != NoteType ||
				other.DefaultVolume != DefaultVolume ||
				other.InsertingNoteKey != InsertingNoteKey ||
				other.InsertingNotePosition != InsertingNotePosition ||
				other.InsertingNoteLength != InsertingNoteLength ||
				other.ResizingNoteKey != ResizingNoteKey ||
				other.ResizingNotePosition != ResizingNotePosition ||
				other.ResizingNoteInitialLength != ResizingNoteInitialLength ||
				other.ResizingNoteLength != ResizingNoteLength ||
				other.MovingParts.Count != MovingParts.Count ||
				(other.RangeSelectionP1.HasValue != RangeSelectionP1.HasValue) ||
				(other.RangeSelectionP1.HasValue && RangeSelectionP1.HasValue && !other.RangeSelectionP1.Equals(RangeSelectionP1)) ||
				(other.RangeSelectionP2.HasValue != RangeSelectionP2.HasValue) ||
				(other.RangeSelectionP2.HasValue && RangeSelectionP2.HasValue && !other.RangeSelectionP2.Equals(RangeSelectionP2)) ||
				!other.ChordSuggestion.Equals(ChordSuggestion) ||
				!other.DissonantChords.Equals(DissonantChords) ||
				!other.ChromaticNotes.Equals(ChromaticNotes) ||
				!other.AvoidNotes.Equals(AvoidNotes) ||
				!other.Consecutive8.Equals(Consecutive8) ||
				!other.Consecutive5.Equals(Consecutive5) ||
				!other.Hidden8.Equals(Hidden8) ||
				!other.Hidden5.Equals(Hidden5) ||
				!other.RulerResult.Equals(RulerResult))
				return false;

			// The outer counts were matched in the chain above, so MovingParts[i] is in range on
			// both sides. Inner counts are checked before the element loop.
			for (int i = 0; i < other.MovingParts.Count; i++)
			{
				if (other.MovingParts[i].Count != MovingParts[i].Count)
					return false;

				for (int j = 0; j < other.MovingParts[i].Count; j++)
				{
					if (!other.MovingParts[i][j].Equals(MovingParts[i][j])) return false;
				}
			}
			return true;
		}

		public bool OperationContentEquals(EditorModel target)
		{
			if (this == target)
				return true;

			if (target == null)
				return false;

			// Only the Score's operation content counts. Cursor, note type, in-progress edits,
			// selection and analysis results are all ignored.
			return target.Score.OperationContentEquals(Score);
		}

		public override int GetHashCode()
		{
			// Hashing only the Score stays consistent with Equals, which requires equal Scores.
			return Score.GetHashCode();
		}
	}
}
