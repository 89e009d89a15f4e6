using System.Windows;

namespace Solrivik
{
	/// <summary>
	/// Menu toggles for chord suggestion, the degree ruler and the voice-leading checks.
	/// </summary>
	public class MenubarModel
	{
		public volatile ChordSuggestionMode SuggestionMode;
		public volatile bool SuggestFavariteChordOnly;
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

		/// <summary>
		/// Defaults: suggestions intersect, ruler at degree 3, OnChord and OmmitM on, all checks
		/// off.
		/// </summary>
		public void SetInitialValue()
		{
			SuggestionMode = ChordSuggestionMode.Intersect;
			SuggestFavariteChordOnly = false;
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
			var val = new MenubarModel();
			val.SuggestionMode = SuggestionMode;
			val.SuggestFavariteChordOnly = SuggestFavariteChordOnly;
			val.SuggestDiatonicChordOnly = SuggestDiatonicChordOnly;
			val.DegreeRulerEnabled = DegreeRulerEnabled;
			val.RulerDegree = RulerDegree;
			val.IsMovableDo = IsMovableDo;
			val.OnChord = OnChord;
			val.OmmitM = OmmitM;
			val.CheckDissonance = CheckDissonance;
			val.CheckChromaticNote = CheckChromaticNote;
			val.CheckAvoidNote = CheckAvoidNote;
			val.CheckConsecutive8 = CheckConsecutive8;
			val.CheckConsecutive5 = CheckConsecutive5;
			val.CheckHidden8 = CheckHidden8;
			val.CheckHidden5 = CheckHidden5;
			return val;
		}

		public override bool Equals(object obj)
		{
			if (this == obj)
				return true;

			var val = obj as MenubarModel;
			if (val == null)
				return false;

			return val.SuggestionMode == SuggestionMode &&
				val.SuggestFavariteChordOnly == SuggestFavariteChordOnly &&
				val.SuggestDiatonicChordOnly == SuggestDiatonicChordOnly &&
				val.DegreeRulerEnabled == DegreeRulerEnabled &&
				val.RulerDegree == RulerDegree &&
				val.IsMovableDo == IsMovableDo &&
				val.OnChord == OnChord &&
				val.OmmitM == OmmitM &&
				val.CheckDissonance == CheckDissonance &&
				val.CheckChromaticNote == CheckChromaticNote &&
				val.CheckAvoidNote == CheckAvoidNote &&
				val.CheckConsecutive8 == CheckConsecutive8 &&
				val.CheckConsecutive5 == CheckConsecutive5 &&
				val.CheckHidden8 == CheckHidden8 &&
				val.CheckHidden5 == CheckHidden5;
		}

		/// <summary>
		/// A constant hash keeps Equals consistent while every field stays mutable, at the cost of
		/// putting all instances in one hash bucket.
		/// </summary>
		public override int GetHashCode()
		{
			return 0;
		}
	}
}
