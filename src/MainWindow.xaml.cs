/*
 * Sets up and refreshes the main editor window: builds the table of piano-key buttons, creates the
 * shared AppModel, and exposes both the model and the window through static properties. Sound,
 * user settings and default instruments are loaded inside a modal splash dialog before the window
 * is shown. When the window has loaded, it offers to restore a crash backup, records the first
 * undo step, wires events and shortcuts, starts drawing the score and launches the background
 * analyses. UpdateView redraws every pane with event hookup removed during the refresh and
 * restored in a finally block. SaveSettings writes the settings and pane sizes that LoadSettings
 * reads back. An unhandled dispatcher exception saves the score to a backup file and ends the
 * process.
 */
using Microsoft.Win32;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Schema;

namespace Solrivik
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shared by the static methods LoadSettings and SaveSettings. It is assigned in the
        /// constructor before the splash callback reads it.
        /// </summary>
        public static AppModel Model { get; private set; }
        /// <summary>
        /// Assigned in the constructor before the splash runs, so the static settings methods can
        /// reach this window's grids and WindowState through it.
        /// </summary>
        public static MainWindow Instance { get; private set; }


        #region 初期化処理・終了処理

        public MainWindow()
        {
            // The three semaphores are each created with an initial and maximum count of 1, so
            // each admits a single holder at a time and can be awaited asynchronously.
            searchCondition = new SearchCondition();
            semaphoreEvent = new SemaphoreSlim(1, 1);
            semaphorePlay = new SemaphoreSlim(1, 1);
            semaphoreView = new SemaphoreSlim(1, 1);

            InitializeComponent();

            // The window starts at 90% of the work area in each direction. For example, a
            // 1920×1040 work area gives 1728×936.
            Width = SystemParameters.WorkArea.Width * 0.9;
            Height = SystemParameters.WorkArea.Height * 0.9;
            // Holds 9 octaves of 12 buttons each, 108 in all, ordered C through B within each
            // octave. The array index is therefore the key number: index 13 is buttonOct1CSharp.
            // UpdateViewKeyboard relies on this order when it passes i to GetKeyIcon and
            // Pitch.ToName.
            keyButtons = [
                buttonOct0C   , buttonOct0CSharp, buttonOct0D   , buttonOct0DSharp, buttonOct0E  , buttonOct0F   , buttonOct0FSharp, buttonOct0G  , buttonOct0GSharp, buttonOct0A  , buttonOct0ASharp, buttonOct0B  ,
                buttonOct1C   , buttonOct1CSharp, buttonOct1D   , buttonOct1DSharp, buttonOct1E  , buttonOct1F   , buttonOct1FSharp, buttonOct1G  , buttonOct1GSharp, buttonOct1A  , buttonOct1ASharp, buttonOct1B  ,
                buttonOct2C   , buttonOct2CSharp, buttonOct2D   , buttonOct2DSharp, buttonOct2E  , buttonOct2F   , buttonOct2FSharp, buttonOct2G  , buttonOct2GSharp, buttonOct2A  , buttonOct2ASharp, buttonOct2B  ,
                buttonOct3C   , buttonOct3CSharp, buttonOct3D   , buttonOct3DSharp, buttonOct3E  , buttonOct3F   , buttonOct3FSharp, buttonOct3G  , buttonOct3GSharp, buttonOct3A  , buttonOct3ASharp, buttonOct3B  ,
                buttonOct4C   , buttonOct4CSharp, buttonOct4D   , buttonOct4DSharp, buttonOct4E  , buttonOct4F   , buttonOct4FSharp, buttonOct4G  , buttonOct4GSharp, buttonOct4A  , buttonOct4ASharp, buttonOct4B  ,
                buttonOct5C   , buttonOct5CSharp, buttonOct5D   , buttonOct5DSharp, buttonOct5E  , buttonOct5F   , buttonOct5FSharp, buttonOct5G  , buttonOct5GSharp, buttonOct5A  , buttonOct5ASharp, buttonOct5B  ,
                buttonOct6C   , buttonOct6CSharp, buttonOct6D   , buttonOct6DSharp, buttonOct6E  , buttonOct6F   , buttonOct6FSharp, buttonOct6G  , buttonOct6GSharp, buttonOct6A  , buttonOct6ASharp, buttonOct6B  ,
                buttonOct7C   , buttonOct7CSharp, buttonOct7D   , buttonOct7DSharp, buttonOct7E  , buttonOct7F   , buttonOct7FSharp, buttonOct7G  , buttonOct7GSharp, buttonOct7A  , buttonOct7ASharp, buttonOct7B  ,
                buttonOct8C   , buttonOct8CSharp, buttonOct8D   , buttonOct8DSharp, buttonOct8E  , buttonOct8F   , buttonOct8FSharp, buttonOct8G  , buttonOct8GSharp, buttonOct8A  , buttonOct8ASharp, buttonOct8B
            ];

            // キーボード高さを調整
            ScrollBar dummy = new();
            // A throwaway ScrollBar is attached to the root grid only long enough to read its
            // Width. That width is copied into the keyboard padding rectangle, and the scrollbar
            // is removed again.
            gridRoot.Children.Add(dummy);
            rectKeyPadding.Height = dummy.Width;
            gridRoot.Children.Remove(dummy);

            // グローバル変数初期値設定
            Instance = this;
            // The model must exist before the splash callback runs, because LoadSettings and the
            // instrument loop there write into it.
            Model = new AppModel();
            Model.SetInitialValue();
            // savedState holds the score as it stands before any backup restore or user edit.
            savedState = Model.Editor.Score.Clone();

            // グローバル例外ハンドラ
            Application.Current.DispatcherUnhandledException += FatalErrorCaused;

            // スプラッシュウィンドウ
            editorController = new(graphicsView, canvasEditor, lineCursor);
            // loadSuccess starts true, and the &= below can only clear it, never set it back to
            // true.
            bool loadSuccess = true;
            new SplashWindow(() =>
            {
                // Result blocks the splash callback until the sound initialisation finishes. A
                // false result leaves loadSuccess false.
                loadSuccess &= Sound.InitAsync().Result;

                // ユーザー設定を読み込む
                LoadSettings();

                // 初期音色を設定
                foreach (var part in Model.Editor.Score.Parts)
                    part.Instrument = GetDefaultInstrument();
                // Runs after every part has been given the default instrument, so it works from
                // those assignments.
                ResetModelInstruments();
            }).ShowDialog();

            // The keyboard and the score share one vertical offset, and each copies the other's.
            // The exchange settles because WPF raises ScrollChanged only when an offset actually
            // changes.
            scrollKeyboard.ScrollChanged += (_, e) =>
            {
                scrollScore.ScrollToVerticalOffset(e.VerticalOffset);
            };
            // The score is the only source of horizontal offset. The bar-number, comment, tempo
            // and cursor strips follow it; they never drive it.
            scrollScore.ScrollChanged += (_, e) =>
            {
                scrollKeyboard.ScrollToVerticalOffset(e.VerticalOffset);
                scrollBarNumber.ScrollToHorizontalOffset(e.HorizontalOffset);
                scrollComment.ScrollToHorizontalOffset(e.HorizontalOffset);
                scrollTempo.ScrollToHorizontalOffset(e.HorizontalOffset);
                scrollCursor.ScrollToHorizontalOffset(e.HorizontalOffset);
            };

            // タイムラインが表示された状態でメインウィンドウを展開
            Loaded += async (_, _) =>
            {
                // クラッシュ前のデータがあれば復元
                // (before the first action is recorded, so undo cannot step back past the backup)
                RestoreBackupIfNeeded();

                // 最初のアクションを記録
                await OperationStack.PushAsync();

                // 各種コントロールにイベント登録
                InstallEvents();

                // アプリにショートカットキーを登録
                InstallShortcuts();

                // 楽譜の描画を開始
                graphicsView.Drawable = new EditorDrawable { Source = Model.Editor };
                // Runs after Drawable is assigned, so editorController.UpdateView draws through
                // the new EditorDrawable.
                UpdateView();

                // キー判定を非同期で開始
                await ExecuteKeyDetectionAndUpdateView();

                // 演奏時間算出を非同期で開始
                ExecuteTimeCalculationAndUpdateView();

                // コード補完を非同期で開始
                ExecuteChordSuggestionAndUpdateView();

                // コード判定を非同期で開始
                ExecuteChordDetectionAndUpdateView();

                // 波形の計算を非同期で開始
                ExecuteScoreWaveTransformAndUpdateView();

                // MakeScoreの検証処理を非同期で開始
                ExecuteVerificationAndUpdateView();

                // MMLテキストの計算を非同期で開始
                ExecuteMmlMeasureAndUpdateView();

                // 完了メッセージ
                ShowMessage(Resources.Get("Complete"));
            };

            // 画面の他の部分をクリックしたらオートコンプリートウィンドウを閉じる
            PreviewMouseDown += (_, _) => AutoCompleteClose();
        }

        #endregion

        #region エラーハンドリング

        /// <summary>
        /// Saves the current score and export setting to BackupFile, shows the error dialog, and
        /// exits with code -1. Any exception from these steps is swallowed, and in that case the
        /// handler returns without exiting.
        /// </summary>
        private void FatalErrorCaused(object sender, EventArgs e)
        {
            try
            {
                new WdfFile { Score = Model.Editor.Score, Export = Model.ExportSetting }.Save(BackupFile);
                MessageBox.Show(this, Resources.Get("FatalError"), Resources.Get("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                Environment.Exit(-1);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Both answers to the prompt delete the backup, so it is offered once per crash. If
        /// loading or deleting throws, the message is shown and startup continues; a failed load
        /// skips the delete, so the prompt appears again on the next start.
        /// </summary>
        private void RestoreBackupIfNeeded()
        {
            try
            {
                if (File.Exists(BackupFile))
                {
                    if (MessageBox.Show(this, Resources.Get("RestoreBackup"), Resources.Get("Question"), MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    {
                        var backup = WdfFile.Load(BackupFile);
                        Model.Editor.Score = backup.Score;
                        // Active part and cursor are reset to 0 because the restored score may
                        // have fewer parts or bars than the values held before.
                        Model.Editor.ActivePart = 0;
                        Model.Editor.Cursor = 0;
                        Model.ExportSetting = backup.Export;
                        ResetModelInstruments();
                        // Part lengths are first rounded up to whole bars. If ExistsFilledPart
                        // then reports true, one more bar is appended.
                        BucketModel.CeilingPartsLengthToBarSize(Model.Editor.Score);
                        if (BucketModel.ExistsFilledPart(Model.Editor.Score))
                            BucketModel.AppendBars(1, Model.Editor.Score);
                        File.Delete(BackupFile);
                    }
                    else
                    {
                        File.Delete(BackupFile);
                    }
                }
            }
            catch (Exception ex)
            {
                ShowMessage(ex.Message);
            }
        }

        #endregion

        #region ユーザー設定ファイル

        /// <summary>
        /// Runs inside the splash callback. Model fields are set directly, while window layout
        /// changes go through Dispatcher.Invoke so they run on the window's UI thread.
        /// </summary>
        private static void LoadSettings()
        {
            Model.ChordSetting = ChordSettingFile.Load("chords.wsg").Content;
            Model.ProgressionSetting = ProgressionSettingFile.Load("progressions.wsg").Content;
            Model.InternalSoundSetting = ToneSettingFile.Load().Content;

            var other = OtherSettingFile.Load();
            Model.Menubar = other.Menu;
            Model.OtherSetting = other.Setting;
            Instance.Dispatcher.Invoke(() =>
            {
                Instance.WindowState = other.WindowState;
                // The info-pane column gets an absolute pixel width. Rows 0, 2, 4 and 6 use the
                // saved heights as star weights: saved heights of 200, 100, 100 and 200 give
                // proportions of 2:1:1:2, whatever the window height.
                Instance.gridMainPane.ColumnDefinitions[3].Width = new GridLength(other.InfoPaneSize);
                Instance.gridInfoPane.RowDefinitions[0].Height = new GridLength(other.SongPropertyPaneSize, GridUnitType.Star);
                Instance.gridInfoPane.RowDefinitions[2].Height = new GridLength(other.PartPropertyPaneSize, GridUnitType.Star);
                Instance.gridInfoPane.RowDefinitions[4].Height = new GridLength(other.ChordPropertyPaneSize, GridUnitType.Star);
                Instance.gridInfoPane.RowDefinitions[6].Height = new GridLength(other.OperationPaneSize, GridUnitType.Star);
            });
        }

        /// <summary>
        /// Files are written in a fixed order. An exception from the chord save propagates and
        /// stops the later saves. A progression failure is only shown, and the saves after it still
        /// run.
        /// </summary>
        private static void SaveSettings()
        {
            new ChordSettingFile { Content = Model.ChordSetting }.Save();
            try
            {
                new ProgressionSettingFile { Content = Model.ProgressionSetting }.Save();
            }
            catch (Exception ex)
            {
                // A failed save is reported, so the progressions are not taken for kept; the
                // other settings are still saved.
                MessageBox.Show(Instance, ex.Message, Solrivik.Resources.Get("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // Pane sizes are saved from ActualWidth and ActualHeight in pixels. LoadSettings reads
            // them back as a pixel width and as star weights.
            new ToneSettingFile { Content = Model.InternalSoundSetting }.Save();
            new OtherSettingFile
            {
                Menu = Model.Menubar,
                Setting = Model.OtherSetting,
                WindowState = Instance.WindowState,
                InfoPaneSize = Instance.gridMainPane.ColumnDefinitions[3].ActualWidth,
                SongPropertyPaneSize = Instance.gridInfoPane.RowDefinitions[0].ActualHeight,
                PartPropertyPaneSize = Instance.gridInfoPane.RowDefinitions[2].ActualHeight,
                ChordPropertyPaneSize = Instance.gridInfoPane.RowDefinitions[4].ActualHeight,
                OperationPaneSize = Instance.gridInfoPane.RowDefinitions[6].ActualHeight,
            }.Save();
        }

        #endregion

        #region エディタービュー

        /// <summary>
        /// Volatile, so a write made on one thread is visible to reads on other threads without
        /// caching.
        /// </summary>
        private volatile Score savedState;
        private volatile string lastSavedFileName;
        private volatile int cursorReturningPos;
        private volatile int eventInstallDepth;
        private readonly EditorController editorController;

        private readonly SearchCondition searchCondition;

        private readonly SemaphoreSlim semaphoreEvent;
        private readonly SemaphoreSlim semaphorePlay;
        private readonly SemaphoreSlim semaphoreView;

        /// <summary>
        /// A relative path, so the backup is written, found and deleted in the process's current
        /// working directory.
        /// </summary>
        private const string BackupFile = "crash.bak";

        private readonly Button[] keyButtons;

        private volatile AutoCompleteWindow autoCompleteWindow;
        private volatile TempoCheckWindow tempoCheckWindow;
        private volatile DiffToolWindow diffToolWindow;
        private volatile int tempoBeforeChange;

        private volatile CancellationTokenSource keyDetectionToken;
        private volatile CancellationTokenSource timeCalculationToken;
        private volatile CancellationTokenSource suggestionToken;
        private volatile CancellationTokenSource chordDetectionToken;
        private volatile CancellationTokenSource transformToken;
        private volatile CancellationTokenSource loudnessToken;
        private volatile CancellationTokenSource verificationToken;
        private volatile CancellationTokenSource rulerToken;
        private volatile CancellationTokenSource mmlMeasureToken;

        /// <summary>
        /// Event hookup is removed before the panes are rewritten, and the finally block restores
        /// it even if a pane update throws. Each pane is refreshed in a fixed order, from the menu
        /// bar through the operation pane.
        /// </summary>
        private void UpdateView()
        {
            UninstallEvents();
            try
            {
                UpdateViewMenubar();
                UpdateViewToolbar();
                UpdateViewKeyboard();
                UpdateViewEditor();
                UpdateViewSongProperty();
                UpdateViewPartProperty();
                UpdateViewChordProperty(false);
                UpdateViewOperation();
            }
            finally
            {
                InstallEvents();
            }
        }

        /// <summary>
        /// All control changes run through Dispatcher.Invoke, so this can be called from any
        /// thread.
        /// </summary>
        private void UpdateViewMenubar()
        {
            Dispatcher.Invoke(() =>
            {
                menuSuggestionMode.SelectedIndex = (int)Model.Menubar.SuggestionMode;
                menuFavoriteOnly.IsChecked = Model.Menubar.SuggestFavoriteChordOnly;
                menuDiatonicOnly.IsChecked = Model.Menubar.SuggestDiatonicChordOnly;
                menuCheckDegreeRuler.IsChecked = Model.Menubar.DegreeRulerEnabled;
                // Combo index 0 corresponds to ruler degree 2. For example, RulerDegree 4 selects
                // index 2.
                menuComboRulerDegree.SelectedIndex = Model.Menubar.RulerDegree - 2;
                // The fixed-do and movable-do items are set as complements, so exactly one of them
                // is checked.
                menuFixedDo.IsChecked = !Model.Menubar.IsMovableDo;
                menuMovableDo.IsChecked = Model.Menubar.IsMovableDo;
                menuOnchord.IsChecked = Model.Menubar.OnChord;
                menuOmmitM.IsChecked = Model.Menubar.OmmitM;
                menuDissonance.IsChecked = Model.Menubar.CheckDissonance;
                menuChromaticNote.IsChecked = Model.Menubar.CheckChromaticNote;
                menuAvoidNote.IsChecked = Model.Menubar.CheckAvoidNote;
                menuConsecutive8.IsChecked = Model.Menubar.CheckConsecutive8;
                menuConsecutive5.IsChecked = Model.Menubar.CheckConsecutive5;
                menuHidden8.IsChecked = Model.Menubar.CheckHidden8;
                menuHidden5.IsChecked = Model.Menubar.CheckHidden5;
            });
        }

        private void UpdateViewToolbar()
        {
            Dispatcher.Invoke(() =>
            {
            });
        }

        /// <summary>
        /// Works in three passes. First every key icon is cleared. Then notes under the cursor are
        /// coloured with their part's colour and every label is rewritten. Finally the keys being
        /// inserted, resized or moved are painted orange-yellow, which overrides any part colour
        /// set earlier on the same key.
        /// </summary>
        private void UpdateViewKeyboard()
        {
            Dispatcher.Invoke(() =>
            {
                // 画面描画
                for (int j = 0; j < keyButtons.Length; j++)
                {
                    var keyIcon = GetKeyIcon(j);
                    keyIcon.Fill = Brushes.Transparent;
                    keyIcon.Stroke = Brushes.Transparent;
                }
                foreach (var e in BucketModel.GetNotesOnCursor(Model.Editor))
                {
                    // Cursor notes whose location resolves to no note are skipped. A note whose
                    // part is null keeps a transparent fill but still gets a white outline.
                    var note = NoteOf(e.Location);
                    if (note is null)
                        continue;
                    var ellipse = GetKeyIcon(note.Key);
                    var part = PartOf(e.Location);
                    if (part is not null)
                        ellipse.Fill = GradationBrush.From(part.Color);
                    ellipse.Stroke = Brushes.White;
                    ellipse.StrokeThickness = 1;
                }

                // キーボード右側の表示を更新
                for (int i = 0; i < keyButtons.Length; i++)
                {
                    var stack = keyButtons[i].Content as StackPanel;
                    var body = stack.Children[1] as TextBlock;
                    // Each label comes from the key index i, the movable-do flag and the song's
                    // TransposeToC setting, so changing any of these relabels every button.
                    body.Text = Pitch.ToName(i, Model.Menubar.IsMovableDo, Model.SongProperty.TransposeToC);
                }

                // ノートと白鍵の表示色を変更
                List<int> keys = [Model.Editor.InsertingNoteKey, Model.Editor.ResizingNoteKey];
                foreach (var part in Model.Editor.MovingParts)
                    foreach (var note in part)
                        keys.Add(note.Key);
                // Only non-negative keys are highlighted, so a negative InsertingNoteKey or
                // ResizingNoteKey leaves the icons untouched.
                foreach (var key in keys)
                    if (key >= 0)
                    {
                        var ellipse = GetKeyIcon(key);
                        ellipse.Fill = GradationBrush.From(new Rgb { R = 255, G = 200, B = 0 });
                        ellipse.Stroke = Brushes.White;
                        ellipse.StrokeThickness = 1;
                    }
            });
        }

        /// <summary>
        /// Only the score redraw is wrapped in Dispatcher.Invoke here. The bar-number, comment,
        /// tempo and cursor strips are then updated in that order on the calling thread.
        /// </summary>
        private void UpdateViewEditor()
        {
            Dispatcher.Invoke(() =>
            {
                // 楽曲の描画
                editorController.UpdateView();
            });
            UpdateViewBarNumbers();
            UpdateViewComments();
            UpdateViewTempos();
            UpdateViewCursor();
        }

        #endregion
    }
}
