/*
 * A window that copies MML text to the clipboard from one of three tabs: tab 0 exports a
 * user-defined track from MainWindow.Model.ExportSetting, tab 1 exports a generated combination
 * from autoTracks, and any other tab exports a single part as events. The buttons edit
 * ExportSetting.Tracks and the two selection indexes, and each edit calls InitView, which rebuilds
 * every control from the model and from those indexes. After each export, the selection moves to
 * the next item, so repeated clicks of the export button copy the items one after another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace Solrivik
{
    public partial class AllExportWindow : Window
    {
        /// <summary>
        /// Built once in the constructor from the score. Row i of listViewAuto is built from
        /// autoTracks[i], and the export reads autoTracks by listViewAuto.SelectedIndex, so the two
        /// must stay in the same order.
        /// </summary>
        private readonly List<Track> autoTracks;

        /// <summary>
        /// -1 means no track is selected. When a part is also selected, the Add, Remove, Up and
        /// Down buttons act on that part; when only a track is selected, they act on the whole
        /// track.
        /// </summary>
        private int selectedTrackIndex = -1;
        /// <summary>
        /// Only meaningful together with selectedTrackIndex: it indexes that track's PartIDs and is
        /// reset to -1 whenever the selected track changes.
        /// </summary>
        private int selectedPartIndex = -1;

        public AllExportWindow()
        {
            InitializeComponent();

            autoTracks = Track.Generate(MainWindow.Model.Editor.Score);

            // Runs against the current score before the first InitView, so the stored tracks are
            // checked against this score before any of them are shown or exported.
            MainWindow.Model.ExportSetting.RemoveInvalidPartReferences(MainWindow.Model.Editor.Score);

            // Opens the custom tab when saved tracks exist and the auto tab (index 1) otherwise.
            tabs.SelectedIndex = MainWindow.Model.ExportSetting.Tracks.Count > 0 ? 0 : 1;

            InitView();

            // With a track selected, a new part entry that defaults to the score's first part is
            // appended to the end of that track, even when a part is selected, and the new entry
            // becomes selected. With no track selected, a new track holding that part is created
            // and selected, along with its first part.
            buttonAdd.Click += (_, _) =>
            {
                if (selectedTrackIndex != -1)
                {
                    MainWindow.Model.ExportSetting.Tracks[selectedTrackIndex].PartIDs.Add(MainWindow.Model.Editor.Score.Parts.First().ID);
                    selectedPartIndex = MainWindow.Model.ExportSetting.Tracks[selectedTrackIndex].PartIDs.Count - 1;
                }
                else
                {
                    MainWindow.Model.ExportSetting.Tracks.Add(new TrackModel { Name = Solrivik.Resources.Get("NewTrack"), PartIDs = { MainWindow.Model.Editor.Score.Parts.First().ID } });
                    selectedTrackIndex = MainWindow.Model.ExportSetting.Tracks.Count - 1;
                    selectedPartIndex = 0;
                }
                InitView();
            };
            // Removes the selected part if there is one and otherwise the whole selected track.
            // With nothing selected the click does nothing. After a part is removed its track
            // stays selected.
            buttonRemove.Click += (_, _) =>
            {
                if (selectedTrackIndex != -1 && selectedPartIndex != -1)
                {
                    MainWindow.Model.ExportSetting.Tracks[selectedTrackIndex].PartIDs.RemoveAt(selectedPartIndex);
                    selectedPartIndex = -1;
                    InitView();
                }
                else if (selectedTrackIndex != -1)
                {
                    MainWindow.Model.ExportSetting.Tracks.RemoveAt(selectedTrackIndex);
                    selectedTrackIndex = -1;
                    selectedPartIndex = -1;
                    InitView();
                }
            };

            // Swaps the selected part, or else the selected track, with the item before it and
            // moves the index along with it, so the same item stays selected. At index 0 nothing
            // happens and no rebuild is done.
            buttonUp.Click += (_, _) =>
            {
                if (selectedTrackIndex != -1 && selectedPartIndex != -1)
                {
                    if (selectedPartIndex > 0)
                    {
                        var part = MainWindow.Model.ExportSetting.Tracks[selectedTrackIndex].PartIDs[selectedPartIndex - 1];
                        MainWindow.Model.ExportSetting.Tracks[selectedTrackIndex].PartIDs[selectedPartIndex - 1] = MainWindow.Model.ExportSetting.Tracks[selectedTrackIndex].PartIDs[selectedPartIndex];
                        MainWindow.Model.ExportSetting.Tracks[selectedTrackIndex].PartIDs[selectedPartIndex] = part;
                        selectedPartIndex--;
                        InitView();
                    }
                }
                else if (selectedTrackIndex != -1)
                {
                    if (selectedTrackIndex > 0)
                    {
                        var track = MainWindow.Model.ExportSetting.Tracks[selectedTrackIndex - 1];
                        MainWindow.Model.ExportSetting.Tracks[selectedTrackIndex - 1] = MainWindow.Model.ExportSetting.Tracks[selectedTrackIndex];
                        MainWindow.Model.ExportSetting.Tracks[selectedTrackIndex] = track;
                        selectedTrackIndex--;
                        InitView();
                    }
                }
            };

            // Mirror of the Up button. For example, with 3 parts and selectedPartIndex 2, the
            // check 3 < 3 fails, so the last entry does not move.
            buttonDown.Click += (_, _) =>
            {
                if (selectedTrackIndex != -1 && selectedPartIndex != -1)
                {
                    if (selectedPartIndex + 1 < MainWindow.Model.ExportSetting.Tracks[selectedTrackIndex].PartIDs.Count)
                    {
                        var part = MainWindow.Model.ExportSetting.Tracks[selectedTrackIndex].PartIDs[selectedPartIndex + 1];
                        MainWindow.Model.ExportSetting.Tracks[selectedTrackIndex].PartIDs[selectedPartIndex + 1] = MainWindow.Model.ExportSetting.Tracks[selectedTrackIndex].PartIDs[selectedPartIndex];
                        MainWindow.Model.ExportSetting.Tracks[selectedTrackIndex].PartIDs[selectedPartIndex] = part;
                        selectedPartIndex++;
                        InitView();
                    }
                }
                else if (selectedTrackIndex != -1)
                {
                    if (selectedTrackIndex + 1 < MainWindow.Model.ExportSetting.Tracks.Count)
                    {
                        var track = MainWindow.Model.ExportSetting.Tracks[selectedTrackIndex + 1];
                        MainWindow.Model.ExportSetting.Tracks[selectedTrackIndex + 1] = MainWindow.Model.ExportSetting.Tracks[selectedTrackIndex];
                        MainWindow.Model.ExportSetting.Tracks[selectedTrackIndex] = track;
                        selectedTrackIndex++;
                        InitView();
                    }
                }
            };

            // Only drops the selection and leaves the model unchanged; a following Add then
            // creates a new track instead of extending one.
            buttonClear.Click += (_, _) =>
            {
                selectedTrackIndex = -1;
                selectedPartIndex = -1;
                InitView();
            };

            buttonExport.Click += ExportButtonClicked;

            buttonClose.Click += (s, e) => Close();
        }

        /// <summary>
        /// Discards and recreates all rows on every call, so control state survives only through
        /// the model and the two selection indexes. It also rebuilds both list views and resets
        /// their selection to the first row, so any edit on the custom tab sends the auto and part
        /// lists back to their first item.
        /// </summary>
        private void InitView()
        {
            panelCustom.Children.Clear();
            for (var t = 0; t < MainWindow.Model.ExportSetting.Tracks.Count; t++)
            {
                var track = MainWindow.Model.ExportSetting.Tracks[t];
                // Every track radio shares group "g0" and every part radio in all tracks shares
                // "g1", so at most one part is checked in the whole window. IsChecked is set
                // before the Checked handler is attached, so building the rows does not fire the
                // handler and start another rebuild.
                var optionTrack = new RadioButton { GroupName = "g0", VerticalAlignment = VerticalAlignment.Center, IsChecked = selectedTrackIndex == t };
                // A for-loop variable is a single variable shared by all iterations; without this
                // copy every handler would see the final value of t, which equals Tracks.Count.
                var trackIndex = t;
                optionTrack.Checked += (_, _) =>
                {
                    selectedTrackIndex = trackIndex;
                    selectedPartIndex = -1;
                    InitView();
                };
                var textTrack = new TextBox { Text = track.Name, Width = 200 };
                // Writes the name straight into the TrackModel without calling InitView, so typing
                // does not recreate the text box under the cursor.
                textTrack.TextChanged += (_, _) =>
                {
                    track.Name = textTrack.Text;
                };
                var panelTrack = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 2) };
                panelTrack.Children.Add(optionTrack);
                panelTrack.Children.Add(textTrack);

                var panelParts = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(25, 0, 0, 2) };

                for (var i = 0; i < track.PartIDs.Count; i++)
                {
                    // Checked only when both the part index and its owning track match the
                    // selection, because part indexes repeat across tracks.
                    var optionPart = new RadioButton { GroupName = "g1", VerticalAlignment = VerticalAlignment.Center, IsChecked = selectedPartIndex == i && selectedTrackIndex == t };
                    // Copied for the same reason as trackIndex: the closures below need this
                    // iteration's value.
                    var partIndex = i;
                    optionPart.Checked += (_, _) =>
                    {
                        selectedPartIndex = partIndex;
                        selectedTrackIndex = trackIndex;
                        InitView();
                    };
                    var comboPart = new ComboBox { Width = 200, VerticalAlignment = VerticalAlignment.Center };
                    comboPart.SelectionChanged += (_, _) =>
                    {
                        track.PartIDs[partIndex] = ((comboPart.SelectedItem as StackPanel)!.Tag as string)!;
                    };
                    foreach (var part in MainWindow.Model.Editor.Score.Parts)
                    {
                        var partItem = new StackPanel { Orientation = Orientation.Horizontal };
                        partItem.Children.Add(new Ellipse { Width = 9, Height = 9, Fill = GradationBrush.From(part.Color), Margin = new Thickness(0, 0, 2, 0) });
                        partItem.Children.Add(new TextBlock { Text = part.Name + " / " + part.Instrument });
                        partItem.Tag = part.ID;
                        comboPart.Items.Add(partItem);
                        // When no part in the score has this ID, the combo box is left with no
                        // selection, and the stored ID stays as it is.
                        if (track.PartIDs[i] == part.ID)
                        {
                            comboPart.SelectedItem = partItem;
                        }
                    }

                    var panelPart = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 2) };
                    panelPart.Children.Add(optionPart);
                    panelPart.Children.Add(comboPart);
                    panelParts.Children.Add(panelPart);
                }

                panelCustom.Children.Add(panelTrack);
                panelCustom.Children.Add(panelParts);
            }

            // Each label is the localized "Track" followed by the name of each role that is
            // present, in the order melody, chord 1, chord 2, chorus. For example, a track with
            // only a melody and one chord gives "Track/<melody>/<chord1>".
            listViewAuto.Items.Clear();
            foreach (var track in autoTracks)
            {
                var item = Solrivik.Resources.Get("Track");
                if (track.Melody is not null)
                {
                    item += "/" + track.Melody.Name;
                }
                if (track.Chord1 is not null)
                {
                    item += "/" + track.Chord1.Name;
                }
                if (track.Chord2 is not null)
                {
                    item += "/" + track.Chord2.Name;
                }
                if (track.Chorus is not null)
                {
                    item += "/" + track.Chorus.Name;
                }
                listViewAuto.Items.Add(item);
            }
            if (listViewAuto.Items.Count > 0)
            {
                listViewAuto.SelectedIndex = 0;
            }

            listViewPart.Items.Clear();
            // Rows follow the order of Score.Parts, so the export uses listViewPart.SelectedIndex
            // directly as an index into Parts.
            for (var i = 0; i < MainWindow.Model.Editor.Score.Parts.Count; i++)
            {
                var item = Solrivik.Resources.Get("Part") + "/" + MainWindow.Model.Editor.Score.Parts[i].Name + "/";
                if (MainWindow.Model.Editor.Score.Parts[i].Type == PartType.Melody)
                {
                    item += Solrivik.Resources.Get("Melody");
                }
                else if (MainWindow.Model.Editor.Score.Parts[i].Type == PartType.Root)
                {
                    item += Solrivik.Resources.Get("Root");
                }
                else if (MainWindow.Model.Editor.Score.Parts[i].Type == PartType.Chord)
                {
                    item += Solrivik.Resources.Get("Chord");
                }
                else if (MainWindow.Model.Editor.Score.Parts[i].Type == PartType.Chorus)
                {
                    item += Solrivik.Resources.Get("Chorus");
                }
                else if (MainWindow.Model.Editor.Score.Parts[i].Type == PartType.NoScale)
                {
                    item += Solrivik.Resources.Get("NoScale");
                }
                else
                {
                    // A part type outside the five handled here stops the rebuild with an
                    // exception that is not caught in this class.
                    throw new InvalidOperationException();
                }
                listViewPart.Items.Add(item);
            }
            if (listViewPart.Items.Count > 0)
            {
                listViewPart.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Exports from the visible tab. Clipboard ExternalExceptions are ignored, and the status
        /// line still reports completion.
        /// </summary>
        private void ExportButtonClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                if (tabs.SelectedIndex == 0)//仕様に合わせてカスタム出力
                {
                    // With no tracks defined, the click does nothing.
                    if (MainWindow.Model.ExportSetting.Tracks.Count == 0)
                    {
                        return;
                    }

                    // With no track selected, the first track is selected and exported.
                    if (selectedTrackIndex == -1)
                    {
                        selectedTrackIndex = 0;
                        InitView();
                    }
                    // An empty track is not exported. The click only moves the selection past it,
                    // when a next track exists, so the next click exports that track.
                    if (MainWindow.Model.ExportSetting.Tracks[selectedTrackIndex].PartIDs.Count == 0)
                    {
                        if (selectedTrackIndex + 1 < MainWindow.Model.ExportSetting.Tracks.Count)
                        {
                            selectedTrackIndex++;
                            InitView();
                        }
                        return;
                    }
                    var parts = new List<Part>();
                    var tempos = new List<SortedDictionary<int, int>>();
                    var count = 0;
                    foreach (var id in MainWindow.Model.ExportSetting.Tracks[selectedTrackIndex].PartIDs)
                    {
                        var part = MainWindow.Model.Editor.Score.Parts.First(p => p.ID == id);
                        parts.Add(part);
                        // Only the first part and any Chorus parts get the score's tempos; the
                        // others get empty maps. For example, parts [Melody, Chord, Chorus] give
                        // tempos [score, empty, score].
                        tempos.Add((count == 0 || part.Type == PartType.Chorus) ? MainWindow.Model.Editor.Score.Tempos : new SortedDictionary<int, int>());
                        count++;
                    }

                    // The tempo check covers only the first part and its tempo map. A result of 0
                    // or more is a bar number, and answering anything but Yes cancels the export.
                    var bar = TempoChecker.GetBarOfInvalidTempo(parts[0], tempos[0], MainWindow.Model.Editor.Score.Beats);
                    if (bar >= 0 && MessageBox.Show(MainWindow.Instance, string.Format(Solrivik.Resources.Get("TempoIgnoreWarn"), bar), Solrivik.Resources.Get("Question"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    {
                        return;
                    }

                    var mml = Mml.ToMml(parts, tempos, true);
                    try
                    {
                        System.Windows.Clipboard.SetText(mml);
                    }
                    catch (System.Runtime.InteropServices.ExternalException) { }
                    textMessage.Text = Solrivik.Resources.Get("ExportCompleted") + MainWindow.Model.ExportSetting.Tracks[selectedTrackIndex].Name;

                    // Advancing after each export lets repeated clicks copy the tracks one by one;
                    // the last track stays selected. A selected part belonged to the track left
                    // behind, so the selection drops it.
                    if (selectedTrackIndex + 1 < MainWindow.Model.ExportSetting.Tracks.Count)
                    {
                        selectedTrackIndex++;
                        selectedPartIndex = -1;
                        InitView();
                    }
                }
                else if (tabs.SelectedIndex == 1)
                {
                    if (listViewAuto.SelectedIndex < 0)
                    {
                        return;
                    }

                    // The index is valid for autoTracks because the list rows were built from it
                    // in the same order.
                    var melody = autoTracks[listViewAuto.SelectedIndex].Melody;
                    var chord1 = autoTracks[listViewAuto.SelectedIndex].Chord1;
                    var chord2 = autoTracks[listViewAuto.SelectedIndex].Chord2;
                    var chorus = autoTracks[listViewAuto.SelectedIndex].Chorus;
                    // Without a chorus, three parts are exported and only the melody carries the
                    // score's tempos.
                    if (chorus is null)
                    {
                        // When there is no melody, -1 skips the warning.
                        var melodyBar = melody is not null ? TempoChecker.GetBarOfInvalidTempo(melody, MainWindow.Model.Editor.Score.Tempos, MainWindow.Model.Editor.Score.Beats) : -1;
                        if (melodyBar >= 0 && MessageBox.Show(MainWindow.Instance, string.Format(Solrivik.Resources.Get("TempoIgnoreWarn"), melodyBar), Solrivik.Resources.Get("Question"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                        {
                            return;
                        }

                        var mml = Mml.ToMml(
                            new List<Part>() { melody!, chord1!, chord2! },
                            new List<SortedDictionary<int, int>>() { MainWindow.Model.Editor.Score.Tempos, new(), new() },
                            true);
                        try
                        {
                            System.Windows.Clipboard.SetText(mml);
                        }
                        catch (System.Runtime.InteropServices.ExternalException) { }
                    }
                    else
                    {
                        // With a chorus, both the melody and the chorus carry the score's tempos
                        // and both are checked.
                        var melodyBar = melody is not null ? TempoChecker.GetBarOfInvalidTempo(melody, MainWindow.Model.Editor.Score.Tempos, MainWindow.Model.Editor.Score.Beats) : -1;
                        var chorusBar = chorus is not null ? TempoChecker.GetBarOfInvalidTempo(chorus, MainWindow.Model.Editor.Score.Tempos, MainWindow.Model.Editor.Score.Beats) : -1;
                        // The warning shows the larger of the two bars; for example, melody 3 and
                        // chorus -1 give bar 3.
                        var bar = Math.Max(melodyBar, chorusBar);
                        if (bar >= 0 && MessageBox.Show(MainWindow.Instance, string.Format(Solrivik.Resources.Get("TempoIgnoreWarn"), bar), Solrivik.Resources.Get("Question"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                        {
                            return;
                        }

                        var mml = Mml.ToMml(
                            new List<Part>() { melody!, chord1!, chord2!, chorus },
                            new List<SortedDictionary<int, int>>() { MainWindow.Model.Editor.Score.Tempos, new(), new(), MainWindow.Model.Editor.Score.Tempos },
                            true);
                        try
                        {
                            System.Windows.Clipboard.SetText(mml);
                        }
                        catch (System.Runtime.InteropServices.ExternalException) { }
                    }
                    textMessage.Text = Solrivik.Resources.Get("ExportCompleted") + listViewAuto.SelectedItem;

                    // Moves to the next row but stays on the last one, and scrolls it into view so
                    // that repeated clicks visibly step through the list.
                    if (listViewAuto.SelectedIndex + 1 < listViewAuto.Items.Count)
                    {
                        listViewAuto.SelectedIndex++;
                    }
                    listViewAuto.ScrollIntoView(listViewAuto.SelectedItem);
                }
                else
                {
                    if (listViewPart.SelectedIndex < 0)
                    {
                        return;
                    }

                    // Single-part export converts the part alone, with no tempo map and no tempo
                    // warning.
                    var mml = Mml.ToMmlEvent(MainWindow.Model.Editor.Score.Parts[listViewPart.SelectedIndex], true);
                    try
                    {
                        System.Windows.Clipboard.SetText(mml);
                    }
                    catch (System.Runtime.InteropServices.ExternalException) { }
                    textMessage.Text = Solrivik.Resources.Get("ExportCompleted") + listViewPart.SelectedItem;

                    // Steps through the part list in the same way as the auto list above.
                    if (listViewPart.SelectedIndex + 1 < listViewPart.Items.Count)
                    {
                        listViewPart.SelectedIndex++;
                    }
                    listViewPart.ScrollIntoView(listViewPart.SelectedItem);
                }
            }
            catch (FormatException ex)
            {
                // A FormatException thrown anywhere in the export ends it and shows its message in
                // the status line; other exceptions are not caught here.
                textMessage.Text = ex.Message;
            }
        }
    }
}
