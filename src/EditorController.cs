/*
 * Turns mouse input over a piano-roll view into edits of the score in MainWindow.Model.Editor:
 * drawing a note on empty space, moving or resizing notes, right-drag range selection, Alt+wheel
 * volume and Ctrl+wheel zoom requests. Each button-down handler records pending state
 * (InsertingNote*, MovingParts, ResizingNote*), MouseMove updates it for preview, and the
 * button-up handler writes it into the parts through BucketModel and then clears it. One semaphore
 * slot serializes the handlers, and the click and wheel handlers stop early unless the
 * EditStarting subscriber returns true. Sound, redraws, cursor moves and context-menu items go out
 * through the Func-typed events.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Solrivik;

public class EditorController
{
    /// <summary>
    /// Styles the cursor line and hooks window-level keyboard and wheel handling plus the view's
    /// mouse handlers; the window is reached through MainWindow.Instance, so it must exist before
    /// this runs.
    /// </summary>
    public EditorController(GraphicsView targetView, Canvas targetCanvas, Line targetCursor)
    {
        this.targetView = targetView;
        this.targetCanvas = targetCanvas;
        this.targetCursor = targetCursor;

        this.targetCursor.StrokeThickness = 1.2;
        this.targetCursor.Stroke = Brushes.Blue;

        // WPF reports Alt as Key.System, so this flag tracks whether Alt is held for the volume
        // wheel below.
        MainWindow.Instance.KeyDown += (s, e) =>
        {
            if (e.Key == Key.System)
                systemKeyIsDown = true;
        };

        MainWindow.Instance.KeyUp += (s, e) =>
        {
            if (e.Key == Key.System)
            {
                systemKeyIsDown = false;

                // After an Alt+wheel gesture, focus goes back to the element that had it when the
                // first scroll step happened; the Task.Delay(0) continuation runs off the UI
                // thread, so Focus is marshalled back through the Dispatcher.
                if (hasScrolledWithSystemKeyDown)
                {
                    Task.Delay(0).ContinueWith(t =>
                    {
                        MainWindow.Instance.Dispatcher.Invoke(() =>
                        {
                            lastFocusedControl?.Focus();
                        });
                    });
                }
                hasScrolledWithSystemKeyDown = false;
            }
        };
        // PreviewMouseWheel on the window sees the wheel before child controls, and marking it
        // handled keeps the bubbling MouseWheel from reaching them. Both branches run for one
        // event when Alt and Ctrl are both held.
        MainWindow.Instance.PreviewMouseWheel += (s, e) =>
        {
            if (systemKeyIsDown)
            {
                // Focus is captured only at the first wheel step of an Alt gesture, so later steps
                // cannot overwrite it with whatever the first step left focused.
                if (!hasScrolledWithSystemKeyDown)
                    lastFocusedControl = Keyboard.FocusedElement;
                hasScrolledWithSystemKeyDown = true;

                e.Handled = true;
                MouseWheel(s, e);
            }
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                e.Handled = true;
                MouseWheelWithCtrl(s, e);
            }
        };

        // The canvas's ContextMenu gets the same mouse handlers, so presses, releases and moves
        // over the open menu update the same leftDowned, rightDowned and previousPoint state;
        // ContextMenu must be non-null here.
        this.targetView.MouseLeftButtonDown += MouseLeftButtonDown;
        this.targetCanvas.ContextMenu.MouseLeftButtonDown += MouseLeftButtonDown;
        this.targetView.MouseLeftButtonUp += MouseLeftButtonUp;
        this.targetCanvas.ContextMenu.MouseLeftButtonUp += MouseLeftButtonUp;
        this.targetView.MouseRightButtonDown += MouseRightButtonDown;
        this.targetCanvas.ContextMenu.MouseRightButtonDown += MouseRightButtonDown;
        this.targetView.MouseRightButtonUp += MouseRightButtonUp;
        this.targetCanvas.ContextMenu.MouseRightButtonUp += MouseRightButtonUp;
        this.targetView.MouseMove += MouseMove;
        this.targetCanvas.ContextMenu.MouseMove += MouseMove;
        this.targetCanvas.ContextMenuOpening += ContextMenuOpening;
    }

    private GraphicsView targetView;
    private Canvas targetCanvas;
    private Line targetCursor;

    /// <summary>
    /// Gate for every click and wheel edit: with no subscriber OnEditStarting returns false and
    /// those handlers return without editing. With several subscribers, only the last one's result
    /// is awaited, as with any multicast delegate that returns a value.
    /// </summary>
    public event Func<Task<bool>> EditStarting;

    protected async Task<bool> OnEditStarting()
    {
        return EditStarting != null
            && await EditStarting();
    }

    public event Func<Task> Editing;

    protected async Task OnEditing()
    {
        if (Editing != null)
            await Editing();
    }

    public event Func<Task> EditEnded;

    protected async Task OnEditEnded()
    {
        if (EditEnded != null)
            await EditEnded();
    }

    public event Func<Task> ActivePartChanged;

    protected async Task OnActivePartChanged()
    {
        if (ActivePartChanged != null)
            await ActivePartChanged();
    }

    public event Func<Task> CursorMoved;

    protected async Task OnCursorMoved()
    {
        if (CursorMoved != null)
            await CursorMoved();
    }

    public event Func<Task> ScoreExtended;

    protected async Task OnScoreExtended()
    {
        if (ScoreExtended != null)
            await ScoreExtended();
    }

    /// <summary>
    /// Arguments are key, volume, instrument and panpot, in that order; raised to preview a pitch
    /// while inserting, clicking or moving notes.
    /// </summary>
    public event Func<int, int, string, int, Task> PlayRequired;

    protected async Task OnPlayRequired(int key, int volume, string instrument, int panpot)
    {
        if (PlayRequired != null)
            await PlayRequired(key, volume, instrument, panpot);
    }

    /// <summary>
    /// Both menu events return the items that replace the canvas context menu's contents, the first
    /// for a note under the pointer and the second for empty space; with no subscriber the menu is
    /// emptied.
    /// </summary>
    public event Func<Location, Task<List<UIElement>>> NoteContextMenuOpening;

    protected async Task<List<UIElement>> OnNoteContextMenuOpening(Location location)
    {
        if (NoteContextMenuOpening != null)
            return await NoteContextMenuOpening(location);
        else return new List<UIElement>();
    }

    public event Func<Task<List<UIElement>>> BackgroundContextMenuOpening;

    protected async Task<List<UIElement>> OnBackgroundContextMenuOpening()
    {
        if (BackgroundContextMenuOpening != null)
            return await BackgroundContextMenuOpening();
        else return new List<UIElement>();
    }

    /// <summary>
    /// Raised by Ctrl+wheel, zoom in for positive Delta and zoom out for negative Delta.
    /// </summary>
    public event Func<Task> ZoomInRequired;

    public event Func<Task> ZoomOutRequired;

    /// <summary>
    /// Pixels per tick at zoom 1 and pixels per key row; every x conversion here also multiplies by
    /// ZoomTimes. For example, 480 ticks at zoom 2 span 480 × 0.17 × 2 = 163.2 pixels.
    /// </summary>
    public const float PixsOfTick = 0.17f;
    public const float PixsOfNoteHeight = 8;
    // Clicks test against the regions of the latest draw: EditorDrawable.Draw replaces its
    // HitTest on every redraw, which runs after UpdateView has returned.
    private EditorHitTest hitTest => (targetView.Drawable as EditorDrawable)?.HitTest ?? new EditorHitTest();
    /// <summary>
    /// The setter also pushes the scaled pixels-per-tick into the view's EditorDrawable, so drawing
    /// and the tick math here use one scale; Drawable must be an EditorDrawable when it is set. It
    /// neither resizes nor redraws, which UpdateView does.
    /// </summary>
    private volatile int zoomTimes = 1;
    public int ZoomTimes
    {
        get => zoomTimes;
        set
        {
            zoomTimes = value;
            var drawable = targetView.Drawable as EditorDrawable;
            drawable.PixsOfTick = PixsOfTick * zoomTimes;
        }
    }

    /// <summary>
    /// Sizes canvas and view to the score's length, then invalidates the view so it redraws and
    /// places the cursor line again. Width comes from the first part only: the sum of its note
    /// lengths times pixels per tick and zoom, so 1920 ticks at zoom 1 give 326.4 pixels. Height is
    /// one PixsOfNoteHeight row per key. The score needs at least one part, since First() throws
    /// otherwise.
    /// </summary>
    public void UpdateView()
    {
        {
            var duration = 0;
            foreach (var note in MainWindow.Model.Editor.Score.Parts.First().Notes)
                duration += note.Length;
            var width = PixsOfTick * duration * ZoomTimes;
            var height = PixsOfNoteHeight * Pitch.NumKeys;
            if (targetCanvas.Width != width) targetCanvas.Width = width;
            if (targetCanvas.Height != height) targetCanvas.Height = height;

            if (targetView.Width != width) targetView.Width = width;
            if (targetView.Height != height) targetView.Height = height;
        }

        targetView.InvalidateVisual();

        DrawCursor();
    }

    public void UpdateViewCursor()
    {
        DrawCursor();
    }

    /// <summary>
    /// Places the vertical cursor line at the editor's Cursor tick, shifted left by half the stroke
    /// (0.6 pixels) so the line is centred on the tick: tick 480 at zoom 2 gives 480 × 0.17 × 2 −
    /// 0.6 = 162.6. The line spans y 0 to 864, which is 108 rows of 8 pixels.
    /// </summary>
    private void DrawCursor()
    {
        var x = MainWindow.Model.Editor.Cursor * PixsOfTick * ZoomTimes - targetCursor.StrokeThickness / 2.0;
        if (targetCursor.X1 != x)
        {
            targetCursor.X1 = x;
            targetCursor.X2 = x;
        }
        if (targetCursor.Y1 != 0)
            targetCursor.Y1 = 0;
        if (targetCursor.Y2 != 864)
            targetCursor.Y2 = 864;
    }

    /// <summary>
    /// Single slot shared by the down, up, move and wheel handlers, so one handler that awaits
    /// cannot interleave its state changes with another's; each handler releases it in finally.
    /// </summary>
    private SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

    #region Editing
    /// <summary>
    /// Last pointer position seen; it starts at (-1, -1) so the first move inside the view differs
    /// from it and is not dropped as a repeat.
    /// </summary>
    private Point previousPoint = new Point(-1, -1);
    /// <summary>
    /// The note pressed by the last left click on a note; while moving, its key plus the key offset
    /// is what gets played.
    /// </summary>
    private volatile NoteAndLocation lastHitNote = null;
    /// <summary>
    /// Anchor that MouseMoveImpl measures move offsets from.
    /// </summary>
    private Point? lastLeftDownPoint = null;
    /// <summary>
    /// Corner of the range rectangle; it is null when no right press passed the EditStarting gate,
    /// which keeps MouseMoveImpl from range-selecting.
    /// </summary>
    private Point? lastRightDownPoint = null;
    /// <summary>
    /// Set by a down handler and consumed by the matching up handler, so an up without a preceding
    /// down, or one MouseMove already synthesized, is ignored.
    /// </summary>
    private volatile bool leftDowned = false;
    private volatile bool rightDowned = false;
    /// <summary>
    /// True once the pointer moved with the right button held after a right press; it stops the
    /// context menu from being refilled and from opening.
    /// </summary>
    private volatile bool rangeSelected = false;

    /// <summary>
    /// Starts one of three gestures depending on what lies under the pointer and on the cursor
    /// shape MouseMoveImpl last set: empty space begins an insert, a note shown with SizeAll begins
    /// a move of every selected note, and SizeWE begins a resize. Modifier keys decide how the
    /// selection changes before the move or resize is prepared.
    /// </summary>
    private async void MouseLeftButtonDown(object sender, MouseEventArgs e)
    {
        await semaphore.WaitAsync();
        try
        {
            leftDowned = true;

            if (await OnEditStarting())
            {
                // Leftover gesture state, including the Editing flag on every note, is cleared so
                // that only what this click sets up is live.
                MainWindow.Model.Editor.InsertingNotePosition = -1;
                MainWindow.Model.Editor.InsertingNoteKey = -1;
                MainWindow.Model.Editor.InsertingNoteLength = 0;
                MainWindow.Model.Editor.ResizingNotePosition = -1;
                MainWindow.Model.Editor.ResizingNoteKey = -1;
                MainWindow.Model.Editor.ResizingNoteLength = 0;
                MainWindow.Model.Editor.MovingParts.Clear();

                Parallel.ForEach(MainWindow.Model.Editor.Score.Parts, part =>
                {
                    Parallel.ForEach(part.Notes, note =>
                    {
                        note.Editing = false;
                    });
                });

                var p = e.GetPosition(targetView);

                lastLeftDownPoint = p;
                previousPoint = p;

                // Hit testing runs on a pool thread; test is null when no drawn note region
                // contains the point.
                var test = await Task.Run(() => hitTest.TestsNoteHit(p.X, p.Y));
                if (test != null)
                    lastHitNote = test.Note;

                if (test == null)
                {
                    // Empty space: the selection is cleared, an insert one note type long begins
                    // at the grid cell under the pointer, and its pitch is previewed.
                    await Task.Run(async () =>
                    {
                        ClearSelection();
                        var noteTypeValue = (int)MainWindow.Model.Editor.NoteType;
                        var lengthForAlign = PixsOfTick * ZoomTimes * noteTypeValue;
                        // Snaps to the start of the grid cell under the pointer, in ticks. With a
                        // note type worth 120 ticks at zoom 1, a cell is 0.17 × 120 = 20.4 pixels,
                        // so X = 50 falls in cell 2 (50 / 20.4 = 2.45) and gives 2 × 120 = 240
                        // ticks.
                        var initialTick = (int)Math.Round(lengthForAlign * Math.Truncate(p.X / lengthForAlign) / (PixsOfTick * ZoomTimes) / noteTypeValue, MidpointRounding.AwayFromZero) * noteTypeValue;
                        // The row under the pointer: row 0 at the top is key 107 and the bottom
                        // row is key 0, as EditorDrawable.KeyToY draws them. For example, Y = 20
                        // is in row 2, key 105. The clamps that follow keep the key within the
                        // 108 rows.
                        var initialKey = 107 - (int)Math.Truncate(p.Y / PixsOfNoteHeight);

                        if (initialKey < 0)
                            initialKey = 0;
                        if (initialKey >= Pitch.NumKeys)
                            initialKey = 107;

                        MainWindow.Model.Editor.InsertingNotePosition = initialTick;
                        MainWindow.Model.Editor.InsertingNoteKey = initialKey;
                        MainWindow.Model.Editor.InsertingNoteLength = noteTypeValue;
                        // The preview uses the active part's instrument and panpot, or the default
                        // instrument and panpot 64 when ActivePart is out of range; volume comes
                        // from DefaultVolume in both cases.
                        var inst = MainWindow.GetDefaultInstrument();
                        var panpot = 64;
                        var volume = MainWindow.Model.Editor.DefaultVolume;
                        if (MainWindow.Model.Editor.ActivePart < MainWindow.Model.Editor.Score.Parts.Count)
                        {
                            inst = MainWindow.Model.Editor.Score.Parts[MainWindow.Model.Editor.ActivePart].Instrument;
                            panpot = MainWindow.Model.Editor.Score.Parts[MainWindow.Model.Editor.ActivePart].Panpot;
                        }
                        await OnPlayRequired(initialKey, volume, inst, panpot);
                    });

                    UpdateView();
                }
                else
                {
                    // A note click makes its part active and moves the editor cursor to the note's
                    // start tick, raising both events before the selection is touched.
                    MainWindow.Model.Editor.ActivePart = test.Note.Location.Part;
                    await OnActivePartChanged();

                    MainWindow.Model.Editor.Cursor = TickOf(test.Note.Location);
                    DrawCursor();
                    await OnCursorMoved();

                    // Shift extends the selection within the clicked note's part toward the
                    // nearest selected note before or after it, selecting only non-rests. When
                    // selected notes lie on both sides, the selection collapses to the clicked
                    // note alone; when neither side has one, the selection stays as it is.
                    if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                    {
                        await Task.Run(() =>
                        {
                            var startIndex = -1;
                            for (var i = test.Note.Location.Index - 1; i >= 0; i--)
                            {
                                if (PartOf(test.Note.Location).Notes[i].Selected)
                                {
                                    startIndex = i;
                                    break;
                                }
                            }

                            var endIndex = -1;
                            for (var i = test.Note.Location.Index + 1; i < PartOf(test.Note.Location).Notes.Count; i++)
                            {
                                if (PartOf(test.Note.Location).Notes[i].Selected)
                                {
                                    endIndex = i;
                                    break;
                                }
                            }

                            if (startIndex >= 0 && endIndex >= 0)
                            {
                                foreach (var part in MainWindow.Model.Editor.Score.Parts)
                                    foreach (var n in part.Notes)
                                        n.Selected = false;
                                NoteOf(test.Note.Location).Selected = true;
                            }
                            else if (startIndex >= 0)
                            {
                                var part = PartOf(test.Note.Location);
                                for (var i = startIndex; i <= test.Note.Location.Index; i++)
                                    if (!part.Notes[i].IsRest)
                                        part.Notes[i].Selected = true;
                            }
                            else if (endIndex >= 0)
                            {
                                var part = PartOf(test.Note.Location);
                                for (var i = test.Note.Location.Index; i <= endIndex; i++)
                                    if (!part.Notes[i].IsRest)
                                        part.Notes[i].Selected = true;
                            }
                        });
                        await OnPlayRequired(test.Note.Note.Key, test.Note.Note.Volume, PartOf(test.Note.Location).Instrument, PartOf(test.Note.Location).Panpot);
                        UpdateView();
                    }
                    else if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                    {
                        // Ctrl adds the clicked note to the selection and never removes one.
                        NoteOf(test.Note.Location).Selected = true;
                        await OnPlayRequired(test.Note.Note.Key, test.Note.Note.Volume, PartOf(test.Note.Location).Instrument, PartOf(test.Note.Location).Panpot);
                        UpdateView();
                    }
                    else
                    {
                        // A plain click on an already selected note keeps the whole selection, so
                        // a following drag moves the group; on an unselected note the selection
                        // becomes that note alone.
                        await Task.Run(() =>
                        {
                            if (!NoteOf(test.Note.Location).Selected)
                                ClearSelection();
                            NoteOf(test.Note.Location).Selected = true;

                        });
                        await OnPlayRequired(test.Note.Note.Key, test.Note.Note.Volume, PartOf(test.Note.Location).Instrument, PartOf(test.Note.Location).Panpot);
                        UpdateView();
                    }

                    // The cursor shape from the last MouseMoveImpl run decides between move and
                    // resize; an Arrow cursor prepares neither. For a move, every selected note in
                    // every part is marked Editing.
                    if (targetView.Cursor == Cursors.SizeAll) // move
                    {
                        Parallel.ForEach(MainWindow.Model.Editor.Score.Parts, part =>
                        {
                            Parallel.ForEach(part.Notes, note =>
                            {
                                if (note.Selected)
                                    note.Editing = true;
                            });
                        });

                        // Builds one MovingNote list per part, in part order and even when empty,
                        // so MovingParts[i] matches Score.Parts[i] as MouseLeftButtonUp expects.
                        // StartPosition and InitialPosition are the note's start tick, the running
                        // sum of earlier lengths: after notes of 240 and 120 ticks, the third
                        // starts at 360.
                        foreach (var part in MainWindow.Model.Editor.Score.Parts)
                        {
                            var movingNotes = new List<MovingNote>();
                            var tick = 0;
                            foreach (var note in part.Notes)
                            {
                                if (note.Editing)
                                    movingNotes.Add(new MovingNote()
                                    {
                                        Editing = note.Editing,
                                        IsRest = note.IsRest,
                                        Key = note.Key,
                                        Length = note.Length,
                                        Selected = note.Selected,
                                        Volume = note.Volume,
                                        StartPosition = tick,
                                        InitialKey = note.Key,
                                        InitialLength = note.Length,
                                        InitialPosition = tick
                                    });
                                tick += note.Length;
                            }
                            MainWindow.Model.Editor.MovingParts.Add(movingNotes);
                        }
                    }
                    // Resize records the clicked note's start tick and length;
                    // ResizingNoteInitialLength keeps the length from before the drag.
                    if (targetView.Cursor == Cursors.SizeWE) // resize
                    {
                        var note = NoteOf(test.Note.Location);
                        MainWindow.Model.Editor.ResizingNoteKey = note.Key;
                        MainWindow.Model.Editor.ResizingNoteLength = note.Length;
                        MainWindow.Model.Editor.ResizingNoteInitialLength = note.Length;
                        MainWindow.Model.Editor.ResizingNotePosition = TickOf(test.Note.Location);
                        NoteOf(test.Note.Location).Editing = true;
                    }
                }
            }
            else return;
        }
        finally
        {
            // Runs even when the gate refused, so every EditStarting call here is followed by
            // EditEnded.
            await OnEditEnded();
            semaphore.Release();
        }
    }

    /// <summary>
    /// These helpers resolve a Location by index into the current score's Parts and Notes lists.
    /// </summary>
    private static Part PartOf(Location location)
    {
        return MainWindow.Model.Editor.Score.Parts[location.Part];
    }

    private static Note NoteOf(Location location)
    {
        return MainWindow.Model.Editor.Score.Parts[location.Part].Notes[location.Index];
    }

    /// <summary>
    /// Start tick of the note at location: the sum of the lengths before it in its part, so lengths
    /// 120, 240, 120 put index 2 at tick 360.
    /// </summary>
    private static int TickOf(Location location)
    {
        var tick = 0;
        for (int i = 0; i < location.Index; i++)
        {
            tick += PartOf(location).Notes[i].Length;
        }
        return tick;
    }

    /// <summary>
    /// Deselects every note in every part, in parallel across parts and across notes.
    /// </summary>
    private static void ClearSelection()
    {
        Parallel.ForEach(MainWindow.Model.Editor.Score.Parts, part =>
        {
            Parallel.For(0, part.Notes.Count, i =>
            {
                part.Notes[i].Selected = false;
            });
        });
    }

    /// <summary>
    /// Commits whichever gestures MouseLeftButtonDown prepared and MouseMoveImpl updated, checked
    /// in the order insert, move, resize. Each commit turns a part into a bucket with BucketModel,
    /// writes notes at their tick slots, rebuilds the part's note list and may extend the score. It
    /// returns at once when no left press was recorded.
    /// </summary>
    private async void MouseLeftButtonUp(object sender, MouseEventArgs e)
    {
        await semaphore.WaitAsync();
        try
        {
            if (leftDowned)
                leftDowned = false;
            else return;

            if (await OnEditStarting())
            {
                previousPoint = e.GetPosition(targetView);

                if (MainWindow.Model.Editor.InsertingNotePosition >= 0)
                {
                    await Task.Run(async () =>
                    {
                        ClearSelection();
                        // Bucket slots are indexed by tick: a note at position P with length L
                        // fills slots P to P + L − 1 with the same Note object, so position 240
                        // and length 120 fill slots 240 to 359.
                        var bucket = BucketModel.PartToBucket(MainWindow.Model.Editor.Score.Parts[MainWindow.Model.Editor.ActivePart].Notes);
                        var toPush = new Note()
                        {
                            IsRest = false,
                            Key = MainWindow.Model.Editor.InsertingNoteKey,
                            Length = MainWindow.Model.Editor.InsertingNoteLength,
                            Volume = MainWindow.Model.Editor.DefaultVolume,
                            Selected = true,
                            Editing = false
                        };

                        // The bucket is padded with nulls when the drawn note would end past its
                        // end.
                        while (bucket.Count < MainWindow.Model.Editor.InsertingNotePosition + MainWindow.Model.Editor.InsertingNoteLength)
                            bucket.Add(null);

                        for (var i = 0; i < MainWindow.Model.Editor.InsertingNoteLength; i++)
                        {
                            bucket[i + MainWindow.Model.Editor.InsertingNotePosition] = toPush;
                        }
                        MainWindow.Model.Editor.Score.Parts[MainWindow.Model.Editor.ActivePart].Notes =
                            BucketModel.BucketToPart(bucket);

                        // The editor cursor jumps to the new note's start tick; CursorMoved is
                        // raised only when the cursor actually changed.
                        var cursorMoved = false;
                        if (MainWindow.Model.Editor.Cursor != MainWindow.Model.Editor.InsertingNotePosition)
                        {
                            MainWindow.Model.Editor.Cursor = MainWindow.Model.Editor.InsertingNotePosition;
                            cursorMoved = true;
                        }
                        if (cursorMoved)
                            await OnCursorMoved();

                        // Clearing the insert state ends the pen preview in MouseMoveImpl.
                        MainWindow.Model.Editor.InsertingNotePosition = -1;
                        MainWindow.Model.Editor.InsertingNoteLength = 0;
                        MainWindow.Model.Editor.InsertingNoteKey = -1;
                        await AppendBarsIfNeed();
                    });
                    UpdateView();
                }

                // A move is pending when any part's moving list is non-empty.
                if (MainWindow.Model.Editor.MovingParts.Any(part => part.Count > 0))
                {
                    await Task.Run(async () =>
                    {
                        // Notes still marked Editing are the move's sources; they become silent,
                        // unselected rests in place, and the moved copies then overwrite whatever
                        // occupies their target ticks.
                        Parallel.ForEach(MainWindow.Model.Editor.Score.Parts, part =>
                        {
                            Parallel.ForEach(part.Notes, note =>
                            {
                                if (note.Editing)
                                {
                                    note.Editing = false;
                                    note.Volume = 0;
                                    note.IsRest = true;
                                    note.Key = -1;
                                    note.Selected = false;
                                }
                            });
                        });

                        // Parts are rebuilt in parallel. Each note in MovingParts[i] is written
                        // into Score.Parts[i] at its dragged StartPosition with its dragged Key,
                        // and the bucket is padded with nulls when the note ends past it.
                        Parallel.For(0, MainWindow.Model.Editor.Score.Parts.Count, i =>
                        {
                            var part = BucketModel.PartToBucket(MainWindow.Model.Editor.Score.Parts[i].Notes);

                            foreach (var note in MainWindow.Model.Editor.MovingParts[i])
                            {
                                if (part.Count < note.StartPosition + note.Length)
                                {
                                    for (int count = (note.StartPosition + note.Length) - part.Count, k = 0; k < count; k++)
                                        part.Add(null);
                                }
                                var toPush = new Note()
                                {
                                    IsRest = note.IsRest,
                                    Key = note.Key,
                                    Volume = note.Volume,
                                    Length = 1,
                                    Selected = note.Selected,
                                    Editing = false
                                };

                                for (var j = 0; j < note.Length; j++)
                                {
                                    part[j + note.StartPosition] = toPush;
                                }
                            }
                            MainWindow.Model.Editor.Score.Parts[i].Notes = BucketModel.BucketToPart(part);
                        });

                        MainWindow.Model.Editor.MovingParts.Clear();
                        await AppendBarsIfNeed();
                    });
                    UpdateView();
                }

                if (MainWindow.Model.Editor.ResizingNotePosition >= 0)
                {
                    await Task.Run(async () =>
                    {
                        // The note marked Editing is cloned before being blanked to a rest, and
                        // the clone's key, volume and selection carry over to the resized note
                        // written at ResizingNotePosition in the active part.
                        Note editingNote = null;
                        Parallel.ForEach(MainWindow.Model.Editor.Score.Parts, part =>
                        {
                            Parallel.ForEach(part.Notes, note =>
                            {
                                if (note.Editing)
                                {
                                    editingNote = note.Clone();

                                    note.Editing = false;
                                    note.Volume = 0;
                                    note.IsRest = true;
                                    note.Key = -1;
                                    note.Selected = false;
                                }
                            });
                        });

                        var bucket = BucketModel.PartToBucket(MainWindow.Model.Editor.Score.Parts[MainWindow.Model.Editor.ActivePart].Notes);

                        if (bucket.Count < MainWindow.Model.Editor.ResizingNotePosition + MainWindow.Model.Editor.ResizingNoteLength)
                        {
                            for (int count = (MainWindow.Model.Editor.ResizingNotePosition + MainWindow.Model.Editor.ResizingNoteLength) - bucket.Count, i = 0; i < count; i++)
                                bucket.Add(null);
                        }

                        var toPush = new Note()
                        {
                            IsRest = false,
                            Key = editingNote.Key,
                            Volume = editingNote.Volume,
                            Length = MainWindow.Model.Editor.ResizingNoteLength,
                            Selected = editingNote.Selected,
                            Editing = false
                        };

                        for (var i = 0; i < MainWindow.Model.Editor.ResizingNoteLength; i++)
                        {
                            bucket[i + MainWindow.Model.Editor.ResizingNotePosition] = toPush;
                        }

                        MainWindow.Model.Editor.Score.Parts[MainWindow.Model.Editor.ActivePart].Notes = BucketModel.BucketToPart(bucket);

                        MainWindow.Model.Editor.ResizingNoteKey = -1;
                        MainWindow.Model.Editor.ResizingNoteLength = 0;
                        MainWindow.Model.Editor.ResizingNotePosition = -1;

                        await AppendBarsIfNeed();
                    });
                    UpdateView();
                }
            }
            else return;
        }
        finally
        {
            await OnEditEnded();
            semaphore.Release();
        }
    }

    /// <summary>
    /// When BucketModel.ExistsFilledPart reports true for the score, 32 bars are appended and
    /// ScoreExtended is raised; otherwise nothing changes.
    /// </summary>
    private async Task AppendBarsIfNeed()
    {
        bool scoreExtended = false;
        if (BucketModel.ExistsFilledPart(MainWindow.Model.Editor.Score))
        {
            BucketModel.AppendBars(32, MainWindow.Model.Editor.Score);
            scoreExtended = true;
        }
        if (scoreExtended)
            await OnScoreExtended();
    }

    /// <summary>
    /// Begins a possible range selection. lastRightDownPoint is nulled before the gate so a refused
    /// press cannot anchor one, and is set to the press point afterwards; any drawn selection
    /// rectangle is cleared and rangeSelected is reset.
    /// </summary>
    private async void MouseRightButtonDown(object sender, MouseEventArgs e)
    {
        await semaphore.WaitAsync();
        try
        {
            rightDowned = true;
            lastRightDownPoint = default;

            if (!await OnEditStarting())
                return;

            lastRightDownPoint = e.GetPosition(targetView);
            previousPoint = lastRightDownPoint.Value;
            rangeSelected = false;

            MainWindow.Model.Editor.RangeSelectionP1 = null;
            MainWindow.Model.Editor.RangeSelectionP2 = null;
            UpdateView();
        }
        finally
        {
            semaphore.Release();
        }
    }

    /// <summary>
    /// Ends a right press. If no range was dragged, the context menu is refilled from the note-menu
    /// subscriber when a note lies under the pointer, or from the background-menu subscriber
    /// otherwise. The rectangle is cleared in both cases, while the notes it selected stay
    /// selected.
    /// </summary>
    private async void MouseRightButtonUp(object sender, MouseEventArgs e)
    {
        await semaphore.WaitAsync();
        try
        {
            if (!rightDowned)
                return;
            rightDowned = false;

            if (!await OnEditStarting())
                return;

            previousPoint = e.GetPosition(targetView);

            if (!rangeSelected)
            {
                var p = e.GetPosition(targetView);
                var test = hitTest.TestsNoteHit(p.X, p.Y);

                List<UIElement> items;
                if (test != null)
                    items = await OnNoteContextMenuOpening(test.Note.Location);
                else
                    items = await OnBackgroundContextMenuOpening();

                targetCanvas.ContextMenu.Items.Clear();
                foreach (var item in items)
                    targetCanvas.ContextMenu.Items.Add(item);
            }

            MainWindow.Model.Editor.RangeSelectionP1 = null;
            MainWindow.Model.Editor.RangeSelectionP2 = null;
            UpdateView();
        }
        finally
        {
            semaphore.Release();
        }
    }

    /// <summary>
    /// Alt+wheel state shared by the window's key handlers and its PreviewMouseWheel handler.
    /// </summary>
    private volatile bool hasScrolledWithSystemKeyDown;
    private volatile bool systemKeyIsDown;
    private volatile IInputElement lastFocusedControl;
    /// <summary>
    /// Token for the MouseMoveImpl run in progress; a new move cancels it.
    /// </summary>
    private volatile CancellationTokenSource moveToken;

    /// <summary>
    /// Synthesizes the up handlers when a button was released without its up event arriving, drops
    /// moves that repeat the previous position, then runs MouseMoveImpl under the semaphore with a
    /// fresh cancellation token. The up handlers are started without awaiting and contend for the
    /// same semaphore.
    /// </summary>
    private async void MouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Released && leftDowned)
            MouseLeftButtonUp(sender, e);
        if (e.RightButton == MouseButtonState.Released && rightDowned)
            MouseRightButtonUp(sender, e);

        var p = e.GetPosition(targetView);
        if (p.Equals(previousPoint))
            return;
        previousPoint = p;

        await semaphore.WaitAsync();

        try
        {
            if (moveToken != null)
            {
                moveToken.Cancel();
                moveToken = null;
            }

            var tokenSource = new CancellationTokenSource();
            this.moveToken = tokenSource;

            await MouseMoveImpl(e, tokenSource);

            moveToken = null;
        }
        finally
        {
            semaphore.Release();
        }
    }

    /// <summary>
    /// First sets the hover cursor from the hit test: Arrow over empty space, SizeAll over the left
    /// 70 % of a note's region and SizeWE over the rest, which MouseLeftButtonDown reads on the
    /// next press. Then it updates each pending gesture (insert, move, resize, range selection),
    /// redrawing and raising Editing when state changed. The token is checked during move and range
    /// work so that a newer move ends an older computation.
    /// </summary>
    private async Task MouseMoveImpl(MouseEventArgs e, CancellationTokenSource token)
    {
        var p = e.GetPosition(targetView);
        var test = await Task.Run(() => hitTest.TestsNoteHit(p.X, p.Y));
        if (test == null)
        {
            targetView.Cursor = Cursors.Arrow;
        }
        else
        {
            var moveArea = new Rect(test.Region.X, test.Region.Y, test.Region.Width * 0.7, test.Region.Height);
            if (moveArea.Contains(p.X, p.Y))
                targetView.Cursor = Cursors.SizeAll;
            else
                targetView.Cursor = Cursors.SizeWE;
        }
        if (MainWindow.Model.Editor.InsertingNotePosition >= 0)
        {
            targetView.Cursor = Cursors.Pen;
            var needsToUpdateView = false;
            await Task.Run(async () =>
            {

                // A released left button with an insert still pending drops the insert without
                // writing it.
                if (e.LeftButton == MouseButtonState.Released)
                {
                    MainWindow.Model.Editor.InsertingNoteKey = -1;
                    MainWindow.Model.Editor.InsertingNoteLength = 0;
                    MainWindow.Model.Editor.InsertingNotePosition = -1;
                    return;
                }

                {
                    var key = 107 - (int)Math.Truncate(p.Y / PixsOfNoteHeight);
                    if (key < 0)
                        key = 0;
                    if (key >= Pitch.NumKeys)
                        key = 107;

                    var noteTypeValue = (int)MainWindow.Model.Editor.NoteType;
                    var lengthForAlign = PixsOfTick * ZoomTimes * noteTypeValue;
                    // Length runs from the insert start to the end of the grid cell under the
                    // pointer. With 120-tick cells of 20.4 pixels and a start at 240, X = 90 gives
                    // ceiling(4.41) = 5 cells and 600 − 240 = 360 ticks; X = 30 gives 0, which
                    // becomes one cell (120); X = 10 gives −120, clamped to 0.
                    var length = (int)Math.Ceiling(p.X / lengthForAlign) * noteTypeValue - MainWindow.Model.Editor.InsertingNotePosition;
                    length = (int)Math.Round((double)length / noteTypeValue, MidpointRounding.AwayFromZero) * noteTypeValue;
                    if (length == 0)
                        length = (int)MainWindow.Model.Editor.NoteType;
                    if (length < 0)
                        length = 0;

                    var needsToPlay = false;
                    // Sound is replayed only when the key changes, not when only the length does.
                    if (MainWindow.Model.Editor.InsertingNoteKey != key || MainWindow.Model.Editor.InsertingNoteLength != length)
                    {
                        if (MainWindow.Model.Editor.InsertingNoteKey != key)
                            needsToPlay = true;
                        MainWindow.Model.Editor.InsertingNoteKey = key;
                        MainWindow.Model.Editor.InsertingNoteLength = length;
                        needsToUpdateView = true;
                    }
                    if (needsToPlay)
                    {
                        var inst = MainWindow.GetDefaultInstrument();
                        var panpot = 64;
                        var volume = MainWindow.Model.Editor.DefaultVolume;
                        if (MainWindow.Model.Editor.ActivePart < MainWindow.Model.Editor.Score.Parts.Count)
                        {
                            inst = MainWindow.Model.Editor.Score.Parts[MainWindow.Model.Editor.ActivePart].Instrument;
                            panpot = MainWindow.Model.Editor.Score.Parts[MainWindow.Model.Editor.ActivePart].Panpot;
                        }
                        await OnPlayRequired(key, volume, inst, panpot);
                    }
                }
            });
            if (needsToUpdateView)
                UpdateView();

            await OnEditing();
        }
        if (MainWindow.Model.Editor.MovingParts.Any(part => part.Count > 0) && lastLeftDownPoint != null)
        {
            targetView.Cursor = Cursors.SizeAll;
            var needsToUpdateView = false;
            await Task.Run(async () =>
            {
                // keyOffset counts the rows the pointer moved from the press, with upward
                // positive: a press at Y = 20 (row 2) with the pointer now at Y = 4 (row 0) gives
                // +2.
                int keyCount = Pitch.NumKeys;
                var pressedKey = keyCount - (int)Math.Truncate(lastLeftDownPoint.Value.Y / PixsOfNoteHeight) - 1;
                var keyOffset = keyCount - (int)Math.Truncate(p.Y / PixsOfNoteHeight) - 1 - pressedKey;

                // tickOffset is the distance in ticks between the grid cells of the press and of
                // the pointer, a multiple of the note type. With 20.4-pixel cells of 120 ticks, a
                // press at X = 50 (cell 2, tick 240) and the pointer at X = 95 (cell 4, tick 480)
                // give 240.
                var lengthForAlign = PixsOfTick * ZoomTimes * (int)MainWindow.Model.Editor.NoteType;
                var initialTick = Math.Truncate(lastLeftDownPoint.Value.X / lengthForAlign) * lengthForAlign / (PixsOfTick * ZoomTimes);
                var tickOffset = (int)Math.Round((Math.Truncate(p.X / lengthForAlign) * lengthForAlign / (PixsOfTick * ZoomTimes) - initialTick) / (int)MainWindow.Model.Editor.NoteType, MidpointRounding.AwayFromZero) * (int)MainWindow.Model.Editor.NoteType;

                // The move is applied only if every moving note stays within keys 0 to NumKeys − 1
                // and at tick 0 or later; otherwise all notes keep their last accepted positions.
                bool withinScreen = true;

                foreach (var part in MainWindow.Model.Editor.MovingParts)
                {
                    foreach (var n in part)
                    {
                        if (token.IsCancellationRequested) return;
                        var keyFinal = n.InitialKey + keyOffset;

                        if (keyFinal < 0 || keyFinal >= Pitch.NumKeys)
                            withinScreen = false;
                        if (n.InitialPosition + tickOffset < 0)
                            withinScreen = false;

                        if (!withinScreen)
                            break;
                    }
                    if (!withinScreen)
                        break;
                }

                if (token.IsCancellationRequested) return;
                if (withinScreen)
                {
                    foreach (var part in MainWindow.Model.Editor.MovingParts)
                    {
                        foreach (var n in part)
                        {
                            var keyFinal = n.InitialKey + keyOffset;
                            var positionFinal = n.InitialPosition + tickOffset;
                            if (n.Key != keyFinal || n.StartPosition != positionFinal)
                            {
                                n.Key = keyFinal;
                                n.StartPosition = positionFinal;
                                needsToUpdateView = true;
                            }
                        }
                    }
                }

                if (token.IsCancellationRequested) return;
                // Plays the pressed note's original key shifted by keyOffset whenever any moving
                // note changed.
                if (needsToUpdateView && lastHitNote != null)
                {
                    await OnPlayRequired(lastHitNote.Note.Key + keyOffset, lastHitNote.Note.Volume, PartOf(lastHitNote.Location).Instrument, PartOf(lastHitNote.Location).Panpot);
                }
            });
            if (needsToUpdateView)
                UpdateView();

            await OnEditing();
        }
        if (MainWindow.Model.Editor.ResizingNotePosition >= 0)
        {
            targetView.Cursor = Cursors.SizeWE;
            var needsToUpdateView = false;
            await Task.Run(() =>
            {
                var noteTypeValue = (int)MainWindow.Model.Editor.NoteType;
                var lengthForAlign = PixsOfTick * ZoomTimes * noteTypeValue;
                // The new length runs from the note's start tick to the end of the grid cell under
                // the pointer and is at least one note type: with a start at 240 and 20.4-pixel,
                // 120-tick cells, X = 90 gives 600 − 240 = 360, and a pointer at or before the
                // start gives 120.
                var length = (int)Math.Ceiling(p.X / lengthForAlign) * noteTypeValue - MainWindow.Model.Editor.ResizingNotePosition;

                if (length <= 0)
                    length = noteTypeValue;

                length = (int)Math.Round((double)length / noteTypeValue, MidpointRounding.AwayFromZero) * noteTypeValue;

                if (MainWindow.Model.Editor.ResizingNoteLength != length)
                {
                    MainWindow.Model.Editor.ResizingNoteLength = length;
                    needsToUpdateView = true;
                }
            });
            if (needsToUpdateView)
                UpdateView();

            await OnEditing();
        }
        // Right drag: the selection is replaced by every drawn note whose region centre lies in
        // the rectangle from the press point to the pointer, and building a Rect from two points
        // covers any drag direction. Setting rangeSelected keeps the context menu from opening.
        if (e.RightButton == MouseButtonState.Pressed && lastRightDownPoint != null)
        {
            rangeSelected = true;

            if (token.IsCancellationRequested) return;
            await Task.Run(() =>
            {
                MainWindow.Model.Editor.RangeSelectionP1 = lastRightDownPoint;
                MainWindow.Model.Editor.RangeSelectionP2 = p;

                ClearSelection();

                if (token.IsCancellationRequested) return;
                var rect = new Rect(lastRightDownPoint.Value, p);
                Parallel.ForEach(hitTest.Hits, hit =>
                {
                    if (token.IsCancellationRequested) return;
                    var x = (hit.Region.Left + hit.Region.Right) / 2;
                    var y = (hit.Region.Top + hit.Region.Bottom) / 2;

                    if (rect.Contains(x, y))
                        NoteOf(hit.Note.Location).Selected = true;
                });
            });

            if (token.IsCancellationRequested) return;
            UpdateView();
        }
    }

    /// <summary>
    /// Alt+wheel: each selected note's volume steps by one per wheel event, up for positive Delta
    /// and down otherwise, clamped to 0 to 15, so 15 stays 15 on wheel up. The size of Delta is
    /// ignored.
    /// </summary>
    private async void MouseWheel(object sender, MouseWheelEventArgs e)
    {

        await semaphore.WaitAsync();

        try
        {
            if (await OnEditStarting())
            {
                var needsToUpdateView = false;
                await Task.Run(() =>
                {
                    Parallel.ForEach(MainWindow.Model.Editor.Score.Parts, part =>
                    {
                        Parallel.ForEach(part.Notes, note =>
                        {
                            if (note.Selected)
                            {
                                note.Volume += e.Delta > 0 ? +1 : -1;
                                if (note.Volume > 15)
                                    note.Volume = 15;
                                if (note.Volume < 0)
                                    note.Volume = 0;
                                needsToUpdateView = true;
                            }
                        });
                    });
                });
                if (needsToUpdateView)
                    UpdateView();
            }
            else return;
        }
        finally
        {
            await OnEditEnded();
            semaphore.Release();
        }
    }

    /// <summary>
    /// Ctrl+wheel only forwards zoom requests: positive Delta zooms in, negative Delta zooms out
    /// and zero does nothing.
    /// </summary>
    private async void MouseWheelWithCtrl(object sender, MouseWheelEventArgs e)
    {
        await semaphore.WaitAsync();

        try
        {
            if (await OnEditStarting())
            {
                if (e.Delta > 0)
                {
                    await ZoomInRequired();
                }
                else if (e.Delta < 0)
                {
                    await ZoomOutRequired();
                }
            }
            else return;
        }
        finally
        {
            await OnEditEnded();
            semaphore.Release();
        }
    }

    /// <summary>
    /// Cancels the context menu after a right-drag range selection, so that release only ends the
    /// selection.
    /// </summary>
    private void ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (rangeSelected)
            e.Handled = true;
    }
    #endregion
}
