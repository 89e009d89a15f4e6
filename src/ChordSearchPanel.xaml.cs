using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Solrivik;

/// <summary>
/// The part SearchWindow and SearchForTopBottomWindow share: the search condition's options and
/// the list of the chords that fit, searched again whenever an option changes. Selecting a row
/// plays its chord.
/// </summary>
public partial class ChordSearchPanel : UserControl
{
    private SearchCondition condition = new();
    private Func<List<ChordWithKey>> search = () => [];

    public ChordSearchPanel()
    {
        InitializeComponent();
        // The note counts offered are those the context menu's search clamps to.
        for (var i = 2; i <= 32; i++)
            comboNumNotes.Items.Add(i);

        Bind(checkFitsToTop, v => condition.FitsToTop = v);
        Bind(checkFitsToBottom, v => condition.FitsToBottom = v);
        Bind(checkFitsToAll, v => condition.FitsToAll = v);
        Bind(checkTargetNoteStartFromCursor, v => condition.TargetNoteStartFromCursor = v);
        Bind(checkFavoriteOnly, v => condition.FavoriteOnly = v);
        Bind(checkDiatonicOnly, v => condition.DiatonicOnly = v);
        comboNumNotes.SelectionChanged += (_, _) =>
        {
            if (comboNumNotes.SelectedItem is not int numNotes) return;
            condition.NumNotes = numNotes;
            UpdateList();
        };
        comboFunction.SelectionChanged += (_, _) =>
        {
            if (comboFunction.SelectedItem is not ComboBoxItem item) return;
            condition.Function = (ChordFunction)item.Tag;
            UpdateList();
        };
        listView.SelectionChanged += async (_, _) =>
        {
            if (SelectedChord != null) await AutoCompleteWindow.PlayKeysAsync(SelectedChord.Keys);
        };
        listView.MouseDoubleClick += (_, _) =>
        {
            if (SelectedChord != null) ChordChosen?.Invoke();
        };
    }

    /// <summary>
    /// Raised when a row is double-clicked.
    /// </summary>
    public event Action? ChordChosen;

    public ChordWithKey? SelectedChord => (listView.SelectedItem as Row)?.Chord;

    /// <summary>
    /// Writes the selected chord into the editor's score over the span.
    /// </summary>
    public void InsertSelectedChord((int Start, int Length) span)
    {
        if (SelectedChord == null) return;
        ChordSearch.Insert(MainWindow.Model.Editor.Score, SelectedChord, span.Start, span.Length,
            MainWindow.Model.Editor.DefaultVolume, PartColor.Generate);
    }

    /// <summary>
    /// False hides FitsToTop and FitsToBottom, for a window that fixes the target itself.
    /// </summary>
    public bool ShowsTopBottom
    {
        get => checkFitsToTop.Visibility == Visibility.Visible;
        set => checkFitsToTop.Visibility = checkFitsToBottom.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Shows the condition's options, which then edit it, and the chords that search finds.
    /// </summary>
    public void Show(SearchCondition condition, Func<List<ChordWithKey>> search)
    {
        this.condition = condition;
        checkFitsToTop.IsChecked = condition.FitsToTop;
        checkFitsToBottom.IsChecked = condition.FitsToBottom;
        checkFitsToAll.IsChecked = condition.FitsToAll;
        checkTargetNoteStartFromCursor.IsChecked = condition.TargetNoteStartFromCursor;
        checkFavoriteOnly.IsChecked = condition.FavoriteOnly;
        checkDiatonicOnly.IsChecked = condition.DiatonicOnly;
        // The combo boxes' handlers run here with the empty search, so the search runs once, below.
        comboFunction.SelectedItem = comboFunction.Items.Cast<ComboBoxItem>().First(i => (ChordFunction)i.Tag == condition.Function);
        comboNumNotes.SelectedItem = condition.NumNotes;
        this.search = search;
        UpdateList();
    }

    /// <summary>
    /// A click on the box writes its option through set and searches again.
    /// </summary>
    private void Bind(ToggleButton box, Action<bool> set)
    {
        box.Click += (_, _) =>
        {
            set(box.IsChecked == true);
            UpdateList();
        };
    }

    private void UpdateList()
    {
        listView.Items.Clear();
        foreach (var chord in search())
            listView.Items.Add(new Row(chord));
    }

    /// <summary>
    /// A row shows the chord's name and inversion as the chord panel shows them for the chord
    /// detector's result.
    /// </summary>
    private class Row(ChordWithKey chord)
    {
        public ChordWithKey Chord { get; } = chord;

        public string Name { get; } = ChordDetector.ToChordName(chord.Keys.Min(), chord.Name, MainWindow.Model.Menubar.OmmitM);

        public string Inversion { get; } = chord.InversionNth >= 1 ? "" + chord.InversionNth : "";
    }
}
