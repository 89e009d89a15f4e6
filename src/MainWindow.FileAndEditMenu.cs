/*
 * Handles the main window's File and Edit menu commands: export, exit, undo, redo, select all,
 * deselect, copy, cut, paste, delete, and inserting or deleting a bar. Every menu handler awaits
 * semaphoreEvent first and releases it in a finally, so these commands run one at a time. Commands
 * that move or remove notes turn each part into a bucket list with BucketModel, where each slot is
 * one tick and null marks an empty tick, edit the list and turn it back into notes. Cut, paste,
 * delete and the bar commands push an undo snapshot first; undo, redo and those commands then
 * redraw views under semaphoreView with events uninstalled and rerun the analysis passes, key
 * detection through MML measure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;

namespace Solrivik
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Exports the score to a file the user picks. A name ending in .mid is written as MIDI,
        /// one ending in .wav as a rendered WAV, and any other extension as a temporary WAV
        /// converted by MediaToolkit. Success and failures inside the write step are both reported
        /// through ShowMessage.
        /// </summary>
        private async void MenuExportClicked( object sender, System.Windows.RoutedEventArgs e )
        {
            await semaphoreEvent.WaitAsync();
            try
            {
                // The export trims and pads a clone, so these changes are made on the clone rather
                // than on Model.Editor.Score itself.
                var scoreExport = Model.Editor.Score.Clone();
                // The filter follows the source mode: Wave mode offers the audio filter and any
                // other mode the MIDI filter. The extension of the chosen name, not the mode,
                // decides the output format further down.
                string filter = Model.OtherSetting.SourceMode == SourceMode.Wave ?
                    Resources.Get( "AudioFilter" ) :
                    Resources.Get( "MidiFilter" );

                // 末尾の無駄な休符を除去する
                foreach (var part in scoreExport.Parts)
                {
                    // Trailing null slots are dropped so empty ticks at the end of a part are not
                    // exported; inner nulls stay. For example a bucket [A, null, B, null, null]
                    // becomes [A, null, B].
                    var bucket = BucketModel.PartToBucket( part.Notes );
                    while (bucket.Count > 0 && bucket.Last() == null)
                        bucket.RemoveAt(bucket.Count - 1);
                    part.Notes = BucketModel.BucketToPart( bucket );
                }

                // パートの長さを揃える
                BucketModel.CeilingPartsLengthToLongest( scoreExport );

                // 保存ダイアログを開く
                var dialog = new System.Windows.Forms.SaveFileDialog
                {
                    Title = Resources.Get("ChooseSaveDest"),
                    Filter = filter
                };
                // When lastSavedFileName is set, the dialog opens in that file's folder; otherwise
                // it keeps its own default folder.
                if (lastSavedFileName != null)
                    dialog.InitialDirectory = Path.GetDirectoryName(lastSavedFileName);
                // Cancelling returns here without writing anything; the outer finally still
                // releases semaphoreEvent.
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return;

                // ファイルを出力する
                try
                {
                    // ToLower makes the extension test ignore case, so "Song.MID" is written as
                    // MIDI as well.
                    if (dialog.FileName.ToLower().EndsWith( ".mid" ))
                    {
                        // The MIDI bytes are built from the trimmed and padded clone, with 0 as
                        // MidiFile.Create's second argument, and WriteAllBytes replaces any
                        // existing file at that path.
                        var midiBinary = MidiFile.Create( scoreExport, 0 ).ToBytes();
                        File.WriteAllBytes( dialog.FileName, midiBinary );
                        ShowMessage( Resources.Get( "Saved" ) );
                    }
                    else
                    {
                        // The temporary name joins the temp folder with the current DateTime
                        // ticks, so exports started at different moments get different file names.
                        var tmpFile = Path.Combine( Path.GetTempPath(), "solrivik_" + DateTime.Now.Ticks.ToString() + ".wav" );
                        try
                        {
                            // WAV波形ファイルとして一時保存する
                            (short[] left, short[] right) = await Sound.ScoreToWaveformAsync( scoreExport, new System.Threading.CancellationTokenSource() );
                            // The clone is rendered into separate left and right 16-bit sample
                            // arrays. The CancellationTokenSource is created inline and nothing in
                            // this method cancels it.
                            var wave = new Wave { BodyLeft = left, BodyRight = right };
                            // The header is derived from the sample arrays and
                            // SoundDriver.Frequency, so the WAV's sample rate matches the driver's
                            // rate.
                            wave.InitHeaderByBody( SoundDriver.Frequency );
                            // The StreamWriter is used only for its BaseStream: the wave writes
                            // its bytes straight to that stream, which is flushed before the using
                            // block closes the file, so the copy or conversion below reads the
                            // finished file.
                            using (var stream = new StreamWriter( tmpFile ))
                            {
                                await wave.WriteToAsync( stream.BaseStream );
                                stream.BaseStream.Flush();
                            }

                            // 出力ファイルの拡張子が .wav なら一時ファイルを複写する
                            if (dialog.FileName.ToLower().EndsWith( ".wav" ))
                                File.Copy( tmpFile, dialog.FileName, true );

                            // そうでないなら一時ファイルを変換して出力ファイルを保存する
                            else
                            {
                                // Extensions other than .mid and .wav go through MediaToolkit,
                                // which is given only the temporary input file, the chosen output
                                // file name and these audio options of 160000 bit rate and 44100
                                // Hz.
                                var inputTmp = new MediaToolkit.Model.MediaFile() { Filename = tmpFile };
                                var output = new MediaToolkit.Model.MediaFile() { Filename = dialog.FileName };
                                using var converter = new MediaToolkit.Engine();
                                converter.Convert( inputTmp, output, new MediaToolkit.Options.ConversionOptions { AudioBitRate = 160000, AudioSampleRate = MediaToolkit.Options.AudioSampleRate.Hz44100 } );
                            }
                        }
                        finally
                        {
                            // 一時保存ファイルを消す
                            File.Delete(tmpFile);
                        }
                        // Reached only when rendering, writing and copying or converting all
                        // returned; if any of them threw, the finally above still deletes the temp
                        // file and the catch below shows the exception message instead.
                        ShowMessage( Resources.Get( "Saved" ) );
                    }
                }
                catch (Exception exception)
                {
                    // Failures in the MIDI branch and in the WAV branch both end here as a
                    // message, so the async void handler does not rethrow them.
                    ShowMessage( exception.Message );
                }
            }
            finally
            {
                // Released in finally so a cancelled dialog or a failed export still lets the next
                // menu command run.
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Exits the application, asking first when the score differs from savedState according to
        /// OperationContentEquals. Both exit paths call SaveSettings before Environment.Exit(0).
        /// Answering No closes the dialog, changes nothing and only releases semaphoreEvent.
        /// </summary>
        private async void MenuExitClicked( object sender, System.Windows.RoutedEventArgs e )
        {
            await semaphoreEvent.WaitAsync();
            try
            {
                // 保存されていない場合、終了するかどうかメッセージ付きで問う
                if (Model.Editor.Score.OperationContentEquals( savedState ) == false)
                {
                    var answer = System.Windows.MessageBox.Show( this, Resources.Get( "NotSavedWarn" ), Resources.Get( "Question" ),
                        System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question );

                    // 「はい」 を選択した場合はアプリケーションを終了する
                    if (answer == System.Windows.MessageBoxResult.Yes)
                    {
                        SaveSettings();
                        System.Environment.Exit( 0 );
                    }
                }

                // 保存されている場合、確認のメッセージを出さず終了する
                else
                {
                    SaveSettings();
                    System.Environment.Exit( 0 );
                }
            }
            finally
            {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Steps the score back through OperationStack. It is refused with CannotExecute while
        /// playing. When UndoAsync reports false, LimitOver is shown and no view or analysis is
        /// refreshed.
        /// </summary>
        private async void MenuUndoClicked( object sender, System.Windows.RoutedEventArgs e )
        {
            await semaphoreEvent.WaitAsync();
            try
            {
                // 演奏中なら実行しない
                if (Model.Toolbar.Playing)
                {
                    ShowMessage( Resources.Get( "CannotExecute" ) );
                    return;
                }

                if (await OperationStack.UndoAsync())
                {
                    // Instruments are reset before the views are redrawn, and the keyboard, editor
                    // and part property views are all redrawn because undo can change notes, parts
                    // and settings at once.
                    ResetModelInstruments();
                    await semaphoreView.WaitAsync();
                    try
                    {
                        // Events are uninstalled while the views redraw and reinstalled in the
                        // inner finally, so they return even when a view update throws; the outer
                        // finally then releases semaphoreView.
                        UninstallEvents();
                        try
                        {
                            UpdateViewKeyboard();
                            UpdateViewEditor();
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
                    
                    // This pass is awaited, so the synchronous passes after it start only once key
                    // detection has completed; they run outside semaphoreView, which was already
                    // released above.
                    await ExecuteKeyDetectionAndUpdateView();
                    ExecuteTimeCalculationAndUpdateView();
                    ExecuteChordSuggestionAndUpdateView();
                    ExecuteChordDetectionAndUpdateView();
                    ExecuteScoreWaveTransformAndUpdateView();
                    ExecuteVerificationAndUpdateView();
                    ExecuteRulerAndUpdateView();
                    ExecuteMmlMeasureAndUpdateView();
                }
                else
                    ShowMessage( Resources.Get( "LimitOver" ) );
            }
            finally
            {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Same sequence as undo, stepping forward with RedoAsync: refused while playing, LimitOver
        /// when it reports false, otherwise instrument reset, view redraw and all analysis passes.
        /// </summary>
        private async void MenuRedoClicked( object sender, System.Windows.RoutedEventArgs e )
        {
            await semaphoreEvent.WaitAsync();
            try
            {
                // 演奏中なら実行しない
                if (Model.Toolbar.Playing)
                {
                    ShowMessage( Resources.Get( "CannotExecute" ) );
                    return;
                }

                if (await OperationStack.RedoAsync())
                {
                    ResetModelInstruments();
                    await semaphoreView.WaitAsync();
                    try
                    {
                        UninstallEvents();
                        try
                        {
                            UpdateViewKeyboard();
                            UpdateViewEditor();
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
                else
                    ShowMessage( Resources.Get( "LimitOver" ) );
            }
            finally
            {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Sets Selected on every non-rest note of every part, then redraws only the editor and
        /// reruns the ruler pass. No undo snapshot is pushed for a selection change.
        /// </summary>
        private async void MenuSelectAllClicked( object sender, System.Windows.RoutedEventArgs e )
        {
            await semaphoreEvent.WaitAsync();
            try
            {
                // 編集範囲選択を全範囲にする
                Parallel.ForEach( Model.Editor.Score.Parts, part =>
                {
                    // Each iteration writes only its own note's flag, so the nested parallel loops
                    // never write the same note twice.
                    Parallel.ForEach( part.Notes, note =>
                    {
                        // 休符は選択できないようにする
                        if (note.IsRest == false)
                            note.Selected = true;
                    } );
                } );

                // 編集ビューを更新する
                await semaphoreView.WaitAsync();
                try
                {
                    UninstallEvents();
                    try
                    {
                        // Only editorController is redrawn here; keyboard and part property views
                        // are left as they are.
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
        /// Clears Selected on every non-rest note and refreshes editor and ruler like select all.
        /// Rests are skipped here as well, so a rest whose Selected flag is set keeps it.
        /// </summary>
        private async void MenuDeselectClicked( object sender, System.Windows.RoutedEventArgs e )
        {
            await semaphoreEvent.WaitAsync();
            try
            {
                // 編集範囲選択をすべて解除する
                Parallel.ForEach( Model.Editor.Score.Parts, part =>
                {
                    Parallel.ForEach( part.Notes, note =>
                    {
                        // 休符は選択できないようにする
                        if (note.IsRest == false)
                            note.Selected = false;
                    } );
                } );

                // 編集ビューを更新する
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
        /// Runs the copy while holding semaphoreEvent. The true or false result of
        /// MenuCopyClickedImpl is not used here; only cut acts on it.
        /// </summary>
        private async void MenuCopyClicked( object sender, System.Windows.RoutedEventArgs e )
        {
            await semaphoreEvent.WaitAsync();
            try
            {
                MenuCopyClickedImpl();
            }
            finally
            {
                semaphoreEvent.Release();
            }
        }

        /// <summary>
        /// Puts the selected notes on the clipboard as text. Only parts that contain a selection
        /// are included, and each part stays separate. Returns false when the clipboard refused
        /// the text.
        /// </summary>
        private static bool MenuCopyClickedImpl()
        {
            // 選択された範囲をクリップボードに転写する
            var partsToText = new List<Part>();

            // コピー対象が存在しないなら何もしない
            if ( AnyNoteSelected() == false ) return true;
            
            // 選択された範囲が存在するパートをコピーする
            foreach (var part in Model.Editor.Score.Parts)
                if (part.Notes.Any( note => note.Selected ))
                    partsToText.Add( part.Clone() );

            // 選択された範囲外の情報は省いてテキスト化を行う
            Parallel.ForEach( partsToText, part =>
            {
                // Unselected notes in the cloned parts become rests with key -1 and volume 0 but
                // keep their place in the list, so the selected notes keep their timing relative
                // to the start of the part in the text.
                Parallel.ForEach( part.Notes, note =>
                {
                    if (note.Selected == false)
                    {
                        note.IsRest = true;
                        note.Selected = false;
                        note.Editing = false;
                        note.Key = -1;
                        note.Volume = 0;
                    }
                } );
            } );

            // 選択された音符情報を複数のトラックを混ぜこぜしないままクリップボードにコピーする
            try
            {
                // A single part is written as an event string. Two or more parts go through ToMml
                // with an empty tempo map for each part.
                if (partsToText.Count == 1)
                {
                    // With one part the text is the event form from ToMmlEvent; the second
                    // argument is false in both branches.
                    System.Windows.Clipboard.SetText( Mml.ToMmlEvent( partsToText.First(), false ) );
                }
                else if (partsToText.Count >= 2)
                {
                    // Two or more parts go to ToMml with one empty tempo map per part, so no tempo
                    // changes are written. For example a selection in parts 1 and 3 gives two
                    // parts here; parts without a selection are left out, so the original part
                    // positions are not kept in the text.
                    var temposPerPart = new List<SortedDictionary<int, int>>();
                    for (int i = 0; i < partsToText.Count; i++)
                    {
                        temposPerPart.Add( new SortedDictionary<int, int>() );
                    }

                    System.Windows.Clipboard.SetText( Mml.ToMml( partsToText, temposPerPart, false ) );
                }
            }
            catch (System.Runtime.InteropServices.ExternalException) { return false; }
            // True is also returned when nothing was selected, so cut then runs its erase loop,
            // which finds no selected note to change.
            return true;
        }

        /// <summary>
        /// Pushes an undo snapshot, copies the selection, and only when the clipboard accepted the
        /// text turns each selected note into an unselected rest with key -1 and volume 0. Then the
        /// editor and keyboard are redrawn and all analysis passes rerun.
        /// </summary>
        private async void MenuCutClicked( object sender, System.Windows.RoutedEventArgs e )
        {
            await semaphoreEvent.WaitAsync();
            try
            {
                // Undo の取得を行う
                await OperationStack.PushAsync();

                // 選択された範囲をコピーする (nothing is erased when the clipboard refused it)
                if (!MenuCopyClickedImpl()) return;

                // 選択された範囲を休符化する
                Parallel.ForEach( Model.Editor.Score.Parts, part =>
                {
                    // Notes stay in the list and only their content becomes a rest, so notes after
                    // the cut do not move in time.
                    Parallel.ForEach( part.Notes, note =>
                    {
                        if (note.Selected)
                        {
                            note.IsRest = true;
                            note.Key = -1;
                            note.Volume = 0;
                            note.Selected = false;
                            note.Editing = false;
                        }
                    } );
                } );

                // 編集ビューを更新する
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
        /// Parses clipboard text with Mml.Parse and overlays it onto the score at
        /// Model.Editor.Cursor. One parsed part goes into the active part; two or more go into
        /// score parts 0, 1, 2 and so on, adding parts when needed. The score is then padded to
        /// whole bars, grown by 32 bars when ExistsFilledPart reports true, and all views and
        /// analysis passes are refreshed.
        /// </summary>
        private async void MenuPasteClicked( object sender, System.Windows.RoutedEventArgs e )
        {
            await semaphoreEvent.WaitAsync();
            try
            {
                // Undo の取得を行う
                await OperationStack.PushAsync();

                // パース結果を格納する変数
                var partList = new List<Part>();
                var tempos = new SortedDictionary<int, int>();

                // クリップボードから文字列データを取り出してパースを行う
                try
                {
                    var clipboard = System.Windows.Clipboard.GetText();
                    // Null clipboard text ends the paste before anything in the score changes.
                    if (clipboard == null) return;

                    // A parse exception, like a clipboard exception, is shown as a message and
                    // ends the paste before the score changes.
                    partList = Mml.Parse( clipboard, out tempos );
                }
                catch (Exception ex)
                {
                    ShowMessage( ex.Message );
                    return;
                }

                // 音符情報を貼り付ける
                if (partList.Count == 1)
                {
                    // Leading and trailing rest notes are removed so the first real note lands
                    // exactly on the cursor. For example parsed rest, C, rest, D, rest is pasted
                    // as C, rest, D.
                    var notes = partList.First().Notes;
                    while (notes.Count > 0 && notes.First().IsRest == true) notes.RemoveAt( 0 );
                    while (notes.Count > 0 && notes.Last().IsRest == true) notes.RemoveAt( notes.Count - 1 );

                    var sourceBucket = BucketModel.PartToBucket( notes );
                    var targetBucket = BucketModel.PartToBucket( Model.Editor.Score.Parts[ Model.Editor.ActivePart ].Notes );
                    var iCursor = Model.Editor.Cursor;

                    // The source bucket is overlaid tick by tick from the cursor: a null source
                    // slot leaves the target slot unchanged and a filled one overwrites it, and
                    // the target grows with nulls when the paste runs past its end. For example
                    // with the cursor at 10 and source [A, null, B], target[10] becomes A,
                    // target[11] keeps its old content and target[12] becomes B.
                    for (int i = 0; i < sourceBucket.Count; i++)
                    {
                        if (sourceBucket[i] != null)
                        {
                            while (iCursor >= targetBucket.Count) targetBucket.Add( null );
                            targetBucket[iCursor] = sourceBucket[i];
                        }
                        iCursor++;
                    }

                    Model.Editor.Score.Parts[Model.Editor.ActivePart].Notes = BucketModel.BucketToPart( targetBucket );
                }
                else if (partList.Count >= 2)
                {
                    // New parts are added until the score has at least as many parts as the
                    // clipboard, each with a fresh ID from SetID, the default instrument and a
                    // generated color.
                    while (Model.Editor.Score.Parts.Count < partList.Count)
                    {
                        var partAdd = new Part
                        {
                            Name = Resources.Get( "NewPart" ),
                            Type = PartType.Chord,
                            Instrument = GetDefaultInstrument(),
                            Color = PartColor.Generate(),
                            Mute = false,
                            Invisible = false
                        };
                        partAdd.SetID();
                        Model.Editor.Score.Parts.Add( partAdd );
                    }
                    // All parts are padded to the longest so the per-part overlay below starts
                    // from buckets of equal length.
                    BucketModel.CeilingPartsLengthToLongest( Model.Editor.Score );

                    var sourceBuckets = new List<List<Note>>();
                    foreach (var part in partList)
                        sourceBuckets.Add( BucketModel.PartToBucket( part.Notes ) );

                    // Finds the smallest number of leading null slots over all clipboard buckets.
                    // A bucket made only of nulls counts all its slots.
                    int minCountRest = int.MaxValue;
                    foreach (var bucket in sourceBuckets)
                    {
                        int nRest = 0;
                        foreach (var note in bucket)
                        {
                            if (note != null)
                                break;
                            nRest += 1;
                        }
                        minCountRest = Math.Min(nRest, minCountRest);
                    }

                    // Every bucket loses the same number of leading slots, so the parts keep their
                    // offsets to each other. For example with 3 and 5 leading nulls, 3 are removed
                    // from each and the second part still starts 2 ticks after the first. Trailing
                    // nulls are then dropped per bucket.
                    Parallel.For( 0, sourceBuckets.Count, partNth =>
                    {
                        var bucket = sourceBuckets[partNth];
                        for (int iRest = 0; iRest < minCountRest; iRest++)
                            bucket.RemoveAt( 0 );
                        while (bucket.Count > 0 && bucket.Last() == null)
                            bucket.RemoveAt( bucket.Count - 1 );

                        // Clipboard part partNth always lands in score part partNth, not relative
                        // to the active part; each parallel iteration reads and writes only its
                        // own part.
                        var targetBucket = BucketModel.PartToBucket( Model.Editor.Score.Parts[ partNth ].Notes );
                        var iCursor = Model.Editor.Cursor;

                        for (int i = 0; i < bucket.Count; i++)
                        {
                            if (bucket[i] != null)
                            {
                                while (iCursor >= targetBucket.Count) targetBucket.Add( null );
                                targetBucket[iCursor] = bucket[i];
                            }
                            iCursor++;
                        }
                        Model.Editor.Score.Parts[ partNth ].Notes = BucketModel.BucketToPart( targetBucket );
                    }
                    );
                }

                // 必要に応じて楽曲の長さを拡張する

                BucketModel.CeilingPartsLengthToBarSize( Model.Editor.Score );
                // After padding to whole bars, 32 more bars are appended when ExistsFilledPart
                // reports true.
                if (BucketModel.ExistsFilledPart( Model.Editor.Score ))
                    BucketModel.AppendBars( 32, Model.Editor.Score );             // 楽曲の終端に 32 小節分を追加する

                // 編集ビューを更新する
                await semaphoreView.WaitAsync();
                try
                {
                    UninstallEvents();
                    try
                    {
                        // Editor, part property and keyboard views are all redrawn because the
                        // paste may have added parts.
                        UpdateViewEditor();
                        UpdateViewPartProperty();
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
        /// Pushes an undo snapshot and turns every selected note into an unselected rest with key
        /// -1 and volume 0, leaving notes in place so nothing after them moves. Editor and keyboard
        /// are redrawn and all analysis passes rerun; unlike cut, nothing goes to the clipboard.
        /// </summary>
        private async void MenuDeleteClicked( object sender, System.Windows.RoutedEventArgs e )
        {
            await semaphoreEvent.WaitAsync();
            try
            {
                // Undo の取得を行う
                await OperationStack.PushAsync();

                // 選択された範囲を休符化する
                Parallel.ForEach( Model.Editor.Score.Parts, part =>
                {
                    Parallel.ForEach( part.Notes, note =>
                    {
                        if (note.Selected)
                        {
                            note.IsRest = true;
                            note.Key = -1;
                            note.Volume = 0;
                            note.Selected = false;
                            note.Editing = false;
                        }
                    } );
                } );

                // 編集ビューを更新する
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
        /// Inserts one empty bar at the cursor in every part and pushes later beats, tempos and
        /// comments back by the same length. Refused while playing. The bar length comes from the
        /// last beat whose key is at or before the cursor.
        /// </summary>
        private async void MenuInsertBarClicked( object sender, System.Windows.RoutedEventArgs e )
        {
            // 演奏中は演奏箇所以降の音符数が変化して演奏位置がずれるので、挿入を禁止する
            await semaphoreEvent.WaitAsync();
            try
            {
                if (Model.Toolbar.Playing)
                {
                    ShowMessage( Resources.Get( "CannotExecute" ) );
                    return;
                }

                // Undo の取得を行う
                await OperationStack.PushAsync();

                {   // 挿入の準備

                    // 各パートの音符を小節単位で挿入する
                    int barSize = Model.Editor.Score.Beats.Last( b => b.Key <= Model.Editor.Cursor ).Value.ToBarSizeInTick();
                    // Each part becomes a bucket so the bar can be inserted as barSize null ticks
                    // at the cursor index; every part gets the same number, so the parts stay
                    // aligned.
                    var buckets = new List<List<Note>>();
                    foreach (var part in Model.Editor.Score.Parts)
                        buckets.Add( BucketModel.PartToBucket( part.Notes ) );
                    Parallel.ForEach( buckets, bucket =>
                    {
                        for (int i = 0; i < barSize; i++)
                            bucket.Insert( Model.Editor.Cursor, null );
                    } );
                    Parallel.For( 0, Model.Editor.Score.Parts.Count, i =>
                    {
                        Model.Editor.Score.Parts[i].Notes = BucketModel.BucketToPart( buckets[i] );
                    } );

                    // 拍子情報をキーのインクリメントで1小節分後退させる
                    var beatsNew = new SortedDictionary<int, Beat>();
                    // Only keys strictly after the cursor shift; a beat, tempo or comment exactly
                    // at the cursor stays and now sits at the start of the new empty bar. For
                    // example with the cursor at 960 and barSize 1920, a key at 960 stays and a
                    // key at 2880 becomes 4800. Tempos and comments below are shifted the same
                    // way.
                    foreach (var item in Model.Editor.Score.Beats)
                    {
                        if (item.Key > Model.Editor.Cursor)
                            beatsNew.Add( item.Key + barSize, item.Value );
                        else
                            beatsNew.Add( item.Key, item.Value );
                    }
                    Model.Editor.Score.Beats = beatsNew;

                    // テンポ情報をキーのインクリメントで1小節分後退させる
                    var temposNew = new SortedDictionary<int, int>();
                    foreach (var item in Model.Editor.Score.Tempos)
                    {
                        if (item.Key > Model.Editor.Cursor)
                            temposNew.Add( item.Key + barSize, item.Value );
                        else
                            temposNew.Add( item.Key, item.Value );
                    }
                    Model.Editor.Score.Tempos = temposNew;

                    // コメント情報をキーのインクリメントで1小節分後退させる
                    var commentsNew = new SortedDictionary<int, string>();
                    foreach (var item in Model.Editor.Score.Comments)
                    {
                        if (item.Key > Model.Editor.Cursor)
                            commentsNew.Add( item.Key + barSize, item.Value );
                        else
                            commentsNew.Add( item.Key, item.Value );
                    }
                    Model.Editor.Score.Comments = commentsNew;
                }

                // 楽譜の大きさを小節単位に再調整する
                BucketModel.CeilingPartsLengthToBarSize( Model.Editor.Score );

                // 編集ビューを更新する
                await semaphoreView.WaitAsync();
                try
                {
                    UninstallEvents();
                    try
                    {
                        UpdateViewEditor();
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
        /// Removes one bar's worth of ticks at the cursor from every part, deletes beats, tempos
        /// and comments inside the removed range and pulls later keys forward. Refused while
        /// playing. Afterwards it keeps a beat and a tempo at tick 0 and pulls the cursor back when
        /// it ends past the end of the score.
        /// </summary>
        private async void MenuDeleteBarClicked( object sender, System.Windows.RoutedEventArgs e )
        {
            // 演奏中は演奏箇所以降の音符数が変化して演奏位置がずれるので変更を禁止する
            await semaphoreEvent.WaitAsync();
            try
            {
                if (Model.Toolbar.Playing)
                {
                    ShowMessage( Resources.Get( "CannotExecute" ) );
                    return;
                }

                // Undo の取得を行う
                await OperationStack.PushAsync();

                {   // 削除の準備

                    // 各パートの音符を小節単位で削除する
                    var buckets = new List<List<Note>>();
                    foreach (var part in Model.Editor.Score.Parts)
                        buckets.Add( BucketModel.PartToBucket( part.Notes ) );
                    // numRemovedTicks is reset for each bucket, so after the loop it holds the
                    // count removed from the last bucket; when a bucket ends before the bar does,
                    // fewer than barSize ticks are removed.
                    int numRemovedTicks = 0;
                    int barSize = Model.Editor.Score.Beats.Last( b => b.Key <= Model.Editor.Cursor ).Value.ToBarSizeInTick();
                    foreach (var bucket in buckets)
                    {
                        numRemovedTicks = 0;
                        for (int i = 0; i < barSize; i++)
                        {
                            if (Model.Editor.Cursor < bucket.Count)
                            {
                                bucket.RemoveAt( Model.Editor.Cursor );
                                numRemovedTicks++;
                            }
                        }
                    }
                    // When the first bucket became empty, barSize null ticks are added to every
                    // bucket so the score keeps at least one bar.
                    if (buckets.First().Count == 0)
                        Parallel.ForEach( buckets, bucket =>
                        {
                            for (int i = 0; i < barSize; i++)
                                bucket.Add( null );
                        } );
                    Parallel.For( 0, buckets.Count, i =>
                    {
                        Model.Editor.Score.Parts[i].Notes = BucketModel.BucketToPart( buckets[i] );
                    } );

                    // 拍子情報の削除
                    while (Model.Editor.Score.Beats.Keys.Any(
                        k => Model.Editor.Cursor <= k &&
                        k < Model.Editor.Cursor + numRemovedTicks))
                    {
                        // Keys in the half-open range from the cursor up to cursor plus
                        // numRemovedTicks are removed one at a time until none remain; the same
                        // loop shape is used for tempos and comments below.
                        Model.Editor.Score.Beats.Remove(
                            Model.Editor.Score.Beats.Keys.First(
                                k => Model.Editor.Cursor <= k &&
                                k < Model.Editor.Cursor + numRemovedTicks ) );
                    }

                    // 拍子情報のキーを削除した分だけ前進させる
                    var beatsNew = new SortedDictionary<int, Beat>();
                    // Keys at or after the cursor move forward by numRemovedTicks. For example
                    // with the cursor at 1920 and 1920 ticks removed, a beat at 5760 moves to
                    // 3840.
                    foreach (var item in Model.Editor.Score.Beats)
                    {
                        if (item.Key >= Model.Editor.Cursor)
                            beatsNew.Add( item.Key - numRemovedTicks, item.Value );
                        else
                            beatsNew.Add( item.Key, item.Value );
                    }
                    Model.Editor.Score.Beats = beatsNew;

                    // 先頭に拍子情報が無かったら追加する
                    if (Model.Editor.Score.Beats.ContainsKey( 0 ) == false)
                    {
                        // A default beat is added at tick 0 when the deletion removed the first
                        // one, so the score always starts with a beat.
                        var beat = new Beat();
                        beat.SetInitialValue();
                        Model.Editor.Score.Beats.Add( 0, beat );
                    }

                    // テンポ情報の削除
                    while (Model.Editor.Score.Tempos.Keys.Any(
                        k => Model.Editor.Cursor <= k &&
                        k < Model.Editor.Cursor + numRemovedTicks))
                    {
                        Model.Editor.Score.Tempos.Remove(
                            Model.Editor.Score.Tempos.Keys.First(
                                k => Model.Editor.Cursor <= k &&
                                    k < Model.Editor.Cursor + numRemovedTicks ) );
                    }

                    // テンポ情報のキーを削除した分だけ前進させる
                    var temposNew = new SortedDictionary<int, int>();
                    foreach (var item in Model.Editor.Score.Tempos)
                    {
                        if (item.Key >= Model.Editor.Cursor)
                            temposNew.Add( item.Key - numRemovedTicks, item.Value );
                        else
                            temposNew.Add( item.Key, item.Value );
                    }
                    Model.Editor.Score.Tempos = temposNew;

                    // 先頭にテンポ情報が無かったら追加する
                    if (Model.Editor.Score.Tempos.ContainsKey( 0 ) == false)
                    {
                        // A tempo of 120 is added at tick 0 when the deletion removed the first
                        // tempo.
                        Model.Editor.Score.Tempos.Add( 0, 120 );
                    }

                    // コメント情報の削除
                    while (Model.Editor.Score.Comments.Keys.Any(
                        k => Model.Editor.Cursor <= k &&
                        k < Model.Editor.Cursor + numRemovedTicks))
                    {
                        Model.Editor.Score.Comments.Remove(
                            Model.Editor.Score.Comments.Keys.First(
                                k => Model.Editor.Cursor <= k &&
                                k < Model.Editor.Cursor + numRemovedTicks ) );
                    }

                    // コメント情報のキーを削除した分だけ前進させる
                    var commentsNew = new SortedDictionary<int, string>();
                    foreach (var item in Model.Editor.Score.Comments)
                    {
                        if (item.Key >= Model.Editor.Cursor)
                            commentsNew.Add( item.Key - numRemovedTicks, item.Value );
                        else
                            commentsNew.Add( item.Key, item.Value );
                    }
                    Model.Editor.Score.Comments = commentsNew;
                }

                // 楽譜の大きさを小節単位に再調整する
                BucketModel.CeilingPartsLengthToBarSize( Model.Editor.Score );

                // カーソル位置が楽譜の終端を越えて後方にあったら楽譜終端に修正する
                var countOfTotalTicks = BucketModel.CountTotalTicks( Model.Editor.Score.Parts.First() );
                // When the cursor is at or past the end of the first part, it moves to the start
                // of the last bar, measured with the last beat's bar size. For example with 7680
                // ticks and a 1920-tick last bar, the cursor becomes 5760.
                if (Model.Editor.Cursor >= countOfTotalTicks)
                    Model.Editor.Cursor = countOfTotalTicks - Model.Editor.Score.Beats.Last().Value.ToBarSizeInTick();

                // 編集ビューを更新する
                await semaphoreView.WaitAsync();
                try
                {
                    UninstallEvents();
                    try
                    {
                        UpdateViewEditor();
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
    }
}
