using System.Windows;

namespace Solrivik;

/// <summary>
/// Lists the chords of the chord dictionary that fit the notes at a position under the shared
/// search condition; OK writes the chosen one into the editor's score.
/// </summary>
public partial class SearchWindow : Window
{
    /// <summary>
    /// The caller's search condition, which the options edit.
    /// </summary>
    public SearchCondition Condition = new();

    /// <summary>
    /// The tick searched; the editor's cursor unless the caller sets it.
    /// </summary>
    public int CursorPosition = MainWindow.Model.Editor.Cursor;

    public SearchWindow()
    {
        InitializeComponent();
        // The callers set the members after the constructor, so the search starts on Loaded.
        Loaded += (_, _) => panel.Show(Condition, () => ChordSearch.Find(MainWindow.Model.Editor.Score,
            CursorPosition, Condition, MainWindow.Model.ChordSetting, MainWindow.Model.SongProperty.TransposeToC));
        panel.ChordChosen += InsertChordAndClose;
        buttonOk.Click += (_, _) => InsertChordAndClose();
        buttonCancel.Click += (_, _) => Close();
    }

    private void InsertChordAndClose()
    {
        if (panel.SelectedChord == null) return;

        panel.InsertSelectedChord(ChordSearch.GetSpan(MainWindow.Model.Editor.Score, CursorPosition, Condition));
        Close();
    }
}
