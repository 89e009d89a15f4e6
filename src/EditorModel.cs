using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Solrivik
{
	/// <summary>
	/// Score plus transient editing state: drag, resize, range selection and the results of the
	/// analysis checks.
	/// </summary>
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
		/// <summary>
		/// One inner list per part being moved; Clone and Equals walk it by index, so the order of
		/// parts and notes matters.
		/// </summary>
		public volatile List<List<MovingNote>> MovingParts = new List<List<MovingNote>>();
		/// <summary>
		/// Null means no range selection; these are not volatile because a nullable struct cannot
		/// be.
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
			// -1 marks that no note is being inserted or resized.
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
			var val = new EditorModel();
			val.Score = Score.Clone();
			val.Cursor = Cursor;
			val.ActivePart = ActivePart;
			val.NoteType = NoteType;
			val.DefaultVolume = DefaultVolume;
			val.InsertingNoteKey = InsertingNoteKey;
			val.InsertingNotePosition = InsertingNotePosition;
			val.InsertingNoteLength = InsertingNoteLength;
			val.ResizingNoteInitialLength = ResizingNoteInitialLength;
			val.ResizingNoteKey = ResizingNoteKey;
			val.ResizingNoteLength = ResizingNoteLength;
			val.ResizingNotePosition = ResizingNotePosition;
			val.RangeSelectionP1 = RangeSelectionP1;
			val.RangeSelectionP2 = RangeSelectionP2;
			val.ChordSuggestion = ChordSuggestion.Clone();
			val.DissonantChords = DissonantChords.Clone();
			val.ChromaticNotes = ChromaticNotes.Clone();
			val.AvoidNotes = AvoidNotes.Clone();
			val.Consecutive8 = Consecutive8.Clone();
			val.Consecutive5 = Consecutive5.Clone();
			val.Hidden8 = Hidden8.Clone();
			val.Hidden5 = Hidden5.Clone();
			val.RulerResult = RulerResult.Clone();

			// The inner lists and their notes are copied one by one so that dragging in the copy
			// cannot change this instance.
			val.MovingParts.Clear();
			foreach (var parts in MovingParts)
			{
				var notes = new List<MovingNote>();
				foreach (var note in parts)
					notes.Add(note.Clone());
				val.MovingParts.Add(notes);
			}

			return val;
		}

		public override bool Equals(object obj)
		{
			if (this == obj)
				return true;

			var val = obj as EditorModel;
			if (val == null)
				return false;

			if (!val.Score.Equals(Score) ||
				val.Cursor != Cursor ||
				val.ActivePart != ActivePart ||
				val.NoteType != NoteType ||
				val.DefaultVolume != DefaultVolume ||
				val.InsertingNoteKey != InsertingNoteKey ||
				val.InsertingNotePosition != InsertingNotePosition ||
				val.InsertingNoteLength != InsertingNoteLength ||
				val.ResizingNoteKey != ResizingNoteKey ||
				val.ResizingNotePosition != ResizingNotePosition ||
				val.ResizingNoteInitialLength != ResizingNoteInitialLength ||
				val.ResizingNoteLength != ResizingNoteLength ||
				val.MovingParts.Count != MovingParts.Count ||
				(val.RangeSelectionP1.HasValue != RangeSelectionP1.HasValue) ||
				(val.RangeSelectionP1.HasValue && RangeSelectionP1.HasValue && !val.RangeSelectionP1.Equals(RangeSelectionP1)) ||
				(val.RangeSelectionP2.HasValue != RangeSelectionP2.HasValue) ||
				(val.RangeSelectionP2.HasValue && RangeSelectionP2.HasValue && !val.RangeSelectionP2.Equals(RangeSelectionP2)) ||
				!val.ChordSuggestion.Equals(ChordSuggestion) ||
				!val.DissonantChords.Equals(DissonantChords) ||
				!val.ChromaticNotes.Equals(ChromaticNotes) ||
				!val.AvoidNotes.Equals(AvoidNotes) ||
				!val.Consecutive8.Equals(Consecutive8) ||
				!val.Consecutive5.Equals(Consecutive5) ||
				!val.Hidden8.Equals(Hidden8) ||
				!val.Hidden5.Equals(Hidden5) ||
				!val.RulerResult.Equals(RulerResult))
				return false;

			for (int i = 0; i < val.MovingParts.Count; i++)
			{
				if (val.MovingParts[i].Count != MovingParts[i].Count)
					return false;

				for (int j = 0; j < val.MovingParts[i].Count; j++)
				{
					if (!val.MovingParts[i][j].Equals(MovingParts[i][j])) return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Undo comparison: only the score counts, so cursor, selection and drag state never create
		/// an undo step.
		/// </summary>
		public bool OperationContentEquals(EditorModel target)
		{
			if (this == target)
				return true;

			if (target == null)
				return false;

			return target.Score.OperationContentEquals(Score);
		}

		public override int GetHashCode()
		{
			return Score.GetHashCode();
		}
	}
}
