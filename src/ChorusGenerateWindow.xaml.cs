/*
 * Dialog that writes a harmony line into another part: for each selected note it places a note
 * shifted by the chosen interval into the target part at the same time position. The combo box
 * lists only parts with no selected note, and the source is the first part that has one. The OK
 * handler edits the target in its bucket form, slot by slot, and DetermineKey picks each key from
 * the degree, direction and correction controls.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Solrivik;

/// <summary>
/// ChorusGenerateWindow.xaml の相互作用ロジック
/// </summary>
public partial class ChorusGenerateWindow : Window
{
    public ChorusGenerateWindow()
    {
        InitializeComponent();

        // Each item keeps its Part in Tag, which the OK handler reads back.
        foreach (Part part in MainWindow.Model.Editor.Score.Parts.Where(p => !p.Notes.Any(n => n.Selected)))
        {
            Ellipse ellipse = new Ellipse() { Width = 10, Height = 10, Fill = GradationBrush.From(part.Color), Margin = new Thickness(0, 0, 5, 0) };
            TextBlock partName = new TextBlock() { Text = part.Name + " / " + part.Instrument, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            comboPart.Items.Add(new StackPanel() { Orientation = Orientation.Horizontal, Children = { ellipse, partName }, Tag = part });
        }
        if (comboPart.Items.Count > 0)
        {
            comboPart.SelectedIndex = 0;
        }

        buttonOk.Click += (s, e) =>
        {
            if (comboPart.SelectedIndex >= 0)
            {
                Part part = (comboPart.SelectedItem as StackPanel).Tag as Part;
                List<Note> bucket = BucketModel.PartToBucket(part.Notes);
                // First throws if no part has a selected note, so a selection must exist when OK
                // is clicked.
                Part src = MainWindow.Model.Editor.Score.Parts.First(p => p.Notes.Any(n => n.Selected));

                // position counts slots from the part's start and grows by every note's Length,
                // rests and unselected notes included, so it stays aligned with the target bucket.
                int position = 0;
                foreach (Note n in src.Notes)
                {
                    if (!n.IsRest && n.Selected)
                    {
                        // One length-1 note fills every slot the source note covered: a source
                        // note of Length 3 writes the same instance into slots position to
                        // position+2, replacing what the target held there. BucketToPart then
                        // turns the slots back into the part's notes.
                        Note note = new Note() { Editing = false, IsRest = false, Key = DetermineKey(n.Key), Length = 1, Selected = false, Volume = n.Volume };
                        for (int i = 0; i < n.Length; i++)
                        {
                            bucket[position + i] = note;
                        }
                    }
                    position += n.Length;
                }

                part.Notes = BucketModel.BucketToPart(bucket);
            }

            Close();
        };

        buttonCancel.Click += (s, e) =>
        {
            Close();
        };
    }

    /// <summary>
    /// Maps the degree label to two semitone counts: nearDegree, the interval normally used, and
    /// sharpDegree, the alternative used when correction is on and IsSharp flags the near key. For
    /// Major3 upward, near is srcKey+4 and the alternative srcKey+3; radioLower makes both steps
    /// negative. A result outside 0 to NumKeys-1 falls back to srcKey, and an unknown label throws.
    /// </summary>
    private int DetermineKey(int srcKey)
    {
        string degText = (comboDegree.SelectedItem as ComboBoxItem).Content.ToString();
        int nearDegree = 0, sharpDegree = 0;
        if (degText == Resources.Get("Minor3"))
        {
            nearDegree = 3;
            sharpDegree = 4;
        }
        else if (degText == Resources.Get("Major3"))
        {
            nearDegree = 4;
            sharpDegree = 3;
        }
        else if (degText == Resources.Get("Perfect4"))
        {
            nearDegree = 5;
            sharpDegree = 4;
        }
        else if (degText == Resources.Get("Perfect5"))
        {
            nearDegree = 7;
            sharpDegree = 5;
        }
        else if (degText == Resources.Get("Minor6"))
        {
            nearDegree = 8;
            sharpDegree = 9;
        }
        else if (degText == Resources.Get("Major6"))
        {
            nearDegree = 9;
            sharpDegree = 8;
        }
        else if (degText == Resources.Get("Perfect8"))
        {
            nearDegree = 12;
            sharpDegree = 12;
        }
        else throw new InvalidOperationException();

        int near = srcKey + nearDegree * (radioLower.IsChecked == true ? -1 : 1);
        int sharp = srcKey + sharpDegree * (radioLower.IsChecked == true ? -1 : 1);
        if (checkCorrect.IsChecked == true)
        {
            if (!Pitch.IsSharp(near + MainWindow.Model.SongProperty.TransposeToC))
            {
                return (0 <= near && near < Pitch.NumKeys) ? near : srcKey;
            }
            else
            {
                return (0 <= sharp && sharp < Pitch.NumKeys) ? sharp : srcKey;
            }
        }
        else
        {
            return (0 <= near && near < Pitch.NumKeys) ? near : srcKey;
        }
    }
}
