/*
 * Stores the key detection mode chosen in the song key combo box, then redraws the keyboard and
 * reruns key detection and the chord, verification and ruler steps that depend on it.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Solrivik;

public partial class MainWindow : Window
{
    private async void SongKeyChanged(object sender, RoutedEventArgs e)
    {
        await semaphoreEvent.WaitAsync();

        try
        {
            // The combo index is cast directly to KeyDetectionMode. The mode is stored even during
            // playback, but the redraw and recalculation wait until a later change.
            Model.SongProperty.KeyMode = (KeyDetectionMode)comboSongKey.SelectedIndex;
            if (Model.Toolbar.Playing)
            {
                return;
            }

            await semaphoreView.WaitAsync();
            try
            {
                UninstallEvents();

                try
                {
                    UpdateViewKeyboard();
                }
                finally
                {
                    InstallEvents();
                }
            }
            finally
            {
                semaphoreView.Release();
            }

            await ExecuteKeyDetectionAndUpdateView();
            ExecuteChordSuggestionAndUpdateView();
            ExecuteChordDetectionAndUpdateView();
            ExecuteVerificationAndUpdateView();
            ExecuteRulerAndUpdateView();
        }
        finally
        {
            semaphoreEvent.Release();
        }
    }
}
