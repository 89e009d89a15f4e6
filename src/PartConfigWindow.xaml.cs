/*
 * Dialog that edits an existing part in place. The constructor copies the part's name, type,
 * instrument, color and panpot into the controls, keeping the color in a field that the color
 * button may replace. OKClicked writes every control back to the same Part object. Cancel closes
 * and leaves the part as it was.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;
using forms = System.Windows.Forms;

namespace Solrivik
{
    public partial class PartConfigWindow : Window
    {
        #region Initialize

        int partIndex;
        Rgb color;

        /// <summary>
        /// partIndex is an index into Score.Parts; it is read here and again on OK, so the list must not
        /// shift while the dialog is open.
        /// </summary>
        public PartConfigWindow(int partIndex)
        {
            // XAML
            InitializeComponent();

            this.partIndex = partIndex;

            // The handler below assigns a new Rgb to this field rather than changing it, so the
            // part's own color changes only in OKClicked.
            color = MainWindow.Model.Editor.Score.Parts[partIndex].Color;


            // Name
            textName.Text = MainWindow.Model.Editor.Score.Parts[partIndex].Name;


            // Part type
            switch (MainWindow.Model.Editor.Score.Parts[partIndex].Type)
            {
                case PartType.Melody: radioMelody.IsChecked = true; break;
                case PartType.Root: radioRoot.IsChecked = true; break;
                case PartType.Chord: radioChord.IsChecked = true; break;
                case PartType.Chorus: radioChorus.IsChecked = true; break;
                case PartType.NoScale: radioNoScale.IsChecked = true; break;
                // A PartType value outside these five stops the dialog from opening with an
                // InvalidOperationException.
                default: throw new InvalidOperationException();
            }

            // MIDI instrument
            comboInstrument.ItemsSource = Instruments.All;
            comboInstrument.SelectedItem = MainWindow.Model.Editor.Score.Parts[partIndex].Instrument;


            // Color
            buttonColor.Background = GradationBrush.From(color);
            buttonColor.Click += (s, e) =>
            {
                var dialog = new forms.ColorDialog() { Color = System.Drawing.Color.FromArgb(color.R, color.G, color.B) };
                if (dialog.ShowDialog() == forms.DialogResult.OK)
                {
                    color = new Rgb { R = dialog.Color.R, G = dialog.Color.G, B = dialog.Color.B };
                    buttonColor.Background = GradationBrush.From(color);
                }
            };


            // Panpot
            sliderPanpot.Value = MainWindow.Model.Editor.Score.Parts[partIndex].Panpot;
            sliderPanpot.ValueChanged += delegate
            {
                textPanpot.Text = ToPanpotString((int)sliderPanpot.Value);
            };
            // Filled from the stored panpot because the handler was attached after the slider took
            // that value, so no label update ran.
            textPanpot.Text = ToPanpotString(MainWindow.Model.Editor.Score.Parts[partIndex].Panpot);
        }

        /// <summary>
        /// Same mapping as when adding a part: 64 shows "+/- 0", 70 shows "R +6", 10 shows "L +54".
        /// </summary>
        static string ToPanpotString(int value)
        {
            if (value < 64)
                return "L +" + (64 - value);
            else if (value == 64)
                return "+/- 0";
            else
                return "R +" + (value - 64);
        }


        /// <summary>
        /// Unlike adding a part, editing assigns no new ID, does not resize part lengths and leaves
        /// the active part as it is.
        /// </summary>
        private void OKClicked(object sender, RoutedEventArgs e)
        {
            var part = MainWindow.Model.Editor.Score.Parts[this.partIndex];
            part.Name = textName.Text;
            // With none of the first four radios checked, the part becomes NoScale.
            part.Type =
                radioMelody.IsChecked == true ? PartType.Melody :
                radioRoot.IsChecked == true ? PartType.Root :
                radioChord.IsChecked == true ? PartType.Chord :
                radioChorus.IsChecked == true ? PartType.Chorus :
                PartType.NoScale;
            part.Instrument = comboInstrument.SelectedItem.ToString();
            part.Color = color;
            part.Panpot = (int)sliderPanpot.Value;
            Close();
        }

        private void CancelClicked(object sender, RoutedEventArgs e)
        {
            // Closes without writing, so edits in the controls and any color picked are discarded.
            Close();
        }

        #endregion
    }
}
