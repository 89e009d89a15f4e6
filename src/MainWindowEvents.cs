/*
 * Subscribes handlers to the main window's events, menus, toolbar, on-screen keyboard, bar,
 * comment, tempo and cursor panels, editor controller, part list, constituent sliders and utility
 * controls. All of the wiring runs inside one Dispatcher.Invoke call on the window's UI thread.
 * The eventInstallDepth flag makes the wiring happen at most once per window. The panel loops only
 * reach children that exist when the method runs. Context menu items and grid children are looked
 * up by fixed index, so reordering them in the layout silently rebinds or breaks these handlers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Solrivik.Ust;
#pragma warning disable CS1591

namespace Solrivik
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Dispatcher.Invoke runs the body synchronously on the window's thread and blocks the
        /// caller until it finishes. The body can therefore touch controls even when this method is
        /// called from another thread.
        /// </summary>
        private void InstallEvents() {
            Dispatcher.Invoke(() => {
                // C# events keep every subscription, so a second run would make each handler fire
                // twice per event. Once the flag is set to 1 below, later calls return without
                // subscribing anything, and nothing in this method ever clears it.
                if (eventInstallDepth > 0) {
                    return;
                }
                eventInstallDepth = 1;
                Closing += WindowClosing;

                #region Menu

                // The toolbar section reuses several of these same handlers. Changing one of them
                // changes both the menu item and its toolbar button.
                menuNew.Click += MenuNewClicked;
                menuOpen.Click += MenuOpenClicked;
                menuSaveAs.Click += MenuSaveAsClicked;
                menuSave.Click += MenuSaveClicked;
                menuExport.Click += MenuExportClicked;
                menuExit.Click += MenuExitClicked;

                menuUndo.Click += MenuUndoClicked;
                menuRedo.Click += MenuRedoClicked;
                menuSelectAll.Click += MenuSelectAllClicked;
                menuDeselect.Click += MenuDeselectClicked;
                menuCopy.Click += MenuCopyClicked;
                menuCut.Click += MenuCutClicked;
                menuPaste.Click += MenuPasteClicked;
                menuDelete.Click += MenuDeleteClicked;

                menuInsertBar.Click += MenuInsertBarClicked;
                menuDeleteBar.Click += MenuDeleteBarClicked;
                menuInsertBeat.Click += MenuInsertBeatClicked;
                menuDeleteBeat.Click += MenuDeleteBeatClicked;
                menuZoomIn.Click += MenuZoomInClicked;
                menuZoomOut.Click += MenuZoomOutClicked;

                // SuggestMode
                menuSuggestionMode.SelectionChanged += MenuSuggestionModeChanged;
                // Checked and Unchecked share one handler for each toggle item. The handler cannot
                // tell which event fired from the subscription alone, so it has to read the item's
                // current state itself.
                menuDiatonicOnly.Checked += MenuDiatonicOnlyChanged;
                menuDiatonicOnly.Unchecked += MenuDiatonicOnlyChanged;
                menuFavoriteOnly.Checked += MenuFavoriteOnlyChanged;
                menuFavoriteOnly.Unchecked += MenuFavoriteOnlyChanged;

                // Do Select
                menuFixedDo.Checked += MenuFixedDoSelected;
                // Only Checked is subscribed for the two Do items. Unchecking either one calls no
                // handler from this wiring.
                menuMovableDo.Checked += MenuMovableDoSelected;

                // Onchord
                menuOnchord.Checked += MenuOnchordChanged;
                // The on-chord, omit and dissonance toggles follow the same pattern as the
                // suggestion filters above: both state changes go to one handler per item.
                menuOnchord.Unchecked += MenuOnchordChanged;
                menuOmmitM.Checked += MenuOmmitMChanged;
                menuOmmitM.Unchecked += MenuOmmitMChanged;
                menuDissonance.Checked += MenuDissonanceChanged;
                menuDissonance.Unchecked += MenuDissonanceChanged;

                // Chromatic, Avoid
                menuChromaticNote.Checked += MenuChromaticNoteChanged;
                menuChromaticNote.Unchecked += MenuChromaticNoteChanged;
                menuAvoidNote.Checked += MenuAvoidNoteChanged;
                menuAvoidNote.Unchecked += MenuAvoidNoteChanged;

                // Consecutive
                menuConsecutive8.Checked += MenuConsecutive8Changed;
                menuConsecutive8.Unchecked += MenuConsecutive8Changed;
                menuConsecutive5.Checked += MenuConsecutive5Changed;
                menuConsecutive5.Unchecked += MenuConsecutive5Changed;

                // Hidden
                menuHidden8.Checked += MenuHidden8Changed;
                menuHidden8.Unchecked += MenuHidden8Changed;
                menuHidden5.Checked += MenuHidden5Changed;
                menuHidden5.Unchecked += MenuHidden5Changed;

                // Assistant Functions
                menuSearch.Click += MenuSearchClicked;
                menuTranspose.Click += MenuTransposeClicked;
                menuSwap.Click += MenuSwapClicked;
                menuGenerateSustain.Click += MenuGenerateSustainClicked;
                menuGenerateEcho.Click += MenuGenerateEchoClicked;
                menuGenerateChorus.Click += MenuGenerateChorusClicked;
                menuConvertLength.Click += MenuConvertLengthClicked;

                menuGenerateProgression.Click += MenuGenerateProgressionClicked;

                // Ruler
                menuCheckDegreeRuler.Checked += MenuDegreeRulerEnabledChanged;
                // The ruler checkbox reports both state changes through one handler. The degree
                // combo reports through a separate SelectionChanged handler.
                menuCheckDegreeRuler.Unchecked += MenuDegreeRulerEnabledChanged;
                menuComboRulerDegree.SelectionChanged += MenuRulerDegreeChanged;

                // Menu more
                menuWizard.Click += MenuWizardClicked;
                menuVerification.Click += MenuTempoCheckClicked;
                menuDiffTool.Click += MenuDiffToolClicked;
                menuVoiceImport.Click += MenuVoiceImportClicked;

                menuConfigChords.Click += MenuConfigChordsClicked;
                menuConfigProgressions.Click += MenuConfigProgressionsClicked;
                menuConfigTone.Click += MenuConfigToneClicked;
                menuConfigOthers.Click += MenuConfigOthersClicked;

                menuAboutThis.Click += MenuAboutThisClicked;

                #endregion

                #region ToolStrip
                // These toolbar buttons point at the Menu*Clicked handlers, so they behave exactly
                // like the matching menu items.
                toolNew.Click += MenuNewClicked;
                toolOpen.Click += MenuOpenClicked;
                toolSaveAs.Click += MenuSaveAsClicked;
                toolSave.Click += MenuSaveClicked;
                toolUndo.Click += MenuUndoClicked;
                toolRedo.Click += MenuRedoClicked;
                toolInsertBar.Click += MenuInsertBarClicked;
                toolDeleteBar.Click += MenuDeleteBarClicked;
                toolInsertBeat.Click += MenuInsertBeatClicked;
                toolDeleteBeat.Click += MenuDeleteBeatClicked;
                toolZoomIn.Click += MenuZoomInClicked;
                toolZoomOut.Click += MenuZoomOutClicked;

                // These toolbar buttons have no menu equivalent wired here: import, export and the
                // transport controls.
                toolImport.Click += ToolImportClicked;
                toolExport.Click += ToolExportClicked;
                toolRewind.Click += ToolRewindClicked;
                toolPrevious.Click += ToolPreviousClicked;
                toolPlay.Click += ToolPlayClicked;
                toolNext.Click += ToolNextClicked;
                toolPause.Click += ToolPauseClicked;
                toolStop.Click += ToolStopClicked;
                #endregion

                #region Keyboard

                // Every key button shares KeyboardKeyClicked, so the handler must work out which
                // key was pressed from the sender.
                foreach (var keyButton in keyButtons) {
                    keyButton.Click += KeyboardKeyClicked;
                }
                #endregion

                #region BarPanel
                // The typed foreach casts every child of gridBarNumber to TextBlock. Each child
                // must also carry a context menu whose item 0 is change-beat and item 1 is
                // remove-beat.
                foreach (System.Windows.Controls.TextBlock textBlock in gridBarNumber.Children) {
                    (textBlock.ContextMenu.Items[0] as System.Windows.Controls.MenuItem).Click += ChangeBeatClicked;
                    (textBlock.ContextMenu.Items[1] as System.Windows.Controls.MenuItem).Click += RemoveBeatClicked;
                }
                #endregion

                #region LyricPanel
                // The comment menus use the opposite order to the bar menus: item 0 removes and
                // item 1 edits. Every child must be a FrameworkElement with at least two menu
                // items.
                foreach (System.Windows.FrameworkElement comment in canvasComment.Children) {
                    (comment.ContextMenu.Items[0] as System.Windows.Controls.MenuItem).Click += RemoveCommentClicked;
                    (comment.ContextMenu.Items[1] as System.Windows.Controls.MenuItem).Click += EditCommentClicked;
                }
                #endregion

                #region TempoPanel
                // Every child of canvasTempo must be an EditorTempo. Each one gets drag start,
                // delta and completion handlers, and its three menu items map by position to
                // remove, change and change-all.
                foreach (EditorTempo tempo in canvasTempo.Children) {
                    tempo.DragStarted += TempoDragStarted;
                    tempo.DragDelta += TempoDragDelta;
                    tempo.DragCompleted += TempoDragCompleted;
                    (tempo.ContextMenu.Items[0] as System.Windows.Controls.MenuItem).Click += RemoveTempoClicked;
                    (tempo.ContextMenu.Items[1] as System.Windows.Controls.MenuItem).Click += ChangeTempoClicked;
                    (tempo.ContextMenu.Items[2] as System.Windows.Controls.MenuItem).Click += ChangeAllTempoClicked;
                }
                #endregion

                #region CursorPanel
                // The cursor wiring is skipped when the canvas is empty. Otherwise child 0 is
                // taken as the EditorCursor, and its two menu items add a tempo and add a comment.
                if (canvasCursor.Children.Count != 0) {
                    (canvasCursor.Children[0] as EditorCursor).DragStarted += CursorDragStarted;
                    (canvasCursor.Children[0] as EditorCursor).DragDelta += CursorDragDelta;
                    (canvasCursor.Children[0] as EditorCursor).DragCompleted += CursorDragCompleted;
                    (((canvasCursor.Children[0] as EditorCursor).ContextMenu).Items[0] as System.Windows.Controls.MenuItem).Click += AddTempoClicked;
                    (((canvasCursor.Children[0] as EditorCursor).ContextMenu).Items[1] as System.Windows.Controls.MenuItem).Click += AddCommentClicked;
                }
                // Left clicks on the cursor, tempo and comment canvases all go to one handler. The
                // three strips therefore share the same click behaviour.
                canvasCursor.MouseLeftButtonDown += CursorCanvasClicked;
                canvasTempo.MouseLeftButtonDown += CursorCanvasClicked;
                canvasComment.MouseLeftButtonDown += CursorCanvasClicked;
                #endregion

                #region EditorController Events

                // The controller reports the start, progress and end of edits, part and cursor
                // changes, score growth and playback requests. Each report goes to the matching
                // window handler.
                editorController.EditStarting += EditorEditStarting;
                editorController.Editing += EditorEditing;
                editorController.EditEnded += EditorEditEnded;
                editorController.ActivePartChanged += EditorActivePartChanged;
                editorController.CursorMoved += EditorCursorMoved;
                editorController.ScoreExtended += EditorScoreExtended;
                editorController.PlayRequired += EditorPlayRequired;
                editorController.NoteContextMenuOpening += EditorNoteContextMenuOpening;
                editorController.BackgroundContextMenuOpening += EditorBackgroundContextMenuOpening;
                // Zoom requests from the controller call ZoomInImpl and ZoomOutImpl directly
                // rather than going through the menu click handlers.
                editorController.ZoomInRequired += ZoomInImpl;
                editorController.ZoomOutRequired += ZoomOutImpl;

                #endregion

                #region Song configs
                comboSongKey.SelectionChanged += SongKeyChanged;
                #endregion

                #region PartsPanel
                // Each part row is a Grid. Child 0 is the active-part RadioButton, and only its
                // Checked event is used, so the handler fires for the part that becomes active.
                // Children 2, 3 and 4 are the mute, visible and config buttons, and child 1 is not
                // wired.
                foreach (System.Windows.Controls.Grid grid in gridParts.Children) {
                    ((grid.Children[0] as System.Windows.Controls.RadioButton)).Checked += PartActiveChanged;
                    ((grid.Children[2] as RoundButton)).Click += PartMuteChanged;
                    ((grid.Children[3] as RoundButton)).Click += PartVisibleChanged;
                    ((grid.Children[4] as RoundButton)).Click += PartConfigClicked;
                }
                // The add, remove and reorder buttons are wired once. Part rows created after this
                // call get no row handlers from this method.
                buttonPartAdd.Click += PartAddClicked;
                buttonPartRemove.Click += PartRemoveClicked;
                buttonPartUp.Click += PartUpClicked;
                buttonPartDown.Click += PartDownClicked;
                #endregion

                #region ConstituentPanel
                // Every constituent child is hard-cast to StackPanel, which throws if any child is
                // another type. The Slider at index 3 of each panel reports to the shared
                // ChordVolumeChanged handler.
                foreach (var child in panelConstituents.Children) {
                    var chordPanel = (StackPanel)child;
                    (chordPanel.Children[3] as Slider).ValueChanged += ChordVolumeChanged;
                }
                #endregion

                #region UtilityPanel
                // The note-length combo and the default-volume slider each have their own handler.
                comboNoteLength.SelectionChanged += NoteLengthChanged;
                sliderVolume.ValueChanged += DefaultVolumeChanged;
                #endregion
            });
        }
    }
}
