/*
 * Handles the part panel: choosing the active part, toggling mute and visibility, opening the
 * configuration and add dialogs, removing a part, and moving the active part up or down. The
 * buttons carry an int Tag that is used as an index into Model.Editor.Score.Parts, while remove
 * and reorder act on Model.Editor.ActivePart. Every handler holds semaphoreEvent throughout and
 * does nothing but report CannotExecute while playback runs. Structural edits push the operation
 * stack first. Panel toggles and choosing the active part do not. After a change, the editor and
 * part panel are redrawn under semaphoreView, and the analyses affected by the change are rerun.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;

namespace Solrivik;

public partial class MainWindow : Window
{
    /// <summary>
    /// Makes the tagged part the active one. During playback it first redraws the part panel from
    /// the model, so the radio button the user just clicked shows the stored active part again.
    /// </summary>
    private async void PartActiveChanged(object sender, RoutedEventArgs e)
    {
        await semaphoreEvent.WaitAsync();

        try
        {
            if (Model.Toolbar.Playing)
            {
                UpdateViewPartProperty();
                ShowMessage(Resources.Get("CannotExecute"));
                return;
            }

            Model.Editor.ActivePart = (int)(sender as RadioButton).Tag;

            await semaphoreView.WaitAsync();
            try
            {
                editorController.UpdateView();
            }
            finally
            {
                semaphoreView.Release();
            }
        }
        finally
        {
            semaphoreEvent.Release();
        }
    }

    /// <summary>
    /// Toggles mute on the tagged part. Muted parts are left out of cursor playback in the cursor
    /// panel. Only the rendered wave is recomputed here.
    /// </summary>
    private async void PartMuteChanged(object sender, RoutedEventArgs e)
    {
        await semaphoreEvent.WaitAsync();

        try
        {
            if (Model.Toolbar.Playing)
            {
                ShowMessage(Resources.Get("CannotExecute"));
                return;
            }

            var tag = (int)(sender as RoundButton).Tag;
            Model.Editor.Score.Parts[tag].Mute = !Model.Editor.Score.Parts[tag].Mute;

            await semaphoreView.WaitAsync();
            try
            {
                UninstallEvents();

                try
                {
                    UpdateViewPartProperty();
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

            ExecuteScoreWaveTransformAndUpdateView();
        }
        finally
        {
            semaphoreEvent.Release();
        }
    }

    /// <summary>
    /// Toggles visibility on the tagged part. This only changes the display, so no analysis is
    /// rerun.
    /// </summary>
    private async void PartVisibleChanged(object sender, RoutedEventArgs e)
    {
        await semaphoreEvent.WaitAsync();

        try
        {
            if (Model.Toolbar.Playing)
            {
                ShowMessage(Resources.Get("CannotExecute"));
                return;
            }

            var tag = (int)(sender as RoundButton).Tag;
            Model.Editor.Score.Parts[tag].Invisible = !Model.Editor.Score.Parts[tag].Invisible;

            await semaphoreView.WaitAsync();
            try
            {
                UninstallEvents();

                try
                {
                    UpdateViewPartProperty();
                    editorController.UpdateView();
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
        }
        finally
        {
            semaphoreEvent.Release();
        }
    }

    /// <summary>
    /// Opens the modal configuration dialog for the tagged part. The dialog result is not checked,
    /// so the full redraw and the analyses below run however the dialog closes.
    /// </summary>
    private async void PartConfigClicked(object sender, RoutedEventArgs e)
    {
        await semaphoreEvent.WaitAsync();

        try
        {
            if (Model.Toolbar.Playing)
            {
                ShowMessage(Resources.Get("CannotExecute"));
                return;
            }

            var setting = new PartConfigWindow((int)(sender as RoundButton).Tag)
            {
                Owner = this,
            };
            setting.ShowDialog();

            await semaphoreView.WaitAsync();
            try
            {
                UninstallEvents();

                try
                {
                    UpdateViewKeyboard();
                    editorController.UpdateView();
                    UpdateViewPartProperty();
                    UpdateViewChordProperty();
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
            ExecuteScoreWaveTransformAndUpdateView();
            ExecuteVerificationAndUpdateView();
        }
        finally
        {
            semaphoreEvent.Release();
        }
    }

    /// <summary>
    /// The push comes before the dialog, so it also happens when the dialog adds nothing.
    /// Afterwards only the part panel and the MML measure are refreshed.
    /// </summary>
    private async void PartAddClicked(object sender, RoutedEventArgs e)
    {
        await semaphoreEvent.WaitAsync();

        try
        {
            if (Model.Toolbar.Playing)
            {
                ShowMessage(Resources.Get("CannotExecute"));
                return;
            }

            await OperationStack.PushAsync();

            var setting = new PartAddWindow()
            {
                Owner = this,
            };
            setting.ShowDialog();

            await semaphoreView.WaitAsync();
            try
            {
                UninstallEvents();

                try
                {
                    UpdateViewPartProperty();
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

            ExecuteMmlMeasureAndUpdateView();
        }
        finally
        {
            semaphoreEvent.Release();
        }
    }

    /// <summary>
    /// Removes the active part. The last remaining part is never removed: it is reset instead, so
    /// Score.Parts is never empty and the code that reads Parts.First() keeps working.
    /// </summary>
    private async void PartRemoveClicked(object sender, RoutedEventArgs e)
    {
        await semaphoreEvent.WaitAsync();

        try
        {
            if (Model.Toolbar.Playing)
            {
                ShowMessage(Resources.Get("CannotExecute"));
                return;
            }

            await OperationStack.PushAsync();

            if (Model.Editor.Score.Parts.Count == 1)
            {
                // The length is read before the notes are cleared. The replacement rest then spans
                // exactly the former score length in ticks.
                var width = BucketModel.CountTotalTicks(Model.Editor.Score.Parts.First());
                Model.Editor.Score.Parts.First().SetInitialValue();
                Model.Editor.Score.Parts.First().Instrument = GetDefaultInstrument();
                Model.Editor.Score.Parts.First().Notes.Clear();
                // A single rest with key -1 and volume 0 stands for an empty part of the same
                // length.
                Model.Editor.Score.Parts.First().Notes.Add(new Note()
                {
                    IsRest = true,
                    Key = -1,
                    Volume = 0,
                    Length = width,
                    Selected = false,
                    Editing = false,
                });
            }
            else
            {
                Model.Editor.Score.Parts.RemoveAt(Model.Editor.ActivePart);
                // After removing a part from the list, the active part resets to the first part
                // rather than to a neighbour.
                Model.Editor.ActivePart = 0;
            }

            await semaphoreView.WaitAsync();
            try
            {
                UninstallEvents();

                try
                {
                    UpdateViewKeyboard();
                    editorController.UpdateView();
                    UpdateViewSongProperty();
                    UpdateViewPartProperty();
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
            ExecuteTimeCalculationAndUpdateView();
            ExecuteChordSuggestionAndUpdateView();
            ExecuteChordDetectionAndUpdateView();
            ExecuteScoreWaveTransformAndUpdateView();
            ExecuteVerificationAndUpdateView();
            ExecuteRulerAndUpdateView();
            ExecuteMmlMeasureAndUpdateView();
        }
        finally
        {
            semaphoreEvent.Release();
        }
    }

    /// <summary>
    /// Swaps the active part with the one above it, and the active index follows the moved part.
    /// For example, with ActivePart 2, parts 1 and 2 swap and ActivePart becomes 1. At index 0
    /// nothing moves, but the push still happens.
    /// </summary>
    private async void PartUpClicked(object sender, RoutedEventArgs e)
    {
        await semaphoreEvent.WaitAsync();

        try
        {
            if (Model.Toolbar.Playing)
            {
                ShowMessage(Resources.Get("CannotExecute"));
                return;
            }

            await OperationStack.PushAsync();

            if (Model.Editor.Score.Parts.Count >= 2 && Model.Editor.ActivePart > 0)
            {
                var swap = Model.Editor.Score.Parts[Model.Editor.ActivePart - 1];
                Model.Editor.Score.Parts[Model.Editor.ActivePart - 1] = Model.Editor.Score.Parts[Model.Editor.ActivePart];
                Model.Editor.Score.Parts[Model.Editor.ActivePart] = swap;
                Model.Editor.ActivePart--;
            }

            await semaphoreView.WaitAsync();
            try
            {
                UninstallEvents();

                try
                {
                    editorController.UpdateView();
                    UpdateViewPartProperty();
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
        }
        finally
        {
            semaphoreEvent.Release();
        }
    }

    private async void PartDownClicked(object sender, RoutedEventArgs e)
    {
        await semaphoreEvent.WaitAsync();

        try
        {
            if (Model.Toolbar.Playing)
            {
                ShowMessage(Resources.Get("CannotExecute"));
                return;
            }

            await OperationStack.PushAsync();

            // Mirrors PartUpClicked. When the active part is already the last one, nothing is
            // swapped.
            if (Model.Editor.Score.Parts.Count >= 2 && Model.Editor.ActivePart < Model.Editor.Score.Parts.Count - 1)
            {
                var swap = Model.Editor.Score.Parts[Model.Editor.ActivePart + 1];
                Model.Editor.Score.Parts[Model.Editor.ActivePart + 1] = Model.Editor.Score.Parts[Model.Editor.ActivePart];
                Model.Editor.Score.Parts[Model.Editor.ActivePart] = swap;
                Model.Editor.ActivePart++;
            }

            await semaphoreView.WaitAsync();
            try
            {
                UninstallEvents();

                try
                {
                    editorController.UpdateView();
                    UpdateViewPartProperty();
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
        }
        finally
        {
            semaphoreEvent.Release();
        }
    }
}
