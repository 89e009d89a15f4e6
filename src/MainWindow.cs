/*
 * Handles the main window's file lifecycle: it detaches the window's event handlers, guards
 * closing, and runs the New, Open, Save and Save As commands. Every window-level command first
 * takes semaphoreEvent, so only one of them runs at a time. savedState holds a clone of the score
 * as of the last new, open or save, and comparing it with OperationContentEquals is how unsaved
 * changes are found. lastSavedFileName picks the dialogs' starting folder and the Save target. New
 * and Open reset the models, clear the operation stack, refresh the view under semaphoreView, then
 * await key detection before starting the other background analyses.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;

using Microsoft.Maui.Graphics;
using Windows.Devices.Midi;

using Microsoft.Win32;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using Microsoft.Maui.Graphics.Platform;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Numerics;
using System.ComponentModel;

namespace Solrivik
{
	/// <summary>
	/// MainWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class MainWindow : Window
	{
		private void UninstallEvents()
		{
			// All detaching runs inside Dispatcher.Invoke, so the controls are touched on the UI
			// thread even when this is called from another thread.
			Dispatcher.Invoke(() =>
			{
				// The install depth drops by one before the handlers are removed.
				eventInstallDepth--;

				// ウィンドウメニューの各イベント処理解除
				Closing -= WindowClosing;

				// Each removal must name the same handler that was attached. Removing a handler
				// that is not attached does nothing, so a mismatched name leaves the real
				// subscription in place.
				menuNew.Click -= MenuNewClicked;
				menuOpen.Click -= MenuOpenClicked;
				menuSaveAs.Click -= MenuSaveAsClicked;
				menuSave.Click -= MenuSaveClicked;
				menuExport.Click -= MenuExportClicked;
				menuExit.Click -= MenuExitClicked;
				menuUndo.Click -= MenuUndoClicked;
				menuRedo.Click -= MenuRedoClicked;
				menuSelectAll.Click -= MenuSelectAllClicked;
				menuDeselect.Click -= MenuDeselectClicked;
				menuCopy.Click -= MenuCopyClicked;
				menuCut.Click -= MenuCutClicked;
				menuPaste.Click -= MenuPasteClicked;
				menuDelete.Click -= MenuDeleteClicked;
				menuInsertBar.Click -= MenuInsertBarClicked;
				menuDeleteBar.Click -= MenuDeleteBarClicked;
				menuInsertBeat.Click -= MenuInsertBeatClicked;
				menuDeleteBeat.Click -= MenuDeleteBeatClicked;
				menuZoomIn.Click -= MenuZoomInClicked;
				menuZoomOut.Click -= MenuZoomOutClicked;
				menuSuggestionMode.SelectionChanged -= MenuSuggestionModeChanged;
				menuDiatonicOnly.Checked -= MenuDiatonicOnlyChanged;
				menuDiatonicOnly.Unchecked -= MenuDiatonicOnlyChanged;
				menuFavoriteOnly.Checked -= MenuFavoriteOnlyChanged;
				menuFavoriteOnly.Unchecked -= MenuFavoriteOnlyChanged;
				menuFixedDo.Checked -= MenuFixedDoSelected;
				menuMovableDo.Checked -= MenuMovableDoSelected;
				menuOnchord.Checked -= MenuOnchordChanged;
				menuOnchord.Unchecked -= MenuOnchordChanged;
				menuOmmitM.Checked -= MenuOmmitMChanged;
				menuOmmitM.Unchecked -= MenuOmmitMChanged;
				menuDissonance.Checked -= MenuDissonanceChanged;
				menuDissonance.Unchecked -= MenuDissonanceChanged;
				menuChromaticNote.Checked -= MenuChromaticNoteChanged;
				menuChromaticNote.Unchecked -= MenuChromaticNoteChanged;
				menuAvoidNote.Checked -= MenuAvoidNoteChanged;
				menuAvoidNote.Unchecked -= MenuAvoidNoteChanged;
				menuConsecutive8.Checked -= MenuConsecutive8Changed;
				menuConsecutive8.Unchecked -= MenuConsecutive8Changed;
				menuConsecutive5.Checked -= MenuConsecutive5Changed;
				menuConsecutive5.Unchecked -= MenuConsecutive5Changed;
				menuHidden8.Checked -= MenuHidden8Changed;
				menuHidden8.Unchecked -= MenuHidden8Changed;
				menuHidden5.Checked -= MenuHidden5Changed;
				menuHidden5.Unchecked -= MenuHidden5Changed;
				menuSearch.Click -= MenuSearchClicked;
				menuTranspose.Click -= MenuTransposeClicked;
				menuSwap.Click -= MenuSwapClicked;
				menuGenerateSustain.Click -= MenuGenerateSustainClicked;
				menuGenerateEcho.Click -= MenuGenerateEchoClicked;
				menuGenerateChorus.Click -= MenuGenerateChorusClicked;
				menuConvertLength.Click -= MenuConvertLengthClicked;
				menuGenerateProgression.Click -= MenuGenerateProgressionClicked;
				menuCheckDegreeRuler.Checked -= MenuDegreeRulerEnabledChanged;
				menuCheckDegreeRuler.Unchecked -= MenuDegreeRulerEnabledChanged;
				menuComboRulerDegree.SelectionChanged -= MenuRulerDegreeChanged;
				menuWizard.Click -= MenuWizardClicked;
				menuVerification.Click -= MenuTempoCheckClicked;
				menuDiffTool.Click -= MenuDiffToolClicked;
				menuVoiceImport.Click -= MenuVoiceImportClicked;
				menuConfigChords.Click -= MenuConfigChordsClicked;
				menuConfigProgressions.Click -= MenuConfigProgressionsClicked;
				menuConfigTone.Click -= MenuConfigToneClicked;
				menuConfigOthers.Click -= MenuConfigOthersClicked;
				menuAboutThis.Click -= MenuAboutThisClicked;

				// ツールバー
				toolNew.Click -= MenuNewClicked;
				// Toolbar buttons that share a menu command detach the same Menu handler that was
				// attached to them.
				toolOpen.Click -= MenuOpenClicked;
				toolSaveAs.Click -= MenuSaveAsClicked;
				toolSave.Click -= MenuSaveClicked;
				toolUndo.Click -= MenuUndoClicked;
				toolRedo.Click -= MenuRedoClicked;
				toolInsertBar.Click -= MenuInsertBarClicked;
				toolDeleteBar.Click -= MenuDeleteBarClicked;
				toolInsertBeat.Click -= MenuInsertBeatClicked;
				toolDeleteBeat.Click -= MenuDeleteBeatClicked;
				toolZoomIn.Click -= MenuZoomInClicked;
				toolZoomOut.Click -= MenuZoomOutClicked;
				toolImport.Click -= ToolImportClicked;
				toolExport.Click -= ToolExportClicked;
				toolRewind.Click -= ToolRewindClicked;
				toolPrevious.Click -= ToolPreviousClicked;
				toolPlay.Click -= ToolPlayClicked;
				toolNext.Click -= ToolNextClicked;
				toolPause.Click -= ToolPauseClicked;
				toolStop.Click -= ToolStopClicked;

				// ピアノキーボード
				foreach (var button in keyButtons)
				{
					// Every key button shares one click handler, so one loop detaches them all.
					button.Click -= KeyboardKeyClicked;
				}

				// 拍子数管理
				foreach (TextBlock item in gridBarNumber.Children)
				{
					(item.ContextMenu.Items[0] as MenuItem).Click -= ChangeBeatClicked;
					(item.ContextMenu.Items[1] as MenuItem).Click -= RemoveBeatClicked;
				}

				// コメント管理
				foreach (FrameworkElement ui in canvasComment.Children)
				{
					(ui.ContextMenu.Items[0] as MenuItem).Click -= RemoveCommentClicked;
					(ui.ContextMenu.Items[1] as MenuItem).Click -= EditCommentClicked;
				}

				// テンポ管理
				foreach (EditorTempo ui in canvasTempo.Children)
				{
					// The typed foreach casts each child, so canvasTempo must hold only
					// EditorTempo elements or this loop throws InvalidCastException.
					ui.DragStarted -= TempoDragStarted;
					ui.DragDelta -= TempoDragDelta;
					ui.DragCompleted -= TempoDragCompleted;
					(ui.ContextMenu.Items[0] as MenuItem).Click -= RemoveTempoClicked;
					(ui.ContextMenu.Items[1] as MenuItem).Click -= ChangeTempoClicked;
					(ui.ContextMenu.Items[2] as MenuItem).Click -= ChangeAllTempoClicked;
				}

				// カーソル
				if (canvasCursor.Children.Count != 0)
				{
					(canvasCursor.Children[0] as EditorCursor).DragStarted -= CursorDragStarted;
					(canvasCursor.Children[0] as EditorCursor).DragDelta -= CursorDragDelta;
					(canvasCursor.Children[0] as EditorCursor).DragCompleted -= CursorDragCompleted;
					((canvasCursor.Children[0] as EditorCursor).ContextMenu.Items[0] as MenuItem).Click -= AddTempoClicked;
					((canvasCursor.Children[0] as EditorCursor).ContextMenu.Items[1] as MenuItem).Click -= AddCommentClicked;
				}
				// The same click handler is attached to all three canvases, so it must be removed
				// from each of them.
				canvasCursor.MouseLeftButtonDown -= CursorCanvasClicked;
				canvasTempo.MouseLeftButtonDown -= CursorCanvasClicked;
				canvasComment.MouseLeftButtonDown -= CursorCanvasClicked;

				// エディター
				editorController.EditStarting -= EditorEditStarting;
				editorController.Editing -= EditorEditing;
				editorController.EditEnded -= EditorEditEnded;
				editorController.ActivePartChanged -= EditorActivePartChanged;
				editorController.CursorMoved -= EditorCursorMoved;
				editorController.ScoreExtended -= EditorScoreExtended;
				editorController.PlayRequired -= EditorPlayRequired;
				editorController.NoteContextMenuOpening -= EditorNoteContextMenuOpening;
				editorController.BackgroundContextMenuOpening -= EditorBackgroundContextMenuOpening;
				editorController.ZoomInRequired -= ZoomInImpl;
				editorController.ZoomOutRequired -= ZoomOutImpl;

				// パネル
				comboSongKey.SelectionChanged -= SongKeyChanged;
				foreach (Grid grid in gridParts.Children)
				{
					((grid.Children[0] as RadioButton)).Checked -= PartActiveChanged;
					((grid.Children[2] as RoundButton)).Click -= PartMuteChanged;
					((grid.Children[3] as RoundButton)).Click -= PartVisibleChanged;
					((grid.Children[4] as RoundButton)).Click -= PartConfigClicked;
				}
				buttonPartAdd.Click -= PartAddClicked;
				buttonPartRemove.Click -= PartRemoveClicked;
				buttonPartUp.Click -= PartUpClicked;
				buttonPartDown.Click -= PartDownClicked;
				foreach (StackPanel panel in panelConstituents.Children)
				{
					(panel.Children[3] as Slider).ValueChanged -= ChordVolumeChanged;
				}
				comboNoteLength.SelectionChanged -= NoteLengthChanged;
				sliderVolume.ValueChanged -= DefaultVolumeChanged;
			});
		}

		/// <summary>
		/// ショートカットキーを登録します。
		/// </summary>
		private void InstallShortcuts()
		{
			// Replacing DataContext makes the window's bindings resolve against a new
			// ShortcutListener, and any earlier data context is dropped.
			DataContext = new ShortcutListener();
		}

		/// <summary>
		/// ウィンドウにおいてクローズ処理が実行される時、確認処理を行わせます。
		/// </summary>
		/// <param name="sender">呼出元オブジェクト</param>
		/// <param name="e">引数</param>
		private void WindowClosing(object? sender, CancelEventArgs e)
		{
			// semaphoreEvent makes sure only one window-level handler runs at a time, so closing
			// cannot overlap a running open or save. Cancel must be set before this handler
			// returns, so while another handler holds the semaphore the close is refused.
			if (!semaphoreEvent.Wait(0))
			{
				e.Cancel = true;
				return;
			}
			try
			{
				// 保存が必要な場合、確認メッセージを表示
				if (!Model.Editor.Score.OperationContentEquals(savedState))
				{
					// A warning appears only when the score differs from savedState. Any answer
					// other than Yes cancels the close.
					if (MessageBox.Show(this, Resources.Get("NotSavedWarn"), Resources.Get("Question"),
						MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
					{
						e.Cancel = true;
					}
				}

				// Settings are saved even when the user has just cancelled the close.
				SaveSettings();
			}
			finally
			{
				semaphoreEvent.Release();
			}
		}

		/// <summary>
		/// 編集データを初期化します。
		/// </summary>
		/// <param name="sender">呼出元オブジェクト</param>
		/// <param name="e">引数</param>
		private async void MenuNewClicked(object sender, RoutedEventArgs e)
		{
			// Unlike WindowClosing, this waits for the semaphore, so a click made during another
			// command is queued rather than refused.
			await semaphoreEvent.WaitAsync();
			try
			{
				// Resetting the score during playback is refused.
				if (Model.Toolbar.Playing)
				{
					ShowMessage(Resources.Get("CannotExecute"));
					return;
				}

				// 確認メッセージを表示
				if (!Model.Editor.Score.OperationContentEquals(savedState))
				{
					if (MessageBox.Show(this, Resources.Get("DisposeQuestionNew"), Resources.Get("Question"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
					{
						return;
					}
				}

				// ビューモデルで初期化
				Model.Keyboard.SetInitialValue();
				// The parts that Editor.SetInitialValue leaves behind are then given the default
				// instrument in parallel, one assignment per part.
				Model.Editor.SetInitialValue();
				Model.SongProperty.SetInitialValue();
				Model.ChordProperty.SetInitialValue();
				Parallel.ForEach(Model.Editor.Score.Parts, part => part.Instrument = GetDefaultInstrument());
				// The clone is taken after the reset, so an untouched new score counts as saved.
				savedState = Model.Editor.Score.Clone();
				// Clearing the file name makes the next Save fall through to Save As.
				lastSavedFileName = null;

				// 操作管理スタックの初期化
				OperationStack.Clear();
				// Clearing first ensures that undo cannot step back into the previous score.
				await OperationStack.PushAsync();

				// ビューを更新
				await semaphoreView.WaitAsync();
				try
				{
					// The full view refresh runs under semaphoreView so it cannot interleave with
					// other view updates that take the same semaphore.
					UpdateView();
				}
				finally
				{
					semaphoreView.Release();
				}

				// バックグラウンドで譜面を読み込む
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
		/// 編集データを開きます。
		/// </summary>
		/// <param name="sender">呼出元オブジェクト</param>
		/// <param name="e">引数</param>
		private async void MenuOpenClicked(object sender, RoutedEventArgs e)
		{
			await semaphoreEvent.WaitAsync();
			try
			{
				if (Model.Toolbar.Playing)
				{
					ShowMessage(Resources.Get("CannotExecute"));
					return;
				}

				// 確認メッセージを表示
				if (!Model.Editor.Score.OperationContentEquals(savedState))
				{
					if (MessageBox.Show(this, Resources.Get("DisposeQuestionOpen"), Resources.Get("Question"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
					{
						return;
					}
				}

				// ファイル選択ダイアログを設定
				System.Windows.Forms.OpenFileDialog dialog = new()
				{
					Title = Resources.Get("ChoseFile"),
					Filter = Resources.Get("ReadableFormats"),
					Multiselect = false,
				};
				if (lastSavedFileName != null)
				{
					// The dialog opens in the folder of the last saved or opened file, when there
					// is one.
					dialog.InitialDirectory = System.IO.Path.GetDirectoryName(lastSavedFileName);
				}
				if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
				{
					return;
				}

				// 保存書式毎に異なる方法で読み込む
				// すべての音符が範囲外だった場合音声はつかないが、可能性として残しておく
				try
				{
					// The format is chosen by extension, ignoring case. .wdf restores both the
					// score and the export settings, .mmi restores only the score, and any other
					// extension is read as text.
					if (dialog.FileName.ToLower().EndsWith(".wdf"))
					{
						var wdf = WdfFile.Load(dialog.FileName);
						Model.Editor.Score = wdf.Score;
						Model.ExportSetting = wdf.Export;
					}
					else if (dialog.FileName.ToLower().EndsWith(".mmi"))
					{
						var mmi = MmiFile.Load(dialog.FileName);
						Model.Editor.Score = mmi.Score;
					}
					else
					{
						var txt = TxtFile.Load(dialog.FileName);
						// The text holds no colours, so each part gets a new one, as an import does.
						foreach (var part in txt.Score.Parts)
						{
							part.Color = PartColor.Generate();
						}
						Model.Editor.Score = txt.Score;
					}
				}
				catch (Exception ex)
				{
					// Each loader runs before Model.Editor.Score is assigned, so a failed load
					// leaves the current score untouched.
					ShowMessage(ex.Message);
					return;
				}
				// Instruments are reset before the length normalisation below.
				ResetModelInstruments();

				// 可能性2として、Partの長さが不揃いなデータだった場合に対応
				BucketModel.CeilingPartsLengthToLongest(Model.Editor.Score);
				// 可能性1として、全Barの長さの合計がBarSizeで割り切れなかった場合に対応
				BucketModel.CeilingPartsLengthToBarSize(Model.Editor.Score);
				// 可能性2が存在した場合、末尾に小節線が入っていいないと曲の終わりが判別できないので、もう1小節加える
				if (BucketModel.ExistsFilledPart(Model.Editor.Score))
				{
					BucketModel.AppendBars(1, Model.Editor.Score);
				}

				// ビューモデルで初期化
				Model.Keyboard.SetInitialValue();
				// Editor is not re-initialised here. Only the active part and the cursor go back
				// to 0, which keeps the loaded score.
				Model.Editor.ActivePart = 0;
				Model.Editor.Cursor = 0;
				Model.SongProperty.SetInitialValue();
				// The title is the file name without its folder or extension. For example,
				// C:\songs\tune.wdf gives "tune".
				Model.SongProperty.Title = System.IO.Path.GetFileNameWithoutExtension(dialog.FileName);
				Model.ChordProperty.SetInitialValue();
				// The clone is taken after the bars are padded, so the padding itself does not
				// count as an unsaved change.
				savedState = Model.Editor.Score.Clone();
				lastSavedFileName = dialog.FileName;

				// 操作管理スタックの初期化
				OperationStack.Clear();
				await OperationStack.PushAsync();

				// ビューを更新
				await semaphoreView.WaitAsync();
				try
				{
					UpdateView();
				}
				finally
				{
					semaphoreView.Release();
				}

				// バックグラウンドで譜面を読み込む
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
		/// 名前を付けて編集データを保存します。
		/// </summary>
		/// <param name="sender">呼出元オブジェクト</param>
		/// <param name="e">引数</param>
		private async void MenuSaveAsClicked(object sender, RoutedEventArgs e)
		{
			await semaphoreEvent.WaitAsync();
			try
			{
				await MenuSaveAsClickedImpl();
			}
			finally
			{
				semaphoreEvent.Release();
			}
		}

		/// <summary>
		/// Save As and Save both use this method, and both callers already hold semaphoreEvent, so
		/// it does not take the semaphore itself.
		/// </summary>
		private async Task MenuSaveAsClickedImpl()
		{
			// ファイル保存ダイアログを設定
			System.Windows.Forms.SaveFileDialog dialog = new()
			{
				Title = Resources.Get("ChooseSaveDest"),
				Filter = Resources.Get("SupportedFileFilters"),
			};
			if (lastSavedFileName != null)
			{
				dialog.InitialDirectory = System.IO.Path.GetDirectoryName(lastSavedFileName);
			}
			// A cancelled dialog does nothing and shows no message.
			if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				// 確認メッセージを表示
				if (dialog.FileName.ToLower().EndsWith(".mmi") && System.IO.File.Exists(dialog.FileName))
				{
					if (MessageBox.Show(this, Resources.Get("MmiOverwriteWarn"), Resources.Get("Question"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
					{
						return;
					}
				}

				// 保存書式毎に異なる方法で保存
				try
				{
					// The writer is chosen by extension, just as when opening. Only .wdf also
					// stores the export settings.
					if (dialog.FileName.ToLower().EndsWith(".wdf"))
					{
						new WdfFile
						{
							Score = Model.Editor.Score,
							Export = Model.ExportSetting,
						}.Save(dialog.FileName);
					}
					else if (dialog.FileName.ToLower().EndsWith(".mmi"))
					{
						new MmiFile
						{
							Score = Model.Editor.Score,
						}.Save(dialog.FileName);
					}
					else
					{
						new TxtFile
						{
							Score = Model.Editor.Score,
						}.Save(dialog.FileName);
					}

					// These two fields are updated only when the write succeeds. An exception
					// jumps past them, so the score still reads as unsaved.
					savedState = Model.Editor.Score.Clone();
					lastSavedFileName = dialog.FileName;

					// 曲名更新
					await semaphoreView.WaitAsync();
					try
					{
						// The title follows the new file name, and only the song property panel is
						// refreshed.
						Model.SongProperty.Title = System.IO.Path.GetFileNameWithoutExtension(dialog.FileName);
						UpdateViewSongProperty();
					}
					finally
					{
						semaphoreView.Release();
					}

					ShowMessage(Resources.Get("Saved"));
				}
				catch (Exception ex)
				{
					// A write error is only reported. savedState and lastSavedFileName stay
					// unchanged.
					ShowMessage(ex.Message);
				}
			}
		}

		/// <summary>
		/// 編集データを保存します。
		/// </summary>
		/// <param name="sender">呼出元オブジェクト</param>
		/// <param name="e">引数</param>
		private async void MenuSaveClicked(object sender, RoutedEventArgs e)
		{
			await semaphoreEvent.WaitAsync();
			try
			{
				// With no file chosen yet, Save acts as Save As.
				if (lastSavedFileName == null)
				{
					// まだ「名前を付けて保存」を実行していない場合
					await MenuSaveAsClickedImpl();
					return;
				}

				// 確認メッセージを表示
				if (lastSavedFileName.ToLower().EndsWith(".mmi") && System.IO.File.Exists(lastSavedFileName))
				{
					if (MessageBox.Show(this, Resources.Get("MmiOverwriteWarn"), Resources.Get("Question"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
					{
						return;
					}
				}

				// 保存書式毎に異なる方法で保存
				try
				{
					if (lastSavedFileName.ToLower().EndsWith(".wdf"))
					{
						new WdfFile
						{
							Score = Model.Editor.Score,
							Export = Model.ExportSetting,
						}.Save(lastSavedFileName);
					}
					else if (lastSavedFileName.ToLower().EndsWith(".mmi"))
					{
						new MmiFile
						{
							Score = Model.Editor.Score,
						}.Save(lastSavedFileName);
					}
					else
					{
						new TxtFile
						{
							Score = Model.Editor.Score,
						}.Save(lastSavedFileName);
					}

					// Only savedState changes here, because the target file name stays the same.
					savedState = Model.Editor.Score.Clone();

					ShowMessage(Resources.Get("Saved"));
				}
				catch (Exception ex)
				{
					ShowMessage(ex.Message);
				}
			}
			finally
			{
				semaphoreEvent.Release();
			}
		}
	}
}
