using System.Linq;
using System.Threading;
using System.Windows;

namespace Solrivik;

/// <summary>
/// Writes one of the progression presets into the editor's Chord parts from the bar of the
/// cursor, each chord lasting the chosen number of bars.
/// </summary>
public partial class ProgressionWizardWindow : Window
{
    public ProgressionWizardWindow()
    {
        InitializeComponent();
        listProgressions.ItemsSource = MainWindow.Model.ProgressionSetting.Progressions;
        listProgressions.SelectedIndex = 0;
        for (var i = 1; i <= 8; i++)
            comboBars.Items.Add(i);
        comboBars.SelectedIndex = 0;

        buttonPlay.Click += async (_, _) =>
        {
            if (listProgressions.SelectedItem is not ChordProgression progression) return;

            // The preview is a score of its own: one empty Chord part in the default instrument,
            // which the writer lengthens and adds to as the progression needs.
            var score = new Score();
            score.SetInitialValue();
            score.Parts.RemoveAll(p => p.Type != PartType.Chord);
            score.Parts[0].Notes.Clear();
            score.Parts[0].Instrument = MainWindow.GetDefaultInstrument();
            ProgressionWriter.Write(score, progression, 0, (int)comboBars.SelectedItem,
                MainWindow.Model.Editor.DefaultVolume, PartColor.Generate);

            if (MainWindow.Model.OtherSetting.SourceMode == SourceMode.Wave)
            {
                (short[] left, short[] right) = await Sound.ScoreToWaveformAsync(score, new CancellationTokenSource());
                await Sound.PlayWaveformAsync(left, right);
            }
            else
            {
                await Sound.PlayMidiAsync(score, 0);
            }
        };

        buttonOk.Click += (_, _) =>
        {
            if (listProgressions.SelectedItem is ChordProgression progression)
            {
                var score = MainWindow.Model.Editor.Score;
                // A cursor at the end of the score starts a new bar after the last one.
                var bar = BucketModel.TickToBar(MainWindow.Model.Editor.Cursor, score);
                if (bar < 0)
                    bar = BucketModel.TickToBar(BucketModel.CountTotalTicks(score.Parts.First()) - 1, score) + 1;
                ProgressionWriter.Write(score, progression, bar, (int)comboBars.SelectedItem,
                    MainWindow.Model.Editor.DefaultVolume, PartColor.Generate);
            }

            Close();
        };

        buttonCancel.Click += (_, _) => Close();
    }
}
