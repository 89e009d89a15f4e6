/*
 * Holds fifteen menu settings: a suggestion mode, a ruler degree and thirteen on/off flags. It
 * resets, copies and compares them field by field. Clone and Equals list the same fields as
 * SetInitialValue, so a field added to one must be added to the others too. Otherwise copies
 * silently drop that field and comparisons ignore it.
 */
using System.Windows;

namespace Solrivik
{
	public class MenubarModel
	{
		public volatile ChordSuggestionMode SuggestionMode;
		public volatile bool SuggestFavoriteChordOnly;
		public volatile bool SuggestDiatonicChordOnly;
		public volatile bool DegreeRulerEnabled;
		public volatile int RulerDegree;
		public volatile bool IsMovableDo;
		public volatile bool OnChord;
		public volatile bool OmmitM;
		public volatile bool CheckDissonance;
		public volatile bool CheckChromaticNote;
		public volatile bool CheckAvoidNote;
		public volatile bool CheckConsecutive8;
		public volatile bool CheckConsecutive5;
		public volatile bool CheckHidden8;
		public volatile bool CheckHidden5;

		public void SetInitialValue()
		{
			// After a reset, OnChord and OmmitM are the only flags that are true, and every Check
			// flag starts disabled.
			SuggestionMode = ChordSuggestionMode.Intersect;
			SuggestFavoriteChordOnly = false;
			SuggestDiatonicChordOnly = false;
			DegreeRulerEnabled = false;
			RulerDegree = 3;
			IsMovableDo = false;
			OnChord = true;
			OmmitM = true;
			CheckDissonance = false;
			CheckChromaticNote = false;
			CheckAvoidNote = false;
			CheckConsecutive8 = false;
			CheckConsecutive5 = false;
			CheckHidden8 = false;
			CheckHidden5 = false;
		}

		public MenubarModel Clone()
		{
			var clone = new MenubarModel();
			clone.SuggestionMode = SuggestionMode;
			clone.SuggestFavoriteChordOnly = SuggestFavoriteChordOnly;
			clone.SuggestDiatonicChordOnly = SuggestDiatonicChordOnly;
			clone.DegreeRulerEnabled = DegreeRulerEnabled;
			clone.RulerDegree = RulerDegree;
			clone.IsMovableDo = IsMovableDo;
			clone.OnChord = OnChord;
			clone.OmmitM = OmmitM;
			clone.CheckDissonance = CheckDissonance;
			clone.CheckChromaticNote = CheckChromaticNote;
			clone.CheckAvoidNote = CheckAvoidNote;
			clone.CheckConsecutive8 = CheckConsecutive8;
			clone.CheckConsecutive5 = CheckConsecutive5;
			clone.CheckHidden8 = CheckHidden8;
			clone.CheckHidden5 = CheckHidden5;
			return clone;
		}

		public override bool Equals(object obj)
		{
			if (this == obj)
				return true;

			var other = obj as MenubarModel;
			if (other == null)
				return false;

			return other.SuggestionMode == SuggestionMode &&
				other.SuggestFavoriteChordOnly == SuggestFavoriteChordOnly &&
				other.SuggestDiatonicChordOnly == SuggestDiatonicChordOnly &&
				other.DegreeRulerEnabled == DegreeRulerEnabled &&
				other.RulerDegree == RulerDegree &&
				other.IsMovableDo == IsMovableDo &&
				other.OnChord == OnChord &&
				other.OmmitM == OmmitM &&
				other.CheckDissonance == CheckDissonance &&
				other.CheckChromaticNote == CheckChromaticNote &&
				other.CheckAvoidNote == CheckAvoidNote &&
				other.CheckConsecutive8 == CheckConsecutive8 &&
				other.CheckConsecutive5 == CheckConsecutive5 &&
				other.CheckHidden8 == CheckHidden8 &&
				other.CheckHidden5 == CheckHidden5;
		}

		public override int GetHashCode()
		{
			// A constant hash is consistent with Equals because equal instances always hash the
			// same, but it gives no spread among distinct settings.
			return 0;
		}
	}
}
