using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Solrivik
{
    /// <summary>
    /// ChordSettingWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class ChordSettingWindow : Window
    {
        private static readonly string[] keyNames = { "C", "Db", "D", "Eb", "E", "F", "Gb", "G", "Ab", "A", "Bb", "B" };

        private readonly ChordSettingModel model;
        private readonly List<RadioButton> selections = new List<RadioButton>();

        public ChordSettingWindow()
        {
            this.InitializeComponent();
            // Edits go to a clone so Cancel or closing the window discards them; only OK writes
            // the clone back to MainWindow.Model. Only each chord's Base is edited here.
            this.model = MainWindow.Model.ChordSetting.Clone();
            ShowContents(0);

            // Add button
            this.buttonAdd.Click += (object s, RoutedEventArgs e) =>
            {
                // A new chord starts as a major triad on C.
                this.model.Chords.Add(new ExplodedChord() { Base = new Chord() { Name = "M", Root = 0, Distances = { 4, 3 } } });
                ShowContents(this.model.Chords.Count - 1);
                scroll.ScrollToBottom();
            };

            // Remove button
            this.buttonRemove.Click += (object s, RoutedEventArgs e) =>
            {
                int index = SelectedIndex();
                if (index >= 0)
                {
                    this.model.Chords.RemoveAt(index);
                    // Selection stays on the row that moved into the removed one's place.
                    ShowContents(System.Math.Min(index, this.model.Chords.Count - 1));
                }
            };

            // Up button
            this.buttonUp.Click += (object s, RoutedEventArgs e) =>
            {
                int index = SelectedIndex();
                // Index 0 cannot move up; -1 means nothing is selected.
                if (index > 0)
                {
                    Swap(index - 1, index);
                    ShowContents(index - 1);
                }
            };

            // Down button
            this.buttonDown.Click += (object s, RoutedEventArgs e) =>
            {
                int index = SelectedIndex();
                if (index >= 0 && index + 1 < this.model.Chords.Count)
                {
                    Swap(index, index + 1);
                    ShowContents(index + 1);
                }
            };

            // OK button
            this.buttonOk.Click += (object s, RoutedEventArgs e) =>
            {
                for (int i = 0; i < this.model.Chords.Count; i++)
                {
                    Chord chord = this.model.Chords[i].Base;
                    // The dictionary holds shapes from C, as the saved file has them: ChordExploder
                    // counts the omitted degrees from C.
                    chord.Root = 0;
                    // The inversions and omissions are made again from the edited base.
                    this.model.Chords[i] = ChordExploder.Explode(chord);
                }
                MainWindow.Model.ChordSetting = this.model;
                this.Close();
            };

            // Cancel button
            this.buttonCancel.Click += (object s, RoutedEventArgs e) =>
            {
                this.Close();
            };
        }

        private int SelectedIndex()
        {
            return this.selections.FindIndex(r => r.IsChecked == true);
        }

        private void Swap(int upper, int lower)
        {
            ExplodedChord temp = this.model.Chords[upper];
            this.model.Chords[upper] = this.model.Chords[lower];
            this.model.Chords[lower] = temp;
        }

        // 設定内容を一通り表示
        private void ShowContents(int selectionIndex)
        {
            // Every rebuild recreates all rows and radio buttons, so selections always lines up
            // index-for-index with model.Chords.
            this.selections.Clear();
            this.panelContents.Children.Clear();
            foreach (ExplodedChord explodedChord in this.model.Chords)
            {
                Chord chord = explodedChord.Base;

                // グリッドを作成し、コード設定を１行追加
                Grid grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(25) });
                grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(150) });
                grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(100) });
                grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
                this.panelContents.Children.Add(grid);

                RadioButton selection = new RadioButton() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 2, 0), GroupName = "selection", IsChecked = (this.selections.Count == selectionIndex) };
                Grid.SetColumn(selection, 0);
                grid.Children.Add(selection);
                this.selections.Add(selection);
                // 名前
                TextBox name = new TextBox() { Text = chord.Name, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 2, 0) };
                Grid.SetColumn(name, 1);
                grid.Children.Add(name);
                name.TextChanged += (object s, TextChangedEventArgs e) =>
                {
                    chord.Name = name.Text;
                    // Editing a row also selects it, so the next Remove or move acts on it.
                    selection.IsChecked = true;
                };
                // お気に入り
                CheckBox favorite = new CheckBox() { Content = Resources.Get("Favorite"), IsChecked = chord.IsFavorite, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 2, 2, 0) };
                Grid.SetColumn(favorite, 2);
                grid.Children.Add(favorite);
                favorite.Click += (object s, RoutedEventArgs e) =>
                {
                    chord.IsFavorite = favorite.IsChecked == true;
                    selection.IsChecked = true;
                };
                // 構成音ボタン
                List<int> keys = new List<int>() { chord.Root };
                foreach (int distance in chord.Distances)
                {
                    keys.Add(keys.Last() + distance);
                }
                RoundButton notes = new RoundButton() { Content = string.Join(" ", keys.Select(k => keyNames[Pitch.ToRelativeKey(k)])), HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 150, Margin = new Thickness(0, 2, 2, 0) };
                Grid.SetColumn(notes, 3);
                grid.Children.Add(notes);
                notes.Click += (object s, RoutedEventArgs e) =>
                {
                    // The chord is edited in place, so changes reach the clone without copying
                    // back; its name may change there too.
                    new ChordEditWindow(chord) { Owner = this }.ShowDialog();
                    selection.IsChecked = true;
                    ShowContents(SelectedIndex());
                };
            }
        }
    }
}
