/*
 * Handles the main window's menu, toolbar, on-screen keyboard and editor callbacks, and shares one
 * pattern across them. Each handler first takes semaphoreEvent so only one runs at a time, and
 * most refuse to run while Model.Toolbar.Playing is set. Editing actions push OperationStack, open
 * a modal dialog that changes Model, and then refresh views under semaphoreView with events
 * uninstalled. Last, they rerun a chain of analysis steps, starting with an awaited key detection.
 * Playback runs a background loop that maps wall-clock time to ticks through a TimingTable, moves
 * Model.Editor.Cursor, and marshals view updates to the Dispatcher until Playing is cleared or the
 * song ends.
 */
using System.Linq;
using System.Windows;
using Solrivik.Ust;
using System.Windows.Controls;
using System.Windows.Threading;



namespace Solrivik {
    public partial class MainWindow : Window {

        /// <summary>
        /// Opens the chorus generator only when exactly one part holds selected notes, then
        /// refreshes the editor and reruns the analysis chain.
        /// </summary>
        private async void MenuGenerateChorusClicked(object sender, RoutedEventArgs e) {
            // semaphoreEvent serializes this handler with the other handlers in this class, and
            // the outer finally releases it on every path, including the early returns below.
            await semaphoreEvent.WaitAsync();
            try {
                if (Model.Toolbar.Playing) {
                    ShowMessage(Resources.Get("CannotExecute"));
                    return;
                }
                // Counts the parts that contain at least one selected note. With notes selected in
                // two parts the count is 2, and with nothing selected it is 0, and both are
                // rejected, so only a count of exactly 1 continues.
                if (Model.Editor.Score.Parts.Count(p => p.Notes.Any(n => n.Selected)) != 1) {
                    ShowMessage(Resources.Get("SinglePartOnly"));
                    return;
                }
                // The push comes before the dialog opens, so it precedes whatever the dialog
                // changes. It still happens if the dialog is closed without changes.
                await OperationStack.PushAsync();
                new ChorusGenerateWindow { Owner = this }.ShowDialog();
                await semaphoreView.WaitAsync();
                try {
                    // Events stay uninstalled only while the views are refreshed. The inner
                    // finally reinstalls them even if an update throws, and the outer finally
                    // releases semaphoreView after that.
                    UninstallEvents();
                    try {
                        UpdateViewKeyboard();
                        editorController.UpdateView();
                    }
                    finally {
                        InstallEvents();
                    }
                }
                finally {
                    semaphoreView.Release();
                }
                // Key detection is awaited before the later steps start, and the calls after it
                // are not awaited here. This chain leaves out time calculation, which the length,
                // wizard and import handlers include.
                await ExecuteKeyDetectionAndUpdateView();
                ExecuteChordDetectionAndUpdateView();
                ExecuteChordSuggestionAndUpdateView();
                ExecuteScoreWaveTransformAndUpdateView();
                ExecuteVerificationAndUpdateView();
                ExecuteRulerAndUpdateView();
                ExecuteMmlMeasureAndUpdateView();
            }
            finally {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Opens the length conversion dialog and then refreshes the keyboard and editor. Its
        /// analysis chain adds time calculation right after key detection.
        /// </summary>
        private async void MenuConvertLengthClicked(object sender, RoutedEventArgs e) {
            await semaphoreEvent.WaitAsync();
            try {
                if (Model.Toolbar.Playing) {
                    ShowMessage(Resources.Get("CannotExecute"));
                    return;
                }
                // The push comes before the modal dialog, so the state pushed is the one before
                // any conversion.
                await OperationStack.PushAsync();
                new LengthConvertWindow { Owner = this }.ShowDialog();
                await semaphoreView.WaitAsync();
                try {
                    UninstallEvents();
                    try {
                        UpdateViewKeyboard();
                        UpdateViewEditor();
                    }
                    finally {
                        InstallEvents();
                    }
                }
                finally {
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
            }
            finally {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Opens the progression wizard. Besides the keyboard and editor, it also refreshes the
        /// part property panel, because the dialog may change part settings.
        /// </summary>
        private async void MenuGenerateProgressionClicked(object sender, RoutedEventArgs e) {
            await semaphoreEvent.WaitAsync();
            try {
                if (Model.Toolbar.Playing) {
                    ShowMessage(Resources.Get("CannotExecute"));
                    return;
                }
                await OperationStack.PushAsync();
                new ProgressionWizardWindow { Owner = this }.ShowDialog();
                await semaphoreView.WaitAsync();
                try {
                    UninstallEvents();
                    try {
                        UpdateViewKeyboard();
                        editorController.UpdateView();
                        UpdateViewPartProperty();
                    }
                    finally {
                        InstallEvents();
                    }
                }
                finally {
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
            finally {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Copies the degree ruler check box into the model and redraws the ruler only.
        /// </summary>
        private async void MenuDegreeRulerEnabledChanged(object sender, RoutedEventArgs e) {
            await semaphoreEvent.WaitAsync();
            try {
                if (Model.Toolbar.Playing) {
                    ShowMessage(Resources.Get("CannotExecute"));
                    // Redraws the menu bar from the model, because the click has already toggled
                    // the check box while the model was left unchanged.
                    UpdateViewMenubar();
                    return;
                }
                // An indeterminate (null) check state counts as false.
                Model.Menubar.DegreeRulerEnabled = menuCheckDegreeRuler.IsChecked.GetValueOrDefault();
                ExecuteRulerAndUpdateView();
            }
            finally {
                semaphoreEvent.Release();
            }
        }

        private async void MenuRulerDegreeChanged(object sender, RoutedEventArgs e) {
            await semaphoreEvent.WaitAsync();
            try {
                if (Model.Toolbar.Playing) {
                    ShowMessage(Resources.Get("CannotExecute"));
                    UpdateViewMenubar();
                    return;
                }
                // Maps the combo index to the stored degree with an offset of 2: index 0 gives 2
                // and index 3 gives 5. With no selection the index is -1, which gives 1.
                Model.Menubar.RulerDegree = menuComboRulerDegree.SelectedIndex + 2;
                ExecuteRulerAndUpdateView();
            }
            finally {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Opens the composition wizard. It can touch notes, song and part settings, so it
        /// refreshes all four view areas and runs the full analysis chain, including time
        /// calculation.
        /// </summary>
        private async void MenuWizardClicked(object sender, RoutedEventArgs e) {
            await semaphoreEvent.WaitAsync();
            try {
                if (Model.Toolbar.Playing) {
                    ShowMessage(Resources.Get("CannotExecute"));
                    return;
                }
                await OperationStack.PushAsync();
                new CompositionWindow { Owner = this }.ShowDialog();
                await semaphoreView.WaitAsync();
                try {
                    UninstallEvents();
                    try {
                        UpdateViewKeyboard();
                        UpdateViewEditor();
                        UpdateViewSongProperty();
                        UpdateViewPartProperty();
                    }
                    finally {
                        InstallEvents();
                    }
                }
                finally {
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
            }
            finally {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Opens the tempo check as a modeless window. Any earlier instance is closed first, so
        /// this handler keeps at most one open.
        /// </summary>
        private async void MenuTempoCheckClicked(object sender, RoutedEventArgs e) {
            await semaphoreEvent.WaitAsync();
            try {
                tempoCheckWindow?.Close();
                tempoCheckWindow = new TempoCheckWindow { Owner = this };
                // This handler runs later, each time the window reports a tick, after
                // semaphoreEvent has been released. It does not take semaphoreEvent and does not
                // check Playing.
                tempoCheckWindow.CursorMoved += async (tick) => {
                    // Out-of-range ticks leave the cursor unchanged, but the views and analyses
                    // below are still refreshed. With a first part of 7680 ticks, 7679 is accepted
                    // and 7680 is ignored.
                    if (tick < BucketModel.CountTotalTicks(Model.Editor.Score.Parts.First())) {
                        Model.Editor.Cursor = tick;
                    }
                    await semaphoreView.WaitAsync();
                    try {
                        UninstallEvents();
                        try {
                            UpdateViewCursor();
                            ScrollToCursor();
                        }
                        finally {
                            InstallEvents();
                        }
                    }
                    finally {
                        semaphoreView.Release();
                    }
                    await ExecuteKeyDetectionAndUpdateView();
                    ExecuteChordDetectionAndUpdateView();
                    ExecuteChordSuggestionAndUpdateView();
                    ExecuteLoudnessCalculationAndUpdateView();
                    ExecuteTimeCalculationAndUpdateView();
                };
                // Show returns at once, so semaphoreEvent is released while the tempo window stays
                // open and keeps raising CursorMoved.
                tempoCheckWindow.Show();
            }
            finally {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Opens the diff tool as a modeless window and replaces any previous one.
        /// </summary>
        private async void MenuDiffToolClicked(object sender, RoutedEventArgs e) {
            await semaphoreEvent.WaitAsync();
            try {
                diffToolWindow?.Close();
                diffToolWindow = new DiffToolWindow { Owner = this };
                // IsCanceled is read right after construction, so the window is shown only when
                // construction left that flag false.
                if (!diffToolWindow.IsCanceled) {
                    diffToolWindow.Show();
                }
            }
            finally {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Opens voice import as a modal dialog. The result can replace notes and song or part
        /// settings, so it uses the same full refresh and analysis chain as the wizard.
        /// </summary>
        private async void MenuVoiceImportClicked(object sender, RoutedEventArgs e) {
            await semaphoreEvent.WaitAsync();
            try {
                if (Model.Toolbar.Playing) {
                    ShowMessage(Resources.Get("CannotExecute"));
                    return;
                }
                await OperationStack.PushAsync();
                new VoiceImportWindow { Owner = this }.ShowDialog();
                await semaphoreView.WaitAsync();
                try {
                    UninstallEvents();
                    try {
                        UpdateViewKeyboard();
                        UpdateViewEditor();
                        UpdateViewSongProperty();
                        UpdateViewPartProperty();
                    }
                    finally {
                        InstallEvents();
                    }
                }
                finally {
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
            }
            finally {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Chord settings are not pushed onto OperationStack. Afterwards only chord suggestion and
        /// then chord detection are rerun, in that order.
        /// </summary>
        private async void MenuConfigChordsClicked(object sender, RoutedEventArgs e) {
            await semaphoreEvent.WaitAsync();
            try {
                if (Model.Toolbar.Playing) {
                    ShowMessage(Resources.Get("CannotExecute"));
                    return;
                }
                new ChordSettingWindow { Owner = this }.ShowDialog();
                ExecuteChordSuggestionAndUpdateView();
                ExecuteChordDetectionAndUpdateView();
            }
            finally {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Progression settings get no push and no refresh or analysis afterwards.
        /// </summary>
        private async void MenuConfigProgressionsClicked(object sender, RoutedEventArgs e) {
            await semaphoreEvent.WaitAsync();
            try {
                if (Model.Toolbar.Playing) {
                    ShowMessage(Resources.Get("CannotExecute"));
                    return;
                }
                new ProgressionSettingWindow { Owner = this }.ShowDialog();
            }
            finally {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// After the tone settings close, the score is turned into a waveform again so the new
        /// sound settings apply.
        /// </summary>
        private async void MenuConfigToneClicked(object sender, RoutedEventArgs e) {
            await semaphoreEvent.WaitAsync();
            try {
                if (Model.Toolbar.Playing) {
                    ShowMessage(Resources.Get("CannotExecute"));
                    return;
                }
                new InternalSoundSettingWindow { Owner = this }.ShowDialog();
                ExecuteScoreWaveTransformAndUpdateView();
            }
            finally {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// ResetModelInstruments runs before the waveform transform, so the transform sees the
        /// instruments as reset after the dialog.
        /// </summary>
        private async void MenuConfigOthersClicked(object sender, RoutedEventArgs e) {
            await semaphoreEvent.WaitAsync();
            try {
                if (Model.Toolbar.Playing) {
                    ShowMessage(Resources.Get("CannotExecute"));
                    return;
                }
                new OtherSettingWindow { Owner = this }.ShowDialog();
                ResetModelInstruments();
                ExecuteScoreWaveTransformAndUpdateView();
            }
            finally {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// The help window opens even during playback, because there is no Playing check here.
        /// </summary>
        private async void MenuAboutThisClicked(object sender, RoutedEventArgs e) {
            await semaphoreEvent.WaitAsync();
            try {
                new HelpWindow { Owner = this }.ShowDialog();
            }
            finally {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Import runs the same refresh as the wizard, but its chain calls chord suggestion before
        /// chord detection.
        /// </summary>
        private async void ToolImportClicked(object sender, RoutedEventArgs e) {
            await semaphoreEvent.WaitAsync();
            try {
                if (Model.Toolbar.Playing) {
                    ShowMessage(Resources.Get("CannotExecute"));
                    return;
                }
                await OperationStack.PushAsync();
                new ImportWindow { Owner = this }.ShowDialog();
                await semaphoreView.WaitAsync();
                try {
                    UninstallEvents();
                    try {
                        UpdateViewKeyboard();
                        UpdateViewEditor();
                        UpdateViewSongProperty();
                        UpdateViewPartProperty();
                    }
                    finally {
                        InstallEvents();
                    }
                }
                finally {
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
            finally {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Export has no Playing check and no OperationStack push, because it only opens the export
        /// dialog.
        /// </summary>
        private async void ToolExportClicked(object sender, RoutedEventArgs e) {
            await semaphoreEvent.WaitAsync();
            try {
                new AllExportWindow { Owner = this }.ShowDialog();
            }
            finally {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Moves the cursor to tick 0 and scrolls the score back to its left edge.
        /// </summary>
        private async void ToolRewindClicked(object sender, RoutedEventArgs e) {
            await semaphoreEvent.WaitAsync();
            try {
                if (Model.Toolbar.Playing) {
                    ShowMessage(Resources.Get("CannotExecute"));
                    return;
                }
                Model.Editor.Cursor = 0;      
                await semaphoreView.WaitAsync();
                try {
                    UninstallEvents();
                    try {
                        UpdateViewCursor();
                        UpdateViewKeyboard();
                    }
                    finally {
                        InstallEvents();
                    }
                }
                finally {
                    semaphoreView.Release();
                }
                // The scroll happens after semaphoreView is released and events are reinstalled,
                // so it is not inside the guarded refresh.
                scrollScore.ScrollToHorizontalOffset(0.0d);
                await ExecuteKeyDetectionAndUpdateView();
                ExecuteTimeCalculationAndUpdateView();
                ExecuteChordSuggestionAndUpdateView();
                ExecuteChordDetectionAndUpdateView();
                ExecuteLoudnessCalculationAndUpdateView();
            }
            finally {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Moves the cursor back to the bar start before it. From a bar start, it goes to the start
        /// of the previous bar.
        /// </summary>
        private async void ToolPreviousClicked(object sender, RoutedEventArgs e) {
            await semaphoreEvent.WaitAsync();
            try {
                if (Model.Toolbar.Playing) {
                    ShowMessage(Resources.Get("CannotExecute"));
                    return;
                }
                // Finds the last beat change strictly before the cursor. This relies on Beats
                // listing its keys in ascending tick order. When no key qualifies, LastOrDefault
                // yields 0, so the Beats lookup below needs an entry at tick 0.
                var lastMeasureTick = Model.Editor.Score.Beats.Keys.LastOrDefault((int t) => t < Model.Editor.Cursor);
                var barSize = Model.Editor.Score.Beats[lastMeasureTick].ToBarSizeInTick();
                var tmpCursor = lastMeasureTick;
                // Steps forward whole bars while the next bar would still start before the cursor.
                // With a beat change at 0, a bar size of 1920 and the cursor at 4000, the value
                // goes 0, then 1920, then 3840. With the cursor at 3840 it stops at 1920.
                while (tmpCursor + barSize < Model.Editor.Cursor) {
                    tmpCursor += barSize;
                }
                var maxCursor = BucketModel.CountTotalTicks(Model.Editor.Score.Parts.First());
                // Clamps to the last tick of the first part. With 7680 total ticks the cursor
                // becomes at most 7679.
                if (tmpCursor >= maxCursor) tmpCursor = maxCursor - 1;
                Model.Editor.Cursor = tmpCursor;
                await semaphoreView.WaitAsync();
                try {
                    UninstallEvents();
                    try {
                        UpdateViewCursor();
                        UpdateViewKeyboard();
                    }
                    finally {
                        InstallEvents();
                    }
                }
                finally {
                    semaphoreView.Release();
                }
                await ExecuteKeyDetectionAndUpdateView();
                ExecuteTimeCalculationAndUpdateView();
                ExecuteChordSuggestionAndUpdateView();
                ExecuteChordDetectionAndUpdateView();
                ExecuteLoudnessCalculationAndUpdateView();
            }
            finally {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Starts playback from the cursor. If playback is already on, it acts as pause instead.
        /// </summary>
        private async void ToolPlayClicked(object sender, RoutedEventArgs e) {
            await semaphoreEvent.WaitAsync();
            try {
                if (Model.Toolbar.Playing) {
                    // Back to pause execution and restore the position of the cursor.
                    ToolPauseClickedImpl();
                    return;
                }
                var startCursor = Model.Editor.Cursor;
                // Seconds is indexed by tick and gives the time at which each tick plays. EndTime
                // bounds both the early exit below and the loop's deadline.
                var timeTable = TimingTable.From(Model.Editor.Score, new CancellationTokenSource());
                var startSeconds = timeTable.Seconds[startCursor];
                var endSeconds = timeTable.EndTime;
                // A start at or after the end time returns before Playing is set, so nothing is
                // played.
                if (startSeconds >= endSeconds) {
                    return;
                }
                Model.Toolbar.Playing = true;
                // Stores the start cursor as the place to return to. A later pause overwrites it
                // with a rounded position, and stop leaves it as is.
                cursorReturningPos = startCursor;
                // Builds the waveform first if either channel is missing, because both are needed
                // for wave playback.
                if (Model.SongProperty.WaveformL == null || Model.SongProperty.WaveformR == null) {
                    await ExecuteScoreWaveTransformAndUpdateView();
                }
                Model.Editor.ChordSuggestion.SetInitialValue();
                editorController.UpdateView();
                if (Model.OtherSetting.SourceMode == SourceMode.Wave) {
                    // Converts the start time to a sample index, and the cast truncates it. At 2.5
                    // s with a Frequency of 44100 the index is 110250, and both channels are
                    // copied from that sample to their ends.
                    var startIndex = (int)(timeTable.Seconds[startCursor] * SoundDriver.Frequency);
                    var fastWaveformL = new short[Model.SongProperty.WaveformL!.Length - startIndex];
                    Array.Copy(Model.SongProperty.WaveformL, startIndex, fastWaveformL, 0, fastWaveformL.Length);
                    var fastWaveformR = new short[Model.SongProperty.WaveformR!.Length - startIndex];
                    Array.Copy(Model.SongProperty.WaveformR, startIndex, fastWaveformR, 0, fastWaveformR.Length);
                    await Sound.PlayWaveformAsync(fastWaveformL, fastWaveformR);
                }
                else {
                    // MIDI mode passes the score and cursor directly, so no waveform slicing is
                    // needed.
                    await Sound.PlayMidiAsync(Model.Editor.Score, Model.Editor.Cursor);
                }
                var startTime = DateTime.Now;
                // The deadline is wall-clock time: now plus the remaining song length from the
                // start position.
                var endTime = startTime.AddSeconds(endSeconds - startSeconds);
                // This runs without being awaited, so semaphoreEvent is released while playback
                // continues. semaphorePlay makes a new loop wait until the previous loop has
                // finished its cleanup.
                _ = Task.Run(async () => {
                    await semaphorePlay.WaitAsync();
                    try {
                        var previousUpdateTime = DateTime.Now;
                        // Ends when Playing is cleared by pause, stop or a second play click, or
                        // when the wall-clock deadline passes.
                        while (Model.Toolbar.Playing && DateTime.Now <= endTime) {
                            var elapsedSeconds = (DateTime.Now - startTime).TotalSeconds;
                            // Maps elapsed time to a tick. It takes the latest Seconds entry not
                            // after the start time plus the elapsed time, and IndexOf returns the
                            // first tick with that value. With a start at 2.0 s and 0.5 s elapsed,
                            // it picks the earliest tick among those sharing the latest time that
                            // is 2.5 s or less.
                            var resultSeconds = timeTable.Seconds.Last((double seconds) => seconds <= elapsedSeconds + timeTable.Seconds[startCursor]);
                            var resultCursor = timeTable.Seconds.IndexOf(resultSeconds);
                            // Work runs only when the tick changes, so loop passes within the same
                            // tick do not repeat it.
                            if (resultCursor != Model.Editor.Cursor) {
                                Model.Editor.Cursor = resultCursor;
                                await ExecuteKeyDetectionAndUpdateView();
                                ExecuteChordDetectionAndUpdateView();
                                ExecuteTimeCalculationAndUpdateView();
                                // UI work is queued to the dispatcher because this loop runs on a
                                // pool thread. Loudness is throttled to once per 1/30 s, about 33
                                // ms, and keyboard, cursor and scrolling update on every tick
                                // change.
                                Dispatcher.BeginInvoke(() => {
                                    if (previousUpdateTime.AddSeconds(1 / 30.0) <= DateTime.Now) {
                                        ExecuteLoudnessCalculationAndUpdateView();
                                        previousUpdateTime = DateTime.Now;
                                    }
                                    UpdateViewKeyboard();
                                    UpdateViewCursor();
                                    ScrollToCursor();
                                });
                            }
                        }
                        // After the loop, the sound stops and the cursor goes back to
                        // cursorReturningPos. That is the start cursor after stop or a deadline,
                        // or the rounded position after pause.
                        await Sound.StopAsync();
                        Model.Toolbar.Playing = false;
                        Model.Editor.Cursor = cursorReturningPos;
                        // The final refresh is queued to the UI thread and takes semaphoreView for
                        // the cursor redraw, then reruns the analyses for the restored cursor.
                        Dispatcher.BeginInvoke(async () => {
                            await semaphoreView.WaitAsync();
                            try {
                                UpdateViewCursor();
                                ScrollToCursor();
                            }
                            finally {
                                semaphoreView.Release();
                            }
                            await ExecuteKeyDetectionAndUpdateView();
                            ExecuteTimeCalculationAndUpdateView();
                            ExecuteChordDetectionAndUpdateView();
                            ExecuteChordSuggestionAndUpdateView();
                            ExecuteLoudnessCalculationAndUpdateView();
                        });
                    }
                    finally {
                        semaphorePlay.Release();
                    }
                });
            }
            finally {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Moves the cursor to the next bar start after it, clamped to the end of the first part.
        /// </summary>
        private async void ToolNextClicked(object sender, RoutedEventArgs e) {
            await semaphoreEvent.WaitAsync();
            try {
                if (Model.Toolbar.Playing) {
                    ShowMessage(Resources.Get("CannotExecute"));
                    return;
                }
                // Uses the last beat change at or before the cursor, so a beat change exactly at
                // the cursor is the base. When no key qualifies, LastOrDefault yields 0.
                var lastMeasureTick = Model.Editor.Score.Beats.Keys.LastOrDefault((int t) => t <= Model.Editor.Cursor);
                var barSize = Model.Editor.Score.Beats[lastMeasureTick].ToBarSizeInTick();
                var tmpCursor = lastMeasureTick;
                // Steps whole bars until the value passes the cursor. With a base of 0, a bar size
                // of 1920 and the cursor at 3840, the value goes 0, 1920, 3840, then 5760, so from
                // a bar start the cursor moves a full bar.
                while (tmpCursor <= Model.Editor.Cursor) {
                    tmpCursor += barSize;
                }
                var maxCursor = BucketModel.CountTotalTicks(Model.Editor.Score.Parts.First());
                // At the end of the part, the cursor stays on the last tick: 7680 total ticks
                // gives 7679.
                if (tmpCursor >= maxCursor) tmpCursor = maxCursor - 1;
                Model.Editor.Cursor = tmpCursor;
                await semaphoreView.WaitAsync();
                try {
                    UninstallEvents();
                    try {
                        UpdateViewCursor();
                        UpdateViewKeyboard();
                    }
                    finally {
                        InstallEvents();
                    }
                }
                finally {
                    semaphoreView.Release();
                }
                await ExecuteKeyDetectionAndUpdateView();
                ExecuteTimeCalculationAndUpdateView();
                ExecuteChordSuggestionAndUpdateView();
                ExecuteChordDetectionAndUpdateView();
                ExecuteLoudnessCalculationAndUpdateView();
            }
            finally {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Pause from the toolbar. It shares its logic with the pause branch of play.
        /// </summary>
        private async void ToolPauseClicked(object sender, RoutedEventArgs e) {
            await semaphoreEvent.WaitAsync();
            try {
                ToolPauseClickedImpl();
            }
            finally {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Rounds the cursor down to a multiple of the NoteType value as the return point, then
        /// clears Playing. The playback loop sees the cleared flag, exits, and moves the cursor to
        /// this value. With a type of 480 and the cursor at 1000, 1000 / 480 truncates to 2, which
        /// gives 960.
        /// </summary>
        private void ToolPauseClickedImpl() {
            var type = (int)Model.Editor.NoteType;
            cursorReturningPos = ((int)Math.Truncate(1.0 * Model.Editor.Cursor / type)) * type;
            Model.Toolbar.Playing = false;
        }

        /// <summary>
        /// Stop only clears Playing. The loop then returns the cursor to the position stored when
        /// play started, unlike pause, which stores a rounded current position.
        /// </summary>
        private async void ToolStopClicked(object sender, RoutedEventArgs e) {
            await semaphoreEvent.WaitAsync();
            try {
                Model.Toolbar.Playing = false;
            }
            finally {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Plays the note of the clicked on-screen key. During playback it is ignored with no
        /// message.
        /// </summary>
        private async void KeyboardKeyClicked(object sender, RoutedEventArgs e) {
            await semaphoreEvent.WaitAsync();
            try {
                if (Model.Toolbar.Playing) {
                    // Disabled when playing.
                    return;
                }
                // The button's index in keyButtons is used directly as the key number. The
                // remaining arguments are fixed at 2.0 and a panpot of 64.
                for (int i = 0; i < keyButtons.Length; i++) {
                    if (sender == keyButtons[i]) {
                        await Sound.PlayNoteAsync(i, Model.Editor.DefaultVolume, GetDefaultInstrument(), 2.0, 64);
                        return;
                    }
                }
            }
            finally {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Called before an edit. It returns false during playback, after showing a message, so the
        /// caller can drop the edit. Otherwise it pushes OperationStack before any change and
        /// returns true.
        /// </summary>
        private async Task<bool> EditorEditStarting() {
            await semaphoreEvent.WaitAsync();
            try {
                if (Model.Toolbar.Playing) {
                    ShowMessage(Resources.Get("CannotExecute"));
                    return false;
                }
                await OperationStack.PushAsync();
                await semaphoreView.WaitAsync();
                try {
                    UninstallEvents();
                    try {
                        UpdateViewKeyboard();
                    }
                    finally {
                        InstallEvents();
                    }
                }
                finally {
                    semaphoreView.Release();
                }
                return true;
            }
            finally {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Called during an edit to refresh the keyboard only. During playback it returns silently.
        /// </summary>
        private async Task EditorEditing() {
            await semaphoreEvent.WaitAsync();
            try {
                if (Model.Toolbar.Playing) {
                    return;
                }
                await semaphoreView.WaitAsync();
                try {
                    UninstallEvents();
                    try {
                        UpdateViewKeyboard();
                    }
                    finally {
                        InstallEvents();
                    }
                }
                finally {
                    semaphoreView.Release();
                }
            }
            finally {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Called when an edit finishes. It refreshes the keyboard and chord property panel and
        /// then runs the full analysis chain, since notes may have changed anywhere.
        /// </summary>
        private async Task EditorEditEnded() {
            await semaphoreEvent.WaitAsync();
            try {
                if (Model.Toolbar.Playing) {
                    return;
                }
                await semaphoreView.WaitAsync();
                try {
                    UninstallEvents();
                    try {
                        UpdateViewKeyboard();
                        UpdateViewChordProperty(false);
                    }
                    finally {
                        InstallEvents();
                    }
                }
                finally {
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
            finally {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Refreshes only the part property panel when the active part changes, and it has no
        /// Playing check.
        /// </summary>
        private async Task EditorActivePartChanged() {
            await semaphoreEvent.WaitAsync();
            try {
                await semaphoreView.WaitAsync();
                try {
                    UninstallEvents();
                    try {
                        UpdateViewPartProperty();
                    }
                    finally {
                        InstallEvents();
                    }
                }
                finally {
                    semaphoreView.Release();
                }
            }
            finally {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Refreshes the cursor and keyboard after the editor moves the cursor, then updates key,
        /// time and loudness for the new position.
        /// </summary>
        private async Task EditorCursorMoved() {
            await semaphoreEvent.WaitAsync();
            try {
                await semaphoreView.WaitAsync();
                try {
                    UninstallEvents();
                    try {
                        UpdateViewCursor();
                        UpdateViewKeyboard();
                    }
                    finally {
                        InstallEvents();
                    }
                }
                finally {
                    semaphoreView.Release();
                }
                await ExecuteKeyDetectionAndUpdateView();
                ExecuteTimeCalculationAndUpdateView();
                ExecuteLoudnessCalculationAndUpdateView();
            }
            finally {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Called when the score grows. It rebuilds the editor view, then recalculates timing, the
        /// waveform and the MML measures for the added length.
        /// </summary>
        private async Task EditorScoreExtended() {
            await semaphoreEvent.WaitAsync();
            try {
                await semaphoreView.WaitAsync();
                try {
                    UninstallEvents();
                    try {
                        UpdateViewEditor();
                    }
                    finally {
                        InstallEvents();
                    }
                }
                finally {
                    semaphoreView.Release();
                }
                ExecuteTimeCalculationAndUpdateView();
                ExecuteScoreWaveTransformAndUpdateView();
                ExecuteMmlMeasureAndUpdateView();
            }
            finally {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Plays one note with the caller's key, volume, instrument and panpot, and a fixed 2.0. It
        /// is serialized through semaphoreEvent but has no Playing check.
        /// </summary>
        private async Task EditorPlayRequired(int key, int volume, string instrument, int panpot) {
            await semaphoreEvent.WaitAsync();
            try {
                await Sound.PlayNoteAsync(key, volume, instrument, 2.0, panpot);
            }
            finally {
                semaphoreEvent.Release();
            }
        }
    }
}
