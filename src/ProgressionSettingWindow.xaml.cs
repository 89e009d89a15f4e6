/*
 * Shows an editing window for the chord progressions held in MainWindow.Model.ProgressionSetting,
 * working on a cloned copy that replaces the shared setting only when OK is pressed; Cancel or
 * closing drops every edit. ShowContents rebuilds the whole list after each structural change, so
 * the radio buttons in selections line up by index with model.Progressions, and every button
 * handler finds the selected row through that list. Play turns the selected progression into a
 * temporary Score with one part per chord tone and sends it to Sound as a waveform or as MIDI.
 * Import reads a progressions.wsg file from a chosen folder, first in the version 1.X text format
 * and otherwise through ProgressionSettingFile.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

using WinForms = System.Windows.Forms;

namespace Solrivik
{
    /// <summary>
    /// ProgressionSettingWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class ProgressionSettingWindow : Window
    {
        /// <summary>
        /// A clone of the shared setting; all edits go here, and only the OK button hands it back
        /// to MainWindow.Model.
        /// </summary>
        private readonly ProgressionSettingModel model;
        /// <summary>
        /// One radio button per row, rebuilt by ShowContents, so position i always refers to
        /// model.Progressions[i].
        /// </summary>
        private readonly List<RadioButton> selections = new List<RadioButton>();

        public ProgressionSettingWindow()
        {
            this.InitializeComponent();
            this.model = MainWindow.Model.ProgressionSetting.Clone();
            // Builds the rows and checks the first one, if there is any.
            ShowContents(0);
            this.buttonPlay.Click += async (object s, RoutedEventArgs e) =>
            {
                int index = this.selections.FindIndex(r => r.IsChecked == true);
                // A progression with no chords has nothing to play.
                if (index < 0 || this.model.Progressions[index].Chords.Count == 0) return;

                // Each chord takes one note of Length 192, so the score has as many of these notes
                // per part as the progression has chords.
                Score score = new Score();
                score.SetInitialValue();
                score.Parts.Clear();

                // One part per chord tone: the root plus the longest Distances list. Chords with
                // fewer tones leave the higher parts as rests for that bar.
                int toneCount = this.model.Progressions[index].Chords.Max(c => c.Distances.Count) + 1;
                int barLength = this.model.Progressions[index].Chords.Count;

                for (int i = 0; i < toneCount; i++)
                {
                    Part newPart = new Part();
                    newPart.SetID();
                    newPart.SetInitialValue();
                    newPart.Instrument = MainWindow.GetDefaultInstrument();
                    newPart.Notes.Clear();
                    for (int j = 0; j < barLength; j++)
                    {
                        // Every slot starts as a rest; the loop below fills in only the tones each
                        // chord actually has.
                        newPart.Notes.Add(new Note() { IsRest = true, Key = -1, Volume = 10, Length = 192 });
                    }
                    score.Parts.Add(newPart);
                }
                for (int i = 0; i < barLength; i++)
                {
                    Chord chord = this.model.Progressions[index].Chords[i];
                    score.Parts[0].Notes[i].IsRest = false;
                    score.Parts[0].Notes[i].Key = chord.Root;

                    // Distances are steps from the previous tone, not from the root: Root 48 with
                    // {4,3} gives keys 48, 52 and 55 in parts 0, 1 and 2.
                    int currentKey = chord.Root;
                    for (int j = 0; j < chord.Distances.Count; j++)
                    {
                        int d = chord.Distances[j];
                        int nextKey = currentKey + d;
                        score.Parts[j+1].Notes[i].IsRest = false;
                        score.Parts[j+1].Notes[i].Key = nextKey;
                        currentKey = nextKey;
                    }
                }

                // The global source mode picks the player: Wave renders the whole score to left
                // and right samples first, and any other mode plays it as MIDI.
                if(MainWindow.Model.OtherSetting.SourceMode == SourceMode.Wave)
                {
                    (short[] left, short[] right) = await Sound.ScoreToWaveformAsync(score, new CancellationTokenSource());
                    await Sound.PlayWaveformAsync(left, right);
                }
                else
                {
                    await Sound.PlayMidiAsync(score, 0);
                }
            };

            // Add button
            this.buttonAdd.Click += (object s, RoutedEventArgs e) =>
            {
                // A new progression starts with one C major chord (root 48, steps 4 then 3), so it
                // has a bar and a chord button from the start.
                this.model.Progressions.Add(new ChordProgression() {  Name = "CM", Chords = { new Chord() { Name = "CM", Root = 48, Distances = { 4, 3 } } }} );
                ShowContents(this.model.Progressions.Count - 1);
                // The new row is added last, so scrolling to the bottom brings it into view.
                scroll.ScrollToBottom();
            };

            // Remove button
            this.buttonRemove.Click += (object s, RoutedEventArgs e) =>
            {
                int index = -1;
                for (int i = 0; i < this.selections.Count; i++)
                {
                    if (this.selections[i].IsChecked == true)
                    {
                        index = i;
                        break;
                    }
                }
                if (index >= 0)
                {
                    this.model.Progressions.RemoveAt(index);
                    // The removed row is gone, so the selection goes back to the first row; if the
                    // list is now empty, no row is checked.
                    ShowContents(0);
                }
            };

            // Up button
            this.buttonUp.Click += (object s, RoutedEventArgs e) =>
            {
                int selectedIndex = -1;
                for (int i = 0; i < this.selections.Count; i++)
                {
                    if (this.selections[i].IsChecked == true)
                    {
                        selectedIndex = i;
                        break;
                    }
                }
                // Index 0 cannot move up, and -1 means nothing is checked; in both cases nothing
                // happens.
                if (selectedIndex > 0)
                {
                    ChordProgression temp = this.model.Progressions[selectedIndex - 1];
                    this.model.Progressions[selectedIndex - 1] = this.model.Progressions[selectedIndex];
                    this.model.Progressions[selectedIndex] = temp;
                    // The selection follows the moved progression to its new position.
                    ShowContents(selectedIndex - 1);
                }
            };

            // Down button
            this.buttonDown.Click += (object s, RoutedEventArgs e) =>
            {
                int selectedIndex = -1;
                for (int i = 0; i < this.selections.Count; i++)
                {
                    if (this.selections[i].IsChecked == true)
                    {
                        selectedIndex = i;
                        break;
                    }
                }
                // The last row cannot move down, so the swap needs a following element.
                if (selectedIndex >= 0 && selectedIndex + 1 < this.model.Progressions.Count)
                {
                    ChordProgression temp = this.model.Progressions[selectedIndex + 1];
                    this.model.Progressions[selectedIndex + 1] = this.model.Progressions[selectedIndex];
                    this.model.Progressions[selectedIndex] = temp;
                    ShowContents(selectedIndex + 1);
                }
            };

            // OK button
            this.buttonOk.Click += (object s, RoutedEventArgs e) =>
            {
                // The edited clone replaces the shared setting; later openings of this window
                // clone it again.
                MainWindow.Model.ProgressionSetting = this.model;
                this.Close();
            };

            // Cancel button
            this.buttonCancel.Click += (object s, RoutedEventArgs e) =>
            {
                this.Close();
            };

            // Import button
            this.buttonImport.Click += ImportClicked;
        }

        // 設定内容を一通り表示
        private void ShowContents(int selectionIndex)
        {
            // Every control is recreated from the model, so handlers from the old rows are dropped
            // together with those rows.
            this.selections.Clear();
            this.panelContents.Children.Clear();
            for(int iProgression = 0; iProgression < this.model.Progressions.Count; iProgression++)
            {
                ChordProgression progression = this.model.Progressions[iProgression];
                // The loop variable is copied because the lambdas below capture it; capturing
                // iProgression itself would see its final value when they run.
                int progressionIndex = iProgression;

                // グリッドを作成し、コード設定を１行追加
                Grid grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(25) });
                grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(150) });
                grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(100) });
                grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
                this.panelContents.Children.Add(grid);

                // The shared GroupName makes the radio buttons exclusive across rows, even though
                // each sits in its own Grid.
                RadioButton selection = new RadioButton() { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 2, 0), GroupName = "selection", IsChecked = (iProgression == selectionIndex), Tag = progression };
                Grid.SetColumn(selection, 0);
                grid.Children.Add(selection);
                this.selections.Add(selection);
                // 名前
                TextBox name = new TextBox() { Text = progression.Name, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 2, 0), Tag = progression };
                Grid.SetColumn(name, 1);
                grid.Children.Add(name);
                name.TextChanged += (object s, TextChangedEventArgs e) =>
                {
                    progression.Name = name.Text;
                    // Typing in a row selects that row; the name is written in place without a
                    // rebuild, so the TextBox keeps focus.
                    selection.IsChecked = true;
                };
                // 小節数
                List<int> barCounts = new List<int>();
                for(int i = 1; i <= 32; i++)
                {
                    barCounts.Add(i);
                }
                // The items are 1 to 32, so item index Count - 1 shows the current chord count;
                // the handler is attached after this, so the initial selection does not trigger
                // it.
                ComboBox bars = new ComboBox() { ItemsSource = barCounts, SelectedIndex = progression.Chords.Count - 1, Margin = new Thickness(0, 2, 2, 0), VerticalAlignment = VerticalAlignment.Top };
                Grid.SetColumn(bars, 2);
                grid.Children.Add(bars);
                bars.SelectionChanged += (object s, SelectionChangedEventArgs e) =>
                {
                    // Growing appends default chords with a single step of 12 above their root,
                    // and shrinking drops chords from the end; for example, going from 4 to 2
                    // removes chords 3 and 4.
                    int count = (int)bars.SelectedItem;
                    while (progression.Chords.Count < count)
                    {
                        Chord chord = new Chord();
                        chord.SetInitialValue();
                        chord.Distances.Add(12);
                        progression.Chords.Add(chord);
                    }
                    while (progression.Chords.Count > count)
                    {
                        progression.Chords.RemoveAt(progression.Chords.Count - 1);
                    }
                    // A rebuild is needed so the chord buttons match the new count, and this row
                    // stays selected.
                    ShowContents(progressionIndex);
                };
                // コードボタン
                StackPanel chordPanel = new StackPanel() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
                Grid.SetColumn(chordPanel, 3);
                grid.Children.Add(chordPanel);
                for (int iChord = 0; iChord < progression.Chords.Count; iChord++)
                {
                    RoundButton button = new RoundButton() { Content = progression.Chords[iChord].Name, Margin = new Thickness(0, 2, 2, 0), Width = 75, Tag = progression.Chords[iChord] };
                    chordPanel.Children.Add(button);
                    button.Click += (object s, RoutedEventArgs e) =>
                    {
                        // The button's Tag carries its Chord, and the dialog is modal, so the code
                        // below runs only after it closes.
                        ChordEditWindow chordEditWindow = new ChordEditWindow((s as FrameworkElement).Tag as Chord) { Owner = this };
                        chordEditWindow.ShowDialog();

                        int currentSelectionIndex = this.selections.FindIndex(r => r.IsChecked == true);
                        // The rebuild makes any change to the chord show on its button and keeps
                        // the row that was checked before.
                        ShowContents(currentSelectionIndex);
                    };
                }
            }
        }

        // インポートボタンクリック時の処理
        private void ImportClicked(object sender, RoutedEventArgs e)
        {
            // Importing replaces every progression in the working copy, so the user must confirm
            // first; the change still takes effect only on OK.
            if (MessageBox.Show(Resources.Get("ImportWarnProgression"), Resources.Get("Warning"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            {
                return;
            }

            WinForms.FolderBrowserDialog dialog = new WinForms.FolderBrowserDialog() { Description = Resources.Get("SelectOlderSolrivikFilder"), ShowNewFolderButton = false };
            if (dialog.ShowDialog() != WinForms.DialogResult.OK)
            {
                return;
            }

            try
            {
                // Ｖｅｒｓｙｏｎ　１．Ｘ以前の設定ファイルが残っていた場合
                if (TryImportVersion1X(dialog.SelectedPath) == false)
                {
                    // This call opens the same progressions.wsg path in the selected folder as the
                    // version 1.X reader.
                    ProgressionSettingFile setting = ProgressionSettingFile.Load(System.IO.Path.Combine(dialog.SelectedPath, "progressions.wsg"));
                    // A file that neither loader reads gives no progressions: it is reported and
                    // the current ones stay.
                    if (setting.Content.Progressions.Count == 0) throw new Exception(Resources.Get("FileBroken"));
                    this.model.Progressions = setting.Content.Progressions;
                    ShowContents(0);
                }
            }
            catch (Exception ex)
            {
                // Any read or parse failure from either importer is reported here; the
                // progressions are left as they were.
                MessageBox.Show(this, ex.Message, Resources.Get("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Version 1.Xのコード進行設定ファイルの読み込み
        private bool TryImportVersion1X(string selectedPath)
        {
            // The progressions are read into a list of their own, which replaces the working
            // copy only once the whole file is read; a file rejected here leaves it untouched.
            List<ChordProgression> progressions = new List<ChordProgression>();
            using (StreamReader reader = new StreamReader(Path.Combine(selectedPath, "progressions.wsg")))
            {
                string? line; // Header
                // The header must be exactly the lines "format" and "1.0.0", followed by a comment
                // line whose text is not used.
                line = reader.ReadLine(); // Identifier
                if (line == null) return false;
                if (line.Equals("format") == false) return false;
                line = reader.ReadLine(); // Version Number
                if (line == null) return false;
                if (line.Equals("1.0.0") == false) return false;
                line = reader.ReadLine(); // Comment
                if (line == null) return false;

                // Contents
                line = reader.ReadLine(); // Number Of Progressions
                if (line == null) return false;
                int nProgressions;
                // A count that does not parse makes the file unreadable in this format, and false
                // sends it to the other loader.
                if (int.TryParse(line, out nProgressions) == false) return false;

                for (int iProgression = 0; iProgression < nProgressions; iProgression++)
                {
                    ChordProgression progression = new ChordProgression();

                    // Each progression is five lines: an ignored line, the name, the chord names
                    // joined by '-', another ignored line and the chord count, followed by one
                    // line per chord.
                    line = reader.ReadLine(); // Dummy
                    if (line == null) return false;
                    line = reader.ReadLine(); // Name
                    if (line == null) return false;
                    progression.Name = line;
                    line = reader.ReadLine(); // Chord names
                    if (line == null) return false;
                    string chordNamesLine = line;
                    line = reader.ReadLine(); // Dummy
                    if (line == null) return false;
                    line = reader.ReadLine(); // Number Of Chords
                    if (line == null) return false;
                    int nChords;
                    if (int.TryParse(line, out nChords) == false) return false;

                    for (int iChord = 0; iChord < nChords; iChord++)
                    {
                        line = reader.ReadLine(); // Chord
                        if (line == null) return false;
                        string[] items = line.Split(",");
                        if (items.Length < 2) return false;
                        // Names are matched to chords by position; with "CM-Am" and three chords,
                        // the third chord is named "?".
                        string[] chordNames = chordNamesLine.Split('-');
                        string chordName = "?";
                        if (iChord < chordNames.Length)
                        {
                            chordName = chordNames[iChord];
                        }

                        int key; // Root
                        // The root must be an integer from 0 to Pitch.NumKeys - 1; the later
                        // values on the line are not range-checked.
                        if (int.TryParse(items[0], out key) == false || key < 0 || key >= Pitch.NumKeys) return false;
                        Chord newChord = new Chord() { Name = chordName, Root = key };
                        int currentKey = key;
                        for (int i = 1; i < items.Length; i++) // Distances
                        {
                            int nextKey;
                            if (int.TryParse(items[i], out nextKey) == false) return false;
                            // The file stores absolute keys, and they are turned into steps from
                            // the previous tone: "48,52,55" becomes root 48 with Distances {4,3}.
                            newChord.Distances.Add(nextKey - currentKey);
                            currentKey = nextKey;
                        }
                        progression.Chords.Add(newChord);
                    }
                    progressions.Add(progression);
                }
            }
            this.model.Progressions = progressions;
            ShowContents(0);
            return true;
        }
    }
}
