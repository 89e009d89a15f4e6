/*
 * Handles the cursor panel: dragging the cursor thumb, clicking the cursor canvas, and adding a
 * tempo or comment entry at the cursor tick. Each handler first waits on semaphoreEvent, so only
 * one of these handlers runs at a time, and releases it in a finally. Most of them do nothing, or
 * show CannotExecute, while Model.Toolbar.Playing is set. After changing the model they redraw
 * under semaphoreView, between UninstallEvents and InstallEvents, with InstallEvents in a finally
 * so it runs even if a redraw throws. They then rerun the analysis steps that depend on what
 * changed. Dragging and clicking turn a pixel position into a tick snapped to the current
 * NoteType, then play the notes found at that tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Effects;

namespace Solrivik;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs on every drag step. It turns the centre of the dragged cursor into a tick, snaps the
    /// tick to a multiple of the NoteType value, and plays the notes under the new tick. It stays
    /// silent while playback runs.
    /// </summary>
    private async void CursorDragDelta(object sender, DragDeltaEventArgs e)
    {
        await semaphoreEvent.WaitAsync();

        try
        {
            if (Model.Toolbar.Playing)
            {
                return;
            }

            List<int> chord = [];
            List<int> volume = [];
            List<string> instrument = [];
            List<int> panpot = [];

            var cursor = sender as EditorCursor;

            // Canvas.GetLeft gives the thumb's current left edge; adding the horizontal change
            // gives the left edge after this drag step.
            var left = Canvas.GetLeft(cursor) + e.HorizontalChange;
            // The tick is proportional to the cursor's position within this width, which is the
            // canvas width minus rectKeyPadding.Height.
            var editorWidth = canvasCursor.Width - rectKeyPadding.Height;
            // The score length is taken from the first part only. Enumerable.First throws on an
            // empty list, which PartRemoveClicked never leaves.
            var scoreWidth = BucketModel.CountTotalTicks(Model.Editor.Score.Parts.First());
            var position = left + cursor.Width / 2;
            var place = position / editorWidth * scoreWidth;
            // For example, with editorWidth 1000, scoreWidth 1920 and NoteType value 120: a centre
            // at 250 px gives place 480, which is 4.0 steps, so the result is 480. A centre at 990
            // px gives 1900.8, which is 15.84 steps and rounds to 16, giving 1920.
            var rounded = Math.Round(place / (int)Model.Editor.NoteType, MidpointRounding.AwayFromZero) * (int)Model.Editor.NoteType;
            // A result at or past the end steps back one NoteType, so 1920 becomes 1800 and the
            // cursor stays inside the score.
            if (rounded >= scoreWidth)
            {
                rounded -= (int)Model.Editor.NoteType;
            }
            // The redraw and note collection run only when the snapped tick changes, so drag steps
            // within one snap step produce no sound.
            if (Model.Editor.Cursor != (int)rounded)
            {
                Model.Editor.Cursor = (int)rounded;

                UpdateViewCursor();

                // Notes whose part is muted, or whose location has no part, are skipped. The four
                // lists stay index-aligned, with one entry per sounding note.
                foreach (var noteAndLocation in BucketModel.GetNotesOnCursor(Model.Editor))
                {
                    var part = PartOf(noteAndLocation.Location);
                    if (part != null && !part.Mute)
                    {
                        chord.Add(noteAndLocation.Note.Key);
                        volume.Add(noteAndLocation.Note.Volume);
                        instrument.Add(part.Instrument);
                        panpot.Add(part.Panpot);
                    }
                }
            }

            // The chord is awaited while semaphoreEvent is still held, so other handlers wait
            // until PlayChordAsync returns.
            if (chord.Count != 0)
            {
                await Sound.PlayChordAsync(chord, volume, instrument, panpot);
            }
        }
        finally
        {
            semaphoreEvent.Release();
        }
    }

    /// <summary>
    /// When the drag ends, redraws the cursor and keyboard inside the view lock, then runs the
    /// analyses that depend on the cursor position.
    /// </summary>
    private async void CursorDragCompleted(object sender, DragCompletedEventArgs e)
    {
        await semaphoreEvent.WaitAsync();

        try
        {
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
                    UpdateViewCursor();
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

            // Key detection is awaited, so the synchronous steps below start only after it has
            // finished.
            await ExecuteKeyDetectionAndUpdateView();
            ExecuteTimeCalculationAndUpdateView();
            ExecuteChordSuggestionAndUpdateView();
            ExecuteChordDetectionAndUpdateView();
            ExecuteLoudnessCalculationAndUpdateView();
        }
        finally
        {
            semaphoreEvent.Release();
        }
    }

    /// <summary>
    /// Inserts a tempo entry at the cursor tick that copies the tempo in effect before it, then
    /// refreshes the tempo display and the timing-dependent results.
    /// </summary>
    private async void AddTempoClicked(object sender, RoutedEventArgs e)
    {
        await semaphoreEvent.WaitAsync();

        try
        {
            if (Model.Toolbar.Playing)
            {
                ShowMessage(Resources.Get("CannotExecute"));
                return;
            }

            // A tick holds at most one tempo. A duplicate shows LimitOver and returns before
            // anything is pushed.
            if (Model.Editor.Score.Tempos.ContainsKey(Model.Editor.Cursor))
            {
                ShowMessage(Resources.Get("LimitOver"));
                return;
            }

            // The push comes after both checks, so a rejected request adds nothing to the
            // operation stack.
            await OperationStack.PushAsync();

            // Takes the final entry, in the dictionary's enumeration order, whose tick lies before
            // the cursor. If there is no such entry, Enumerable.Last throws.
            var last = Model.Editor.Score.Tempos.Last(kv => kv.Key < Model.Editor.Cursor).Value;
            Model.Editor.Score.Tempos.Add(Model.Editor.Cursor, last);

            await semaphoreView.WaitAsync();
            try
            {
                UninstallEvents();

                try
                {
                    UpdateViewTempos();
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

            // A tempo change affects elapsed time, the rendered wave and the MML measure, so those
            // are recomputed.
            ExecuteTimeCalculationAndUpdateView();
            ExecuteScoreWaveTransformAndUpdateView();
            ExecuteMmlMeasureAndUpdateView();
        }
        finally
        {
            semaphoreEvent.Release();
        }
    }

    /// <summary>
    /// Opens a modal dialog prefilled with the comment at the cursor tick, then stores the edited
    /// text at that tick.
    /// </summary>
    private async void AddCommentClicked(object sender, RoutedEventArgs e)
    {
        await semaphoreEvent.WaitAsync();

        try
        {
            if (Model.Toolbar.Playing)
            {
                ShowMessage(Resources.Get("CannotExecute"));
                return;
            }

            // The push comes before the dialog opens, so it also happens when the dialog is
            // cancelled.
            await OperationStack.PushAsync();

            var legacy = "";

            if (Model.Editor.Score.Comments.TryGetValue(Model.Editor.Cursor, out var comment))
            {
                legacy = comment;
            }

            var setting = new CommentSettingWindow(legacy)
            {
                Owner = Instance,
            };
            setting.ShowDialog();

            // A dialog closed without success leaves Comments unchanged and skips the redraw.
            if (!setting.SuccessfullyClosed)
            {
                return;
            }

            // Existing text is overwritten and new text is added. Whatever text comes back,
            // including an empty string, is stored as is.
            if (Model.Editor.Score.Comments.ContainsKey(Model.Editor.Cursor))
            {
                Model.Editor.Score.Comments[Model.Editor.Cursor] = setting.Comment;
            }
            else
            {
                Model.Editor.Score.Comments.Add(Model.Editor.Cursor, setting.Comment);
            }

            await semaphoreView.WaitAsync();
            try
            {
                UninstallEvents();

                try
                {
                    UpdateViewComments();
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
    /// Moves the cursor to the clicked tick, redraws it, plays the notes there if the tick changed,
    /// and reruns the cursor-dependent analyses.
    /// </summary>
    private async void CursorCanvasClicked(object sender, MouseButtonEventArgs e)
    {
        await semaphoreEvent.WaitAsync();

        try
        {
            var needsPlay = false;

            if (Model.Toolbar.Playing)
            {
                ShowMessage(Resources.Get("CannotExecute"));
                return;
            }

            var scoreWidth = BucketModel.CountTotalTicks(Model.Editor.Score.Parts.First());
            // The expression reduces to X / (PixsOfTick * ZoomTimes). For example, with a product
            // of 0.5, a click at 300 px gives tick 600 before snapping.
            var position = e.GetPosition(canvasCursor).X / (scoreWidth * EditorController.PixsOfTick * editorController.ZoomTimes) * scoreWidth;
            // Snapping and end clamping match CursorDragDelta: the value rounds to the nearest
            // multiple of the NoteType value, with halves rounded away from zero.
            var rounded = Math.Round(position / (int)Model.Editor.NoteType, MidpointRounding.AwayFromZero) * (int)Model.Editor.NoteType;
            if (rounded >= scoreWidth)
            {
                rounded -= (int)Model.Editor.NoteType;
            }
            // needsPlay only controls the sound. The redraw and the analyses below run even when
            // the click lands on the current tick.
            if (Model.Editor.Cursor != (int)rounded)
            {
                Model.Editor.Cursor = (int)rounded;
                needsPlay = true;
            }

            await semaphoreView.WaitAsync();
            try
            {
                UninstallEvents();

                try
                {
                    UpdateViewCursor();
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

            if (needsPlay)
            {
                List<int> chord = [];
                List<int> volume = [];
                List<string> instrument = [];
                List<int> panpot = [];

                foreach (var noteAndLocation in BucketModel.GetNotesOnCursor(Model.Editor))
                {
                    var part = PartOf(noteAndLocation.Location);
                    if (part != null && !part.Mute)
                    {
                        chord.Add(noteAndLocation.Note.Key);
                        volume.Add(noteAndLocation.Note.Volume);
                        instrument.Add(part.Instrument);
                        panpot.Add(part.Panpot);
                    }
                }

                await Sound.PlayChordAsync(chord, volume, instrument, panpot);
            }

            await ExecuteKeyDetectionAndUpdateView();
            ExecuteTimeCalculationAndUpdateView();
            ExecuteChordSuggestionAndUpdateView();
            ExecuteChordDetectionAndUpdateView();
            ExecuteLoudnessCalculationAndUpdateView();
        }
        finally
        {
            semaphoreEvent.Release();
        }
    }
}
