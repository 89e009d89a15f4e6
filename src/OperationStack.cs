/*
 * Keeps a linear undo/redo history of the editor's score as full snapshots, each with the cursor,
 * active part and horizontal scroll offset. PushAsync records the current editor state before a
 * change, adding it to the undo list and emptying the redo list. UndoAsync and RedoAsync each move
 * the current state onto the opposite list, then restore the newest stored entry that differs from
 * the current score. Both lists are static and shared by every caller. All three methods run on a
 * thread-pool task and call into the UI thread only to read or set the score's scroll position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Solrivik;

public class OperationStack
{
    /// <summary>
    /// Returns a copy of the newest undo snapshot's score, or null when no undo entry exists, so
    /// callers cannot alter the stored history through the returned object.
    /// </summary>
    public static Score? Last
    {
        get
        {
            if (OperationStack.undoStack.Any())
            {
                return OperationStack.undoStack.Last().Score.Clone();
            }
            else
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Both lists are used as stacks whose top is the last element; undo entries are added by
    /// PushAsync and RedoAsync, redo entries only by UndoAsync.
    /// </summary>
    private static readonly List<OperationUnit> undoStack = [];
    private static readonly List<OperationUnit> redoStack = [];

    /// <summary>
    /// One snapshot: the full score plus the view position needed to put the editor back where it
    /// was when the snapshot was taken.
    /// </summary>
    private class OperationUnit
    {
        public Score Score = default!;
        public int Cursor;
        public int ActivePart;
        public double HorizontalOffset;
    }

    /// <summary>
    /// Drops all history in both directions; the editor's current score is left untouched.
    /// </summary>
    public static void Clear()
    {
        OperationStack.undoStack.Clear();
        OperationStack.redoStack.Clear();
    }

    /// <summary>
    /// Returns true when an older, different score was restored and false when the undo list was
    /// empty or held only entries equal to the current score. In the false case after a non-empty
    /// start, the redo entry added first remains, and the matching undo entries have been
    /// discarded.
    /// </summary>
    public static async Task<bool> UndoAsync()
    {
        return await Task.Run(() =>
        { 
            if (OperationStack.undoStack.Count > 0)
            {
                // The current state goes onto the redo list before anything is restored, so
                // RedoAsync can return to it; the scroll offset is read through the dispatcher
                // because the scroll control belongs to the UI thread.
                OperationStack.redoStack.Add(new OperationUnit
                {
                    Score = MainWindow.Model.Editor.Score.Clone(),
                    Cursor = MainWindow.Model.Editor.Cursor,
                    ActivePart = MainWindow.Model.Editor.ActivePart,
                    HorizontalOffset = MainWindow.Instance.Dispatcher.Invoke(() => MainWindow.Instance.scrollScore.HorizontalOffset)
                });

                // Entries equal to the current score, as judged by OperationContentEquals, are
                // popped and skipped, so one undo always lands on a visible change; e.g. two
                // identical snapshots on top are both discarded before the third is applied.
                while (OperationStack.undoStack.Count > 0)
                {
                    Score score = OperationStack.undoStack.Last().Score.Clone();

                    if (!MainWindow.Model.Editor.Score.OperationContentEquals(score))
                    {
                        // The restored copy must not carry the selection or edit mode the notes
                        // had when the snapshot was taken, so both flags are cleared on every note
                        // before it becomes the editor's score.
                        Parallel.ForEach(score.Parts, (part) =>
                        {
                            Parallel.ForEach(part.Notes, (note) =>
                            {
                                note.Selected = false;
                                note.Editing = false;
                            });
                        });

                        MainWindow.Model.Editor.Score = score;

                        // The cursor is replaced only when it is out of range for the shortest
                        // part: with parts of 10 and 8 notes, a cursor of 9 becomes the snapshot's
                        // cursor, while a cursor of 5 stays where it is.
                        if (MainWindow.Model.Editor.Cursor >= MainWindow.Model.Editor.Score.Parts.Min(p => p.Notes.Count))
                        {
                            MainWindow.Model.Editor.Cursor = OperationStack.undoStack.Last().Cursor;
                        }
                        // Same rule for the active part: an index of 3 on a restored score with 3
                        // parts is out of range and takes the snapshot's value.
                        if (MainWindow.Model.Editor.ActivePart >= MainWindow.Model.Editor.Score.Parts.Count)
                        {
                            MainWindow.Model.Editor.ActivePart = OperationStack.undoStack.Last().ActivePart;
                        }

                        // Insert, resize and move state is put back to its idle values, since any
                        // such state referred to notes of the score that was just replaced.
                        MainWindow.Model.Editor.InsertingNoteKey = -1;
                        MainWindow.Model.Editor.InsertingNoteLength = 0;
                        MainWindow.Model.Editor.InsertingNotePosition = -1;
                        MainWindow.Model.Editor.ResizingNoteKey = -1;
                        MainWindow.Model.Editor.ResizingNoteLength = 0;
                        MainWindow.Model.Editor.ResizingNotePosition = -1;
                        MainWindow.Model.Editor.ResizingNoteInitialLength = 0;
                        MainWindow.Model.Editor.MovingParts.Clear();
                        // The snapshot's offset is read here while the entry is still the top one;
                        // removing it first would scroll to the wrong entry or fail on an empty
                        // list.
                        MainWindow.Instance.Dispatcher.Invoke(() =>
                        { 
                            MainWindow.Instance.scrollScore.ScrollToHorizontalOffset(OperationStack.undoStack.Last().HorizontalOffset);
                        });
                        OperationStack.undoStack.RemoveAt(OperationStack.undoStack.Count - 1);
                        return true;
                    }
                    else
                    {
                        OperationStack.undoStack.RemoveAt(OperationStack.undoStack.Count - 1);
                    }
                }
            }
            return false;
        });
    }

    /// <summary>
    /// Mirror of UndoAsync with the lists swapped: the current state goes onto the undo list, then
    /// the newest redo entry that differs from the current score is applied and popped.
    /// </summary>
    public static async Task<bool> RedoAsync()
    {
        return await Task.Run(() =>
        {
            if (OperationStack.redoStack.Count > 0)
            {
                OperationStack.undoStack.Add(new OperationUnit()
                {
                    Score = MainWindow.Model.Editor.Score.Clone(),
                    Cursor = MainWindow.Model.Editor.Cursor,
                    ActivePart = MainWindow.Model.Editor.ActivePart,
                    HorizontalOffset = MainWindow.Instance.Dispatcher.Invoke(() => MainWindow.Instance.scrollScore.HorizontalOffset)
                });

                while (OperationStack.redoStack.Count > 0)
                {
                    Score score = OperationStack.redoStack.Last().Score.Clone();

                    if (!MainWindow.Model.Editor.Score.OperationContentEquals(score))
                    {
                        Parallel.ForEach(score.Parts, (part) =>
                        {
                            Parallel.ForEach(part.Notes, (note) =>
                            {
                                note.Selected = false;
                                note.Editing = false;
                            });
                        });

                        MainWindow.Model.Editor.Score = score;

                        if (MainWindow.Model.Editor.Cursor >= MainWindow.Model.Editor.Score.Parts.Min(p => p.Notes.Count))
                        {
                            MainWindow.Model.Editor.Cursor = OperationStack.redoStack.Last().Cursor;
                        }
                        if (MainWindow.Model.Editor.ActivePart >= MainWindow.Model.Editor.Score.Parts.Count)
                        {
                            MainWindow.Model.Editor.ActivePart = OperationStack.redoStack.Last().ActivePart;
                        }

                        MainWindow.Model.Editor.InsertingNoteKey = -1;
                        MainWindow.Model.Editor.InsertingNoteLength = 0;
                        MainWindow.Model.Editor.InsertingNotePosition = -1;
                        MainWindow.Model.Editor.ResizingNoteKey = -1;
                        MainWindow.Model.Editor.ResizingNoteLength = 0;
                        MainWindow.Model.Editor.ResizingNotePosition = -1;
                        MainWindow.Model.Editor.ResizingNoteInitialLength = 0;
                        MainWindow.Model.Editor.MovingParts.Clear();
                        MainWindow.Instance.Dispatcher.Invoke(() =>
                        {
                            MainWindow.Instance.scrollScore.ScrollToHorizontalOffset(OperationStack.redoStack.Last().HorizontalOffset);
                        });
                        OperationStack.redoStack.RemoveAt(OperationStack.redoStack.Count - 1);
                        return true;
                    }
                    else
                    {
                        OperationStack.redoStack.RemoveAt(OperationStack.redoStack.Count - 1);
                    }
                }
            }
            return false;
        });
    }

    /// <summary>
    /// Records the current editor state as a new undo entry unless it matches the newest one.
    /// </summary>
    public static async Task PushAsync()
    {
        await Task.Run(() =>
        {
            // Skipping a snapshot equal to the top entry avoids history steps that change nothing;
            // in that case the redo list is kept as well.
            if (OperationStack.undoStack.Count > 0
                && OperationStack.undoStack.Last().Score.OperationContentEquals(MainWindow.Model.Editor.Score))
            {
                return;
            }

            OperationStack.undoStack.Add(new OperationUnit()
            {
                Score = MainWindow.Model.Editor.Score.Clone(),
                Cursor = MainWindow.Model.Editor.Cursor,
                ActivePart = MainWindow.Model.Editor.ActivePart,
                HorizontalOffset = MainWindow.Instance.Dispatcher.Invoke(() => MainWindow.Instance.scrollScore.HorizontalOffset)
            });

            // Caps the undo history at 512 entries by dropping the oldest one; one removal is
            // enough because each push adds only one entry.
            if (OperationStack.undoStack.Count > 512)
            {
                OperationStack.undoStack.RemoveAt(0);
            }

            // A new recorded state starts a new branch of history, so whatever could be redone
            // before no longer applies.
            OperationStack.redoStack.Clear();
        });
    }
}
