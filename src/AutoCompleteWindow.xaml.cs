/*
 * Dialog that lists chord suggestions for the bar at the editor cursor. When loaded, it takes the
 * key of a selected note in that bar as the center, or -1 if none is selected, and fills the list
 * from AutoComplete. Selecting a row plays the chord with its center key added back. Return or a
 * double click writes the chord keys across the bar into non-Melody parts, highest key first, then
 * closes. Escape or Space closes without writing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Solrivik;

/// <summary>
///     Interaction logic for AutoCompleteWindow.xaml
/// </summary>
public partial class AutoCompleteWindow : Window
{
    public AutoCompleteWindow()
    {
        InitializeComponent();
        KeyDown += (_, e) =>
        {
            if (e.Key is Key.Escape or Key.Space) Close();
        };
        Loaded += async (_, _) =>
        {
            var score = MainWindow.Model.Editor.Score.Clone();
            var cursor = MainWindow.Model.Editor.Cursor;
            var transposeToC = MainWindow.Model.SongProperty.TransposeToC;
            var centerNote = -1;
            var barStartTick = BucketModel.BarToTick(BucketModel.TickToBar(cursor, score), score);
            var barlen = score.Beats[score.Beats.Keys.LastOrDefault(t => t <= cursor)].ToBarSizeInTick();
            // Break leaves only the inner loop, so a selected note in a later part replaces an
            // earlier one. Unlike AutoComplete, this scan includes NoScale parts.
            foreach (var part in score.Parts)
            {
                var notes = BucketModel.PartToBucket(part.Notes);
                for (var j = barStartTick; j < barStartTick + barlen && j < notes.Count; j++)
                {
                    if (notes[j] == null || !notes[j].Selected) continue;
                    centerNote = notes[j].Key;
                    break;
                }
            }

            var candidates =
                await AutoComplete.ExecuteAsync(score, cursor, transposeToC, centerNote, new CancellationTokenSource());
            foreach (var c in candidates) listView.Items.Add(new ListItem(c));
        };
        listView.SelectionChanged += async (_, _) => await PlayChord();
        listView.MouseDoubleClick += (_, _) => InsertChordAndClose();
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Return) InsertChordAndClose();
        };
    }

    private async Task PlayChord()
    {
        if (listView.SelectedItem == null) return;

        // Src.Keys lacks the center note, so it is appended to sound the whole chord.
        var chord = (listView.SelectedItem as ListItem)!.Src;
        var keys = new List<int>(chord.Keys);
        keys.Add(chord.CenterKey);
        await PlayKeysAsync(keys);
    }

    /// <summary>
    /// Sounds the keys together at the default volume and centre panpot, with the first Melody
    /// part's instrument, or the source mode's default when there is none. The chord search
    /// windows preview through it too.
    /// </summary>
    internal static async Task PlayKeysAsync(List<int> keys)
    {
        var volumes = new List<int>();
        foreach (var _ in keys)
            volumes.Add(MainWindow.Model.Editor.DefaultVolume);

        // SourceMode 0 picks the wave default; any other value picks the MIDI default.
        var instrument = MainWindow.Model.OtherSetting.SourceMode == 0
            ? MainWindow.Model.OtherSetting.DefaultInstrumentWave
            : MainWindow.Model.OtherSetting.DefaultInstrumentMidi;
        foreach (var part in MainWindow.Model.Editor.Score.Parts.Where(p => p.Type == PartType.Melody))
        {
            instrument = part.Instrument;
            break;
        }

        var instruments = new List<string>();
        foreach (var _ in keys)
            instruments.Add(instrument);

        // The volume, instrument and panpot lists each hold one entry per key, in the same order
        // as keys.
        var panpots = new List<int>();
        foreach (var _ in keys)
            panpots.Add(64);
        await Sound.PlayChordAsync(keys, volumes, instruments, panpots);
    }

    private void InsertChordAndClose()
    {
        if (listView.SelectedItem == null) return;

        var chord = (listView.SelectedItem as ListItem)!.Src;
        // Counts the non-Melody parts before any are added.
        var partsCount = 0;
        foreach (var part in MainWindow.Model.Editor.Score.Parts)
            if (part.Type != PartType.Melody) partsCount++;

        // One non-Melody part is needed per chord key; missing ones are added as Chord parts.
        ChordWriter.AddChordParts(MainWindow.Model.Editor.Score, chord.Keys.Count - partsCount, PartColor.Generate);

        var candidateParts = new List<Part>();
        foreach (var part in MainWindow.Model.Editor.Score.Parts)
            if (part.Type != PartType.Melody)
                candidateParts.Add(part);
        // Keys go from highest to lowest, each into the next non-Melody part in score order.
        foreach (var key in chord.Keys.OrderDescending())
        {
            var candidatePart = candidateParts.First();
            candidateParts.RemoveAt(0);

            var barStartTick =
                BucketModel.BarToTick(
                    BucketModel.TickToBar(MainWindow.Model.Editor.Cursor, MainWindow.Model.Editor.Score),
                    MainWindow.Model.Editor.Score);
            var barlen = MainWindow.Model.Editor.Score.Beats[MainWindow.Model.Editor.Score.Beats.Keys
                .LastOrDefault(t => t <= MainWindow.Model.Editor.Cursor)].ToBarSizeInTick();
            // The note spans the whole bar, from its start tick for barlen ticks.
            ChordWriter.WriteNote(candidatePart, key, MainWindow.Model.Editor.DefaultVolume, barStartTick, barlen);
        }

        Close();
    }

    /// <summary>
    /// Keys[0] is the root and the lowest key after AdjustHeight, so Min() names the root.
    /// </summary>
    private class ListItem(CompletionCandidate init)
    {
        public CompletionCandidate Src = init;

        public override string ToString()
        {
            return Pitch.ToChordRootName(Src.Keys.Min()) + " " + Src.Name;
        }
    }
}
