using System.Windows;

namespace Solrivik;

/// <summary>
/// Moves the editor's notes, the selected ones when some are selected, up or down by up to an
/// octave.
/// </summary>
public partial class TransposeWindow : Window
{
    public TransposeWindow()
    {
        InitializeComponent();
        for (var i = -12; i <= 12; i++)
            comboSemitones.Items.Add(i);
        comboSemitones.SelectedItem = 0;

        buttonOk.Click += (_, _) =>
        {
            // Nothing moves when a key would leave the keyboard; the window says the limit is
            // reached, as zooming and undo do, and stays open for another choice.
            if (!Transposer.Transpose(MainWindow.Model.Editor.Score, (int)comboSemitones.SelectedItem))
            {
                MessageBox.Show(this, Resources.Get("LimitOver"), Resources.Get("Warning"), MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            Close();
        };
        buttonCancel.Click += (_, _) => Close();
    }
}
