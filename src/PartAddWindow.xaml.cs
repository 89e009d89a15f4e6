/*
 * Dialog that builds a new part from the user's choices and appends it to the open score. The
 * constructor fills the instrument list and seeds the color button and panpot label. The color and
 * slider handlers keep the color field and the label in step. OKClicked then reads the controls
 * into a Part, gives it an ID, adds it to Score.Parts, makes it the active part and closes. Cancel
 * closes without touching the score.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using forms = System.Windows.Forms;

namespace Solrivik
{
    public partial class PartAddWindow : Window
    {
        #region Initialize

        /// <summary>
        /// Drawn from the shared PartColor rotation when the window is built, so even a cancelled
        /// dialog advances the palette.
        /// </summary>
        Rgb color = PartColor.Generate();

        public PartAddWindow()
        {
            // XAML
            InitializeComponent();


            // MIDI instrument
            comboInstrument.ItemsSource = Instruments.All;
            comboInstrument.SelectedItem = MainWindow.GetDefaultInstrument();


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
            sliderPanpot.Value = 64;
            sliderPanpot.ValueChanged += delegate
            {
                textPanpot.Text = ToPanpotString((int)sliderPanpot.Value);
            };
            // Set by hand because the handler is attached only after the slider was set to 64, so
            // that assignment updated no label.
            textPanpot.Text = ToPanpotString(64);
        }

        /// <summary>
        /// 64 is the centre; e.g. 40 gives "L +24" and 100 gives "R +36".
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


        private void OKClicked(object sender, RoutedEventArgs e)
        {
            // The radio buttons are tested in order, and any state with none of the first four
            // checked falls back to NoScale.
            var part = new Part
            {
                Name = textName.Text,
                Type =
                    radioMelody.IsChecked == true ? PartType.Melody :
                    radioRoot.IsChecked == true ? PartType.Root :
                    radioChord.IsChecked == true ? PartType.Chord :
                    radioChorus.IsChecked == true ? PartType.Chorus :
                    PartType.NoScale,
                Instrument = comboInstrument.SelectedItem.ToString(),
                Color = color,
                Invisible = false,
                Mute = false,
                Panpot = (int)sliderPanpot.Value,
            };
            part.SetID();
            MainWindow.Model.Editor.Score.Parts.Add(part);
            BucketModel.CeilingPartsLengthToBarSize(MainWindow.Model.Editor.Score);
            // Count - 1 is the last index after the Add above.
            MainWindow.Model.Editor.ActivePart = MainWindow.Model.Editor.Score.Parts.Count - 1;
            Close();
        }

        private void CancelClicked(object sender, RoutedEventArgs e)
        {
            Close();
        }

        #endregion
    }
}
