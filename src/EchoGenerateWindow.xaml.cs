/*
 * Copies the selected notes of one part into another part as a quieter, delayed echo. The
 * constructor fills the target list, and the OK handler turns the target part into per-step slots,
 * writes the echo, turns the slots back into notes and then pads every part's length.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Win32;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace Solrivik
{
    public partial class EchoGenerateWindow : Window
    {
        public EchoGenerateWindow()
        {
            InitializeComponent();

            // Only parts with no selected note are offered, so the part holding the selection
            // cannot be a target.
            foreach (Part part in from Part p in MainWindow.Model.Editor.Score.Parts where !p.Notes.Any(n => n.Selected) select p)
            {
                Ellipse ellipse = new Ellipse() { Width = 10, Height = 10 };
                ellipse.Fill = GradationBrush.From(part.Color);
                ellipse.Margin = new Thickness(0, 0, 5, 0);
                TextBlock text = new TextBlock() { Text = part.Name + " / " + part.Instrument, VerticalAlignment = VerticalAlignment.Center };
                comboPart.Items.Add(new StackPanel() { Orientation = Orientation.Horizontal, Children = { ellipse, text }, Tag = part });
            }

            // With no eligible part nothing is selected, and OK then only closes the window.
            if (comboPart.Items.Count > 0)
            {
                comboPart.SelectedIndex = 0;
            }

            buttonOk.Click += (s, e) =>
            {
                if (comboPart.SelectedIndex >= 0)
                {
                    Part selectedPart = (comboPart.SelectedItem as StackPanel).Tag as Part;
                    List<Note> bucket = BucketModel.PartToBucket(selectedPart.Notes);

                    int delay = 0;
                    // The delay is the numeric value of the NoteType whose order matches the
                    // chosen delay entry, or 0 if none matches.
                    foreach (NoteType type in Enum.GetValues(typeof(NoteType)))
                    {
                        if (type.GetOrder() == comboDelay.SelectedIndex)
                        {
                            delay = (int)type;
                            break;
                        }
                    }

                    Part sourcePart = MainWindow.Model.Editor.Score.Parts.First(p => p.Notes.Any(n => n.Selected));

                    // index is the step where each note starts and advances by every note's
                    // length, rests included, so it lines up with the bucket.
                    int index = 0;
                    foreach (Note note in sourcePart.Notes)
                    {
                        if (!note.IsRest)
                        {
                            if (note.Selected)
                            {
                                // One shared length 1 Note at half volume fills each step the
                                // original covers, e.g. a length 2 note at index 4 with delay 3
                                // fills steps 7 and 8.
                                Note n = new Note() { Editing = false, IsRest = false, Key = note.Key, Length = 1, Selected = false, Volume = note.Volume / 2 };
                                for (int i = 0; i < note.Length; i++)
                                {
                                    //Echo生成先の長さが不足している場合は延長する
                                    while (index + delay + i >= bucket.Count) { bucket.Add(null); }
                                    bucket[index + delay + i] = n;
                                }
                            }
                        }
                        index += note.Length;
                    }

                    selectedPart.Notes = BucketModel.BucketToPart(bucket);

                    //長さが足りない場合は延長しておく
                    BucketModel.CeilingPartsLengthToLongest(MainWindow.Model.Editor.Score);
                    BucketModel.CeilingPartsLengthToBarSize(MainWindow.Model.Editor.Score);
                }

                Close();
            };

            buttonCancel.Click += (s, e) =>
            {
                Close();
            };
        }
    }
}
