/*
 * Runs the main window's context-menu commands that shift or search selected notes, and the
 * background analyses that rebuild derived data after an edit. Each menu handler waits on
 * semaphoreEvent so that only one handler runs at a time, and refuses to act while playback is on.
 * It then calls OperationStack.PushAsync, applies its change or shows a modal dialog, and redraws
 * under semaphoreView. It finishes by starting the analysis routines. Each routine cancels its own
 * previous run, works on clones of model state, and writes results back into Model. It then
 * redraws on the UI thread through the Dispatcher, under the same view semaphore.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Solrivik.Data;

namespace Solrivik
{
	partial class MainWindow
	{
		#region コンテキストメニュー

		/// <summary>
		/// コンテキストメニューの「1オクターブ上に上げる」がクリックされた。
		/// </summary>
		private async void ContextOctaveUpClicked(object sender, RoutedEventArgs e)
		{
			// The release in the outer finally runs on every exit path, including the early return
			// during playback, so the next handler is never left waiting.
			await this.semaphoreEvent.WaitAsync();
			try
			{
				// Octave shifting is refused while the toolbar reports playback, and the user gets
				// a message instead.
				if (Model.Toolbar.Playing)
				{
					this.ShowMessage(Resources.Get("CannotExecute"));
					return;
				}

				// Runs before any note is inspected or changed, even when the check below later
				// blocks the shift.
				await OperationStack.PushAsync();
				bool canShift = true;
				// First pass only checks: if any selected non-rest note would reach Pitch.NumKeys
				// or beyond after rising one octave, the whole shift is cancelled. Either every
				// selected note moves or none does, which keeps chord shapes intact.
				Parallel.ForEach(Model.Editor.Score.Parts, part =>
				{
					Parallel.ForEach(part.Notes, note =>
					{
						if (!note.IsRest && note.Selected && note.Key + Pitch.NumKeysInOctave >= Pitch.NumKeys)
						{
							canShift = false;
						}
					});
				});

				// Second pass applies the shift to every selected non-rest note; rests are skipped
				// because their Key is not a pitch.
				if (canShift)
				{
					foreach (Part part in Model.Editor.Score.Parts)
					{
						foreach (Note note in part.Notes)
						{
							if (!note.IsRest && note.Selected)
							{
								note.Key += Pitch.NumKeysInOctave;
							}
						}
					}
				}

				// The editor, keyboard and chord panels are redrawn under semaphoreView.
				// UninstallEvents and InstallEvents bracket the redraw, and InstallEvents sits in
				// a finally so handlers are restored even if a redraw throws.
				await this.semaphoreView.WaitAsync();
				try
				{
					this.UninstallEvents();
					try
					{
						this.editorController.UpdateView();
						this.UpdateViewKeyboard();
						this.UpdateViewChordProperty(false);
					}
					finally
					{
						this.InstallEvents();
					}
				}
				finally
				{
					this.semaphoreView.Release();
				}

				// Key detection is awaited first because it writes
				// Model.SongProperty.TransposeToC. The chord suggestion, chord detection,
				// verification and ruler routines read that value when they start.
				await this.ExecuteKeyDetectionAndUpdateView();
				// These routines are started without being awaited. They keep running after the
				// handler returns and semaphoreEvent is released, and each one redraws its own
				// part of the view when it finishes.
				this.ExecuteChordSuggestionAndUpdateView();
				this.ExecuteChordDetectionAndUpdateView();
				this.ExecuteScoreWaveTransformAndUpdateView();
				this.ExecuteVerificationAndUpdateView();
				this.ExecuteRulerAndUpdateView();
				this.ExecuteMmlMeasureAndUpdateView();
			}
			finally
			{
				this.semaphoreEvent.Release();
			}
		}

		/// <summary>
		/// コンテキストメニューの「1オクターブ下に下げる」がクリックされた。
		/// </summary>
		private async void ContextOctaveDownClicked(object sender, RoutedEventArgs e)
		{
			await this.semaphoreEvent.WaitAsync();
			try
			{
				if (Model.Toolbar.Playing)
				{
					this.ShowMessage(Resources.Get("CannotExecute"));
					return;
				}

				await OperationStack.PushAsync();
				bool canShift = true;
				Parallel.ForEach(Model.Editor.Score.Parts, part =>
				{
					Parallel.ForEach(part.Notes, note =>
					{
						// Mirror of the upward check: any selected non-rest note whose key would
						// drop below zero blocks the downward shift for all notes.
						if (!note.IsRest && note.Selected && note.Key - Pitch.NumKeysInOctave < 0)
						{
							canShift = false;
						}
					});
				});

				if (canShift)
				{
					// Each note is touched by exactly one iteration, so the per-note decrements
					// can run in parallel.
					Parallel.ForEach(Model.Editor.Score.Parts, part =>
					{
						Parallel.ForEach(part.Notes, note =>
						{
							if (!note.IsRest && note.Selected)
							{
								note.Key -= Pitch.NumKeysInOctave;
							}
						});
					});
				}

				await this.semaphoreView.WaitAsync();
				try
				{
					this.UninstallEvents();
					try
					{
						this.editorController.UpdateView();
						this.UpdateViewKeyboard();
						this.UpdateViewChordProperty(false);
					}
					finally
					{
						this.InstallEvents();
					}
				}
				finally
				{
					this.semaphoreView.Release();
				}

				await this.ExecuteKeyDetectionAndUpdateView();
				this.ExecuteChordSuggestionAndUpdateView();
				this.ExecuteChordDetectionAndUpdateView();
				this.ExecuteScoreWaveTransformAndUpdateView();
				this.ExecuteVerificationAndUpdateView();
				this.ExecuteRulerAndUpdateView();
				this.ExecuteMmlMeasureAndUpdateView();
			}
			finally
			{
				this.semaphoreEvent.Release();
			}
		}

		/// <summary>
		/// コンテキストメニューの「選択ノート列を最高音にする」がクリックされた。
		/// </summary>
		private async void ContextSearchAsHighestClicked(object sender, RoutedEventArgs e)
		{
			await this.semaphoreEvent.WaitAsync();
			try
			{
				if (Model.Toolbar.Playing)
				{
					this.ShowMessage(Resources.Get("CannotExecute"));
					return;
				}

				await OperationStack.PushAsync();
				// The clicked menu item carries the target note's Location in its Tag, which the
				// context menu sets when it opens.
				Location location = (sender as MenuItem).Tag as Location;
				// ForTop selects a search for the highest voice. The shared searchCondition object
				// is handed to the dialog, so its settings carry over between searches.
				var searchForTopBottomWindow = new SearchForTopBottomWindow
				{
					Owner = this,
					Condition = this.searchCondition,
					TargetNote = location,
					ForTop = true,
				};

				// ShowDialog blocks until the modal search window closes. Any score changes made
				// in the dialog are in place before the redraw below.
				searchForTopBottomWindow.ShowDialog();

				await this.semaphoreView.WaitAsync();
				try
				{
					this.UninstallEvents();
					try
					{
						this.UpdateViewKeyboard();
						this.editorController.UpdateView();
						this.UpdateViewPartProperty();
					}
					finally
					{
						this.InstallEvents();
					}
				}
				finally
				{
					this.semaphoreView.Release();
				}

				// The same analysis chain as the octave commands runs after the dialog, because
				// the dialog may have changed notes.
				await this.ExecuteKeyDetectionAndUpdateView();
				this.ExecuteChordDetectionAndUpdateView();
				this.ExecuteChordSuggestionAndUpdateView();
				this.ExecuteScoreWaveTransformAndUpdateView();
				this.ExecuteVerificationAndUpdateView();
				this.ExecuteRulerAndUpdateView();
				this.ExecuteMmlMeasureAndUpdateView();
			}
			finally
			{
				this.semaphoreEvent.Release();
			}
		}

		/// <summary>
		/// コンテキストメニューの「選択ノート列を最低音にする」がクリックされた。
		/// </summary>
		private async void ContextSearchAsLowestClicked(object sender, RoutedEventArgs e)
		{
			await this.semaphoreEvent.WaitAsync();
			try
			{
				if (Model.Toolbar.Playing)
				{
					this.ShowMessage(Resources.Get("CannotExecute"));
					return;
				}

				await OperationStack.PushAsync();
				Location location = (sender as MenuItem).Tag as Location;
				// Same as the highest-voice search, but ForTop is false, so the dialog searches
				// for the lowest voice.
				var searchForTopBottomWindow = new SearchForTopBottomWindow
				{
					Owner = this,
					Condition = this.searchCondition,
					TargetNote = location,
					ForTop = false,
				};

				searchForTopBottomWindow.ShowDialog();

				await this.semaphoreView.WaitAsync();
				try
				{
					this.UninstallEvents();
					try
					{
						this.UpdateViewKeyboard();
						this.editorController.UpdateView();
						this.UpdateViewPartProperty();
					}
					finally
					{
						this.InstallEvents();
					}
				}
				finally
				{
					this.semaphoreView.Release();
				}

				await this.ExecuteKeyDetectionAndUpdateView();
				this.ExecuteChordDetectionAndUpdateView();
				this.ExecuteChordSuggestionAndUpdateView();
				this.ExecuteScoreWaveTransformAndUpdateView();
				this.ExecuteVerificationAndUpdateView();
				this.ExecuteRulerAndUpdateView();
				this.ExecuteMmlMeasureAndUpdateView();
			}
			finally
			{
				this.semaphoreEvent.Release();
			}
		}

		/// <summary>
		/// コンテキストメニューの「選択ノート列との和声の機能が一致する和性をリストする」がクリックされた。
		/// </summary>
		private async void SearchChordMatchClicked(object sender, RoutedEventArgs e)
		{
			await this.semaphoreEvent.WaitAsync();
			try
			{
				if (Model.Toolbar.Playing)
				{
					this.ShowMessage(Resources.Get("CannotExecute"));
					return;
				}

				await OperationStack.PushAsync();
				Location location = (sender as MenuItem).Tag as Location;
				// Converts the note index into a time position by summing the lengths of the notes
				// before it in the same part. Example: preceding lengths 4 and 2 with
				// location.Index 2 give cursorPosition 6.
				int cursorPosition = 0;
				for (int i = 0; i < location.Index; ++i)
				{
					cursorPosition += Model.Editor.Score.Parts[location.Part].Notes[i].Length;
				}

				// Asks for one more note than are already sounding at that position, clamped to
				// the range 2 to 32. Example: 0 sounding notes gives 1, raised to 2; 40 sounding
				// notes gives 41, cut to 32.
				this.searchCondition.NumNotes = BucketModel.GetNotesOn(Model.Editor.Score, cursorPosition).Count + 1;
				if (this.searchCondition.NumNotes < 2)
				{
					this.searchCondition.NumNotes = 2;
				}

				if (this.searchCondition.NumNotes > 32)
				{
					this.searchCondition.NumNotes = 32;
				}

				// Resets the remaining search settings before the dialog opens: the target is not
				// started from the cursor, all voices must fit, and no chord function is imposed.
				this.searchCondition.TargetNoteStartFromCursor = false;
				this.searchCondition.FitsToAll = true;
				this.searchCondition.FitsToTop = false;
				this.searchCondition.FitsToBottom = false;
				this.searchCondition.Function = ChordFunction.Non;
				var searchWindow = new SearchWindow
				{
					Owner = this,
					Condition = this.searchCondition,
					CursorPosition = cursorPosition,
				};

				searchWindow.ShowDialog();

				await this.semaphoreView.WaitAsync();
				try
				{
					this.UninstallEvents();
					try
					{
						this.UpdateViewKeyboard();
						this.editorController.UpdateView();
						this.UpdateViewPartProperty();
					}
					finally
					{
						this.InstallEvents();
					}
				}
				finally
				{
					this.semaphoreView.Release();
				}

				await this.ExecuteKeyDetectionAndUpdateView();
				this.ExecuteChordDetectionAndUpdateView();
				this.ExecuteChordSuggestionAndUpdateView();
				this.ExecuteScoreWaveTransformAndUpdateView();
				this.ExecuteVerificationAndUpdateView();
				this.ExecuteRulerAndUpdateView();
				this.ExecuteMmlMeasureAndUpdateView();
			}
			finally
			{
				this.semaphoreEvent.Release();
			}
		}
		#endregion

		#region サブルーチン

		/// <summary>
		/// 調を判定し、ビューを更新する。
		/// </summary>
		private async Task ExecuteKeyDetectionAndUpdateView()
		{
			// Cancels any key detection still in flight so that only the newest request's result
			// is applied.
			if (this.keyDetectionToken != null)
			{
				this.keyDetectionToken.Cancel();
				this.keyDetectionToken = null;
			}

			var token = new CancellationTokenSource();
			this.keyDetectionToken = token;
			// The detector works on a clone, so later edits to the live score cannot change the
			// data under it.
			var score = Model.Editor.Score.Clone();
			var mode = Model.SongProperty.KeyMode;
			// A null result is treated as "nothing to apply", which covers a run that produced no
			// result such as a cancelled one; the model and view are then left as they were.
			var info = await KeyDetection.ExecuteAsync(score, mode, Model.Editor.Cursor, token);
			if (info != null)
			{
				Model.SongProperty.KeyName = info.Name;
				Model.SongProperty.TransposeToC = info.TransposeDelta;
				// Invoke runs the lambda on the UI thread and returns its Task. Awaiting that Task
				// waits for the whole redraw, including the semaphore wait inside it.
				await this.Dispatcher.Invoke(async () =>
				{
					await this.semaphoreView.WaitAsync();
					try
					{
						this.UninstallEvents();
						try
						{
							this.UpdateViewSongProperty();
							this.UpdateViewKeyboard();
						}
						finally
						{
							this.InstallEvents();
						}
					}
					finally
					{
						this.semaphoreView.Release();
					}
				});
			}

			// The token field is cleared once this run has finished, so a later call finds nothing
			// to cancel.
			this.keyDetectionToken = null;
		}

		/// <summary>
		/// 楽譜の演奏時間を計算し、ビューを更新する。
		/// </summary>
		private async Task ExecuteTimeCalculationAndUpdateView()
		{
			if (this.timeCalculationToken != null)
			{
				this.timeCalculationToken.Cancel();
				this.timeCalculationToken = null;
			}

			var token = new CancellationTokenSource();
			this.timeCalculationToken = token;
			// Builds a timing table from a clone of the score. Seconds is indexed by the editor
			// cursor to get the elapsed time at the cursor, and EndTime gives the total length.
			var timingTable = await TimingTable.FromAsync(Model.Editor.Score.Clone(), token);
			if (timingTable != null)
			{
				Model.SongProperty.CurrentSeconds = timingTable.Seconds[Model.Editor.Cursor];
				Model.SongProperty.TotalSeconds = timingTable.EndTime;
				await this.Dispatcher.Invoke(async () =>
				{
					await this.semaphoreView.WaitAsync();
					try
					{
						this.UninstallEvents();
						try
						{
							this.UpdateViewSongProperty();
						}
						finally
						{
							this.InstallEvents();
						}
					}
					finally
					{
						this.semaphoreView.Release();
					}
				});
			}

			this.timeCalculationToken = null;
		}

		/// <summary>
		/// 構成音候補を生成し、ビューを更新する。
		/// </summary>
		private async Task ExecuteChordSuggestionAndUpdateView()
		{
			if (this.suggestionToken != null)
			{
				this.suggestionToken.Cancel();
				this.suggestionToken = null;
			}

			var token = new CancellationTokenSource();
			this.suggestionToken = token;
			// Editor, chord settings and menu bar are cloned so that the suggestion runs on a
			// fixed copy of them.
			var currentEditor = Model.Editor.Clone();
			var currentChordSetting = Model.ChordSetting.Clone();
			var currentMenubar = Model.Menubar.Clone();
			int transposeToC = Model.SongProperty.TransposeToC;
			var chordSuggestion = await ChordSuggestioner.ExecuteAsync(currentEditor, currentChordSetting, currentMenubar, transposeToC, token);
			if (chordSuggestion != null)
			{
				// Only the editor redraws here; the keyboard and property panels are left alone.
				Model.Editor.ChordSuggestion = chordSuggestion;
				await this.Dispatcher.Invoke(async () =>
				{
					await this.semaphoreView.WaitAsync();
					try
					{
						this.editorController.UpdateView();
					}
					finally
					{
						this.semaphoreView.Release();
					}
				});
			}

			this.suggestionToken = null;
		}

		/// <summary>
		/// 和音を同定し、ビューを更新する。
		/// </summary>
		private async Task ExecuteChordDetectionAndUpdateView()
		{
			if (this.chordDetectionToken != null)
			{
				this.chordDetectionToken.Cancel();
				this.chordDetectionToken = null;
			}

			var token = new CancellationTokenSource();
			this.chordDetectionToken = token;
			var currentEditor = Model.Editor.Clone();
			var currentChordSetting = Model.ChordSetting.Clone();
			int transposeToC = Model.SongProperty.TransposeToC;
			var currentMenubar = Model.Menubar.Clone();
			var result = await ChordDetector.ExecuteAsync(currentEditor, currentChordSetting, transposeToC, currentMenubar, token);
			if (result != null)
			{
				// Compares the new detection result with the current chord properties before
				// overwriting them. Name, denominator, inversion text, base name, function and
				// content count are checked first; the contents are compared element by element
				// only when all of those match.
				bool changed;
				if (Model.ChordProperty.Name != result.Name ||
					!ChordPropertyModel.DenominatorEquals(Model.ChordProperty.Denominator, result.DenominatorName) ||
					Model.ChordProperty.Inversion != (result.InversionNth >= 1 ? "" + result.InversionNth : "") ||
					Model.ChordProperty.BaseName != result.BaseName ||
					Model.ChordProperty.Function != result.Function ||
					Model.ChordProperty.Contents.Count != result.Contents.Count)
				{
					changed = true;
				}
				else
				{
					changed = false;
					for (int i = 0; i < result.Contents.Count; ++i)
					{
						if (!Model.ChordProperty.Contents[i].Equals(result.Contents[i]))
						{
							changed = true;
							break;
						}
					}
				}

				Model.ChordProperty.Name = result.Name;
				Model.ChordProperty.Denominator = result.DenominatorName;
				// Inversion is stored as text: InversionNth 2 becomes "2", and 0 or less becomes
				// an empty string. The comparison above uses the same conversion so the two agree.
				Model.ChordProperty.Inversion = result.InversionNth >= 1 ? "" + result.InversionNth : "";
				Model.ChordProperty.BaseName = result.BaseName;
				Model.ChordProperty.Function = result.Function;
				Model.ChordProperty.Contents = result.Contents;

				// The model is always updated, but the chord property panel is redrawn only when
				// something actually differs.
				if (changed)
				{
					await this.Dispatcher.Invoke(async () =>
					{
						await this.semaphoreView.WaitAsync();
						try
						{
							this.UninstallEvents();
							try
							{
								this.UpdateViewChordProperty(false);
							}
							finally
							{
								this.InstallEvents();
							}
						}
						finally
						{
							this.semaphoreView.Release();
						}
					});
				}
			}

			this.chordDetectionToken = null;
		}

		/// <summary>
		/// 楽譜の波形への変換を実行し、ビューを更新する。
		/// </summary>
		private async Task ExecuteScoreWaveTransformAndUpdateView()
		{

			// Old waveforms are cleared before the new render starts, so nothing downstream reads
			// stale audio while the new one is being made.
			Model.SongProperty.WaveformL = null;
			Model.SongProperty.WaveformR = null;

			if (this.transformToken != null)
			{
				this.transformToken.Cancel();
				this.transformToken = null;
			}

			var token = new CancellationTokenSource();
			this.transformToken = token;
			// Only the Wave source mode renders audio. In any other mode loudness is recalculated
			// directly, and that routine then clears the loudness and images.
			if (Model.OtherSetting.SourceMode == SourceMode.Wave)
			{
				var (leftWaveform, rightWaveform) = await Sound.ScoreToWaveformAsync(Model.Editor.Score.Clone(), token);
				// Loudness and images are recalculated only when both channels came back. A null
				// channel leaves the waveforms null and skips the step.
				if (leftWaveform != null && rightWaveform != null)
				{
					Model.SongProperty.WaveformL = leftWaveform;
					Model.SongProperty.WaveformR = rightWaveform;
					await this.ExecuteLoudnessCalculationAndUpdateView();
				}
			}
			else
			{
				await this.ExecuteLoudnessCalculationAndUpdateView();
			}

			this.transformToken = null;
		}

		/// <summary>
		/// 音声から音量を測定し、ビューを更新する。
		/// </summary>
		private async Task ExecuteLoudnessCalculationAndUpdateView()
		{
			if (this.loudnessToken != null)
			{
				this.loudnessToken.Cancel();
				this.loudnessToken = null;
			}

			var token = new CancellationTokenSource();
			this.loudnessToken = token;
			// Loudness, the waveform image and the spectrum image are computed concurrently from
			// the same editor clone and the same channel arrays.
			if (Model.OtherSetting.SourceMode == SourceMode.Wave)
			{
				var editor = Model.Editor.Clone();
				short[] waveformL = Model.SongProperty.WaveformL;
				short[] waveformR = Model.SongProperty.WaveformR;
				var loudnessTask = Loudness.CalculateAsync(editor, waveformL, waveformR, token);
				var waveTask = WaveRenderer.ExecuteWaveAsync(editor, waveformL, waveformR, token);
				var spectrTask = WaveRenderer.ExecuteSpectrumAsync(editor, waveformL, waveformR, token);
				// Results are applied only when all three tasks returned non-null values, so the
				// panel never shows a mix of old and new images.
				await Task.WhenAll(loudnessTask, waveTask, spectrTask);
				if (loudnessTask.Result != null && waveTask.Result != null && spectrTask.Result != null)
				{
					// Loudness is a nullable result. A null loudness is stored as NaN.
					Model.ChordProperty.Loudness = loudnessTask.Result??double.NaN;
					Model.ChordProperty.WaveImage = waveTask.Result;
					Model.ChordProperty.SpectrImage = spectrTask.Result;
					await this.Dispatcher.Invoke(async () =>
					{
						await this.semaphoreView.WaitAsync();
						try
						{
							this.UninstallEvents();
							try
							{
								this.UpdateViewChordProperty(true);
							}
							finally
							{
								this.InstallEvents();
							}
						}
						finally
						{
							this.semaphoreView.Release();
						}
					});
				}
			}
			else
			{
				// Outside Wave mode there is no audio, so loudness is set to NaN and the waveform
				// image is cleared; SpectrImage is not changed here.
				Model.ChordProperty.Loudness = Double.NaN;
				Model.ChordProperty.WaveImage = null;
				await this.Dispatcher.Invoke(async () =>
				{
					await this.semaphoreView.WaitAsync();
					try
					{
						this.UninstallEvents();
						try
						{
							this.UpdateViewChordProperty(true);
						}
						finally
						{
							this.InstallEvents();
						}
					}
					finally
					{
						this.semaphoreView.Release();
					}
				});
			}

			this.loudnessToken = null;
		}

		/// <summary>
		/// 規則に検証を実行し、ビューを更新する。
		/// </summary>
		private async Task ExecuteVerificationAndUpdateView()
		{
			if (this.verificationToken != null)
			{
				this.verificationToken.Cancel();
				this.verificationToken = null;
			}

			var token = new CancellationTokenSource();
			this.verificationToken = token;
			// All four verifiers read the same score clone, menu bar clone, transpose delta and
			// key mode. They run one after another, each awaited in turn.
			var score = Model.Editor.Score.Clone();
			var mode = Model.Menubar.Clone();
			int delta = Model.SongProperty.TransposeToC;
			KeyDetectionMode keyMode = Model.SongProperty.KeyMode;
			var dissonants = await DissonantVerifier.ExecuteAsync(score, mode, token);
			var chromatics = await ChromaticNoteVerifier.ExecuteAsync(score, delta, mode, token);
			var avoids = await AvoidNoteVerifier.ExecuteAsync(score, mode, keyMode, token);
			var results = await ConsecutiveHiddenVerifier.ExecuteAsync(score, mode, token);
			// The editor receives the new markings only when every verifier result is non-null.
			// Otherwise all previous markings stay as they were.
			if (dissonants != null &&
				chromatics != null &&
				avoids != null &&
				results.Consecutive8 != null &&
				results.Consecutive5 != null &&
				results.Hidden8 != null &&
				results.Hidden5 != null)
			{
				Model.Editor.DissonantChords = dissonants;
				Model.Editor.ChromaticNotes = chromatics;
				Model.Editor.AvoidNotes = avoids;
				Model.Editor.Consecutive8 = results.Consecutive8;
				Model.Editor.Consecutive5 = results.Consecutive5;
				Model.Editor.Hidden8 = results.Hidden8;
				Model.Editor.Hidden5 = results.Hidden5;
				await this.Dispatcher.Invoke(async () =>
				{
					await this.semaphoreView.WaitAsync();
					try
					{
						this.editorController.UpdateView();
					}
					finally
					{
						this.semaphoreView.Release();
					}
				});
			}

			this.verificationToken = null;
		}

		/// <summary>
		/// ルーラーを更新し、ビューを更新する。
		/// </summary>
		private async Task ExecuteRulerAndUpdateView()
		{
			if (this.rulerToken != null)
			{
				this.rulerToken.Cancel();
				this.rulerToken = null;
			}

			var token = new CancellationTokenSource();
			this.rulerToken = token;
			var currentScore = Model.Editor.Score.Clone();
			var currentMenu = Model.Menubar.Clone();
			int transposeToC = Model.SongProperty.TransposeToC;
			var rulerResult = await DegreeRuler.ExecuteAsync(currentScore, currentMenu, transposeToC, token);
			if (rulerResult != null)
			{
				Model.Editor.RulerResult = rulerResult;
				await this.Dispatcher.Invoke(async () =>
				{
					await this.semaphoreView.WaitAsync();
					try
					{
						this.editorController.UpdateView();
					}
					finally
					{
						this.semaphoreView.Release();
					}
				});
			}

			this.rulerToken = null;
		}

		/// <summary>
		/// パートごとのMMLのサイズを計測し、ビューを更新する。
		/// </summary>
		private async Task ExecuteMmlMeasureAndUpdateView()
		{
			if (this.mmlMeasureToken != null)
			{
				this.mmlMeasureToken.Cancel();
				this.mmlMeasureToken = null;
			}

			var token = new CancellationTokenSource();
			this.mmlMeasureToken = token;
			var sizes = await MmlMeasure.ExecuteAsync(Model.Editor.Score.Clone(), token);
			if (sizes != null)
			{
				// Sizes are copied by index only for parts that have a matching entry in the
				// result. Parts beyond sizes.Count keep their old values.
				for (int i = 0; i < Model.Editor.Score.Parts.Count; ++i)
				{
					if (i < sizes.Count)
					{
						Model.Editor.Score.Parts[i].SizeWithoutTempo = sizes[i].SizeWithoutTempo;
						Model.Editor.Score.Parts[i].SizeWithTempo = sizes[i].SizeWithTempo;
					}
				}

				await this.Dispatcher.Invoke(async () =>
				{
					await this.semaphoreView.WaitAsync();
					try
					{
						this.UninstallEvents();
						try
						{
							this.UpdateViewPartProperty();
						}
						finally
						{
							this.InstallEvents();
						}
					}
					finally
					{
						this.semaphoreView.Release();
					}
				});
			}

			this.mmlMeasureToken = null;
		}

		/// <summary>
		/// メッセージ表示欄にメッセージを表示する。
		/// </summary>
		/// <param name="message">メッセージ。</param>
		private void ShowMessage(string message)
		{
			// The message line is stamped with the current local time, formatted in the current
			// culture.
			this.textTime.Text = DateTime.Now.ToString();
			this.textMessage.Text = message;
		}

		/// <summary>
		/// 半音キーのアイコンを取得する。
		/// </summary>
		/// <param name="keyIndex">キーのインデックス。</param>
		/// <returns>半音キーのアイコン。</returns>
		private System.Windows.Shapes.Ellipse GetKeyIcon(int keyIndex) => (this.keyButtons[keyIndex].Content as StackPanel).Children[0] as System.Windows.Shapes.Ellipse;

		/// <summary>
		/// 音符の位置からパートを取得する。
		/// </summary>
		/// <param name="location">音符の位置。</param>
		/// <returns>パート。</returns>
		private static Part PartOf(Location location)
		{
			// Returns null when the part index is at or beyond the current part count, for example
			// after parts were removed.
			if (location.Part < Model.Editor.Score.Parts.Count)
			{
				return Model.Editor.Score.Parts[location.Part];
			}

			return null;
		}

		/// <summary>
		/// 音符の位置から音符を取得する。
		/// </summary>
		/// <param name="location">音符の位置。</param>
		/// <returns>音符。</returns>
		private static Note NoteOf(Location location)
		{
			Part part = PartOf(location);
			// Null is returned when either the part or the note index is out of range, so callers
			// must check for null.
			if (part != null && location.Index < part.Notes.Count)
			{
				return part.Notes[location.Index];
			}

			return null;
		}

		/// <summary>
		/// 現在の音源モードに対応するデフォルト音色を取得する。
		/// </summary>
		/// <returns>デフォルト音色。</returns>
		public static string GetDefaultInstrument()
		{
			// Wave mode and MIDI mode each keep their own default instrument; any other source
			// mode throws InvalidOperationException.
			if (Model.OtherSetting.SourceMode == SourceMode.Wave)
			{
				return Model.OtherSetting.DefaultInstrumentWave;
			}
			else if (Model.OtherSetting.SourceMode == SourceMode.Midi)
			{
				return Model.OtherSetting.DefaultInstrumentMidi;
			}
			else
			{
				throw new InvalidOperationException();
			}
		}

		/// <summary>
		/// モデルのデフォルト音色とパートの音色を、現在の音源にある音色へ合わせる。
		/// （合わなくなった場合は、デフォルト音色は最初の音色に、パートの音色はデフォルト音色に変更する。）
		/// </summary>
		private static void ResetModelInstruments()
		{
			if (Model.OtherSetting.SourceMode == SourceMode.Wave)
			{
				// With no instruments loaded, both the default and every part fall back to the
				// internal sound source.
				if (Sound.Instruments.Count == 0)
				{
					Model.OtherSetting.DefaultInstrumentWave = Solrivik.Resources.Get("SolrivikInternalSoundSource");
					foreach (var part in Model.Editor.Score.Parts)
					{
						part.Instrument = Solrivik.Resources.Get("SolrivikInternalSoundSource");
					}
				}
				else
				{
					// A default that names the internal source is kept as it is. Any other default
					// is replaced by the first loaded instrument unless its name is still among
					// the loaded instruments.
					if (Model.OtherSetting.DefaultInstrumentWave != Solrivik.Resources.Get("SolrivikInternalSoundSource"))
					{
						var defaultInstrument = Model.OtherSetting.DefaultInstrumentWave;
						Model.OtherSetting.DefaultInstrumentWave = Sound.Instruments.First().Name;
						foreach (var instrument in Sound.Instruments)
						{
							if (instrument.Name == defaultInstrument)
							{
								Model.OtherSetting.DefaultInstrumentWave = instrument.Name;
								break;
							}
						}
					}
					// Parts set to the internal source are kept. Any other part falls back to the
					// wave default unless its instrument name is still among the loaded
					// instruments.
					foreach (var part in Model.Editor.Score.Parts)
					{
						if (part.Instrument != Solrivik.Resources.Get("SolrivikInternalSoundSource"))
						{
							var assignedInstrument = part.Instrument;
							part.Instrument = Model.OtherSetting.DefaultInstrumentWave;

							foreach (var instrument in Sound.Instruments)
							{
								if (instrument.Name == assignedInstrument)
								{
									part.Instrument = instrument.Name;
									break;
								}
							}
						}
					}
				}
			}
			else if (Model.OtherSetting.SourceMode == SourceMode.Midi)
			{
				// In MIDI mode each part's instrument is kept if it appears in
				// MidiProgramTable.Contents; otherwise it is replaced by the MIDI default.
				foreach (var part in Model.Editor.Score.Parts)
				{
					var assignedInstrument = part.Instrument;
					part.Instrument = Model.OtherSetting.DefaultInstrumentMidi;

					foreach (var name in MidiProgramTable.Contents)
					{
						if (name == assignedInstrument)
						{
							part.Instrument = name;
							break;
						}
					}
				}
			}
			else
			{
				throw new InvalidOperationException();
			}
		}

		/// <summary>
		/// 1つ以上の音符が選択されているかどうかを返す。
		/// </summary>
		/// <returns>1つ以上の音符が選択されているかどうか。</returns>
		private static bool AnyNoteSelected()
		{
			bool result = false;
			// Parts are scanned in parallel. Iterations only ever set the flag to true, so the
			// result is true as soon as any part has a selected note.
			Parallel.ForEach(Model.Editor.Score.Parts, part =>
			{
				if (part.Notes.Any(note => note.Selected))
				{
					result = true;
				}
			});

			return result;
		}

		/// <summary>
		/// スコアビューをカーソル位置が画面内に立つようにスクロールする。
		/// </summary>
		private void ScrollToCursor()
		{
			// Uses the horizontal center of the cursor line: its X1 plus half its stroke
			// thickness.
			double cursorX = this.lineCursor.X1 + this.lineCursor.StrokeThickness / 2;
			// When the cursor already lies strictly inside the visible range, no scrolling
			// happens.
			if (this.scrollScore.HorizontalOffset < cursorX && cursorX < this.scrollScore.HorizontalOffset + this.scrollScore.ViewportWidth)
			{
				return;
			}

			// Otherwise the view scrolls so the cursor sits one tenth of the viewport width from
			// the left edge. Example: with a viewport width of 1000 and the cursor at 5000, the
			// offset becomes 4900.
			this.scrollScore.ScrollToHorizontalOffset(cursorX - (this.scrollScore.ViewportWidth * 0.1));
		}
        #endregion
	}
}
