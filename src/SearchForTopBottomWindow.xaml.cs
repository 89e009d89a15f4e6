using System.Windows;

namespace Solrivik;

/// <summary>
/// Lists the chords of the chord dictionary whose highest (ForTop) or lowest tone is the target
/// note; OK writes the chosen one into the editor's score over the target note.
/// </summary>
public partial class SearchForTopBottomWindow : Window
{
    /// <summary>
    /// The caller's search condition, whose options other than FitsToTop and FitsToBottom apply and
    /// are edited here.
    /// </summary>
    public SearchCondition Condition = new();

    public Location TargetNote = new();

    public bool ForTop;

    public SearchForTopBottomWindow()
    {
        InitializeComponent();
        // The callers set the members after the constructor, so the search starts on Loaded.
        Loaded += (_, _) =>
        {
            Title = Resources.Get(ForTop ? "SearchAsHighest" : "SearchAsLowest");
            panel.Show(Condition, () => ChordSearch.Find(MainWindow.Model.Editor.Score, TargetNote, ForTop,
                Condition, MainWindow.Model.ChordSetting, MainWindow.Model.SongProperty.TransposeToC));
        };
        panel.ChordChosen += InsertChordAndClose;
        buttonOk.Click += (_, _) => InsertChordAndClose();
        buttonCancel.Click += (_, _) => Close();
    }

    private void InsertChordAndClose()
    {
        if (panel.SelectedChord == null) return;

        panel.InsertSelectedChord(ChordSearch.GetSpan(MainWindow.Model.Editor.Score, TargetNote));
        Close();
    }
}
