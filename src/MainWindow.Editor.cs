/*
 * Menu and editor commands of the main window: inserting or deleting one beat of ticks at the
 * cursor across every part, zooming, switching chord-suggestion, chord-detection and verification
 * options, and opening the search, auto-complete, transpose, swap, sustain and echo dialogs. Every
 * handler first awaits semaphoreEvent and releases it in a finally, so handlers run one at a time
 * even though they are async void. Commands that change the score refuse to run while
 * Model.Toolbar.Playing is set and call OperationStack.PushAsync before any change. Views are
 * redrawn under semaphoreView, between UninstallEvents and InstallEvents. The matching
 * Execute...AndUpdateView analyses then run in sequence, with key detection awaited first.
 */
namespace Solrivik {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Input;

    public partial class MainWindow : Window {
        /// <summary>
        /// Inserts one beat's worth of empty ticks at the cursor into every part, then moves the
        /// beat, tempo and comment markers that lie after the cursor right by the same number of
        /// ticks.
        /// </summary>
        private async void MenuInsertBeatClicked(object sender, RoutedEventArgs e) {
            await semaphoreEvent.WaitAsync();
            try {
                // On this early return the outer finally still releases semaphoreEvent, so
                // refusing during playback cannot leave the lock held.
                if (Model.Toolbar.Playing) {
                    ShowMessage(Resources.Get("CannotExecute"));
                    return;
                }
                // Called before any part or marker is touched, so the push happens while the score
                // is still unchanged.
                await OperationStack.PushAsync();
                {
                    // Each part's notes become a bucket that the code indexes by tick, with the
                    // cursor used as the list index and null inserted for each empty tick; the
                    // buckets are built in Parts order so index i matches Parts[i] later.
                    var buckets = new List<List<Note>>();
                    foreach (var part in Model.Editor.Score.Parts) {
                        buckets.Add(BucketModel.PartToBucket(part.Notes));
                    }
                    // Beats are keyed by start tick, so the last key not above the cursor gives
                    // the beat in effect at the cursor; Enumerable.Last throws if no key is at or
                    // before the cursor, which is why deletion keeps a beat at tick 0.
                    var beat = Model.Editor.Score.Beats.Last(b => b.Key <= Model.Editor.Cursor).Value;
                    // Ticks per beat is bar size divided by the numerator, using integer division:
                    // a bar of 1920 ticks with numerator 4 gives 480, and 1920 with numerator 3
                    // gives 640.
                    var beatSize = beat.ToBarSizeInTick() / (int)beat.Numerator;
                    // Each parallel iteration mutates only its own bucket, so no list is shared
                    // between threads; List.Insert throws if the cursor is beyond the bucket's
                    // Count.
                    Parallel.ForEach(buckets, bucket => {
                        for (int b = 0; b < beatSize; b++) {
                            bucket.Insert(Model.Editor.Cursor, null);
                        }
                    });
                    // Writes back by index, relying on buckets and Parts having the same order and
                    // count.
                    Parallel.For(0, buckets.Count, i => {
                        Model.Editor.Score.Parts[i].Notes = BucketModel.BucketToPart(buckets[i]);
                    });
                    {
                        // A new SortedDictionary is built instead of re-keying in place, because
                        // changing a SortedDictionary while enumerating it throws. Only keys
                        // strictly after the cursor move, so a marker exactly at the cursor now
                        // covers the inserted ticks: with cursor 960 and beatSize 480, a beat at
                        // 960 stays and one at 1920 moves to 2400.
                        var newBeats = new SortedDictionary<int, Beat>();
                        foreach (var kvp in Model.Editor.Score.Beats) {
                            if (kvp.Key > Model.Editor.Cursor) {
                                newBeats.Add(kvp.Key + beatSize, kvp.Value);
                            } else {
                                newBeats.Add(kvp.Key, kvp.Value);
                            }
                        }
                        Model.Editor.Score.Beats = newBeats;
                    }
                    {
                        // Tempo markers follow the same rule as beats: keys strictly after the
                        // cursor move by beatSize and a tempo at the cursor stays put.
                        var newTempos = new SortedDictionary<int, int>();
                        foreach(var kvp in Model.Editor.Score.Tempos) {
                            if(kvp.Key>Model.Editor.Cursor) {
                                newTempos.Add(kvp.Key+beatSize,kvp.Value);
                            } else {
                                newTempos.Add(kvp.Key,kvp.Value);
                            }
                        }
                        Model.Editor.Score.Tempos=newTempos;
                    }
                    {
                        // Comments are shifted the same way so they stay aligned with the notes
                        // that moved.
                        var newComments = new SortedDictionary<int, string>();
                        foreach (var kvp in Model.Editor.Score.Comments) {
                            if (kvp.Key > Model.Editor.Cursor) {
                                newComments.Add(kvp.Key + beatSize, kvp.Value);
                            } else {
                                newComments.Add(kvp.Key, kvp.Value);
                            }
                        }
                        Model.Editor.Score.Comments = newComments;
                    }
                }
                // Runs on the whole score only after all parts and markers have been updated.
                BucketModel.CeilingPartsLengthToBarSize(Model.Editor.Score);
                // semaphoreView is a second lock, taken inside semaphoreEvent, for redrawing.
                // Event handlers are detached during the redraw and reattached in the inner
                // finally, so they come back even if an update throws.
                await semaphoreView.WaitAsync();
                try {
                    UninstallEvents();
                    try {
                        UpdateViewEditor();
                        UpdateViewKeyboard();
                    } finally {
                        InstallEvents();
                    }
                } finally {
                    semaphoreView.Release();
                }
                // Key detection is awaited before the other analyses run one after another, all
                // still inside semaphoreEvent.
                await ExecuteKeyDetectionAndUpdateView();
                ExecuteTimeCalculationAndUpdateView();
                ExecuteChordSuggestionAndUpdateView();
                ExecuteChordDetectionAndUpdateView();
                ExecuteScoreWaveTransformAndUpdateView();
                ExecuteVerificationAndUpdateView();
                ExecuteRulerAndUpdateView();
                ExecuteMmlMeasureAndUpdateView();
            } finally {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Removes up to one beat of ticks at the cursor from every part, drops beat, tempo and
        /// comment markers inside the removed range, and moves later markers left by the number of
        /// ticks actually removed.
        /// </summary>
        private async void MenuDeleteBeatClicked(object sender, RoutedEventArgs e) {
            await semaphoreEvent.WaitAsync();
            try {
                if (Model.Toolbar.Playing) {
                    ShowMessage(Resources.Get("CannotExecute"));
                    return;
                }
                await OperationStack.PushAsync();
                {
                    var buckets = new List<List<Note>>();
                    foreach (var part in Model.Editor.Score.Parts) {
                        buckets.Add(BucketModel.PartToBucket(part.Notes));
                    }
                    // Same beat lookup as for insertion; it throws if no beat starts at or before
                    // the cursor.
                    var beat = Model.Editor.Score.Beats.Last(b => b.Key <= Model.Editor.Cursor).Value;
                    var beatSize = beat.ToBarSizeInTick() / (int)beat.Numerator;
                    // Reset for each bucket, so the value used for the markers comes from the last
                    // bucket. Removal stops counting once the cursor reaches the bucket's end:
                    // with Count 1000, cursor 800 and beatSize 480, only 200 ticks are removed.
                    int numRemovedTicks = 0;
                    foreach (var bucket in buckets) {
                        numRemovedTicks = 0;
                        for (int b = 0; b < beatSize; b++) {
                            if (Model.Editor.Cursor < bucket.Count) {
                                bucket.RemoveAt(Model.Editor.Cursor);
                                numRemovedTicks++;
                            }
                        }
                    }
                    // Only the first bucket is checked (First throws if there are no parts). If it
                    // became empty, every bucket is padded with a full bar of null ticks, using
                    // the bar size of the beat found at the cursor, so the score keeps at least
                    // one bar.
                    if (buckets.First().Count == 0) {
                        Parallel.ForEach(buckets, bucket => {
                            for (int b = 0; b < beat.ToBarSizeInTick(); b++) {
                                bucket.Add(null);
                            }
                        });
                    }
                    Parallel.For(0, buckets.Count, i => {
                        Model.Editor.Score.Parts[i].Notes = BucketModel.BucketToPart(buckets[i]);
                    });
                    // Each pass removes one key in the half-open range [cursor, cursor +
                    // numRemovedTicks) and rescans until none is left: with cursor 960 and 480
                    // removed ticks, keys 960 to 1439 go. A key is looked up fresh each pass
                    // because removing during enumeration would throw.
                    while (Model.Editor.Score.Beats.Keys.Any(k => Model.Editor.Cursor <= k && k < Model.Editor.Cursor + numRemovedTicks)) {
                        Model.Editor.Score.Beats.Remove(Model.Editor.Score.Beats.Keys.First(k => Model.Editor.Cursor <= k && k < Model.Editor.Cursor + numRemovedTicks));
                    }
                    {
                        var newBeats = new SortedDictionary<int, Beat>();
                        foreach (var kvp in Model.Editor.Score.Beats) {
                            // Uses >= where insertion uses >. Any key at the cursor has already
                            // been deleted above unless no ticks were removed, and in that case it
                            // moves by zero.
                            if (kvp.Key >= Model.Editor.Cursor) {
                                newBeats.Add(kvp.Key - numRemovedTicks, kvp.Value);
                            } else {
                                newBeats.Add(kvp.Key, kvp.Value);
                            }
                        }
                        Model.Editor.Score.Beats = newBeats;
                        // Restores a beat at tick 0 if the deleted range contained it, so the beat
                        // lookups that need a key at or before the cursor keep working.
                        if (!Model.Editor.Score.Beats.ContainsKey(0)) {
                            var initialBeat = new Beat();
                            initialBeat.SetInitialValue();
                            Model.Editor.Score.Beats.Add(0, initialBeat);
                        }
                    }
                    // Tempo markers inside the removed range are dropped one key per pass, the
                    // same way as the beats.
                    while (Model.Editor.Score.Tempos.Keys.Any(k => Model.Editor.Cursor <= k && k < Model.Editor.Cursor + numRemovedTicks)) {
                        Model.Editor.Score.Tempos.Remove(Model.Editor.Score.Tempos.Keys.First(k => Model.Editor.Cursor <= k && k < Model.Editor.Cursor + numRemovedTicks));
                    }
                    {
                        var newTempos = new SortedDictionary<int, int>();
                        foreach (var kvp in Model.Editor.Score.Tempos) {
                            if (kvp.Key >= Model.Editor.Cursor) {
                                newTempos.Add(kvp.Key - numRemovedTicks, kvp.Value);
                            } else {
                                newTempos.Add(kvp.Key, kvp.Value);
                            }
                        }
                        Model.Editor.Score.Tempos = newTempos;
                        // If the tempo at tick 0 was deleted, a tempo of 120 is put back at tick 0
                        // so a tempo always exists from the start.
                        if (!Model.Editor.Score.Tempos.ContainsKey(0)) {
                            Model.Editor.Score.Tempos.Add(0, 120);
                        }
                    }
                    // Comments inside the removed range are dropped; unlike beats and tempos, no
                    // default comment is restored afterwards.
                    while (Model.Editor.Score.Comments.Keys.Any(k => Model.Editor.Cursor <= k && k < Model.Editor.Cursor + numRemovedTicks)) {
                        Model.Editor.Score.Comments.Remove(Model.Editor.Score.Comments.Keys.First(k => Model.Editor.Cursor <= k && k < Model.Editor.Cursor + numRemovedTicks));
                    }
                    {
                        var newComments = new SortedDictionary<int, string>();
                        foreach (var kvp in Model.Editor.Score.Comments) {
                            if (kvp.Key >= Model.Editor.Cursor) {
                                newComments.Add(kvp.Key - numRemovedTicks, kvp.Value);
                            } else {
                                newComments.Add(kvp.Key, kvp.Value);
                            }
                        }
                        Model.Editor.Score.Comments = newComments;
                    }
                }
                BucketModel.CeilingPartsLengthToBarSize(Model.Editor.Score);
                // Length is taken from the first part only. If the cursor now lies at or past the
                // end, it moves back by the bar size of the highest-keyed beat (SortedDictionary
                // enumerates in ascending key order): with 3840 total ticks and a last bar of
                // 1920, the cursor becomes 1920.
                var totalTicks = BucketModel.CountTotalTicks(Model.Editor.Score.Parts.First());
                if (Model.Editor.Cursor >= totalTicks) {
                    Model.Editor.Cursor = totalTicks - Model.Editor.Score.Beats.Last().Value.ToBarSizeInTick();
                }
                await semaphoreView.WaitAsync();
                try {
                    UninstallEvents();
                    try {
                        UpdateViewEditor();
                        UpdateViewKeyboard();
                    } finally {
                        InstallEvents();
                    }
                } finally {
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
            } finally {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Only forwards to ZoomInImpl; the work lives in a Task-returning method so other code can
        /// await it.
        /// </summary>
        private async void MenuZoomInClicked(object sender, RoutedEventArgs e){
            await ZoomInImpl();
        }

        private async Task ZoomInImpl(){
            await semaphoreEvent.WaitAsync();
            try{
                // ZoomTimes is kept within 1 to 10 by this check and the one in ZoomOutImpl; at 10
                // the user only gets a message and nothing changes.
                if(editorController.ZoomTimes<10){
                    editorController.ZoomTimes++;
                    await semaphoreView.WaitAsync();
                    try{
                        UninstallEvents();
                        try{
                            UpdateViewEditor();
                        }finally{
                            InstallEvents();
                        }
                    }finally{
                        semaphoreView.Release();
                    }
                    // Centres the cursor in the viewport: the cursor's pixel position is cursor ×
                    // PixsOfTick × ZoomTimes, minus half the viewport width. For example, 2 pixels
                    // per tick at the current zoom, cursor 480 and an 800-pixel viewport give 960
                    // − 400 = 560.
                    scrollScore.ScrollToHorizontalOffset(Model.Editor.Cursor*EditorController.PixsOfTick*editorController.ZoomTimes-scrollScore.ViewportWidth/2);
                }else{
                    ShowMessage(Resources.Get("LimitOver"));
                }
            }finally{
                semaphoreEvent.Release();
            }
        }

        private async void MenuZoomOutClicked(object sender, RoutedEventArgs e){
            await ZoomOutImpl();
        }

        /// <summary>
        /// Mirror of ZoomInImpl, with the lower bound of 1.
        /// </summary>
        private async Task ZoomOutImpl(){
            await semaphoreEvent.WaitAsync();
            try{
                if(editorController.ZoomTimes>1){
                    editorController.ZoomTimes--;
                    await semaphoreView.WaitAsync();
                    try{
                        UninstallEvents();
                        try{
                            UpdateViewEditor();
                        }finally{
                            InstallEvents();
                        }
                    }finally{
                        semaphoreView.Release();
                    }
                    // Recentres on the cursor using the decreased zoom factor, with the same
                    // formula as zoom in.
                    scrollScore.ScrollToHorizontalOffset(Model.Editor.Cursor*EditorController.PixsOfTick*editorController.ZoomTimes-scrollScore.ViewportWidth/2);
                }else{
                    ShowMessage(Resources.Get("LimitOver"));
                }
            }finally{
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Suggestion options cannot change during playback. The refusal branch calls
        /// UpdateViewMenubar so the control is redrawn from the model, which was not changed.
        /// </summary>
        private async void MenuSuggestionModeChanged(object sender, RoutedEventArgs e) {
            await semaphoreEvent.WaitAsync();
            try {
                if (Model.Toolbar.Playing) {
                    ShowMessage(Resources.Get("CannotExecute"));
                    UpdateViewMenubar();
                    return;
                }
                // The combo box index is cast straight to the enum, so the item order must match
                // ChordSuggestionMode's numeric values.
                Model.Menubar.SuggestionMode = (ChordSuggestionMode)menuSuggestionMode.SelectedIndex;
                ExecuteChordSuggestionAndUpdateView();
            } finally {
                semaphoreEvent.Release();
            }
        }

        private async void MenuDiatonicOnlyChanged(object sender, RoutedEventArgs e) {
            await semaphoreEvent.WaitAsync();
            try {
                if (Model.Toolbar.Playing) {
                    ShowMessage(Resources.Get("CannotExecute"));
                    UpdateViewMenubar();
                    return;
                }
                // IsChecked is a nullable bool; an indeterminate (null) state counts as off.
                Model.Menubar.SuggestDiatonicChordOnly = menuDiatonicOnly.IsChecked ?? false;
                ExecuteChordSuggestionAndUpdateView();
            } finally {
                semaphoreEvent.Release();
            }
        }

        private async void MenuFavoriteOnlyChanged(object sender, RoutedEventArgs e) {
            await semaphoreEvent.WaitAsync();
            try {
                if (Model.Toolbar.Playing) {
                    ShowMessage(Resources.Get("CannotExecute"));
                    UpdateViewMenubar();
                    return;
                }
                Model.Menubar.SuggestFavoriteChordOnly = menuFavoriteOnly.IsChecked ?? false;
                ExecuteChordSuggestionAndUpdateView();
            } finally {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Switching solfège mode has no playback check and only redraws the keyboard and chord
        /// property views; no analysis is rerun.
        /// </summary>
        private async void MenuFixedDoSelected(object sender, RoutedEventArgs e) {
            await semaphoreEvent.WaitAsync();
            try {
                Model.Menubar.IsMovableDo = false;
                await semaphoreView.WaitAsync();
                try {
                    UninstallEvents();
                    try {
                        UpdateViewKeyboard();
                        UpdateViewChordProperty(false);
                    } finally {
                        InstallEvents();
                    }
                } finally {
                    semaphoreView.Release();
                }
            } finally {
                semaphoreEvent.Release();
            }
        }

        private async void MenuMovableDoSelected(object sender, RoutedEventArgs e) {
            await semaphoreEvent.WaitAsync();
            try {
                Model.Menubar.IsMovableDo = true;
                await semaphoreView.WaitAsync();
                try {
                    UninstallEvents();
                    try {
                        UpdateViewKeyboard();
                        UpdateViewChordProperty(false);
                    } finally {
                        InstallEvents();
                    }
                } finally {
                    semaphoreView.Release();
                }
            } finally {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Chord-detection options also skip the playback check and rerun only chord detection.
        /// </summary>
        private async void MenuOnchordChanged(object sender, RoutedEventArgs e) {
            await semaphoreEvent.WaitAsync();
            try {
                Model.Menubar.OnChord = menuOnchord.IsChecked ?? false;
                ExecuteChordDetectionAndUpdateView();
            } finally {
                semaphoreEvent.Release();
            }
        }

        private async void MenuOmmitMChanged(object sender, RoutedEventArgs e) {
            await semaphoreEvent.WaitAsync();
            try {
                Model.Menubar.OmmitM = menuOmmitM.IsChecked ?? false;
                ExecuteChordDetectionAndUpdateView();
            } finally {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Each verification toggle stores its flag and reruns only the verification pass; the same
        /// pattern repeats for every check below.
        /// </summary>
        private async void MenuDissonanceChanged(object sender, RoutedEventArgs e) {
            await semaphoreEvent.WaitAsync();
            try {
                if (Model.Toolbar.Playing) {
                    ShowMessage(Resources.Get("CannotExecute"));
                    UpdateViewMenubar();
                    return;
                }
                Model.Menubar.CheckDissonance = menuDissonance.IsChecked ?? false;
                ExecuteVerificationAndUpdateView();
            } finally {
                semaphoreEvent.Release();
            }
        }

        private async void MenuChromaticNoteChanged(object sender, RoutedEventArgs e) {
            await semaphoreEvent.WaitAsync();
            try {
                if (Model.Toolbar.Playing) {
                    ShowMessage(Resources.Get("CannotExecute"));
                    UpdateViewMenubar();
                    return;
                }
                Model.Menubar.CheckChromaticNote = menuChromaticNote.IsChecked ?? false;
                ExecuteVerificationAndUpdateView();
            } finally {
                semaphoreEvent.Release();
            }
        }

        private async void MenuAvoidNoteChanged(object sender, RoutedEventArgs e) {
            await semaphoreEvent.WaitAsync();
            try {
                if (Model.Toolbar.Playing) {
                    ShowMessage(Resources.Get("CannotExecute"));
                    UpdateViewMenubar();
                    return;
                }
                Model.Menubar.CheckAvoidNote = menuAvoidNote.IsChecked ?? false;
                ExecuteVerificationAndUpdateView();
            } finally {
                semaphoreEvent.Release();
            }
        }

        private async void MenuConsecutive8Changed(object sender, RoutedEventArgs e) {
            await semaphoreEvent.WaitAsync();
            try {
                if (Model.Toolbar.Playing) {
                    ShowMessage(Resources.Get("CannotExecute"));
                    UpdateViewMenubar();
                    return;
                }
                Model.Menubar.CheckConsecutive8 = menuConsecutive8.IsChecked ?? false;
                ExecuteVerificationAndUpdateView();
            } finally {
                semaphoreEvent.Release();
            }
        }

        private async void MenuConsecutive5Changed(object sender, RoutedEventArgs e) {
            await semaphoreEvent.WaitAsync();
            try {
                if (Model.Toolbar.Playing) {
                    ShowMessage(Resources.Get("CannotExecute"));
                    UpdateViewMenubar();
                    return;
                }
                Model.Menubar.CheckConsecutive5 = menuConsecutive5.IsChecked ?? false;
                ExecuteVerificationAndUpdateView();
            } finally {
                semaphoreEvent.Release();
            }
        }

        private async void MenuHidden8Changed(object sender, RoutedEventArgs e) {
            await semaphoreEvent.WaitAsync();
            try {
                if (Model.Toolbar.Playing) {
                    ShowMessage(Resources.Get("CannotExecute"));
                    UpdateViewMenubar();
                    return;
                }
                Model.Menubar.CheckHidden8 = menuHidden8.IsChecked ?? false;
                ExecuteVerificationAndUpdateView();
            } finally {
                semaphoreEvent.Release();
            }
        }

        private async void MenuHidden5Changed(object sender, RoutedEventArgs e) {
            await semaphoreEvent.WaitAsync();
            try {
                if (Model.Toolbar.Playing) {
                    ShowMessage(Resources.Get("CannotExecute"));
                    UpdateViewMenubar();
                    return;
                }
                Model.Menubar.CheckHidden5 = menuHidden5.IsChecked ?? false;
                ExecuteVerificationAndUpdateView();
            } finally {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// The push happens before the dialog opens, whether or not the search then changes
        /// anything. ShowDialog is modal and semaphoreEvent stays held until it closes, so other
        /// handlers wait until then.
        /// </summary>
        private async void MenuSearchClicked(object sender, RoutedEventArgs e) {
            await semaphoreEvent.WaitAsync();
            try {
                if (Model.Toolbar.Playing) {
                    ShowMessage(Resources.Get("CannotExecute"));
                    return;
                }
                await OperationStack.PushAsync();
                // The same searchCondition field is passed each time the dialog opens.
                var searchWindow = new SearchWindow {
                    Owner = this,
                    Condition = searchCondition
                };
                searchWindow.ShowDialog();
                await semaphoreView.WaitAsync();
                try {
                    UninstallEvents();
                    try {
                        // After the dialog, the keyboard, editor and part property views are
                        // redrawn before the analyses rerun.
                        UpdateViewKeyboard();
                        editorController.UpdateView();
                        UpdateViewPartProperty();
                    } finally {
                        InstallEvents();
                    }
                } finally {
                    semaphoreView.Release();
                }
                await ExecuteKeyDetectionAndUpdateView();
                ExecuteChordDetectionAndUpdateView();
                ExecuteChordSuggestionAndUpdateView();
                ExecuteScoreWaveTransformAndUpdateView();
                ExecuteVerificationAndUpdateView();
                ExecuteRulerAndUpdateView();
                ExecuteMmlMeasureAndUpdateView();
            } finally {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Opens a non-modal auto-complete window at the mouse pointer, first closing any one
        /// already open. Show returns at once, so semaphoreEvent is released while the window is
        /// still open.
        /// </summary>
        private async void AutoComplete() {
            await semaphoreEvent.WaitAsync();
            try {
                if (Model.Toolbar.Playing) {
                    ShowMessage(Resources.Get("CannotExecute"));
                    return;
                }
                await OperationStack.PushAsync();
                // Closing the old window raises its own Closed handler, which also clears the
                // field and redraws.
                if (autoCompleteWindow != null) {
                    autoCompleteWindow.Close();
                    autoCompleteWindow = null;
                }
                // Top and Left come from the Windows Forms cursor position in screen coordinates.
                autoCompleteWindow = new AutoCompleteWindow {
                    Owner = this,
                    Top = System.Windows.Forms.Cursor.Position.Y,
                    Left = System.Windows.Forms.Cursor.Position.X
                };
                // Runs later, when the window closes, outside semaphoreEvent: it takes only
                // semaphoreView for the redraw and then reruns the analyses. The field is cleared
                // first so AutoComplete and AutoCompleteClose see no open window.
                autoCompleteWindow.Closed += async (_, _) => {
                    autoCompleteWindow = null;
                    await semaphoreView.WaitAsync();
                    try {
                        UninstallEvents();
                        try {
                            UpdateViewKeyboard();
                            editorController.UpdateView();
                            UpdateViewPartProperty();
                        } finally {
                            InstallEvents();
                        }
                    } finally {
                        semaphoreView.Release();
                    }
                    await ExecuteKeyDetectionAndUpdateView();
                    ExecuteChordDetectionAndUpdateView();
                    ExecuteChordSuggestionAndUpdateView();
                    ExecuteScoreWaveTransformAndUpdateView();
                    ExecuteVerificationAndUpdateView();
                    ExecuteRulerAndUpdateView();
                    ExecuteMmlMeasureAndUpdateView();
                };
                autoCompleteWindow.Show();
            } finally {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Closing raises the Closed handler above, which does the redraw and analyses; setting the
        /// field to null here repeats what that handler already did.
        /// </summary>
        private async void AutoCompleteClose() {
            await semaphoreEvent.WaitAsync();
            try {
                if (autoCompleteWindow != null) {
                    autoCompleteWindow.Close();
                    autoCompleteWindow = null;
                }
            } finally {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Modal transpose dialog. Afterwards only the keyboard and editorController views are
        /// redrawn and time calculation is not rerun, unlike the beat commands.
        /// </summary>
        private async void MenuTransposeClicked(object sender, RoutedEventArgs e) {
            await semaphoreEvent.WaitAsync();
            try {
                if (Model.Toolbar.Playing) {
                    ShowMessage(Resources.Get("CannotExecute"));
                    return;
                }
                await OperationStack.PushAsync();
                new TransposeWindow(){Owner = this}.ShowDialog();
                await semaphoreView.WaitAsync();
                try {
                    UninstallEvents();
                    try {
                        UpdateViewKeyboard();
                        editorController.UpdateView();
                    } finally {
                        InstallEvents();
                    }
                } finally {
                    semaphoreView.Release();
                }
                await ExecuteKeyDetectionAndUpdateView();
                ExecuteChordDetectionAndUpdateView();
                ExecuteChordSuggestionAndUpdateView();
                ExecuteScoreWaveTransformAndUpdateView();
                ExecuteVerificationAndUpdateView();
                ExecuteRulerAndUpdateView();
                ExecuteMmlMeasureAndUpdateView();
            } finally {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Same flow as transpose, using the swap dialog.
        /// </summary>
        private async void MenuSwapClicked(object sender, RoutedEventArgs e) {
            await semaphoreEvent.WaitAsync();
            try {
                if (Model.Toolbar.Playing) {
                    ShowMessage(Resources.Get("CannotExecute"));
                    return;
                }
                await OperationStack.PushAsync();
                new SwapWindow(){Owner=this}.ShowDialog();
                await semaphoreView.WaitAsync();
                try {
                    UninstallEvents();
                    try {
                        UpdateViewKeyboard();
                        editorController.UpdateView();
                    } finally {
                        InstallEvents();
                    }
                } finally {
                    semaphoreView.Release();
                }
                await ExecuteKeyDetectionAndUpdateView();
                ExecuteChordDetectionAndUpdateView();
                ExecuteChordSuggestionAndUpdateView();
                ExecuteScoreWaveTransformAndUpdateView();
                ExecuteVerificationAndUpdateView();
                ExecuteRulerAndUpdateView();
                ExecuteMmlMeasureAndUpdateView();
            } finally {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Count is the number of parts that have at least one selected note. Zero parts or two or
        /// more are both refused, so the dialog only opens when exactly one part has a selection.
        /// </summary>
        private async void MenuGenerateSustainClicked(object sender, RoutedEventArgs e) {
            await semaphoreEvent.WaitAsync();
            try {
                if (Model.Toolbar.Playing) {
                    ShowMessage(Resources.Get("CannotExecute"));
                    return;
                }
                if (Model.Editor.Score.Parts.Count(p => p.Notes.Any(n => n.Selected)) != 1) {
                    ShowMessage(Resources.Get("SinglePartOnly"));
                    return;
                }
                await OperationStack.PushAsync();
                // Modal sustain dialog, opened after the push. Time calculation is rerun
                // afterwards along with the other analyses.
                new SustainGenerateWindow(){Owner=this}.ShowDialog();
                await semaphoreView.WaitAsync();
                try {
                    UninstallEvents();
                    try {
                        UpdateViewKeyboard();
                        editorController.UpdateView();
                    } finally {
                        InstallEvents();
                    }
                } finally {
                    semaphoreView.Release();
                }
                await ExecuteKeyDetectionAndUpdateView();
                ExecuteTimeCalculationAndUpdateView();
                ExecuteChordDetectionAndUpdateView();
                ExecuteChordSuggestionAndUpdateView();
                ExecuteScoreWaveTransformAndUpdateView();
                ExecuteVerificationAndUpdateView();
                ExecuteRulerAndUpdateView();
                ExecuteMmlMeasureAndUpdateView();
            } finally {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Same single-part rule as sustain. Afterwards this command redraws through
        /// UpdateViewEditor rather than editorController.UpdateView, then reruns the analyses,
        /// including time calculation.
        /// </summary>
        private async void MenuGenerateEchoClicked(object sender, RoutedEventArgs e) {
            await semaphoreEvent.WaitAsync();
            try {
                if (Model.Toolbar.Playing) {
                    ShowMessage(Resources.Get("CannotExecute"));
                    return;
                }
                if (Model.Editor.Score.Parts.Count(p => p.Notes.Any(n => n.Selected)) != 1) {
                    ShowMessage(Resources.Get("SinglePartOnly"));
                    return;
                }
                await OperationStack.PushAsync();
                new EchoGenerateWindow(){Owner=this}.ShowDialog();
                await semaphoreView.WaitAsync();
                try {
                    UninstallEvents();
                    try {
                        UpdateViewKeyboard();
                        UpdateViewEditor();
                    } finally {
                        InstallEvents();
                    }
                } finally {
                    semaphoreView.Release();
                }
                await ExecuteKeyDetectionAndUpdateView();
                ExecuteTimeCalculationAndUpdateView();
                ExecuteChordDetectionAndUpdateView();
                ExecuteChordSuggestionAndUpdateView();
                ExecuteScoreWaveTransformAndUpdateView();
                ExecuteVerificationAndUpdateView();
                ExecuteRulerAndUpdateView();
                ExecuteMmlMeasureAndUpdateView();
            } finally {
                semaphoreEvent.Release();
            }
        }
    }
}
