/*
 * Rebuilds the editor window's display areas from the shared Model: the bar-number strip, comment
 * and tempo markers, the playback cursor, and the song, part, chord and operation panels. Each
 * method runs its work inside Dispatcher.Invoke, so it executes on the UI thread and the caller
 * waits until it finishes. Most methods clear a container and rebuild all of its children, while
 * the cursor is created once and then only moved. Timeline positions are tick ×
 * EditorController.PixsOfTick × editorController.ZoomTimes, and each timeline canvas is as wide as
 * the first part's total ticks plus rectKeyPadding.Height, so the strips line up with one another.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Solrivik
{
    public partial class MainWindow
    {
        /// <summary>
        /// Builds one grid column and one numbered, hoverable TextBlock per bar, walking the first
        /// part's length bar by bar and taking each bar's width from the beat in effect.
        /// </summary>
        private void UpdateViewBarNumbers()
        {
            Dispatcher.Invoke(() =>
            {
                // Children and column definitions are both cleared so repeated refreshes do not
                // pile up stale columns or labels.
                gridBarNumber.Children.Clear();
                gridBarNumber.ColumnDefinitions.Clear();

                // Only the first part sets the timeline length, and First() throws if Parts is
                // empty.
                int totalTicks = BucketModel.CountTotalTicks(Model.Editor.Score.Parts.First());
                int j = 0;
                // beat stays null until a Beats entry is found, so the map must have an entry at
                // tick 0, or the first use of beat below throws a NullReferenceException.
                Beat beat = null;
                for (int i = 0; i < totalTicks;)
                {
                    // Beats is looked up only at bar-start ticks, so an entry takes effect only
                    // when its key equals the tick where a bar begins; otherwise the previous beat
                    // carries over.
                    if (Model.Editor.Score.Beats.TryGetValue(i, out Beat beatNext))
                    {
                        beat = beatNext;
                    }

                    // The column width is the bar length in pixels at the current zoom. For
                    // example, a 1920-tick bar at 0.05 pixels per tick and zoom 2 gives 192.
                    float barSizeDrawn = EditorController.PixsOfTick * beat.ToBarSizeInTick() * editorController.ZoomTimes;

                    gridBarNumber.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(barSizeDrawn) });

                    // Both the label's Tag and its menu items' Tags hold the zero-based bar index
                    // j, which identifies the bar being acted on.
                    TextBlock text = new()
                    {
                        Text = j.ToString(),
                        Foreground = Brushes.WhiteSmoke,
                        Tag = j,
                    };
                    text.ContextMenu = new ContextMenu
                    {
                        Items =
                        {
                            new MenuItem
                            {
                                Header = Resources.Get("ChangeBeat"),
                                Foreground = Brushes.Black,
                                Tag = j,
                            },
                            new MenuItem
                            {
                                Header = Resources.Get("RemoveBeat"),
                                Foreground = Brushes.Black,
                                Tag = j,
                            }
                        }
                    };

                    // Column j matches the column definition just added, because one definition
                    // and one label are added per pass.
                    Grid.SetColumn(text, j);
                    _ = gridBarNumber.Children.Add(text);

                    // The hover handlers capture this particular label. Labels are rebuilt on
                    // every refresh, so they need no unsubscribing.
                    text.MouseEnter += (s, e) =>
                    {
                        text.Background = Brushes.SlateGray;
                    };
                    text.MouseLeave += (s, e) =>
                    {
                        text.Background = Brushes.Transparent;
                    };

                    j++;
                    // The loop advances by the current bar's size. For example, a beat of 1920
                    // ticks per bar over 7680 total ticks gives bars 0 to 3.
                    i += beat.ToBarSizeInTick();
                }

                // A trailing column of rectKeyPadding.Height matches the padding added to the
                // timeline canvases' widths, keeping the strip aligned with them.
                gridBarNumber.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(rectKeyPadding.Height) });
            });
        }
        /// <summary>
        /// Redraws every entry in Score.Comments, keyed by tick, as a triangle marker plus a small
        /// text label. Both carry the same Remove and Change menu, tagged with the comment's tick.
        /// </summary>
        private void UpdateViewComments()
        {
            Dispatcher.Invoke(new Action(() =>
            {
                canvasComment.Children.Clear();

                // The canvas is widened to the whole timeline plus padding so that markers near
                // the end stay inside it.
                canvasComment.Width = (BucketModel.CountTotalTicks(Model.Editor.Score.Parts.First()) * EditorController.PixsOfTick * editorController.ZoomTimes) + rectKeyPadding.Height;

                foreach (KeyValuePair<int, string> c in Model.Editor.Score.Comments)
                {
                    // Subtracting 4 centres the 8-pixel-wide marker on the tick. For example, tick
                    // 480 at 0.2 pixels per tick gives 96, so the marker starts at 92.
                    double left = (c.Key * EditorController.PixsOfTick * editorController.ZoomTimes) - 4;

                    Polygon marker = new()
                    {
                        Stroke = Brushes.Gray,
                        Fill = Brushes.SkyBlue,
                        ContextMenu = new ContextMenu
                        {
                            Items =
                            {
                                new MenuItem
                                {
                                    Header = Resources.Get("Remove"),
                                    Tag = c.Key,
                                },
                                new MenuItem
                                {
                                    Header = Resources.Get("Change"),
                                    Tag = c.Key,
                                }
                            }
                        }
                    };
                    // These points form a downward triangle 8 wide and 8 tall whose tip at x = 4
                    // sits exactly over the comment's tick.
                    marker.Points.Add(new Point(0, 0));
                    marker.Points.Add(new Point(8, 0));
                    marker.Points.Add(new Point(4, 8));

                    Canvas.SetTop(marker, 0);
                    Canvas.SetLeft(marker, left);
                    _ = canvasComment.Children.Add(marker);

                    marker.MouseEnter += (s, e) =>
                    {
                        marker.Fill = Brushes.SlateGray;
                    };
                    marker.MouseLeave += (s, e) =>
                    {
                        marker.Fill = Brushes.SkyBlue;
                    };

                    // The label gets its own menu, identical to the marker's and tagged with the
                    // same tick, so right-clicking either one offers the same actions.
                    TextBlock text = new()
                    {
                        Text = c.Value,
                        Foreground = Brushes.WhiteSmoke,
                        FontSize = 8,
                        ContextMenu = new ContextMenu
                        {
                            Items =
                            {
                                new MenuItem
                                {
                                    Header = Resources.Get("Remove"),
                                    Tag = c.Key,
                                },
                                new MenuItem
                                {
                                    Header = Resources.Get("Change"),
                                    Tag = c.Key,
                                }
                            }
                        }
                    };

                    Canvas.SetTop(text, 0);
                    // The label starts 1 pixel past the marker's right edge. With left = 92 the
                    // marker covers 92 to 100 and the text begins at 101.
                    Canvas.SetLeft(text, left + 8 + 1);
                    _ = canvasComment.Children.Add(text);

                    text.MouseEnter += (s, e) =>
                    {
                        text.Background = Brushes.SlateGray;
                    };
                    text.MouseLeave += (s, e) =>
                    {
                        text.Background = Brushes.Transparent;
                    };
                }
            }));
        }
        /// <summary>
        /// Redraws Score.Tempos, which maps ticks to tempo values, as EditorTempo marks on a
        /// freshly cleared canvas.
        /// </summary>
        private void UpdateViewTempos()
        {
            Dispatcher.Invoke(new Action(() =>
            {
                canvasTempo.Children.Clear();

                canvasTempo.Width = (BucketModel.CountTotalTicks(Model.Editor.Score.Parts.First()) * EditorController.PixsOfTick * editorController.ZoomTimes) + rectKeyPadding.Height;

                foreach (KeyValuePair<int, int> t in Model.Editor.Score.Tempos)
                {
                    // Each mark receives both its tempo value and its tick. Remove and Change are
                    // tagged with the tick, while ChangeAll carries no Tag.
                    EditorTempo tempoMark = new()
                    {
                        Tempo = t.Value,
                        Tick = t.Key,

                        ContextMenu = new ContextMenu
                        {
                            Items =
                            {
                                new MenuItem
                                {
                                    Header = Resources.Get("Remove"),
                                    Tag = t.Key,
                                },
                                new MenuItem
                                {
                                    Header = Resources.Get("Change"),
                                    Tag = t.Key,
                                },
                                new MenuItem
                                {
                                    Header = Resources.Get("ChangeAll"),
                                }
                            }
                        }
                    };

                    Canvas.SetTop(tempoMark, 0);
                    // The same 4-pixel left offset as the comment markers puts tempo marks on the
                    // same tick positions.
                    Canvas.SetLeft(tempoMark, (t.Key * EditorController.PixsOfTick * editorController.ZoomTimes) - 4);

                    _ = canvasTempo.Children.Add(tempoMark);
                }
            }));
        }
        /// <summary>
        /// Resizes the cursor canvas and moves the single cursor control to Model.Editor.Cursor,
        /// then lets the editor controller update its own cursor view.
        /// </summary>
        private void UpdateViewCursor()
        {
            Dispatcher.Invoke(new Action(() =>
            {
                canvasCursor.Width = (BucketModel.CountTotalTicks(Model.Editor.Score.Parts.First()) * EditorController.PixsOfTick * editorController.ZoomTimes) + rectKeyPadding.Height;

                // The cursor is created only when the canvas is empty. Later calls reuse it, and
                // the code below treats Children[0] as that cursor.
                if (canvasCursor.Children.Count == 0)
                {
                    _ = canvasCursor.Children.Add(new EditorCursor
                    {
                        ContextMenu = new ContextMenu
                        {
                            Items =
                            {
                                new MenuItem
                                {
                                    Header = Resources.Get("AddTempo"),
                                },
                                new MenuItem
                                {
                                    Header = Resources.Get("AddComment"),
                                },
                            },
                        }
                    });
                }
                float left = Model.Editor.Cursor * EditorController.PixsOfTick * editorController.ZoomTimes;

                Canvas.SetTop(canvasCursor.Children[0], 0);
                // The 5-pixel left shift puts the cursor's position on the tick rather than at its
                // left edge.
                Canvas.SetLeft(canvasCursor.Children[0], left - 5);

                // This runs after positioning and inside the same UI-thread call, so the
                // controller sees the updated cursor placement.
                editorController.UpdateViewCursor();
            }));
        }
        /// <summary>
        /// Copies the song title, the current and total times as mm:ss, the key mode and the
        /// detected key name into their controls.
        /// </summary>
        private void UpdateViewSongProperty()
        {
            Dispatcher.Invoke(() =>
            {
                textTitle.Text = Model.SongProperty.Title;
                // The time is rounded up to whole seconds before it is split, so 59.2 s shows as
                // "01:00".
                textCurrentTime.Text =
                    $"{Math.Truncate(Math.Ceiling(Model.SongProperty.CurrentSeconds) / 60):00}:{Math.Ceiling(Model.SongProperty.CurrentSeconds) % 60:00}";
                // The total time uses the same ceiling-then-split formatting, so a 185.1-second
                // song shows as "03:06".
                textTotalTime.Text =
                    $"{Math.Truncate(Math.Ceiling(Model.SongProperty.TotalSeconds) / 60):00}:{Math.Ceiling(Model.SongProperty.TotalSeconds) % 60:00}";

                // The KeyMode enum value is cast straight to the combo index, so the combo's item
                // order must follow the enum's numeric values.
                comboSongKey.SelectedIndex = (int)Model.SongProperty.KeyMode;
                textDetectedKey.Text = Model.SongProperty.KeyName;
            });
        }
        /// <summary>
        /// Rebuilds one row per score part: a selection radio button, a size readout, a colour dot,
        /// mute and visibility toggle buttons and a "..." button. Every control that acts on a part
        /// is tagged with its index.
        /// </summary>
        private void UpdateViewPartProperty()
        {
            Dispatcher.Invoke(new Action(() =>
            {
                gridParts.Children.Clear();
                gridParts.RowDefinitions.Clear();

                for (int i = 0; i < Model.Editor.Score.Parts.Count; i++)
                {
                    // The shared GroupName "parts" makes the buttons mutually exclusive, and only
                    // the part at Model.Editor.ActivePart starts checked.
                    RadioButton part = new()
                    {
                        Content = Model.Editor.Score.Parts[i].Name,
                        IsChecked = i == Model.Editor.ActivePart,
                        GroupName = "parts",
                        Foreground = Brushes.WhiteSmoke,
                        Margin = new Thickness(0, 0, 10, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        Tag = i,
                    };

                    Grid.SetColumn(part, 0);

                    // The readout takes the form "SizeWithoutTempo (T:SizeWithTempo)", for example
                    // "120 (T:134)".
                    TextBlock numberDisp = new()
                    {
                        Text = Model.Editor.Score.Parts[i].SizeWithoutTempo.ToString() + " (T:" + Model.Editor.Score.Parts[i].SizeWithTempo.ToString() + ")",
                        VerticalAlignment = VerticalAlignment.Center,
                        Foreground = Brushes.WhiteSmoke,
                        Margin = new Thickness(0, 0, 5, 0),
                    };

                    Grid.SetColumn(numberDisp, 1);

                    Ellipse color = new()
                    {
                        Stroke = Brushes.WhiteSmoke,
                        Fill = GradationBrush.From(Model.Editor.Score.Parts[i].Color),
                        Width = 10,
                        Height = 10,
                        Margin = new Thickness(0, 0, 10, 0)
                    };

                    Grid.SetColumn(color, 2);

                    // The icon reflects the part's current Mute flag, and it is refreshed only
                    // when this method rebuilds the rows.
                    RoundButton mute = new()
                    {
                        Content = new System.Windows.Controls.Image() { Source = (Model.Editor.Score.Parts[i].Mute) ? Resources.GetIcon(@"partMute.png") : Resources.GetIcon(@"partActive.png"), Margin = new Thickness(2) },
                        Width = 24,
                        Height = 24,
                        Margin = new Thickness(0, 0, 5, 0),
                        Tag = i,
                    };

                    Grid.SetColumn(mute, 3);

                    RoundButton invisible = new()
                    {
                        Content = new System.Windows.Controls.Image() { Source = (Model.Editor.Score.Parts[i].Invisible) ? Resources.GetIcon(@"imvisible.png") : Resources.GetIcon(@"visible.png"), Margin = new Thickness(2) },
                        Width = 24,
                        Height = 24,
                        Margin = new Thickness(0, 0, 5, 0),
                        Tag = i,
                    };

                    Grid.SetColumn(invisible, 4);

                    RoundButton palette = new()
                    {
                        Content = "...",
                        Width = 24,
                        Height = 24,
                        Margin = new Thickness(0, 0, 5, 0),
                        Tag = i,
                    };

                    Grid.SetColumn(palette, 5);

                    // Layout follows the Grid.SetColumn calls above, not the order of Children.
                    // The star-sized first column takes the leftover width and pushes the other
                    // controls to the right edge.
                    Grid panel = new()
                    {
                        ColumnDefinitions =
                        {
                            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                            new ColumnDefinition { Width = GridLength.Auto },
                            new ColumnDefinition { Width = GridLength.Auto },
                            new ColumnDefinition { Width = GridLength.Auto },
                            new ColumnDefinition { Width = GridLength.Auto },
                            new ColumnDefinition { Width = GridLength.Auto }
                        },
                        Children =
                        {
                            part,
                            color,
                            mute,
                            invisible,
                            palette,
                            numberDisp,
                        },
                        Margin = new Thickness(0, 0, 0, 5)
                    };

                    // Row i lines up with the Auto-height row definition added just below, one per
                    // part, so parts stack in index order.
                    Grid.SetRow(panel, i);

                    gridParts.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
                    gridParts.Children.Add(panel);
                }
            }));
        }
        /// <summary>
        /// Refreshes the chord panel. When waveOnly is true, the name, function and constituent
        /// rows are left alone and only the loudness, waveform and spectrum are updated.
        /// </summary>
        private void UpdateViewChordProperty(bool waveOnly = false)
        {
            Dispatcher.Invoke(() =>
            {
                if (!waveOnly)
                {
                    textChordName.Text = Model.ChordProperty.Name;
                    // A null Denominator shows nothing. Otherwise it is shown as " / " followed by
                    // its value, as in a slash chord.
                    textDenominator.Text = Model.ChordProperty.Denominator == null ? string.Empty : " / " + Model.ChordProperty.Denominator;
                    textInversionNth.Text = Model.ChordProperty.Inversion;
                    textBasicChordName.Text = Model.ChordProperty.BaseName;
                    // Tonic, SubDominant and Dominant map to their resource strings, and any other
                    // function value shows the "Non" string.
                    textChordFunction.Text = Model.ChordProperty.Function == ChordFunction.Tonic ? Resources.Get("Tonic") : Model.ChordProperty.Function == ChordFunction.SubDominant ? Resources.Get("SubDominant") : Model.ChordProperty.Function == ChordFunction.Dominant ? Resources.Get("Dominant") : Resources.Get("Non");

                    panelConstituents.Children.Clear();
                    // Constituents are listed from the highest note key down. Those whose location
                    // resolves to no note get -1 and sort last.
                    foreach (ChordContent constituent in Model.ChordProperty.Contents.OrderByDescending(c => NoteOf(c.Location)?.Key ?? -1))
                    {
                        // When no part is found, a default-constructed colour is used so that the
                        // dot can still be drawn.
                        Part? part = PartOf(constituent.Location);

                        Ellipse partColor = new()
                        {
                            Width = 10,
                            Height = 10,
                            Fill = GradationBrush.From(part is not null ? part.Color : new()),
                            Stroke = Brushes.WhiteSmoke,

                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new(0, 0, 2, 0),
                        };

                        Note? noteThis = NoteOf(constituent.Location);
                        // The name follows the movable-do and transpose-to-C settings. The colour
                        // marks the base constituent in IndianRed, other constituents in
                        // WhiteSmoke and non-constituents in Gray.
                        TextBlock noteName = new()
                        {
                            Text = noteThis is not null ? Pitch.ToName(noteThis.Key, Model.Menubar.IsMovableDo, Model.SongProperty.TransposeToC) : string.Empty,
                            VerticalAlignment = VerticalAlignment.Center,
                            Width = 60,
                            Margin = new(0, 0, 2, 0),
                            Foreground = constituent.IsBaseConstituent ? Brushes.IndianRed : (constituent.IsConstituent ? Brushes.WhiteSmoke : Brushes.Gray),
                        };

                        // The degree is shown in parentheses only when it is positive, so a degree
                        // of 0 leaves the column blank.
                        TextBlock degree = new()
                        {
                            Text = constituent.Degree > 0 ? $"({constituent.Degree})" : string.Empty,
                            VerticalAlignment = VerticalAlignment.Center,
                            Width = 20,
                            FontSize = 9,
                            Foreground = Brushes.WhiteSmoke,
                            Margin = new(0, 0, 2, 0),
                        };

                        TextBlock noteVolume_num = new()
                        {
                            Text = noteThis is not null ? noteThis.Volume.ToString() : string.Empty,
                            VerticalAlignment = VerticalAlignment.Center,
                            Foreground = Brushes.WhiteSmoke,
                            Width = 15,
                        };
                        // The slider snaps to whole steps from 0 to 15 and carries the
                        // constituent's location in its Tag. The handler attached here only
                        // mirrors the value into the number label.
                        Slider noteVolume = new()
                        {
                            Minimum = 0,
                            Maximum = 15,
                            Value = noteThis is not null ? noteThis.Volume : 0,
                            IsSnapToTickEnabled = true,
                            TickFrequency = 1,
                            Width = 100,
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new(0, 0, 2, 0),
                            Tag = constituent.Location,
                        }; noteVolume.ValueChanged += (s, e) => noteVolume_num.Text = noteVolume.Value.ToString();

                        StackPanel panel = new()
                        {
                            Orientation = Orientation.Horizontal,
                            Children =
                            {
                                partColor,
                                noteName,
                                degree,
                                noteVolume,
                                noteVolume_num,
                            },
                            Margin = new(0, 0, 0, 5),
                        };
                        panelConstituents.Children.Add(panel);
                    }
                }

                // A NaN loudness shows "---"; any other value is shown with one decimal place, for
                // example -12.345 as "-12.3".
                textLoudness.Text = double.IsNaN(Model.ChordProperty.Loudness) ? "---" : $"{Model.ChordProperty.Loudness:0.0}";
                imageWave.Source = Model.ChordProperty.WaveImage;
                imageSpectr.Source = Model.ChordProperty.SpectrImage;
            });
        }
        /// <summary>
        /// Syncs the note-length combo, the volume slider and its text label with the editor's
        /// current note type and default volume.
        /// </summary>
        private void UpdateViewOperation()
        {
            Dispatcher.Invoke(new Action(() =>
            {
                // GetOrder supplies the combo index, so the combo's items must follow that order.
                comboNoteLength.SelectedIndex = Model.Editor.NoteType.GetOrder();
                sliderVolume.Value = Model.Editor.DefaultVolume;

                textVolume.Text = Model.Editor.DefaultVolume.ToString();
            }));
        }
    }
}
