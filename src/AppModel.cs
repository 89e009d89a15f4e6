/*
 * Holds the whole application state as eleven sub-models and gives it reset, copy and comparison
 * operations that each forward to the sub-model of the same name. SetInitialValue, Clone and
 * Equals walk all eleven fields. OperationContentEquals and GetHashCode look only at Editor, so
 * two models that differ in menu or toolbar settings still compare equal there and hash alike.
 */
using System;
using System.Windows;

namespace Solrivik
{
	public class AppModel
	{
		/// <summary>
		/// Marking the fields volatile orders each read and write of the reference itself across
		/// threads; it does not make the sub-models' own contents thread-safe.
		/// </summary>
		public volatile MenubarModel Menubar = new MenubarModel();
		public volatile ToolbarModel Toolbar = new ToolbarModel();
		public volatile KeyboardModel Keyboard = new KeyboardModel();
		public volatile EditorModel Editor = new EditorModel();
		public volatile SongPropertyModel SongProperty = new SongPropertyModel();
		public volatile ChordPropertyModel ChordProperty = new ChordPropertyModel();
		public volatile ChordSettingModel ChordSetting = new ChordSettingModel();
		public volatile ProgressionSettingModel ProgressionSetting = new ProgressionSettingModel();
		public volatile InternalSoundSettingModel InternalSoundSetting = new InternalSoundSettingModel();
		public volatile OtherSettingModel OtherSetting = new OtherSettingModel();
		public volatile ExportSettingModel ExportSetting = new ExportSettingModel();

		public void SetInitialValue()
		{
			Menubar.SetInitialValue();
			Toolbar.SetInitialValue();
			Keyboard.SetInitialValue();
			Editor.SetInitialValue();
			SongProperty.SetInitialValue();
			ChordProperty.SetInitialValue();
			ChordSetting.SetInitialValue();
			ProgressionSetting.SetInitialValue();
			InternalSoundSetting.SetInitialValue();
			OtherSetting.SetInitialValue();
			ExportSetting.SetInitialValue();
		}

		public AppModel Clone()
		{
			// The new instance first builds its own default sub-models in the field initialisers,
			// and each one is then replaced by a Clone of this instance's sub-model.
			var clone = new AppModel();

			clone.Menubar = Menubar.Clone();
			clone.Toolbar = Toolbar.Clone();
			clone.Keyboard = Keyboard.Clone();
			clone.Editor = Editor.Clone();
			clone.SongProperty = SongProperty.Clone();
			clone.ChordProperty = ChordProperty.Clone();
			clone.ChordSetting = ChordSetting.Clone();
			clone.ProgressionSetting = ProgressionSetting.Clone();
			clone.InternalSoundSetting = InternalSoundSetting.Clone();
			clone.OtherSetting = OtherSetting.Clone();
			clone.ExportSetting = ExportSetting.Clone();

			return clone;
		}

		public override bool Equals(object obj)
		{
			// Reference equality short-circuits. A null argument, or one of another type, fails
			// the as-cast and gives false.
			if (this == obj)
				return true;

			var other = obj as AppModel;
			if (other == null)
				return false;

			return other.Menubar.Equals(Menubar) &&
				other.Toolbar.Equals(Toolbar) &&
				other.Keyboard.Equals(Keyboard) &&
				other.Editor.Equals(Editor) &&
				other.SongProperty.Equals(SongProperty) &&
				other.ChordProperty.Equals(ChordProperty) &&
				other.ChordSetting.Equals(ChordSetting) &&
				other.ProgressionSetting.Equals(ProgressionSetting) &&
				other.InternalSoundSetting.Equals(InternalSoundSetting) &&
				other.OtherSetting.Equals(OtherSetting) &&
				other.ExportSetting.Equals(ExportSetting);
		}

		public bool OperationContentEquals(AppModel target)
		{
			if (this == target)
				return true;

			if (target == null)
				return false;

			// Delegates to EditorModel, which in turn checks only its Score, so every other
			// sub-model is ignored here.
			return target.Editor.OperationContentEquals(Editor);
		}

		public override int GetHashCode()
		{
			// Hashing only Editor keeps equal models hashing alike, because Equals also requires
			// equal Editors.
			return Editor.GetHashCode();
		}
	}
}
