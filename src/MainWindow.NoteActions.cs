/*
 * Handles note-level edits: volume sliders, choosing the note length and default volume, selecting
 * notes from a context menu, moving selected notes to another part, and shifting selected notes up
 * or down one key. Each handler holds semaphoreEvent for its whole run, and the editing handlers
 * refuse to act while Model.Toolbar.Playing is set. Edits that change the score push the operation
 * stack before changing anything. Selection-only actions and editor settings do not push. Redraws
 * happen under semaphoreView with UninstallEvents and InstallEvents around them. After the redraw,
 * each handler reruns only the analyses affected by its kind of change, ending with the ruler or
 * MML measure.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Media;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Solrivik;

public partial class MainWindow : Window
{
    /// <summary>
    /// The slider's Tag carries the Location of the note it controls. If NoteOf returns null, the
    /// push, redraw and recalculation still run, but no volume changes.
    /// </summary>
    private async void ChordVolumeChanged(object sender, RoutedEventArgs e)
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

            var slider = sender as Slider;
            var note = NoteOf(slider.Tag as Location);
            if (note != null)
            {
                // The slider's double value is cast to int, which drops any fractional part.
                note.Volume = (int)slider.Value;
            }

            await semaphoreView.WaitAsync();
            try
            {
                UninstallEvents();

                try
                {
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

            ExecuteScoreWaveTransformAndUpdateView();
            ExecuteMmlMeasureAndUpdateView();
        }
        finally
        {
            semaphoreEvent.Release();
        }
    }

    /// <summary>
    /// Finds the NoteType whose GetOrder equals the combo box index and stores it. The first match
    /// wins, and with no match NoteType stays unchanged. It does not check playback or redraw
    /// anything.
    /// </summary>
    private async void NoteLengthChanged(object sender, RoutedEventArgs e)
    {
        await semaphoreEvent.WaitAsync();

        try
        {
            foreach (NoteType noteType in Enum.GetValues(typeof(NoteType)))
            {
                if (noteType.GetOrder() == comboNoteLength.SelectedIndex)
                {
                    Model.Editor.NoteType = noteType;
                    // Returning inside the try still runs the finally, so the semaphore is
                    // released.
                    return;
                }
            }
        }
        finally
        {
            semaphoreEvent.Release();
        }
    }

    /// <summary>
    /// Stores the volume that new notes take and refreshes only the operation panel. It runs even
    /// during playback.
    /// </summary>
    private async void DefaultVolumeChanged(object sender, RoutedEventArgs e)
    {
        await semaphoreEvent.WaitAsync();

        try
        {
            Model.Editor.DefaultVolume = (int)sliderVolume.Value;

            UninstallEvents();

            try
            {
                UpdateViewOperation();
            }
            finally
            {
                InstallEvents();
            }
        }
        finally
        {
            semaphoreEvent.Release();
        }
    }

    /// <summary>
    /// A context-menu version of ChordVolumeChanged. It also refreshes the label beside the slider
    /// and the chord property panel.
    /// </summary>
    private async void ContextVolumeChanged(object sender, RoutedEventArgs e)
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

            var location = (sender as Slider).Tag as Location;
            var note = NoteOf(location);
            if (note != null)
            {
                note.Volume = (int)(sender as Slider).Value;
            }

            await semaphoreView.WaitAsync();
            try
            {
                UninstallEvents();

                try
                {
                    // The note is read again after the change so the label shows the stored
                    // integer volume, not the raw slider value.
                    var volumenote = NoteOf(location);
                    if (volumenote != null)
                    {
                        (((((sender as Slider).Parent as StackPanel).Children[2]) as TextBlock).Text) = volumenote.Volume.ToString();
                    }

                    editorController.UpdateView();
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

            ExecuteScoreWaveTransformAndUpdateView();
            ExecuteMmlMeasureAndUpdateView();
        }
        finally
        {
            semaphoreEvent.Release();
        }
    }

    /// <summary>
    /// Marks every non-rest note in the clicked part as selected. Selections already made elsewhere
    /// are left in place. Nothing is pushed, because only selection changes.
    /// </summary>
    private async void ContextSelectPartClicked(object sender, RoutedEventArgs e)
    {
        await semaphoreEvent.WaitAsync();

        try
        {
            if (Model.Toolbar.Playing)
            {
                ShowMessage(Resources.Get("CannotExecute"));
                return;
            }

            var part = PartOf((sender as MenuItem).Tag as Location);
            if (part != null)
            {
                // Each parallel iteration writes only its own note's Selected flag.
                Parallel.ForEach(part.Notes, note =>
                {
                    if (!note.IsRest)
                    {
                        note.Selected = true;
                    }
                });
            }

            await semaphoreView.WaitAsync();
            try
            {
                UninstallEvents();

                try
                {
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

            ExecuteRulerAndUpdateView();
        }
        finally
        {
            semaphoreEvent.Release();
        }
    }

    /// <summary>
    /// Selects the non-rest notes from the start of the clicked part through the clicked note
    /// itself.
    /// </summary>
    private async void ContextSelectBeforeClicked(object sender, RoutedEventArgs e)
    {
        await semaphoreEvent.WaitAsync();

        try
        {
            if (Model.Toolbar.Playing)
            {
                ShowMessage(Resources.Get("CannotExecute"));
                return;
            }

            var location = (sender as MenuItem).Tag as Location;

            // Parallel.For excludes its upper bound, hence Index + 1. For example, Index 3 visits
            // notes 0, 1, 2 and 3.
            Parallel.For(0, location.Index + 1, i =>
            {
                var part = PartOf(location);
                if (part != null)
                {
                    var note = part.Notes[i];
                    if (!note.IsRest)
                    {
                        note.Selected = true;
                    }
                }
            });

            await semaphoreView.WaitAsync();
            try
            {
                UninstallEvents();

                try
                {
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

            ExecuteRulerAndUpdateView();
        }
        finally
        {
            semaphoreEvent.Release();
        }
    }

    /// <summary>
    /// Selects the non-rest notes from the clicked note through the end of its part. The clicked
    /// note is included, as in ContextSelectBeforeClicked.
    /// </summary>
    private async void ContextSelectAfterClicked(object sender, RoutedEventArgs e)
    {
        await semaphoreEvent.WaitAsync();

        try
        {
            if (Model.Toolbar.Playing)
            {
                ShowMessage(Resources.Get("CannotExecute"));
                return;
            }

            var location = (sender as MenuItem).Tag as Location;

            var part = PartOf(location);
            if (part != null)
            {
                Parallel.For(location.Index, part.Notes.Count, i =>
                {
                    var note = part.Notes[i];
                    if (!note.IsRest)
                    {
                        note.Selected = true;
                    }
                });
            }

            await semaphoreView.WaitAsync();
            try
            {
                UninstallEvents();

                try
                {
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

            ExecuteRulerAndUpdateView();
        }
        finally
        {
            semaphoreEvent.Release();
        }
    }

    /// <summary>
    /// Moves every selected note from all other parts into the part whose index is the menu item's
    /// Tag. Each note keeps its bucket index, and any slot it lands on is overwritten. Afterwards
    /// every selection in the score is cleared.
    /// </summary>
    private async void ContextPartChangeClicked(object sender, RoutedEventArgs e)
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

            for (var indexFrom = 0; indexFrom < Model.Editor.Score.Parts.Count; indexFrom++)
            {
                // The Tag is the target index into Score.Parts. When it equals indexFrom, that
                // part is the destination and is skipped as a source.
                var indexTo = (int)(sender as MenuItem).Tag;
                if (indexTo != indexFrom)
                {
                    // PartToBucket turns a note list into an index-addressed list. Null marks a
                    // slot with no note, as the checks below show.
                    var bucketFrom = BucketModel.PartToBucket(Model.Editor.Score.Parts[indexFrom].Notes);
                    var bucketTo = BucketModel.PartToBucket(Model.Editor.Score.Parts[indexTo].Notes);
                    // The copy pass runs over the whole bucket before the clearing pass. For
                    // example, a selected note in source slot 5 is written to target slot 5, and
                    // only then is source slot 5 set to null.
                    for (var index = 0; index < bucketFrom.Count; index++)
                    {
                        if (bucketFrom[index] != null && bucketFrom[index].Selected)
                        {
                            bucketTo[index] = bucketFrom[index];
                        }
                    }
                    for (var index = 0; index < bucketFrom.Count; index++)
                    {
                        if (bucketFrom[index] != null && bucketFrom[index].Selected)
                        {
                            bucketFrom[index] = null;
                        }
                    }
                    Model.Editor.Score.Parts[indexFrom].Notes = BucketModel.BucketToPart(bucketFrom);
                    // The target is rebuilt after each source part, so moves from earlier sources
                    // are already in its Notes when the next source reads it.
                    Model.Editor.Score.Parts[indexTo].Notes = BucketModel.BucketToPart(bucketTo);
                }
            }

            // Clears Selected on every note in every part, rests included, so moved notes do not
            // stay selected in their new part.
            Parallel.ForEach(Model.Editor.Score.Parts, part =>
            {
                Parallel.For(0, part.Notes.Count, i =>
                {
                    part.Notes[i].Selected = false;
                });
            });

            await semaphoreView.WaitAsync();
            try
            {
                UninstallEvents();

                try
                {
                    editorController.UpdateView();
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
            ExecuteChordDetectionAndUpdateView();
            ExecuteChordSuggestionAndUpdateView();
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
    /// Raises every selected non-rest note by one key, in all parts, as one all-or-nothing step. A
    /// single selected note at Pitch.NumKeys − 1 blocks the whole shift. The push and redraw still
    /// happen when nothing moves.
    /// </summary>
    private async void ContextShiftUpClicked(object sender, RoutedEventArgs e)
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

            {
                var canShift = true;
                Parallel.ForEach(Model.Editor.Score.Parts, part =>
                {
                    Parallel.ForEach(part.Notes, note =>
                    {
                        if (!note.IsRest && note.Selected && (note.Key + 1) >= Pitch.NumKeys)
                        {
                            canShift = false;
                            // This return only ends the lambda for the current note. It does not
                            // stop the other iterations.
                            return;
                        }
                    });
                });
                if (canShift)
                {
                    // The shift itself runs sequentially, and the selection stays in place so the
                    // user can repeat the shift.
                    foreach (var part in Model.Editor.Score.Parts)
                    {
                        foreach (var note in part.Notes)
                        {
                            if (!note.IsRest && note.Selected)
                            {
                                note.Key++;
                            }
                        }
                    }
                }
            }

            await semaphoreView.WaitAsync();
            try
            {
                UninstallEvents();

                try
                {
                    editorController.UpdateView();
                    UpdateViewKeyboard();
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
            ExecuteRulerAndUpdateView();
            ExecuteMmlMeasureAndUpdateView();
        }
        finally
        {
            semaphoreEvent.Release();
        }
    }

    /// <summary>
    /// Lowers every selected non-rest note by one key. A selected note at key 0 blocks the whole
    /// shift, as in ContextShiftUpClicked.
    /// </summary>
    private async void ContextShiftDownClicked(object sender, RoutedEventArgs e)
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

            {
                var canShift = true;
                Parallel.ForEach(Model.Editor.Score.Parts, part =>
                {
                    Parallel.ForEach(part.Notes, note =>
                    {
                        if (!note.IsRest && note.Selected && (note.Key - 1) < 0)
                        {
                            canShift = false;
                            return;
                        }
                    });
                });
                if (canShift)
                {
                    // Each parallel iteration changes only its own note, so each selected note is
                    // lowered exactly once.
                    Parallel.ForEach(Model.Editor.Score.Parts, part =>
                    {
                        Parallel.ForEach(part.Notes, note =>
                        {
                            if (!note.IsRest && note.Selected)
                            {
                                note.Key--;
                            }
                        });
                    });
                }
            }

            await semaphoreView.WaitAsync();
            try
            {
                UninstallEvents();

                try
                {
                    editorController.UpdateView();
                    UpdateViewKeyboard();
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
            ExecuteRulerAndUpdateView();
            ExecuteMmlMeasureAndUpdateView();
        }
        finally
        {
            semaphoreEvent.Release();
        }
    }
}
